using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using GALDALIA.Share.Helper.Models;
using GALDALIA.Share.Helper.Services;
using GALDALIA.Share.Helper.Views;

namespace GALDALIA.Share.Helper.ViewModels
{
    /// <summary>
    /// Главное окно: вкладки загрузок, истории, раздач на сервере, профиля и настроек
    /// </summary>
    public class MainViewModel : BaseViewModel
    {
        private readonly IUploadService _uploadService;
        private readonly IHistoryStorageService _historyService;
        private readonly IAuthService _authService;
        private readonly IWebShareApiService _apiService;

        // Контекст UI-потока: AuthStateChanged может прийти из фонового потока
        private readonly SynchronizationContext _uiContext = SynchronizationContext.Current;
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _cancellations =
            new ConcurrentDictionary<string, CancellationTokenSource>();

        private int _selectedTabIndex;
        private ObservableCollection<RemoteShareItem> _remoteShares = new ObservableCollection<RemoteShareItem>();
        private string _remoteSharesMessage = string.Empty;
        private bool _isLoadingRemoteShares;
        private string _remoteSharesAccount;

        /// <summary>
        /// Всплывающее уведомление в трее: заголовок, текст
        /// </summary>
        public event Action<string, string> ShowNotificationRequested;

        public MainViewModel(
            IUploadService uploadService,
            IHistoryStorageService historyService,
            ISettingsStorageService settingsService,
            IAuthService authService,
            IContextMenuService contextMenuService,
            IAutoStartService autoStartService,
            IWebShareApiService apiService)
        {
            _uploadService = uploadService;
            _historyService = historyService;
            _authService = authService;
            _apiService = apiService;

            AuthVM = new AuthViewModel(authService);
            SettingsVM = new SettingsViewModel(settingsService, contextMenuService, autoStartService, apiService);
            History = new ObservableCollection<UploadHistoryItem>(_historyService.LoadHistory());

            CancelUploadCommand = new RelayCommand(p => CancelUpload(p as UploadTaskItem));
            CopyLinkCommand = new RelayCommand(p => CopyLink(p as string));
            OpenLinkCommand = new RelayCommand(p => OpenLink(p as string));
            RemoveHistoryItemCommand = new RelayCommand(p => RemoveHistoryItem(p as UploadHistoryItem));
            // The command is enabled only while history has rows; WPF rechecks this through
            // CommandManager.
            ClearHistoryCommand = new RelayCommand(ClearHistory, () => History.Count > 0);
            ManageHistoryItemCommand = new RelayCommand(p => ManageHistoryItem(p as UploadHistoryItem));
            RefreshRemoteSharesCommand = new RelayCommand(async () => await LoadRemoteSharesAsync(), () => !IsLoadingRemoteShares);
            ManageRemoteShareCommand = new RelayCommand(async p => await ManageRemoteShareAsync(p as RemoteShareItem));
            DeleteRemoteShareCommand = new RelayCommand(async p =>
            {
                // The server call happens only after the user confirms in the message box.
                if (p is RemoteShareItem share && ConfirmDelete(share))
                {
                    await DeleteRemoteShareAsync(share);
                }
            });

            // Список раздач перечитывается при смене аккаунта (но не при каждом обновлении токена)
            _remoteSharesAccount = AccountOf(_authService.CurrentUser);
            _authService.AuthStateChanged += (s, profile) =>
            {
                string account = AccountOf(profile);
                if (account != _remoteSharesAccount)
                {
                    _remoteSharesAccount = account;
                    // The reload is posted to the UI thread because it replaces the bound
                    // RemoteShares collection.
                    OnUiThread(() => _ = LoadRemoteSharesAsync());
                }
            };
            // The first load runs without being awaited; the constructor returns before the list
            // arrives.
            _ = LoadRemoteSharesAsync();
        }

        /// <summary>
        /// 0 — загрузки, 1 — история, 2 — раздачи на сервере, 3 — профиль, 4 — настройки
        /// </summary>
        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set => SetField(ref _selectedTabIndex, value);
        }

        public AuthViewModel AuthVM { get; }

        public SettingsViewModel SettingsVM { get; }

        public ObservableCollection<UploadTaskItem> Uploads { get; } = new ObservableCollection<UploadTaskItem>();

        public ObservableCollection<UploadHistoryItem> History { get; }

        public ObservableCollection<RemoteShareItem> RemoteShares
        {
            get => _remoteShares;
            private set => SetField(ref _remoteShares, value);
        }

        public string RemoteSharesMessage
        {
            get => _remoteSharesMessage;
            set => SetField(ref _remoteSharesMessage, value);
        }

        public bool IsLoadingRemoteShares
        {
            get => _isLoadingRemoteShares;
            set => SetField(ref _isLoadingRemoteShares, value);
        }

        public ICommand CancelUploadCommand { get; }

        public ICommand CopyLinkCommand { get; }

        public ICommand OpenLinkCommand { get; }

        public ICommand RemoveHistoryItemCommand { get; }

        public ICommand ClearHistoryCommand { get; }

        public ICommand ManageHistoryItemCommand { get; }

        public ICommand RefreshRemoteSharesCommand { get; }

        public ICommand ManageRemoteShareCommand { get; }

        public ICommand DeleteRemoteShareCommand { get; }

        /// <summary>
        /// Файлы и папки, переданные вместе (перетаскивание, командная строка, Проводник), становятся одной загрузкой
        /// </summary>
        public Task HandleIncomingFiles(IEnumerable<string> files)
        {
            // Blank entries are dropped and paths differing only in case count once, so "C:\a.txt"
            // and "c:\A.TXT" give one path.
            List<string> paths = (files ?? Enumerable.Empty<string>())
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Nothing usable means nothing is queued.
            if (paths.Count == 0)
            {
                return Task.CompletedTask;
            }

            var (totalBytes, totalFiles) = _uploadService.ScanPaths(paths);
            // Trailing slashes are trimmed so "C:\Photos\" gives "Photos"; a drive root such as
            // "C:\" still gives an empty name, and the full path is shown instead.
            string singleName = Path.GetFileName(paths[0].TrimEnd('\\', '/'));
            var task = new UploadTaskItem
            {
                Name = paths.Count > 1 ? $"{paths.Count} файлов/папок" : (string.IsNullOrEmpty(singleName) ? paths[0] : singleName),
                FullPath = paths[0],
                IsDirectory = paths.Count == 1 && Directory.Exists(paths[0]),
                SourcePaths = paths,
                TotalSizeBytes = totalBytes,
                FileCount = totalFiles,
                StatusText = "В очереди"
            };

            // The newest upload goes to the top, and the view switches to the uploads tab.
            Uploads.Insert(0, task);
            SelectedTabIndex = 0;
            AppLogger.Log($"[MainViewModel] Upload queued: {task.Name} ({totalFiles} files, {totalBytes} bytes)");
            return RunUploadAsync(task);
        }

        private async Task RunUploadAsync(UploadTaskItem task)
        {
            var cts = new CancellationTokenSource();
            _cancellations[task.Id] = cts;
            task.Status = UploadStatus.Uploading;

            try
            {
                // Progress captures the synchronization context current when it is created, so
                // when this runs on the UI thread ApplyProgress runs there too.
                var progress = new Progress<UploadProgressInfo>(p => ApplyProgress(task, p));
                UploadHistoryItem item = await _uploadService.UploadItemAsync(task, progress, cts.Token);

                // Completed is set before the other fields so that progress reports still queued
                // by Progress are dropped by ApplyProgress.
                task.Status = UploadStatus.Completed;
                task.Percentage = 100;
                task.SpeedText = string.Empty;
                task.TimeLeftText = string.Empty;
                task.ShareUrl = item.ShareUrl;
                task.StatusText = "Готово: ссылка создана";

                _historyService.AddHistoryItem(item);
                History.Insert(0, item);
                ShowNotificationRequested?.Invoke("BC.Share — Загрузка завершена", $"{task.Name}: {item.ShareUrl}");
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                task.Status = UploadStatus.Cancelled;
                task.StatusText = "Загрузка отменена";
                AppLogger.Log($"[MainViewModel] Upload cancelled: {task.Name}");
            }
            catch (Exception ex)
            {
                task.Status = UploadStatus.Failed;
                task.ErrorMessage = ex.Message;
                task.StatusText = "Ошибка загрузки";
                ShowNotificationRequested?.Invoke("BC.Share — Ошибка загрузки", $"{task.Name}: {ex.Message}");
            }
            finally
            {
                // The entry is removed before the source is disposed, so a later CancelUpload
                // finds nothing rather than a disposed source.
                _cancellations.TryRemove(task.Id, out _);
                cts.Dispose();
            }
        }

        private static void ApplyProgress(UploadTaskItem task, UploadProgressInfo info)
        {
            // Поздние отчёты о прогрессе не перезаписывают итог загрузки
            if (task.Status != UploadStatus.Uploading)
            {
                return;
            }

            task.Percentage = info.Percentage;
            task.StatusText = info.StatusMessage;
            // A speed of zero or less shows nothing; the cast drops the fraction before
            // formatting.
            task.SpeedText = info.SpeedBytesPerSec > 0 ? SizeFormatter.Format((long)info.SpeedBytesPerSec) + "/с" : string.Empty;
            // The hh format shows the hours part without days, so 25 hours left shows as
            // "01:00:00".
            task.TimeLeftText = info.EstimatedTimeRemaining.HasValue
                ? "осталось " + info.EstimatedTimeRemaining.Value.ToString(@"hh\:mm\:ss")
                : string.Empty;
        }

        private void CancelUpload(UploadTaskItem task)
        {
            // An unknown or finished task is ignored; Cancel only requests it, and the status
            // changes when UploadItemAsync throws.
            if (task != null && _cancellations.TryGetValue(task.Id, out CancellationTokenSource cts))
            {
                cts.Cancel();
            }
        }

        public void RemoveHistoryItem(UploadHistoryItem item)
        {
            if (item == null)
            {
                return;
            }

            // Storage is updated before the bound collection.
            _historyService.RemoveHistoryItem(item.Id);
            History.Remove(item);
        }

        public void ClearHistory()
        {
            _historyService.ClearHistory();
            History.Clear();
        }

        private void ManageHistoryItem(UploadHistoryItem item)
        {
            if (item == null)
            {
                return;
            }

            // The dialog may return null, which ApplyShareSettings ignores.
            ApplyShareSettings(item, ShareSettingsWindow.ShowDialogFor(_apiService, _authService, item.ResolvedShareId));
        }

        /// <summary>
        /// Сохранённые в окне управления имя и срок переносятся в строку истории
        /// </summary>
        public void ApplyShareSettings(UploadHistoryItem item, ShareSettingsResult result)
        {
            if (result == null)
            {
                return;
            }

            // The name is copied only when it was changed, while the expiration is always
            // overwritten.
            if (result.NameChanged)
            {
                item.Name = result.Info.Name;
            }
            item.ExpiresAt = result.Info.Expiration;
            _historyService.UpdateHistoryItem(item);

            // Строка истории перерисовывается: элемент вынимается и вставляется на то же место
            int index = History.IndexOf(item);
            if (index >= 0)
            {
                History.RemoveAt(index);
                History.Insert(index, item);
            }
        }

        public async Task LoadRemoteSharesAsync()
        {
            // The flag disables the refresh command while a load runs; finally clears it even when
            // the request throws, and the exception still reaches the caller.
            IsLoadingRemoteShares = true;
            try
            {
                var (_, shares, message) = await _apiService.GetRemoteSharesAsync();
                // A new collection replaces the old one, so a single property change redraws the
                // list; the first tuple element is ignored.
                RemoteShares = new ObservableCollection<RemoteShareItem>(shares);
                RemoteSharesMessage = message;
            }
            finally
            {
                IsLoadingRemoteShares = false;
            }
        }

        private async Task ManageRemoteShareAsync(RemoteShareItem share)
        {
            if (share == null)
            {
                return;
            }

            // The list is reloaded whatever the dialog did, since it may have renamed, changed or
            // removed the share.
            ShareSettingsWindow.ShowDialogFor(_apiService, _authService, share.Id);
            await LoadRemoteSharesAsync();
        }

        private static bool ConfirmDelete(RemoteShareItem share)
        {
            return System.Windows.MessageBox.Show(
                "Удалить раздачу «" + share.Name + "» с сервера?\n\nСсылка перестанет открываться, а файлы будут удалены.",
                "Удаление раздачи",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes;
        }

        public async Task DeleteRemoteShareAsync(RemoteShareItem share)
        {
            var (success, message) = await _apiService.DeleteRemoteShareAsync(share.Id);
            RemoteSharesMessage = message;
            // The message is shown in every case; the row is removed locally only on success, with
            // no reload.
            if (success)
            {
                RemoteShares.Remove(share);
            }
        }

        private void CopyLink(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            try
            {
                System.Windows.Clipboard.SetText(url);
                ShowNotificationRequested?.Invoke("BC.Share", "Ссылка скопирована в буфер обмена.");
            }
            catch (Exception ex)
            {
                AppLogger.Log("[MainViewModel] Could not copy link: " + ex.Message);
                ShowNotificationRequested?.Invoke("BC.Share", "Не удалось скопировать ссылку: " + ex.Message);
            }
        }

        private void OpenLink(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            try
            {
                // Shell execution opens the URL in the default browser instead of trying to run it
                // as a program.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppLogger.Log("[MainViewModel] Could not open link: " + ex.Message);
                ShowNotificationRequested?.Invoke("BC.Share", "Не удалось открыть браузер: " + ex.Message);
            }
        }

        private static string AccountOf(UserProfile profile)
        {
            // A null or logged-out profile maps to null, so logging out also counts as an account
            // change and reloads the list.
            return profile?.IsLoggedIn == true ? profile.Username : null;
        }

        private void OnUiThread(Action action)
        {
            // Post is asynchronous: the action runs later on the UI thread, not before this
            // returns.
            if (_uiContext != null)
            {
                _uiContext.Post(_ => action(), null);
            }
            else
            {
                // With no context captured at construction, the action runs on whatever thread
                // raised the event.
                action();
            }
        }
    }
}
