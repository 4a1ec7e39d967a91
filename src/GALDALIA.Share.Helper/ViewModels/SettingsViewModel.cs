/*
 * Drives the application settings window. It loads the stored settings once, and reads the real
 * state of the Explorer context-menu entry and of auto-start from their services, at construction.
 * The default-expiration, context-menu and auto-start setters apply their effect and immediately
 * persist the whole settings object. Commands save explicitly, reset to defaults, test the server
 * connection or open the web site. Every setter edits the one shared `_settings` instance in
 * place, so any save writes all changes made so far.
 */
using System;
using System.Diagnostics;
using System.Windows.Input;
using System.Windows;
using GALDALIA.Share.Helper.Models;
using GALDALIA.Share.Helper.Services;

namespace GALDALIA.Share.Helper.ViewModels
{
    public class SettingsViewModel : BaseViewModel
    {
        private readonly ISettingsStorageService _settingsStorage;
        private readonly IContextMenuService _contextMenuService;
        private readonly IAutoStartService _autoStartService;
        private readonly IWebShareApiService _apiService;

        /// <summary>
        /// The single settings object that setters change in place and every save writes; only the
        /// `Settings` setter, used by reset, replaces it.
        /// </summary>
        private AppSettings _settings;
        private string _saveMessage;

        private bool _isContextMenuInstalled;
        private bool _isAutoStartActive;

        private bool _isCheckingConnection;
        private string _connectionStatusText;
        /// <summary>
        /// Null means no result yet; it is set to null when a connection test starts and to true or
        /// false when it ends.
        /// </summary>
        private bool? _isConnectionSuccessful;
        private ServerStatusInfo _serverStatus;

        public AppSettings Settings
        {
            get => _settings;
            set
            {
                // `SelectedExpiration` reads through `_settings`, so swapping the object must also
                // refresh that binding.
                if (SetField(ref _settings, value))
                {
                    OnPropertyChanged(nameof(SelectedExpiration));
                }
            }
        }

        // Экспирация по умолчанию
        public string SelectedExpiration
        {
            // An empty or whitespace value is shown as "30-days" but is not written back, so
            // storage keeps the empty value until the user picks one.
            get => string.IsNullOrWhiteSpace(_settings.DefaultExpiration) ? "30-days" : _settings.DefaultExpiration;
            set
            {
                // The comparison uses the raw stored value, so choosing "30-days" while storage
                // holds an empty string still counts as a change and is saved.
                if (_settings.DefaultExpiration != value)
                {
                    _settings.DefaultExpiration = value;
                    OnPropertyChanged(nameof(SelectedExpiration));
                    _settingsStorage.SaveSettings(_settings);
                }
            }
        }

        // Context Menu Toggle
        public bool IsContextMenuInstalled
        {
            get => _isContextMenuInstalled;
            set
            {
                // The service is called only when the value really changes, so installing while
                // already installed does nothing here.
                if (SetField(ref _isContextMenuInstalled, value))
                {
                    if (value)
                    {
                        _contextMenuService.Install();
                    }
                    else
                    {
                        _contextMenuService.Uninstall();
                    }

                    _settings.IsContextMenuEnabled = value;
                    _settingsStorage.SaveSettings(_settings);
                }
            }
        }

        // Auto-Start Toggle
        public bool IsAutoStartActive
        {
            get => _isAutoStartActive;
            set
            {
                // Same pattern as the context menu: apply to the system first, then mirror the
                // flag into settings and persist.
                if (SetField(ref _isAutoStartActive, value))
                {
                    _autoStartService.SetAutoStart(value);
                    _settings.IsAutoStartEnabled = value;
                    _settingsStorage.SaveSettings(_settings);
                }
            }
        }

        public string SaveMessage
        {
            get => _saveMessage;
            set => SetField(ref _saveMessage, value);
        }

        public bool IsCheckingConnection
        {
            get => _isCheckingConnection;
            set => SetField(ref _isCheckingConnection, value);
        }

        public string ConnectionStatusText
        {
            get => _connectionStatusText;
            set => SetField(ref _connectionStatusText, value);
        }

        public bool? IsConnectionSuccessful
        {
            get => _isConnectionSuccessful;
            set => SetField(ref _isConnectionSuccessful, value);
        }

        public ServerStatusInfo ServerStatus
        {
            get => _serverStatus;
            set => SetField(ref _serverStatus, value);
        }

        public ICommand SaveSettingsCommand { get; }
        public ICommand InstallContextMenuCommand { get; }
        public ICommand UninstallContextMenuCommand { get; }
        public ICommand ResetDefaultsCommand { get; }
        public ICommand TestConnectionCommand { get; }
        public ICommand OpenWebBrowserCommand { get; }

        /// <summary>
        /// Built once per instance from the default list; it is not filtered by any server limit
        /// here.
        /// </summary>
        public System.Collections.Generic.List<ExpirationOption> ExpirationOptions { get; } =
            ExpirationOption.CreateDefaults();

        public SettingsViewModel(
            ISettingsStorageService settingsStorage,
            IContextMenuService contextMenuService,
            IAutoStartService autoStartService,
            IWebShareApiService apiService)
        {
            _settingsStorage = settingsStorage;
            _contextMenuService = contextMenuService;
            _autoStartService = autoStartService;
            _apiService = apiService;

            // Считываем текущее состояние из реестра / сохраненных файлов
            _settings = _settingsStorage.LoadSettings();
            // Toggle states come from the live services rather than from the saved flags, so the
            // view shows what is actually installed.
            _isContextMenuInstalled = _contextMenuService.IsInstalled();
            _isAutoStartActive = _autoStartService.IsAutoStartEnabled();

            SaveSettingsCommand = new RelayCommand(() => SaveSettings());
            InstallContextMenuCommand = new RelayCommand(() =>
            {
                IsContextMenuInstalled = true;
                SaveMessage = "Пункт «Поделиться через Share» успешно добавлен в Проводник!";
            });
            UninstallContextMenuCommand = new RelayCommand(() =>
            {
                IsContextMenuInstalled = false;
                SaveMessage = "Пункт «Поделиться через Share» удален из Проводника.";
            });
            ResetDefaultsCommand = new RelayCommand(() =>
            {
                // Пункт меню и автозапуск остаются как есть: настройки должны это отражать
                Settings = new AppSettings { IsContextMenuEnabled = _isContextMenuInstalled, IsAutoStartEnabled = _isAutoStartActive };
                // Saves the fresh object at once, so the reset survives even if the user never
                // presses save.
                SaveSettings();
                SaveMessage = "Настройки сброшены к значениям по умолчанию.";
            });

            // The second delegate blocks a new test while one is running; the flag is raised
            // before any awaiting.
            TestConnectionCommand = new RelayCommand(async () =>
                {
                    IsCheckingConnection = true;
                    ConnectionStatusText = "Проверка соединения с сервером...";
                    IsConnectionSuccessful = null;

                    try
                    {
                        // Сохраняем текущие настройки перед проверкой соединения
                        _settingsStorage.SaveSettings(_settings);

                        var (success, status, error) = await _apiService.CheckServerStatusAsync();
                        IsConnectionSuccessful = success;
                        ServerStatus = status;

                        // A call that reports success but returns no status still takes the error
                        // branch and shows the returned error text.
                        if (success && status != null)
                        {
                            ConnectionStatusText
                                = $"🟢 Связь установлена! " +
                                  $"Версия сервера: {status.Version}, приложение: {status.AppName}";
                        }
                        else
                        {
                            ConnectionStatusText = $"🔴 {error}";
                        }
                    }
                    catch (Exception ex)
                    {
                        IsConnectionSuccessful = false;
                        ConnectionStatusText = "🔴 Ошибка: " + ex.Message;
                    }
                    finally
                    {
                        // Clears the flag on every path, so the command becomes available again
                        // after success, error or exception.
                        IsCheckingConnection = false;
                    }
                },
                () => !IsCheckingConnection);

            OpenWebBrowserCommand = new RelayCommand(() =>
            {
                // This call sits outside the try, so only failures from starting the process are
                // caught below.
                string baseUrl = _apiService.GetWebBaseUrl();
                try
                {
                    // With shell execute on, the URL is opened by the system's default handler,
                    // normally the browser, rather than run as a program.
                    Process.Start(new ProcessStartInfo(baseUrl) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    SaveMessage = "Не удалось открыть браузер: " + ex.Message;
                }
            });
        }

        /// <summary>
        /// Writes the current in-memory settings as they stand; the toggles and the expiration
        /// setter save on their own without showing this message.
        /// </summary>
        public void SaveSettings()
        {
            _settingsStorage.SaveSettings(_settings);
            SaveMessage = "Настройки успешно сохранены!";
        }
    }
}
