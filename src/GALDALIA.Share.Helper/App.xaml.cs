/*
 * Runs a single-instance tray application that takes file paths from its command line or from
 * later launches and hands them to the main view model in batches. Install and uninstall switches
 * for the Explorer context menu are handled first and end the process. A second launch forwards
 * its arguments to the first instance and exits; only the surviving instance builds the services,
 * window, tray icon and pipe server. Paths from startup arguments and from the pipe are merged
 * into one deduplicated pending list, which a 600 ms debounce timer flushes to
 * MainViewModel.HandleIncomingFiles. Closing the window only hides it to the tray unless an
 * explicit exit is under way or CloseToTray is off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Net.Security;
using GALDALIA.Share.Helper.Models;
using GALDALIA.Share.Helper.Services;
using GALDALIA.Share.Helper.ViewModels;
using GALDALIA.Share.Helper.Views;

namespace GALDALIA.Share.Helper
{
    public partial class App : Application
    {
        /// <summary>
        /// The log lives in a subfolder of the per-user roaming AppData folder; Log creates that
        /// folder on first write if it is missing.
        /// </summary>
        private static readonly string LogFile = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GALDALIA.Share.Helper", "app.log");
        private static readonly object LogLock = new object();
        /// <summary>
        /// Appends one timestamped line per call, such as "[14:03:07.125] msg", with the time of
        /// day only. The lock orders writers inside this process, and FileShare.ReadWrite lets
        /// other handles open the file at the same time. Every exception is swallowed, so a logging
        /// failure never reaches the caller.
        /// </summary>
        private static void Log(string msg)
        {
            try
            {
                lock (LogLock)
                {
                    string? dir = System.IO.Path.GetDirectoryName(LogFile);
                    if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
                    {
                        System.IO.Directory.CreateDirectory(dir);
                    }
                    using (var fs = new System.IO.FileStream(LogFile, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite))
                    using (var sw = new System.IO.StreamWriter(fs))
                    {
                        sw.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] {msg}");
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// These fields are set only in Application_Startup and stay null when startup ends early
        /// for install, uninstall or forwarding to another instance, so every later use goes
        /// through a null check.
        /// </summary>
        private SingleInstanceController? _singleInstance;
        private TrayIconManager? _trayManager;
        private MainWindow? _mainWindow;
        private MainViewModel? _mainViewModel;

        private ISettingsStorageService? _settingsService;
        private IHistoryStorageService? _historyService;
        private IUploadService? _uploadService;
        private IAuthService? _authService;
        private IWebShareApiService? _apiService;
        private IContextMenuService? _contextMenuService;
        private IAutoStartService? _autoStartService;

        // Debounce for clustering multiple simultaneous files selected in Explorer
        private readonly List<string> _pendingIncomingFiles = new();
        /// <summary>
        /// Each new batch of paths restarts this timer, so it ticks only after 600 ms with no new
        /// arrivals.
        /// </summary>
        private DispatcherTimer? _fileDebounceTimer;

        /// <summary>
        /// Set before any real shutdown so MainWindow_Closing lets the window close instead of
        /// hiding it.
        /// </summary>
        private bool _isExplicitExit = false;
        /// <summary>
        /// Ensures the hide-to-tray balloon appears at most once per process run.
        /// </summary>
        private bool _hasShownTrayNotice = false;

        public App()
        {
            Log("=== App constructor entered ===");
        }

        /// <summary>
        /// The order of steps matters. CLI switches come before the single-instance check, so
        /// install and uninstall still work while another instance is running. The FilesReceived
        /// handler and the timer exist before startup files are queued.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Log("=== Application_Startup entered ===");
            // With explicit shutdown the process keeps running while the window is hidden or was
            // never shown; every exit path has to call Shutdown itself.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // 1. Global Exception Handling
            DispatcherUnhandledException += (s, args) =>
            {
                Log($"[CRASH] DispatcherUnhandledException: {args.Exception}");
                // Marking the exception handled keeps the dispatcher loop running, so a UI-thread
                // exception is logged and the app carries on.
                args.Handled = true;
            };
            // This handler can only log; an exception that reaches it is not recovered here.
            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
            {
                Log($"[CRASH] AppDomain.UnhandledException: {args.ExceptionObject}");
            };

            try
            {
                // 2. Configure standard network behaviors
                try
                {
                    // Any exception from these global network settings is ignored so startup still
                    // proceeds.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    ServicePointManager.DefaultConnectionLimit = 64;
                }
                catch { }

                // 3. Parse Command Line arguments
                if (e.Args.Length > 0)
                {
                    // Only the first argument is tested for the install switches, trimmed and
                    // lower-cased, so "/INSTALL" matches but "file.txt --install" does not.
                    // "--silent" may appear in any position.
                    string arg = e.Args[0].Trim().ToLowerInvariant();
                    bool isSilent = e.Args.Any(a => a.Equals("--silent", StringComparison.OrdinalIgnoreCase));
                    Log($"CLI Argument received: {arg} (silent={isSilent})");

                    if (arg == "--install" || arg == "/install" || arg == "-install")
                    {
                        var cms = new ContextMenuService();
                        bool success = cms.Install();
                        Log($"Install result: {success}");
                        if (!isSilent)
                        {
                            MessageBox.Show(success ? "Пункт «Поделиться через Share» успешно добавлен в контекстное меню Проводника!" : "Не удалось добавить пункт в контекстное меню.", "BC.Share — Интеграция", MessageBoxButton.OK, success ? MessageBoxImage.Information : MessageBoxImage.Error);
                        }
                        // Returning right after Shutdown skips the single-instance check and
                        // service setup, so no pipe server or tray icon is created for these
                        // commands.
                        Shutdown();
                        return;
                    }
                    else if (arg == "--uninstall" || arg == "/uninstall" || arg == "-uninstall")
                    {
                        var cms = new ContextMenuService();
                        bool success = cms.Uninstall();
                        Log($"Uninstall result: {success}");
                        if (!isSilent)
                        {
                            MessageBox.Show(success ? "Пункт «Поделиться через Share» удален из контекстного меню Проводника." : "Не удалось удалить пункт из контекстного меню.", "BC.Share — Интеграция", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        Shutdown();
                        return;
                    }
                }

                // 4. Single Instance check
                Log("Checking Single Instance...");
                _singleInstance = new SingleInstanceController();
                bool isFirstInstance = _singleInstance.CheckIsFirstInstance();
                Log($"isFirstInstance = {isFirstInstance}");

                // A secondary instance forwards every argument not starting with "--". If none
                // remain, it sends the "__SHOW__" marker so the first instance only brings its
                // window forward. For example, a launch with just "--minimized" sends "__SHOW__".
                if (!isFirstInstance)
                {
                    bool sent = false;
                    if (e.Args.Length > 0)
                    {
                        var fileArgs = e.Args.Where(a => !a.StartsWith("--")).ToArray();
                        if (fileArgs.Length > 0)
                        {
                            sent = SingleInstanceController.SendArgsToFirstInstance(fileArgs);
                        }
                        else
                        {
                            sent = SingleInstanceController.SendArgsToFirstInstance(new[] { "__SHOW__" });
                        }
                    }
                    else
                    {
                        sent = SingleInstanceController.SendArgsToFirstInstance(new[] { "__SHOW__" });
                    }

                    Log($"Sent args to primary instance: {sent}");
                    // If forwarding fails, this process goes on as a full instance even though it
                    // was not the first.
                    if (sent)
                    {
                        Log("Shutting down secondary instance.");
                        _singleInstance?.Dispose();
                        Shutdown();
                        return;
                    }
                    else
                    {
                        Log("Sending failed; continuing as primary instance.");
                    }
                }

                // 5. Initialize Services
                Log("Initializing services...");
                _settingsService = new SettingsStorageService();
                _historyService = new HistoryStorageService();
                _authService = new HttpAuthService(_settingsService);
                _apiService = new WebShareApiService(_settingsService, _authService);
                _uploadService = new HttpUploadService(_settingsService, _authService);
                _contextMenuService = new ContextMenuService();
                _autoStartService = new AutoStartService();

                // Settings are read once here for startup decisions; the later handlers reload
                // them each time, so changes made while running take effect.
                var settings = _settingsService.LoadSettings();

                // Automatically synchronize Explorer context menu registry (can be time-consuming / flash new cmd windows)
                if (settings.IsContextMenuEnabled && !_contextMenuService.IsInstalled())
                {
                    Log("Auto installing context menu in background...");
                    // Started on a thread-pool thread and never awaited; startup does not wait for
                    // it, and its result is not checked.
                    Task.Run(() => _contextMenuService.Install());
                }

                // 6. Create MainViewModel and MainWindow
                Log("Creating MainViewModel...");
                _mainViewModel = new MainViewModel(
                    _uploadService,
                    _historyService,
                    _settingsService,
                    _authService,
                    _contextMenuService,
                    _autoStartService,
                    _apiService);

                Log("Creating MainWindow...");
                _mainWindow = new MainWindow(_mainViewModel);
                _mainWindow.Closing += MainWindow_Closing;
                // Registering this as Application.MainWindow lets
                // ShareSettingsWindow.ShowDialogFor find it as the dialog owner.
                MainWindow = _mainWindow;

                // 7. Initialize TrayIconManager
                Log("Initializing TrayIconManager...");
                _trayManager = new TrayIconManager();
                _trayManager.Initialize();

                _trayManager.OpenRequested += ShowMainWindow;
                // Tab indices 0 to 4 must match the tab order in the window, where
                // TabToVisConverter compares SelectedTabIndex with each panel's parameter.
                _trayManager.UploadsRequested += () => { _mainViewModel.SelectedTabIndex = 0; ShowMainWindow(); };
                _trayManager.HistoryRequested += () => { _mainViewModel.SelectedTabIndex = 1; ShowMainWindow(); };
                _trayManager.RemoteSharesRequested += () => { _mainViewModel.SelectedTabIndex = 2; ShowMainWindow(); };
                _trayManager.ProfileRequested += () => { _mainViewModel.SelectedTabIndex = 3; ShowMainWindow(); };
                _trayManager.SettingsRequested += () => { _mainViewModel.SelectedTabIndex = 4; ShowMainWindow(); };
                _trayManager.OpenWebRequested += () =>
                {
                    // An empty base URL does nothing. A browser launch failure shows a warning
                    // balloon for 3000 ms instead of throwing.
                    string baseUrl = _apiService.GetWebBaseUrl();
                    if (!string.IsNullOrEmpty(baseUrl))
                    {
                        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(baseUrl) { UseShellExecute = true }); }
                        catch (Exception ex) { _trayManager.ShowNotification("BC.Share", "Не удалось открыть браузер: " + ex.Message, System.Windows.Forms.ToolTipIcon.Warning, 3000); }
                    }
                };
                _trayManager.ExitRequested += ExitApplication;

                // Hook up MainViewModel toasts
                _mainViewModel.ShowNotificationRequested += (title, message) =>
                {
                    _trayManager.ShowNotification(title, message, System.Windows.Forms.ToolTipIcon.Info, 3000);
                };

                // 8. Start Named Pipe server
                Log("Starting Named Pipe server...");
                // The handler is subscribed before the server starts, so no pipe message arrives
                // without a listener.
                _singleInstance.FilesReceived += OnFilesReceivedFromPipe;
                _singleInstance.StartPipeServer();

                // 9. Configure file debounce timer (600ms)
                _fileDebounceTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(600)
                };
                _fileDebounceTimer.Tick += FileDebounceTimer_Tick;

                // 10. Handle Startup arguments
                bool startMinimized = settings.StartMinimized || e.Args.Any(a => a.Equals("--minimized", StringComparison.OrdinalIgnoreCase));
                // Startup paths keep only arguments that do not start with "--" and that name an
                // existing file or directory.
                var initialFiles = e.Args.Where(a => !a.StartsWith("--") && (System.IO.File.Exists(a) || System.IO.Directory.Exists(a))).ToList();

                Log($"Startup arguments: startMinimized={startMinimized}, initialFiles={initialFiles.Count}");

                // Startup files go through the same debounce path as files from the pipe, so a
                // second launch arriving within 600 ms joins the same batch. Whether the window is
                // shown is decided later, in the tick, from SilentUploadOnShare.
                if (initialFiles.Count > 0)
                {
                    lock (_pendingIncomingFiles)
                    {
                        foreach (var f in initialFiles)
                        {
                            if (!_pendingIncomingFiles.Contains(f))
                                _pendingIncomingFiles.Add(f);
                        }
                    }
                    // Calling Stop before Start resets the interval to zero, so it runs a full 600
                    // ms from now.
                    _fileDebounceTimer.Stop();
                    _fileDebounceTimer.Start();
                }
                else if (!startMinimized)
                {
                    ShowMainWindow();
                }
                else
                {
                    _trayManager.ShowNotification("BC.Share", "Приложение запущено в системном трее.", System.Windows.Forms.ToolTipIcon.Info, 3000);
                }

                Log("=== OnStartup completed successfully ===");
            }
            catch (Exception ex)
            {
                // Any exception during startup is reported in a message box and the app shuts
                // down; OnExit still disposes the instance controller and tray icon if they were
                // created.
                Log($"[FATAL CRASH in Application_Startup] {ex}");
                MessageBox.Show($"Ошибка запуска программы:\n{ex.Message}\n\n{ex.StackTrace}", "BC.Share - Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
            }
        }

        /// <summary>
        /// BeginInvoke queues the work on the UI thread without blocking the caller, because the
        /// timer, the pending list and the window are used from that thread.
        /// </summary>
        private void OnFilesReceivedFromPipe(string[] files)
        {
            if (files == null || files.Length == 0) return;

            // Dispatch on UI Thread
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                Log("Files received from pipe: " + string.Join(", ", files));
                // Explicit show requests from a peer instance (re-launch) must
                // not be misclassified as files to upload.
                if (files.Length == 1 && files[0] == "__SHOW__")
                {
                    ShowMainWindow();
                    return;
                }
                // Duplicate checks use exact, case-sensitive string comparison, so "C:\a.txt" and
                // "c:\A.txt" are both kept.
                lock (_pendingIncomingFiles)
                {
                    foreach (var f in files)
                    {
                        // Blank or non-existent entries are dropped silently. If all of them are
                        // dropped, the timer still restarts, and its tick finds an empty list and
                        // does nothing.
                        if (!string.IsNullOrWhiteSpace(f) && (System.IO.File.Exists(f) || System.IO.Directory.Exists(f)))
                        {
                            if (!_pendingIncomingFiles.Contains(f))
                                _pendingIncomingFiles.Add(f);
                        }
                    }
                }

                // Restart debounce timer
                _fileDebounceTimer?.Stop();
                _fileDebounceTimer?.Start();
            }));
        }

        /// <summary>
        /// Stops the timer first so it fires once per burst. It then copies and clears the pending
        /// list under the lock and hands the copy to the view model. For example, three paths
        /// arriving 200 ms apart produce a single tick 600 ms after the last one.
        /// </summary>
        private void FileDebounceTimer_Tick(object? sender, EventArgs e)
        {
            _fileDebounceTimer?.Stop();

            List<string> filesToProcess;
            lock (_pendingIncomingFiles)
            {
                filesToProcess = new List<string>(_pendingIncomingFiles);
                _pendingIncomingFiles.Clear();
            }

            if (filesToProcess.Count > 0 && _mainViewModel != null)
            {
                _mainViewModel.HandleIncomingFiles(filesToProcess);

                // Settings are reloaded on every batch; without a settings service, the defaults
                // of a new AppSettings decide.
                bool isSilent = (_settingsService?.LoadSettings() ?? new AppSettings()).SilentUploadOnShare;
                if (isSilent)
                {
                    string name = GetFilesDisplayName(filesToProcess);
                    _trayManager?.ShowNotification("BC.Share — Загрузка", $"Началась загрузка: {name}", System.Windows.Forms.ToolTipIcon.Info, 3000);
                }
                else
                {
                    ShowMainWindow();
                }
            }
        }

        /// <summary>
        /// Builds the balloon text. An empty list gives "". One path gives its folder or file name,
        /// such as "report.pdf" for "C:\docs\report.pdf", or falls back to the full path if the
        /// name is empty or reading it throws. Two or more paths give the count followed by a fixed
        /// label.
        /// </summary>
        private static string GetFilesDisplayName(IReadOnlyList<string> paths)
        {
            if (paths.Count == 0)
                return string.Empty;

            if (paths.Count == 1)
            {
                string path = paths[0];
                try
                {
                    if (System.IO.Directory.Exists(path))
                    {
                        var dirInfo = new System.IO.DirectoryInfo(path);
                        return string.IsNullOrEmpty(dirInfo.Name) ? path : dirInfo.Name;
                    }

                    string fileName = System.IO.Path.GetFileName(path);
                    return string.IsNullOrEmpty(fileName) ? path : fileName;
                }
                catch { return path; }
            }
            else
            {
                return $"{paths.Count} файлов/папок";
            }
        }

        /// <summary>
        /// Does nothing before the window exists. It shows and restores the window, then sets
        /// Topmost true around Activate to bring it in front of other windows, and clears Topmost
        /// afterwards so it does not stay on top.
        /// </summary>
        public void ShowMainWindow()
        {
            if (_mainWindow == null) return;
            Log("ShowMainWindow requested");

            if (!_mainWindow.IsVisible)
            {
                _mainWindow.Show();
            }

            if (_mainWindow.WindowState == WindowState.Minimized)
            {
                _mainWindow.WindowState = WindowState.Normal;
            }

            // Try to gain focus robustly
            _mainWindow.Topmost = true;
            _mainWindow.Activate();
            _mainWindow.Topmost = false;
            _mainWindow.Focus();
        }

        /// <summary>
        /// An explicit exit passes straight through. Otherwise CloseToTray, which defaults to true
        /// when settings are unavailable, cancels the close and hides the window. With CloseToTray
        /// off, the app exits completely.
        /// </summary>
        private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            Log($"MainWindow_Closing (isExplicitExit={_isExplicitExit})");
            if (_isExplicitExit) return; // Allow actual exit

            var settings = _settingsService?.LoadSettings();
            bool closeToTray = settings?.CloseToTray ?? true;

            if (closeToTray)
            {
                e.Cancel = true;
                _mainWindow?.Hide();
                Log("MainWindow hidden to tray");

                if (!_hasShownTrayNotice)
                {
                    _hasShownTrayNotice = true;
                    _trayManager?.ShowNotification("BC.Share", "Приложение продолжает работать в системном трее. Чтобы закрыть полностью, нажмите «Выход» в меню трея.", System.Windows.Forms.ToolTipIcon.Info, 3000);
                }
            }
            else
            {
                // The flag is set before Shutdown so any further Closing call on this window
                // returns early instead of hiding it again.
                _isExplicitExit = true;
                Shutdown();
            }
        }

        /// <summary>
        /// Stops the timer so no pending batch fires during teardown. It then disposes the pipe
        /// controller and tray icon, and closes the window with the exit flag already set so
        /// Closing does not cancel. OnExit disposes those two objects a second time.
        /// </summary>
        private void ExitApplication()
        {
            Log("ExitApplication requested");
            _isExplicitExit = true;
            _fileDebounceTimer?.Stop();
            _singleInstance?.Dispose();
            _trayManager?.Dispose();
            _mainWindow?.Close();
            Shutdown();
        }

        /// <summary>
        /// Runs on every shutdown path, including install, uninstall and forwarding exits where the
        /// controller or tray fields may still be null.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            Log($"OnExit code: {e.ApplicationExitCode}");
            _singleInstance?.Dispose();
            _trayManager?.Dispose();
            base.OnExit(e);
        }
    }
}
