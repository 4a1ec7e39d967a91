/*
 * Simulates sign-in, registration and sign-out entirely locally and keeps the resulting profile in
 * session.json under the user's application-data folder, restoring it when constructed. Each
 * successful login or registration, and every logout, replaces the whole current profile. It then
 * writes that profile through JsonHelper and only after that raises AuthStateChanged, so listeners
 * are notified of state that is already on disk. Token and refresh members answer only from the
 * in-memory profile. Credentials are checked only for presence and length and are never compared
 * against any stored value.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using GALDALIA.Share.Helper.Models;

namespace GALDALIA.Share.Helper.Services
{
    /// <summary>
    /// Улучшенная локальная имитационная реализация IAuthService для разработки и тестирования GUI без серверной части.
    /// </summary>
    public class MockAuthService : IAuthService
    {
        private readonly string _sessionFilePath;
        /// <summary>
        /// Never null once the constructor has run: the signed-out state is a profile with
        /// IsLoggedIn false, and every later assignment also creates a new profile.
        /// </summary>
        private UserProfile? _currentUser;

        public UserProfile? CurrentUser => _currentUser;
        public event EventHandler<UserProfile?>? AuthStateChanged;

        public Task RefreshProfileAsync() => Task.CompletedTask;
        /// <summary>
        /// Hands out the stored token only while signed in; forceRefresh has no effect here.
        /// </summary>
        public Task<string?> GetValidAccessTokenAsync(bool forceRefresh = false) => Task.FromResult(_currentUser?.IsLoggedIn == true ? _currentUser.AuthToken : null);
        /// <summary>
        /// The refresh succeeds exactly when a signed-in profile is held, so it cannot revive a
        /// signed-out session.
        /// </summary>
        public Task<bool> TryRefreshSessionAsync() => Task.FromResult(_currentUser?.IsLoggedIn == true);

        public MockAuthService()
        {
            var appDataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "GALDALIA.Share.Helper");
            _sessionFilePath = Path.Combine(appDataDir, "session.json");

            // A saved profile is used only if it says it is signed in, so a null result and a
            // stored signed-out profile both fall through to a fresh signed-out profile.
            var savedSession = JsonHelper.LoadFromFile<UserProfile>(_sessionFilePath);
            if (savedSession != null && savedSession.IsLoggedIn)
            {
                _currentUser = savedSession;
            }
            else
            {
                // Начальное состояние не авторизован
                _currentUser = new UserProfile { IsLoggedIn = false };
            }
        }

        public async Task<(bool Success, string Message)> LoginAsync(string usernameOrEmail, string password)
        {
            // The delay runs before validation, so rejected input also waits 800 ms.
            await Task.Delay(800); // Имитация сетевой задержки

            if (string.IsNullOrWhiteSpace(usernameOrEmail) || string.IsNullOrWhiteSpace(password))
            {
                return (false, "Пожалуйста, введите логин/email и пароль.");
            }

            // Login accepts 4 characters, while RegisterAsync demands 6.
            if (password.Length < 4)
            {
                return (false, "Пароль должен содержать не менее 4 символов.");
            }

            // Успешная имитация входа (любой корректный текст и длинный пароль проходят)
            string name = usernameOrEmail.Contains("@") ? usernameOrEmail.Split('@')[0] : usernameOrEmail;
            _currentUser = new UserProfile
            {
                IsLoggedIn = true,
                Username = name,
                Email = usernameOrEmail.Contains("@") ? usernameOrEmail : $"{name}@example.com",
                AuthToken = $"mock_jwt_token_{Guid.NewGuid():N}",
                UsedStorageBytes = 2_619_342_848L, // Занято 2.44 ГБ
                TotalStorageQuotaBytes = 16_106_127_360L, // Всего 15 ГБ
                PlanName = "Базовый (Бесплатный)"
            };

            // The profile is saved before the event fires, so a handler that reads the file sees
            // the new session.
            JsonHelper.SaveToFile(_sessionFilePath, _currentUser);
            AuthStateChanged?.Invoke(this, _currentUser);

            return (true, "Успешная авторизация!");
        }

        public async Task<(bool Success, string Message)> RegisterAsync(string username, string email, string password)
        {
            await Task.Delay(900); // Имитация сетевой задержки

            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
            {
                return (false, "Заполните все обязательные поля.");
            }

            // The check only looks for any '@' and any '.' anywhere, so "a.b@c" passes.
            if (!email.Contains("@") || !email.Contains("."))
            {
                return (false, "Укажите корректный адрес электронной почты.");
            }

            if (password.Length < 6)
            {
                return (false, "Пароль должен содержать минимум 6 символов.");
            }

            // При успешной регистрации сразу входим
            _currentUser = new UserProfile
            {
                IsLoggedIn = true,
                Username = username,
                Email = email,
                AuthToken = $"mock_jwt_token_{Guid.NewGuid():N}",
                UsedStorageBytes = 0L,
                TotalStorageQuotaBytes = 16_106_127_360L,
                PlanName = "Базовый (Бесплатный)"
            };

            // A successful registration signs the user in straight away, with zero used storage,
            // and is persisted and announced exactly like a login.
            JsonHelper.SaveToFile(_sessionFilePath, _currentUser);
            AuthStateChanged?.Invoke(this, _currentUser);

            return (true, "Аккаунт успешно создан и активирован!");
        }

        public void Logout()
        {
            // The signed-out profile is written to the file instead of deleting it; the next
            // constructor reads it and takes the signed-out branch.
            _currentUser = new UserProfile { IsLoggedIn = false };
            JsonHelper.SaveToFile(_sessionFilePath, _currentUser);
            AuthStateChanged?.Invoke(this, _currentUser);
        }
    }
}
