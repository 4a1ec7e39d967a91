/*
 * Sets up the program's settings, auth, share API and upload services around one
 * SettingsStorageService, with ServerUrl pointed at the given server before any service is built.
 * It also gives the tests shortcuts: sign-up with a fixed password, uploads that bypass the UI,
 * and a MainViewModel wired to these same services. Dispose disposes Auth only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GALDALIA.Share.Helper.Models;
using GALDALIA.Share.Helper.Services;
using GALDALIA.Share.Helper.ViewModels;

namespace GALDALIA.Share.Helper.Tests
{
    /// <summary>
    /// The program's services joined as App joins them, with ServerUrl pointed at a server.
    /// </summary>
    public sealed class Client : IDisposable
    {
        public readonly SettingsStorageService Settings = new SettingsStorageService();
        public readonly HttpAuthService Auth;
        public readonly WebShareApiService Api;
        public readonly HttpUploadService Upload;

        /// <summary>
        /// Settings are saved before any service is constructed, so every service is created after
        /// the new ServerUrl and DefaultExpiration are stored.
        /// </summary>
        public Client(string serverUrl, string defaultExpiration = "30-days")
        {
            AppSettings settings = Settings.LoadSettings();
            settings.ServerUrl = serverUrl;
            settings.DefaultExpiration = defaultExpiration;
            Settings.SaveSettings(settings);

            Auth = new HttpAuthService(Settings);
            Api = new WebShareApiService(Settings, Auth);
            Upload = new HttpUploadService(Settings, Auth);
        }

        public async Task SignUpAsync(string username)
        {
            (bool success, string message) = await Auth.RegisterAsync(username, username + "@test.local", "password123");
            if (!success)
            {
                throw new InvalidOperationException(message);
            }
        }

        public Task<UploadHistoryItem> UploadAsync(params string[] paths) => UploadAsync(CancellationToken.None, null, paths);

        /// <summary>
        /// One path is named after its file or folder. Several paths are named by their count, so
        /// two paths give "2 файлов/папок". FullPath and IsDirectory come from the first path only,
        /// while size and file count come from ScanPaths over all paths.
        /// </summary>
        public Task<UploadHistoryItem> UploadAsync(CancellationToken token, Action<UploadProgressInfo> onProgress, params string[] paths)
        {
            var (totalBytes, totalFiles) = Upload.ScanPaths(paths);
            var task = new UploadTaskItem
            {
                Name = paths.Length == 1 ? Path.GetFileName(paths[0]) : paths.Length + " файлов/папок",
                FullPath = paths[0],
                IsDirectory = Directory.Exists(paths[0]),
                SourcePaths = paths.ToList(),
                TotalSizeBytes = totalBytes,
                FileCount = totalFiles
            };
            // A null onProgress becomes a callback that does nothing, so Report never calls null.
            return Upload.UploadItemAsync(task, new SyncProgress(onProgress ?? (p => { })), token);
        }

        /// <summary>
        /// The main window's view model, built as App builds it
        /// </summary>
        public MainViewModel CreateMainViewModel() =>
            new MainViewModel(Upload, new HistoryStorageService(), Settings, Auth, new ContextMenuService(), new AutoStartService(), Api);

        public void Dispose() => Auth.Dispose();

        /// <summary>
        /// Unlike Progress&lt;T&gt;, which posts to a captured synchronization context, this calls
        /// the callback straight away on the reporting thread, so reports arrive in step with the
        /// upload.
        /// </summary>
        private sealed class SyncProgress : IProgress<UploadProgressInfo>
        {
            private readonly Action<UploadProgressInfo> _onProgress;

            public SyncProgress(Action<UploadProgressInfo> onProgress) => _onProgress = onProgress;

            public void Report(UploadProgressInfo value) => _onProgress(value);
        }
    }
}
