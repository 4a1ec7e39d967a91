/*
 * Manages a single share on the server, identified by the id given at construction. `LoadAsync`
 * must run first: it requests the share details and the server status concurrently, copies the
 * details into editable fields, and builds the list of expiration choices. `SaveAsync` checks the
 * edited fields against the loaded snapshot `_info` and builds a request that holds only the
 * values that changed. `ExpireAsync` asks for confirmation and then stops the share. After either
 * one succeeds, the details are fetched again and `Saved` is raised. `CloseCommand` only raises
 * `CloseRequested`, leaving the owner to close the window.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Input;
using GALDALIA.Share.Helper.Models;
using GALDALIA.Share.Helper.Services;

namespace GALDALIA.Share.Helper.ViewModels
{
    /// <summary>
    /// Состояние окна управления конкретной раздачей
    /// </summary>
    public class ShareSettingsViewModel : BaseViewModel
    {
        private readonly IWebShareApiService _apiService;
        private readonly IAuthService _authService;
        /// <summary>
        /// Never null: a missing id becomes an empty string, which `LoadAsync` treats as "not
        /// available".
        /// </summary>
        private readonly string _shareId;

        /// <summary>
        /// The last snapshot received from the server; it is null until the first successful load.
        /// It is the baseline for change detection and the source of all read-only texts.
        /// </summary>
        private ShareManagementInfo _info;

        /// <summary>
        /// Receives the refreshed details, or the previous snapshot if the refresh after a change
        /// failed.
        /// </summary>
        public event Action<ShareManagementInfo> Saved;
        public event Action CloseRequested;

        /// <summary>
        /// Идентификатор раздачи
        /// </summary>
        public string ShareId => _shareId;

        private bool _isLoading;

        private bool _isBusy;

        private bool _isAvailable;

        private string _errorMessage;

        private string _statusMessage;

        private bool _isStatusError;

        private string _name = string.Empty;

        private string _description = string.Empty;

        private string _newPassword = string.Empty;

        private bool _removePassword;

        private string _maxViewsText = string.Empty;

        /// <summary>
        /// After the options are built, this points at the first "keep current" entry, so a plain
        /// save changes no expiration.
        /// </summary>
        private ExpirationOption _selectedExpiration;

        /// <summary>
        /// Признак того, что название раздачи менялось (нужно обновить историю и меню "последние")
        /// </summary>
        public bool NameChanged { get; private set; }

        /// <summary>
        /// Ссылка на раздачу
        /// </summary>
        public string ShareUrl => _info?.ShareUrl ?? string.Empty;

        /// <summary>
        /// Заголовок окна
        /// </summary>
        public string HeaderName => string.IsNullOrEmpty(_info?.Name) ? _shareId : _info.Name;

        /// <summary>
        /// Сводка по раздаче (размер, кол-во файлов, дата создания)
        /// </summary>
        public string SummaryText
        {
            get
            {
                if (_info == null)
                {
                    return string.Empty;
                }

                // Only a count of exactly 1 gets the singular form; every other count, including
                // 0, uses the second form, for example 5 gives "5 файлов".
                string filesPart = _info.FileCount == 1 ? "1 файл" : $"{_info.FileCount} файлов";
                // The creation time is formatted day-first with a 24-hour clock, for example
                // 07.03.2024 14:05.
                return $"{_info.FormattedSize} • {filesPart} • создана {_info.CreatedAt:dd.MM.yyyy HH:mm}";
            }
        }

        /// <summary>
        /// Текущий срок жизни раздачи (текст для отображения при неизменных настройках)
        /// </summary>
        public string CurrentExpirationText => _info?.ExpirationText ?? "—";

        /// <summary>
        /// Текущее состояние пароля раздачи
        /// </summary>
        public string CurrentPasswordText => _info?.PasswordText ?? "—";

        /// <summary>
        /// Текущее состояние лимита просмотров раздачи
        /// </summary>
        public string CurrentViewsText => _info?.ViewsText ?? "—";

        /// <summary>
        /// Empty until `BuildExpirationOptions` fills it. The same instance is kept and refilled,
        /// so bindings stay attached.
        /// </summary>
        public ObservableCollection<ExpirationOption> ExpirationOptions { get; }
            = new ObservableCollection<ExpirationOption>();

        public bool IsLoading
        {
            get => _isLoading;
            set => SetField(ref _isLoading, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            set => SetField(ref _isBusy, value);
        }

        public bool IsAvailable
        {
            get => _isAvailable;
            set => SetField(ref _isAvailable, value);
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set => SetField(ref _errorMessage, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetField(ref _statusMessage, value);
        }

        public bool IsStatusError
        {
            get => _isStatusError;
            set => SetField(ref _isStatusError, value);
        }

        public string Name
        {
            get => _name;
            set => SetField(ref _name, value);
        }

        public string Description
        {
            get => _description;
            set => SetField(ref _description, value);
        }

        public string NewPassword
        {
            get => _newPassword;
            set => SetField(ref _newPassword, value);
        }

        public bool RemovePassword
        {
            get => _removePassword;
            set => SetField(ref _removePassword, value);
        }

        public string MaxViewsText
        {
            get => _maxViewsText;
            set => SetField(ref _maxViewsText, value);
        }

        public ExpirationOption SelectedExpiration
        {
            get => _selectedExpiration;
            set => SetField(ref _selectedExpiration, value);
        }

        public ICommand SaveCommand { get; }

        public ICommand ExpireCommand { get; }

        public ICommand ReloadCommand { get; }

        public ICommand CopyLinkCommand { get; }

        public ICommand OpenInBrowserCommand { get; }

        public ICommand CloseCommand { get; }

        public ShareSettingsViewModel(
            IWebShareApiService apiService,
            IAuthService authService,
            string shareId)
        {
            _apiService = apiService;
            _authService = authService;
            _shareId = shareId ?? string.Empty;

            // Save and expire need a loaded, available share and no operation in flight.
            SaveCommand = new RelayCommand(
                async () => await SaveAsync(),
                () => IsAvailable && !IsBusy && !IsLoading);

            ExpireCommand = new RelayCommand(
                async () => await ExpireAsync(),
                () => IsAvailable && !IsBusy && !IsLoading);

            // Reload does not require `IsAvailable`, so the user can retry after a failed load.
            ReloadCommand = new RelayCommand(
                async () => await LoadAsync(),
                () => !IsBusy && !IsLoading);

            CopyLinkCommand = new RelayCommand(
                () =>
                {
                    // Before a successful load there is no URL, and the command silently does
                    // nothing.
                    if (string.IsNullOrWhiteSpace(ShareUrl))
                    {
                        return;
                    }

                    try
                    {
                        // Clipboard failures are shown in the status line instead of escaping the
                        // command.
                        System.Windows.Clipboard.SetText(ShareUrl);
                        SetStatus("Ссылка скопирована в буфер обмена.", false);
                    }
                    catch (Exception ex)
                    {
                        SetStatus("Не удалось скопировать ссылку: " + ex.Message, true);
                    }
                });

            OpenInBrowserCommand = new RelayCommand(
                () =>
                {
                    if (string.IsNullOrWhiteSpace(ShareUrl))
                    {
                        return;
                    }

                    try
                    {
                        Process.Start(new ProcessStartInfo(ShareUrl) { UseShellExecute = true });
                    }
                    catch (Exception ex)
                    {
                        SetStatus("Не удалось открыть браузер: " + ex.Message, true);
                    }
                });

            CloseCommand = new RelayCommand(
                () =>
                {
                    CloseRequested?.Invoke();
                });
        }

        /// <summary>
        /// Загружает данные раздачи и доступные сроки жизни
        /// </summary>
        public async Task LoadAsync()
        {
            // Without an id, no request is sent at all, and the window shows an explanatory error.
            if (string.IsNullOrWhiteSpace(_shareId))
            {
                IsAvailable = false;
                ErrorMessage = "Для этой записи истории неизвестен идентификатор раздачи на сервере.";
                return;
            }

            IsLoading = true;
            // Messages from any earlier load or save are cleared before the new attempt.
            ErrorMessage = null;
            StatusMessage = null;

            try
            {
                // The status request is started before awaiting the details, so both run at the
                // same time; its result is used only when the details succeed.
                Task<(bool Success, ServerStatusInfo Info, string Error)> statusTask =
                    _apiService.CheckServerStatusAsync();

                (bool success, ShareManagementInfo info, string error) =
                    await _apiService.GetShareDetailsAsync(_shareId);

                // A reported failure or a missing payload both mark the share as unavailable and
                // show the server's error text.
                if (!success || info == null)
                {
                    IsAvailable = false;
                    ErrorMessage = error;
                    return;
                }

                // `ApplyInfo` picks a selection from the old option list; `BuildExpirationOptions`
                // right after resets it against the new list.
                ApplyInfo(info);

                (bool statusOk, ServerStatusInfo status, _) = await statusTask;
                // If the status check fails, null is passed, which means no server expiration
                // limit is applied to the choices.
                BuildExpirationOptions(statusOk ? status : null);

                IsAvailable = true;
            }
            catch (Exception ex)
            {
                AppLogger.LogException("Failed to load share " + _shareId + " for management", ex);
                IsAvailable = false;
                ErrorMessage = "Не удалось загрузить данные раздачи: " + ex.Message;
            }
            finally
            {
                // Runs on every path, including the early return, so loading never stays stuck on.
                IsLoading = false;
            }
        }

        /// <summary>
        /// Overwrites every editable field with server values, discarding unsaved edits, and clears
        /// both password inputs. The computed properties read `_info` directly, so they are raised
        /// by hand afterwards.
        /// </summary>
        private void ApplyInfo(ShareManagementInfo info)
        {
            _info = info;
            Name = info.Name;
            Description = info.Description;
            // No limit is shown as an empty field, which matches the rule in `TryBuildRequest`
            // that an empty field means no limit.
            MaxViewsText = info.MaxViews.HasValue ? info.MaxViews.Value.ToString() : string.Empty;
            NewPassword = string.Empty;
            RemovePassword = false;
            SelectedExpiration = ExpirationOptions.Count > 0 ? ExpirationOptions[0] : null;

            OnPropertyChanged(nameof(ShareUrl));
            OnPropertyChanged(nameof(HeaderName));
            OnPropertyChanged(nameof(SummaryText));
            OnPropertyChanged(nameof(CurrentExpirationText));
            OnPropertyChanged(nameof(CurrentPasswordText));
            OnPropertyChanged(nameof(CurrentViewsText));
        }

        private void BuildExpirationOptions(ServerStatusInfo status)
        {
            // The empty-key "keep current" entry always comes first and is the default selection.
            var options = new System.Collections.Generic.List<ExpirationOption>
            {
                new ExpirationOption(string.Empty, "Не изменять")
            };

            // Для администратора ограничение сервера на срок жизни не применяется
            TimeSpan? serverLimit = !_authService.CurrentUser.IsAdmin
                ? status?.MaxExpiration
                : null;

            // The default choices are filtered by the server's maximum expiration; an
            // administrator, or a failed status check, passes a null limit instead.
            options.AddRange(
                ExpirationOption.FilterByServerLimit(
                    ExpirationOption.CreateDefaults(),
                    serverLimit));

            // The collection is refilled in place because the property has no setter, and the view
            // observes this exact instance.
            ExpirationOptions.Clear();
            foreach (ExpirationOption item in options)
            {
                ExpirationOptions.Add(item);
            }

            // Resets the choice to "keep current", so reloading never leaves a pending expiration
            // change selected.
            SelectedExpiration = ExpirationOptions.Count > 0 ? ExpirationOptions[0] : null;
        }

        private async Task SaveAsync()
        {
            // Nothing can be compared before a load, so the save does nothing.
            if (_info == null)
            {
                return;
            }

            if (!TryBuildRequest(out ShareUpdateRequest request, out string validationError))
            {
                SetStatus(validationError, true);
                return;
            }

            // A valid form that differs in nothing from the snapshot produces an informational
            // message and no server call.
            if (!request.HasChanges)
            {
                SetStatus("Изменений нет — менять нечего.", false);
                return;
            }

            IsBusy = true;
            SetStatus("Сохранение настроек раздачи...", false);

            try
            {
                (bool success, string message) = await _apiService.UpdateShareAsync(_shareId, request);
                // The server message is shown either way; it is marked as an error exactly when
                // the update failed.
                SetStatus(message, !success);

                if (success)
                {
                    // `request.Name` is set only when the trimmed name differs from the loaded
                    // one, so this flags a real rename. Once set, it stays true for the life of
                    // the view model.
                    if (request.Name != null)
                    {
                        NameChanged = true;
                    }

                    // Fetching again makes `_info` the new baseline, so an immediate second save
                    // sees no changes.
                    await RefreshAfterChangeAsync();
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogException("Failed to save share " + _shareId, ex);
                SetStatus("Ошибка сохранения: " + ex.Message, true);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Проверяет введенные значения и собирает запрос на изменение раздачи
        /// </summary>
        private bool TryBuildRequest(out ShareUpdateRequest request, out string validationError)
        {
            // The request starts empty, and each block below adds a field only when its value
            // differs from the snapshot.
            request = new ShareUpdateRequest();
            validationError = string.Empty;

            string trimmedName = (Name ?? string.Empty).Trim();
            // Both sides are trimmed and compared ordinally, so "Photos " against "Photos" is not
            // a change, while a change in letter case is.
            if (!string.Equals(trimmedName, (_info.Name ?? string.Empty).Trim(), StringComparison.Ordinal))
            {
                // The 3–30 length rule applies only to a changed name, so a loaded 2-character
                // name can be kept as it is.
                if (trimmedName.Length < 3 || trimmedName.Length > 30)
                {
                    validationError = "Название раздачи должно содержать от 3 до 30 символов.";
                    return false;
                }

                request.Name = trimmedName;
            }

            string trimmedDescription = (Description ?? string.Empty).Trim();
            if (!string.Equals(trimmedDescription, (_info.Description ?? string.Empty).Trim(), StringComparison.Ordinal))
            {
                // An empty description is allowed; only the 512-character upper bound is enforced.
                if (trimmedDescription.Length > 512)
                {
                    validationError = "Описание не должно превышать 512 символов.";
                    return false;
                }

                request.Description = trimmedDescription;
            }

            if (SelectedExpiration != null && !SelectedExpiration.IsKeepCurrent)
            {
                request.Expiration = SelectedExpiration.Key;
            }

            // Removing the password takes priority: when it is checked, any text typed as a new
            // password is ignored.
            if (RemovePassword)
            {
                if (!_info.HasPassword)
                {
                    validationError = "У этой раздачи нет пароля, удалять нечего.";
                    return false;
                }

                request.RemovePassword = true;
            }
            else if (!string.IsNullOrEmpty(NewPassword))
            {
                // The password is not trimmed, so leading and trailing spaces count toward the
                // 3–30 length.
                if (NewPassword.Length < 3 || NewPassword.Length > 30)
                {
                    validationError = "Пароль должен содержать от 3 до 30 символов.";
                    return false;
                }

                request.NewPassword = NewPassword;
            }

            string trimmedMaxViews = (MaxViewsText ?? string.Empty).Trim();
            // The values are compared as text. A loaded 10 against the field "10" is no change,
            // but "010" differs, parses to 10 and is sent as a change.
            string currentMaxViews = _info.MaxViews.HasValue ? _info.MaxViews.Value.ToString() : string.Empty;

            if (!string.Equals(trimmedMaxViews, currentMaxViews, StringComparison.Ordinal))
            {
                if (trimmedMaxViews.Length == 0)
                {
                    // Пустое поле означает снятие лимита просмотров
                    request.ChangeMaxViews = true;
                    request.MaxViews = null;
                }
                else
                {
                    // `TryParse` rejects non-digits and values beyond the int range; zero and
                    // negative numbers are rejected by the check that follows.
                    if (int.TryParse(trimmedMaxViews, out int maxViews) && maxViews > 0)
                    {
                        request.ChangeMaxViews = true;
                        request.MaxViews = maxViews;
                    }
                    else
                    {
                        validationError = "Лимит просмотров должен быть целым числом больше нуля или пустым.";
                        return false;
                    }
                }
            }

            // Returns true even when nothing changed; the caller decides that by checking
            // `HasChanges`.
            return true;
        }

        private async Task ExpireAsync()
        {
            if (_info == null)
            {
                return;
            }

            string question = "Остановить раздачу «" + HeaderName + "»?\n\n"
                + "Ссылка перестанет открываться, а файлы будут удалены сервером при очистке.";

            // A modal dialog blocks here until it is answered, and only Yes continues.
            var confirm = System.Windows.MessageBox.Show(
                question,
                "Остановка раздачи",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);

            if (confirm != System.Windows.MessageBoxResult.Yes)
            {
                return;
            }

            IsBusy = true;
            SetStatus("Остановка раздачи...", false);

            try
            {
                (bool success, string message) = await _apiService.ExpireShareAsync(_shareId);
                SetStatus(message, !success);

                if (success)
                {
                    await RefreshAfterChangeAsync();
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogException("Failed to expire share " + _shareId, ex);
                SetStatus("Ошибка: " + ex.Message, true);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Called only after a successful server change. If the refresh fails, `Saved` still fires
        /// with the old snapshot, so listeners learn that something changed. Exceptions reach the
        /// caller's catch block.
        /// </summary>
        private async Task RefreshAfterChangeAsync()
        {
            (bool success, ShareManagementInfo info, _) = await _apiService.GetShareDetailsAsync(_shareId);

            if (success && info != null)
            {
                ApplyInfo(info);
                Saved?.Invoke(info);
            }
            else if (_info != null)
            {
                Saved?.Invoke(_info);
            }
        }

        /// <summary>
        /// Sets the text and the error flag together, so the view never shows a new message with
        /// the previous message's styling.
        /// </summary>
        private void SetStatus(string message, bool isError)
        {
            StatusMessage = message;
            IsStatusError = isError;
        }
    }
}
