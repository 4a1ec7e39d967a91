/*
 * Uploads files and folders through Client to a StandIn server and compares the bytes stored under
 * DataDir/{ShareId}/{relative path} with the source files. The cases are a file larger than one
 * chunk, nested folders, name collisions among several top-level items, an anonymous upload asking
 * for "never" on a server with a 60-day limit, and cancellation mid-upload.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using GALDALIA.Share.Helper.Models;
using Xunit;

namespace GALDALIA.Share.Helper.Tests
{
    public class UploadTests : TestBase
    {
        private static void AssertStored(StandIn server, UploadHistoryItem item, string relativeName, string source)
        {
            // A byte-for-byte match at DataDir/ShareId/relativeName proves both the stored path
            // layout and the content.
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(Path.Combine(server.DataDir, item.ShareId, relativeName)));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task FileOverOneChunk_AndAFolderWithSubfolders_ArriveByteForByte(bool directToS3)
        {
            // Runs once normally and once with --direct-s3, so both upload paths must store
            // identical results.
            using (var server = directToS3 ? new StandIn("--direct-s3") : new StandIn())
            using (var client = new Client(server.BaseUrl))
            {
                await client.SignUpAsync("alice");
                // 10 MiB plus 1234 bytes needs two chunks at the 10 MiB chunk size: one full chunk
                // and one chunk of 1234 bytes.
                string big = MakeFile("big.bin", 10 * 1024 * 1024 + 1234);

                UploadHistoryItem item = await client.UploadAsync(big);
                AssertStored(server, item, "big.bin", big);
                Assert.Equal(server.BaseUrl + "/share/" + item.ShareId, item.ShareUrl);
                Assert.Equal(10 * 1024 * 1024 + 1234, item.SizeBytes);
                Assert.Equal(HttpStatusCode.OK, StandIn.Open(item.ShareUrl));

                string a = MakeFile("folder/a.txt", 10);
                string b = MakeFile("folder/sub/deeper/b.txt", 20);
                // A single uploaded folder is stored relative to itself, so "folder" does not
                // appear in the stored paths while its subfolders do.
                item = await client.UploadAsync(Path.Combine(Root, "files", "folder"));
                Assert.Equal(2, item.FileCount);
                AssertStored(server, item, "a.txt", a);
                AssertStored(server, item, "sub/deeper/b.txt", b);
            }
        }

        [Fact]
        public async Task SeveralTopLevelItems_KeepFolderNames_AndDuplicateNamesAreNumbered()
        {
            using (var server = new StandIn())
            using (var client = new Client(server.BaseUrl))
            {
                string first = MakeFile("one/same.txt", 5);
                string second = MakeFile("two/same.txt", 6);
                string inFolder = MakeFile("dir/inner.txt", 7);

                // With several top-level items, files keep their bare names and a folder keeps its
                // name as a path prefix.
                UploadHistoryItem item = await client.UploadAsync(first, second, Path.Combine(Root, "files", "dir"));

                Assert.Equal(3, item.FileCount);
                AssertStored(server, item, "same.txt", first);
                // The second "same.txt" collides with the first and is stored with " (2)" before
                // the extension.
                AssertStored(server, item, "same (2).txt", second);
                AssertStored(server, item, "dir/inner.txt", inFolder);
            }
        }

        [Fact]
        public async Task Anonymous_NeverIsRefusedByALimitedServer_AndRetriedAs30Days()
        {
            using (var server = new StandIn("--max-expiration", "60-days"))
            using (var client = new Client(server.BaseUrl, "never"))
            {
                string file = MakeFile("anon.txt", 100);

                UploadHistoryItem item = await client.UploadAsync(file);

                AssertStored(server, item, "anon.txt", file);
                Assert.InRange(item.ExpiresAt ?? DateTime.MinValue, DateTime.Now.AddDays(29), DateTime.Now.AddDays(31));
                Assert.Equal(HttpStatusCode.OK, StandIn.Open(item.ShareUrl));
            }
        }

        [Fact]
        public async Task Cancel_StopsTheUpload()
        {
            using (var server = new StandIn())
            using (var client = new Client(server.BaseUrl))
            using (var cts = new CancellationTokenSource())
            {
                AppSettings settings = client.Settings.LoadSettings();
                // At 256 kbps a 2 MiB file takes long enough that cancelling after the first
                // progress report stops it well before it completes.
                settings.UploadSpeedLimitKbps = 256;
                client.Settings.SaveSettings(settings);
                string file = MakeFile("slow.bin", 2 * 1024 * 1024);

                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.UploadAsync(cts.Token, p =>
                {
                    // Cancels on the first progress report that shows any uploaded bytes, so the
                    // upload is already under way.
                    if (p.UploadedBytes > 0)
                    {
                        cts.Cancel();
                    }
                }, file));

                // No files remain in any share folder on the server after cancellation.
                Assert.Empty(Directory.GetDirectories(server.DataDir).SelectMany(d => Directory.GetFiles(d)));
            }
        }
    }
}
