/*
 * Drives MainViewModel through HandleIncomingFiles, its commands and the remote-share calls,
 * against a StandIn server or an address that is not used. Each test checks the Uploads list,
 * History and stored history against each other. Most tests build the view model with
 * Client.CreateMainViewModel, so it shares settings and auth with the client. The history tests
 * fill storage before creating the view model, because they expect History to be loaded once it is
 * built.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using GALDALIA.Share.Helper.Models;
using GALDALIA.Share.Helper.Services;
using GALDALIA.Share.Helper.ViewModels;
using GALDALIA.Share.Helper.Views;
using Xunit;

namespace GALDALIA.Share.Helper.Tests
{
    public class MainViewModelTests : TestBase
    {
        [Fact]
        public async Task IncomingFileAndFolder_AreUploaded_LinkedAndKeptInHistory()
        {
            using (var server = new StandIn())
            using (var client = new Client(server.BaseUrl))
            {
                MainViewModel vm = client.CreateMainViewModel();
                var notifications = new List<string>();
                vm.ShowNotificationRequested += (title, message) => notifications.Add(message);
                // Starts on another tab so the switch back to tab 0 after an upload can be seen.
                vm.SelectedTabIndex = 4;
                string file = MakeFile("report.pdf", 3000);
                // The folder holds two files at different depths, so both have to be found to
                // reach a count of 2.
                MakeFile("photos/a.jpg", 100);
                MakeFile("photos/b/c.jpg", 200);

                await vm.HandleIncomingFiles(new[] { file });
                await vm.HandleIncomingFiles(new List<string> { Path.Combine(Root, "files", "photos") });

                Assert.Equal(0, vm.SelectedTabIndex);
                // The newest upload comes first, so the folder, uploaded second, leads the list.
                // Its figures add up the nested files: 100 + 200 = 300 bytes in 2 files.
                Assert.Equal(new[] { "photos", "report.pdf" }, vm.Uploads.Select(u => u.Name));
                Assert.All(vm.Uploads, u => Assert.Equal(UploadStatus.Completed, u.Status));
                Assert.Equal(2, vm.Uploads[0].FileCount);
                Assert.Equal(300, vm.Uploads[0].TotalSizeBytes);
                // Each share link must open with 200 on the server, and History and the saved file
                // must list the same links in the same order.
                Assert.All(vm.Uploads, u => Assert.Equal(HttpStatusCode.OK, StandIn.Open(u.ShareUrl)));
                Assert.Equal(vm.Uploads.Select(u => u.ShareUrl), vm.History.Select(h => h.ShareUrl));
                Assert.Equal(vm.Uploads.Select(u => u.ShareUrl), new HistoryStorageService().LoadHistory().Select(h => h.ShareUrl));
                // One notification is expected for each upload.
                Assert.Equal(2, notifications.Count);
            }
        }

        [Fact]
        public async Task SeveralItems_AreOneUploadNamedByTheirCount()
        {
            using (var server = new StandIn())
            using (var client = new Client(server.BaseUrl))
            {
                MainViewModel vm = client.CreateMainViewModel();

                await vm.HandleIncomingFiles(new[] { MakeFile("one.txt", 1), MakeFile("two.txt", 2) });

                UploadTaskItem upload = Assert.Single(vm.Uploads);
                Assert.Equal("2 файлов/папок", upload.Name);
                Assert.Equal(UploadStatus.Completed, upload.Status);
                Assert.Equal(2, Assert.Single(vm.History).FileCount);
            }
        }

        [Fact]
        public async Task UploadToAServerThatIsDown_Fails_AndIsNotified()
        {
            string url;
            // Starting a server and disposing of it leaves a URL that nothing listens on, so the
            // upload cannot connect.
            using (var server = new StandIn())
            {
                url = server.BaseUrl;
            }

            using (var client = new Client(url))
            {
                MainViewModel vm = client.CreateMainViewModel();
                string notified = null;
                vm.ShowNotificationRequested += (title, message) => notified = message;

                await vm.HandleIncomingFiles(new[] { MakeFile("lost.txt", 10) });

                UploadTaskItem upload = Assert.Single(vm.Uploads);
                Assert.Equal(UploadStatus.Failed, upload.Status);
                Assert.NotEmpty(upload.ErrorMessage);
                // The failure notice puts the file name before the error text, and a failed upload
                // must not reach history.
                Assert.StartsWith("lost.txt: ", notified);
                Assert.Empty(vm.History);
            }
        }

        [Fact]
        public async Task CancelledUpload_EndsCancelled()
        {
            using (var server = new StandIn())
            using (var client = new Client(server.BaseUrl))
            {
                AppSettings settings = client.Settings.LoadSettings();
                // At 64 KB/s, the 1 MiB file takes about 16 seconds, so the cancel issued right
                // after the upload starts arrives while it is still running.
                settings.UploadSpeedLimitKbps = 64;
                client.Settings.SaveSettings(settings);
                MainViewModel vm = client.CreateMainViewModel();

                Task upload = vm.HandleIncomingFiles(new[] { MakeFile("slow.bin", 1024 * 1024) });
                // Uploads[0] is read before awaiting, so the item must already be listed when
                // HandleIncomingFiles returns its task.
                vm.CancelUploadCommand.Execute(vm.Uploads[0]);
                await upload;

                Assert.Equal(UploadStatus.Cancelled, vm.Uploads[0].Status);
                Assert.False(vm.Uploads[0].IsActive);
                Assert.Empty(vm.History);
            }
        }

        [Fact]
        public async Task AfterSignIn_ServerSharesAreListed_AndDeleteRemovesOne()
        {
            using (var server = new StandIn())
            using (var client = new Client(server.BaseUrl))
            {
                MainViewModel vm = client.CreateMainViewModel();
                await vm.LoadRemoteSharesAsync();
                // Before signing in, only this sign-in message is expected.
                Assert.Equal("Для просмотра серверных раздач необходимо войти в аккаунт.", vm.RemoteSharesMessage);

                // Registering through AuthVM rather than client.Auth covers the view model's own
                // sign-up path. The status message explains any failure.
                vm.AuthVM.RegUsername = "alice";
                vm.AuthVM.RegEmail = "alice@test.local";
                vm.AuthVM.RegPassword = "password123";
                await vm.AuthVM.RegisterAsync();
                Assert.True(vm.AuthVM.IsLoggedIn, vm.AuthVM.StatusMessage);
                await vm.HandleIncomingFiles(new[] { MakeFile("first.txt", 1) });
                await vm.HandleIncomingFiles(new[] { MakeFile("second.txt", 2) });

                await vm.LoadRemoteSharesAsync();
                // Shares come back newest first. Deleting the first must remove it both from
                // RemoteShares and from the server's own list.
                Assert.Equal(new[] { "second.txt", "first.txt" }, vm.RemoteShares.Select(s => s.Name));

                await vm.DeleteRemoteShareAsync(vm.RemoteShares[0]);
                Assert.Equal(new[] { "first.txt" }, vm.RemoteShares.Select(s => s.Name));
                Assert.Equal(new[] { "first.txt" }, (await client.Api.GetRemoteSharesAsync()).Shares.Select(s => s.Name));
            }
        }

        [Fact]
        public void History_IsLoadedAtStart_OneRemoved_ThenAllCleared()
        {
            HistoryStorageService storage = StoreHistoryAThenB();

            // Port 9 on loopback is only an address here, since these tests make no server calls.
            using (var client = new Client("http://127.0.0.1:9"))
            {
                MainViewModel vm = client.CreateMainViewModel();
                // History is listed newest first: b, stored now, comes before a, stored a minute
                // earlier.
                Assert.Equal(new[] { "b", "a" }, vm.History.Select(h => h.Id));

                // Removing and clearing must reach storage too, as the fresh LoadHistory calls
                // show.
                vm.RemoveHistoryItemCommand.Execute(vm.History[0]);
                Assert.Equal(new[] { "a" }, vm.History.Select(h => h.Id));
                Assert.Equal(new[] { "a" }, storage.LoadHistory().Select(h => h.Id));

                vm.ClearHistoryCommand.Execute(null);
                Assert.Empty(vm.History);
                Assert.Empty(storage.LoadHistory());
            }
        }

        [Fact]
        public void SavedShareSettings_RenameHistoryItem_AndPutAFreshRowAtItsPlace()
        {
            HistoryStorageService storage = StoreHistoryAThenB();

            using (var client = new Client("http://127.0.0.1:9"))
            {
                MainViewModel vm = client.CreateMainViewModel();
                UploadHistoryItem item = vm.History[1];
                var changes = new List<string>();
                // Records each change as its action and index, to see how the edited row is
                // replaced.
                vm.History.CollectionChanged += (s, e) => changes.Add(e.Action + " " + (e.Action == NotifyCollectionChangedAction.Add ? e.NewStartingIndex : e.OldStartingIndex));
                var expires = new System.DateTime(2030, 1, 2, 3, 4, 0);

                // The edited item is a, at index 1. The rename is expected to remove its row and
                // insert a new one at the same index, and to save the new name and expiry to
                // storage.
                vm.ApplyShareSettings(item, new ShareSettingsResult { NameChanged = true, Info = new ShareManagementInfo { Name = "renamed", Expiration = expires } });

                Assert.Equal(new[] { "Remove 1", "Add 1" }, changes);
                Assert.Equal(new[] { "b", "renamed" }, vm.History.Select(h => h.Name));
                UploadHistoryItem stored = storage.LoadHistory().Single(h => h.Id == "a");
                Assert.Equal("renamed", stored.Name);
                Assert.Equal(expires, stored.ExpiresAt);
            }
        }

        /// <summary>
        /// history.db with "a" and then, a minute later, "b"
        /// </summary>
        private static HistoryStorageService StoreHistoryAThenB()
        {
            var storage = new HistoryStorageService();
            // The dates, a minute apart, fix the order, so b sorts ahead of a when history is
            // listed newest first.
            storage.AddHistoryItem(new UploadHistoryItem { Id = "a", Name = "a", ShareUrl = "http://localhost/share/a", UploadDate = System.DateTime.Now.AddMinutes(-1) });
            storage.AddHistoryItem(new UploadHistoryItem { Id = "b", Name = "b", ShareUrl = "http://localhost/share/b", UploadDate = System.DateTime.Now });
            return storage;
        }
    }
}
