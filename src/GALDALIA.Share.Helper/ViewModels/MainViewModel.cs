using System;
using System.Collections.Generic;
using GALDALIA.Share.Helper.Services;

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

        private int _selectedTabIndex;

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

        /// <summary>
        /// Файлы и папки, переданные вместе (перетаскивание, командная строка, Проводник), становятся одной загрузкой
        /// </summary>
        public void HandleIncomingFiles(IEnumerable<string> files)
        {
            SelectedTabIndex = 0;
        }
    }
}
