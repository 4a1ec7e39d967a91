using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GALDALIA.Share.Helper.Tests
{
    /// <summary>
    /// Each test gets its own AppData (under Mono: XDG_CONFIG_HOME, read at each call).
    /// </summary>
    public abstract class TestBase : IDisposable
    {
        protected readonly string Root;
        protected readonly string AppDataDir;

        protected TestBase()
        {
            // A unique folder for each test under the temp directory.
            Root = Path.Combine(Path.GetTempPath(), "gsh-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            // Set before ApplicationData is read so that AppDataDir lands under Root; it is
            // process-wide, which is why tests run one at a time.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
            AppDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GALDALIA.Share.Helper");
        }

        /// <summary>
        /// A file of pseudo-random bytes under the test's folder
        /// </summary>
        protected string MakeFile(string relativePath, int size)
        {
            string path = Path.Combine(Root, "files", relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var bytes = new byte[size];
            // Seeded with the size, so a given size always gives the same bytes from run to run.
            new Random(size).NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        public virtual void Dispose()
        {
            // Cleanup errors such as files still held open are ignored.
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
