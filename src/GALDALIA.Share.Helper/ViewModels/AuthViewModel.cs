/*
 * Backs the profile tab. It forwards login, registration, logout and refresh to IAuthService and
 * reports results through StatusMessage and IsStatusError. Profile is read straight from the
 * service on every access, so the view learns of a new or cleared session only through the
 * AuthStateChanged handler, which re-raises the three profile-derived properties. LoginAsync and
 * RegisterAsync hold IsBusy around their await, and every command's can-execute check reads
 * IsBusy.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using GALDALIA.Share.Helper.Models;
using GALDALIA.Share.Helper.Services;

namespace GALDALIA.Share.Helper.ViewModels
{
    /// <summary>
    /// Вкладка «Профиль»: вход, регистрация, выход и данные аккаунта
    /// </summary>
    public class AuthViewModel : BaseViewModel
    {
        private readonly IAuthService _authService;

        private string _loginName = string.Empty;
        private string _regUsername = string.Empty;
        private string _regEmail = string.Empty;
        private string _statusMessage = string.Empty;
        private bool _isStatusError;
        private bool _isBusy;

        public AuthViewModel(IAuthService authService)
        {
            _authService = authService;
            // The sender and profile arguments are ignored; the handler only makes the bindings
            // read the service again.
            _authService.AuthStateChanged += (s, profile) => OnProfileChanged();

            LoginCommand = new RelayCommand(async () => await LoginAsync(), () => !IsBusy);
            RegisterCommand = new RelayCommand(async () => await RegisterAsync(), () => !IsBusy);
            LogoutCommand = new RelayCommand(Logout, () => !IsBusy);
            // Refresh goes straight to the service and does not touch IsBusy or StatusMessage, so
            // the other commands stay enabled and the status text stays unchanged.
            RefreshProfileCommand = new RelayCommand(async () => await _authService.RefreshProfileAsync(), () => !IsBusy);
        }

        /// <summary>
        /// Логин или email для входа
        /// </summary>
        public string LoginName
        {
            get => _loginName;
            set => SetField(ref _loginName, value);
        }

        /// <summary>
        /// Пароль входа (задаётся из PasswordBox окна)
        /// </summary>
        public string LoginPassword { get; set; } = string.Empty;

        public string RegUsername
        {
            get => _regUsername;
            set => SetField(ref _regUsername, value);
        }

        public string RegEmail
        {
            get => _regEmail;
            set => SetField(ref _regEmail, value);
        }

        /// <summary>
        /// Пароль регистрации (задаётся из PasswordBox окна)
        /// </summary>
        public string RegPassword { get; set; } = string.Empty;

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

        public bool IsBusy
        {
            get => _isBusy;
            set => SetField(ref _isBusy, value);
        }

        /// <summary>
        /// Nothing is cached here: each read returns the service's current object, which may be
        /// null.
        /// </summary>
        public UserProfile Profile => _authService.CurrentUser;

        /// <summary>
        /// The comparison with true makes a null Profile read as logged out.
        /// </summary>
        public bool IsLoggedIn => Profile?.IsLoggedIn == true;

        /// <summary>
        /// Занято из квоты: «1,5 ГБ из 15 ГБ»
        /// </summary>
        public string StorageText => Profile == null
            ? string.Empty
            : $"{SizeFormatter.Format(Profile.UsedStorageBytes)} из {SizeFormatter.Format(Profile.TotalStorageQuotaBytes)}";

        public ICommand LoginCommand { get; }

        public ICommand RegisterCommand { get; }

        public ICommand LogoutCommand { get; }

        public ICommand RefreshProfileCommand { get; }

        public async Task LoginAsync()
        {
            // IsBusy is set before the first await, so the commands' can-execute checks fail for
            // the whole request.
            IsBusy = true;
            SetStatus("Вход в аккаунт...", false);
            try
            {
                (bool success, string message) = await _authService.LoginAsync(LoginName, LoginPassword);
                // The service message is shown either way; a false Success marks it as an error.
                SetStatus(message, !success);
            }
            finally
            {
                // IsBusy is cleared even when the service call throws. The exception still
                // propagates, and the progress text stays shown.
                IsBusy = false;
            }
        }

        public async Task RegisterAsync()
        {
            IsBusy = true;
            SetStatus("Регистрация...", false);
            try
            {
                (bool success, string message) = await _authService.RegisterAsync(RegUsername, RegEmail, RegPassword);
                // This follows the LoginAsync pattern: the text comes from the service, and the
                // error flag is the negated Success.
                SetStatus(message, !success);
            }
            finally
            {
                IsBusy = false;
            }
        }

        public void Logout()
        {
            // Logout does not check IsBusy itself; only LogoutCommand does.
            _authService.Logout();
            SetStatus("Вы вышли из аккаунта.", false);
        }

        private void OnProfileChanged()
        {
            OnPropertyChanged(nameof(Profile));
            OnPropertyChanged(nameof(IsLoggedIn));
            OnPropertyChanged(nameof(StorageText));
        }

        private void SetStatus(string message, bool isError)
        {
            // The message and the error flag are set together, so a new message never keeps the
            // previous error flag.
            StatusMessage = message;
            IsStatusError = isError;
        }
    }
}
