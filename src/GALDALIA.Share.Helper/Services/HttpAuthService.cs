/*
 * Keeps one user's login session with a REST server: it signs in and signs up over HTTP, keeps the
 * access and refresh tokens in a JSON session file under the user's application data folder, and
 * keeps the access token fresh. The constructor restores the saved session, then refreshes it and
 * loads the profile on a background task, while a timer checks expiry every minute. Callers get a
 * usable token from GetValidAccessTokenAsync. Every token refresh goes through
 * TryRefreshSessionAsync, which a one-slot semaphore runs one at a time. Each change of session is
 * written to the file and raised through AuthStateChanged. Expiry is read locally from the JWT
 * payload's exp claim, without checking the signature.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using GALDALIA.Share.Helper.Models;

namespace GALDALIA.Share.Helper.Services
{
    /// <summary>
    /// Holds a single UserProfile as the current session. Login, registration and logout replace it
    /// with a new object, while refreshes and profile fetches change it in place, so a caller
    /// holding an older CurrentUser may stop seeing updates after a login or logout.
    /// </summary>
    public class HttpAuthService : IAuthService, IDisposable
    {
        private readonly ISettingsStorageService _settingsService;
        /// <summary>
        /// The path is fixed at construction. Each successful login, registration with token,
        /// refresh and profile refresh overwrites this file, and so does every logout.
        /// </summary>
        private readonly string _sessionFilePath;
        /// <summary>
        /// One client is reused for all requests. Once the 30-second timeout passes, SendAsync
        /// throws, and each caller's catch turns that into a failure result or a log line.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Never null once the constructor has run; a logged-out state is a profile with IsLoggedIn
        /// false, not null.
        /// </summary>
        private UserProfile _currentUser;
        /// <summary>
        /// Set only by Dispose and read by the timer callback, so ticks that fire after disposal do
        /// nothing.
        /// </summary>
        private bool _disposed;
        private readonly System.Threading.Timer _autoRefreshTimer;
        /// <summary>
        /// A count of 1 lets only one refresh request be in flight; later callers wait and can then
        /// reuse the token the first one obtained.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _refreshLock = new System.Threading.SemaphoreSlim(1, 1);

        public UserProfile CurrentUser => _currentUser;

        /// <summary>
        /// Raised after login, registration with token, successful refresh, profile refresh and
        /// logout. It can fire on a thread-pool thread (timer tick or the constructor's background
        /// task), so UI handlers must marshal to their own thread.
        /// </summary>
        public event EventHandler<UserProfile> AuthStateChanged;

        public HttpAuthService(ISettingsStorageService settingsService)
        {
            _settingsService = settingsService;

            var handler = new HttpClientHandler();
            _httpClient = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };

            string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GALDALIA.Share.Helper");
            _sessionFilePath = Path.Combine(appDataPath, "session.json");

            // A missing or unreadable file is expected to yield null, which falls to the
            // logged-out branch below.
            UserProfile loaded = JsonHelper.LoadFromFile<UserProfile>(_sessionFilePath);
            if (loaded != null && loaded.IsLoggedIn)
            {
                // The saved session is kept if either token is present; a session holding only a
                // refresh token can still obtain a new access token.
                if (!string.IsNullOrEmpty(loaded.AuthToken) || !string.IsNullOrEmpty(loaded.RefreshToken))
                {
                    // The loaded session becomes CurrentUser at once. The task below is not
                    // awaited, so the constructor returns before any refresh or profile fetch
                    // finishes.
                    _currentUser = loaded;
                    // Background initialization: do NOT block the constructor/UI thread with network requests.
                    Task.Run(async () =>
                    {
                        // An empty access token counts as expiring, so a session holding only a
                        // refresh token refreshes right away.
                        if (IsJwtTokenExpiringSoon(_currentUser.AuthToken, 30))
                        {
                            bool isRefreshed = await TryRefreshSessionAsync();
                            // A failed refresh alone does not end the session: if the old token
                            // still has between 0 and 30 seconds left it is kept, and the timer
                            // retries later.
                            if (!isRefreshed && IsJwtTokenExpired(_currentUser.AuthToken))
                            {
                                AppLogger.Log("[Auth] Saved session token is expired and refresh failed. Reverting to unauthenticated state.");
                                Logout();
                                return;
                            }
                        }
                        // Checked again because TryRefreshSessionAsync logs out on a 401 or 403
                        // reply, which leaves IsLoggedIn false and skips the profile fetch.
                        if (_currentUser.IsLoggedIn && !string.IsNullOrEmpty(_currentUser.AuthToken))
                        {
                            string baseUrl = GetNormalizedApiBaseUrl();
                            await FetchProfileInternalAsync(baseUrl, _currentUser.AuthToken);
                        }
                    });
                }
                else
                {
                    // A saved profile marked logged in but with both tokens empty is treated as no
                    // session.
                    _currentUser = new UserProfile { IsLoggedIn = false };
                }
            }
            else
            {
                _currentUser = new UserProfile { IsLoggedIn = false };
            }

            // Start periodic auto-refresh timer (checks every 60 seconds, triggers refresh if token expires within 180s)
            _autoRefreshTimer = new System.Threading.Timer(OnAutoRefreshTimerTick, null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(60));
        }

        /// <summary>
        /// The method is async void because the timer callback must return void. The try/catch
        /// keeps refresh exceptions from escaping, since an unhandled exception in an async void
        /// method ends the process.
        /// </summary>
        private async void OnAutoRefreshTimerTick(object? state)
        {
            if (_disposed) return;
            // A session without a refresh token has nothing to refresh with, so the access token
            // is simply left to expire.
            if (!_currentUser.IsLoggedIn || string.IsNullOrEmpty(_currentUser.RefreshToken)) return;

            try
            {
                if (IsJwtTokenExpiringSoon(_currentUser.AuthToken, 180))
                {
                    AppLogger.Log("[Auth] Token is near expiry. Proactively refreshing in background...");
                    await TryRefreshSessionAsync();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Log("[Auth] Background auto-refresh timer error: " + ex.Message);
            }
        }

        private string GetNormalizedApiBaseUrl()
        {
            // Settings are reloaded on every call, so a changed server URL applies to the next
            // request without a restart.
            AppSettings settings = _settingsService.LoadSettings();
            string url = string.IsNullOrWhiteSpace(settings.ServerUrl)
                ? "http://localhost:8080"
                : settings.ServerUrl.Trim().TrimEnd('/');

            if (!url.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
            {
                if (url.EndsWith("/api/v1", StringComparison.OrdinalIgnoreCase))
                {
                    url = url.Substring(0, url.Length - 3);
                }
                else
                {
                    url = url + "/api";
                }
            }
            return url;
        }

        /// <summary>
        /// Returns null when no one is logged in, when both tokens are empty, or when a refresh
        /// fails and the token has expired. With the default 30-second buffer, a token with 20
        /// seconds left triggers a refresh, and if that fails the still-valid old token is
        /// returned.
        /// </summary>
        public async Task<string?> GetValidAccessTokenAsync(bool forceRefresh = false)
        {
            if (!_currentUser.IsLoggedIn || (string.IsNullOrEmpty(_currentUser.AuthToken) && string.IsNullOrEmpty(_currentUser.RefreshToken)))
            {
                return null;
            }

            if (forceRefresh || IsJwtTokenExpiringSoon(_currentUser.AuthToken))
            {
                bool refreshed = await TryRefreshSessionAsync();
                if (!refreshed && IsJwtTokenExpired(_currentUser.AuthToken))
                {
                    return null;
                }
            }

            return _currentUser.AuthToken;
        }

        /// <summary>
        /// Posts the credentials, builds a session from the returned tokens, fills it from the
        /// profile endpoints, then saves and announces it. Every failure comes back as a message
        /// rather than an exception.
        /// </summary>
        public async Task<(bool Success, string Message)> LoginAsync(string usernameOrEmail, string password)
        {
            if (string.IsNullOrWhiteSpace(usernameOrEmail) || string.IsNullOrWhiteSpace(password))
            {
                return (false, "Пожалуйста, введите логин/email и пароль.");
            }

            try
            {
                string apiUrl = GetNormalizedApiBaseUrl();
                string url = apiUrl + "/auth/signIn";

                // The password is always sent; the identity goes under "email" when it contains
                // '@' and under "username" otherwise.
                var loginDict = new Dictionary<string, string>
                {
                    { "password", password }
                };
                if (usernameOrEmail.Contains("@"))
                {
                    loginDict["email"] = usernameOrEmail.Trim();
                }
                else
                {
                    loginDict["username"] = usernameOrEmail.Trim();
                }

                string jsonContent = JsonHelper.Serialize(loginDict);
                using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    request.Content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

                    // A non-success status does not throw here; only transport errors and timeouts
                    // reach the catch below.
                    HttpResponseMessage response = await _httpClient.SendAsync(request);
                    string responseBody = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        Dictionary<string, object>? dict = JsonHelper.DeserializeDictionary(responseBody);
                        string? accessToken = null;
                        // A successful status without a non-null accessToken is still treated as a
                        // failed login.
                        if (dict != null && dict.TryGetValue("accessToken", out object atObj) && atObj != null)
                        {
                            accessToken = atObj.ToString();
                        }

                        if (string.IsNullOrEmpty(accessToken))
                        {
                            return (false, "Сервер не вернул токен доступа.");
                        }

                        // The result may be empty when neither the body nor the cookies hold a
                        // refresh token. In that case the timer and TryRefreshSessionAsync skip
                        // this session, and it ends when the access token expires.
                        string extractedRefreshToken = ExtractRefreshToken(response, dict);

                        // These are placeholders until the profile fetch replaces them: the part
                        // before '@' as username, a synthesized "@local" email for plain
                        // usernames, and a default plan with a 15 GiB quota (16,106,127,360
                        // bytes). The profile must be set before the fetch, because the fetch
                        // writes into _currentUser and may call TryRefreshSessionAsync, which
                        // needs IsLoggedIn and the refresh token.
                        _currentUser = new UserProfile
                        {
                            IsLoggedIn = true,
                            AuthToken = accessToken,
                            RefreshToken = extractedRefreshToken,
                            Username = usernameOrEmail.Contains("@") ? usernameOrEmail.Split('@')[0] : usernameOrEmail,
                            Email = usernameOrEmail.Contains("@") ? usernameOrEmail : usernameOrEmail + "@local",
                            PlanName = "Базовый (Бесплатный)",
                            TotalStorageQuotaBytes = 15L * 1024 * 1024 * 1024
                        };

                        // Fetch updated profile using helper wrapper
                        await FetchProfileInternalAsync(apiUrl, accessToken);

                        // Saved after the fetch so the file holds the server's profile data rather
                        // than the placeholders.
                        JsonHelper.SaveToFile(_sessionFilePath, _currentUser);
                        AuthStateChanged?.Invoke(this, _currentUser);

                        return (true, "Успешная авторизация!");
                    }
                    else
                    {
                        // The server's "message" is preferred; the fixed text is used only when
                        // the body has none.
                        string errorMsg = ExtractErrorMessage(responseBody, "Неверный логин или пароль.");
                        return (false, errorMsg);
                    }
                }
            }
            catch (Exception ex)
            {
                return (false, "Ошибка подключения к серверу: " + ex.Message);
            }
        }

        /// <summary>
        /// Checks the input locally first, then posts it. A success has three outcomes: email
        /// verification is pending, the server returns a token and the user is logged in, or the
        /// account exists but the user must sign in.
        /// </summary>
        public async Task<(bool Success, string Message)> RegisterAsync(string username, string email, string password)
        {
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
            {
                return (false, "Заполните все обязательные поля.");
            }
            // A loose check: any text containing both '@' and '.' passes.
            if (!email.Contains("@") || !email.Contains("."))
            {
                return (false, "Укажите корректный адрес электронной почты.");
            }
            // Length counts UTF-16 characters, not bytes.
            if (password.Length < 8)
            {
                return (false, "Пароль должен содержать минимум 8 символов.");
            }

            try
            {
                string apiUrl = GetNormalizedApiBaseUrl();
                string url = apiUrl + "/auth/signUp";

                string jsonContent = JsonHelper.Serialize(new Dictionary<string, string>
                {
                    { "username", username.Trim() },
                    { "email", email.Trim() },
                    { "password", password }
                });

                using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    request.Content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

                    HttpResponseMessage response = await _httpClient.SendAsync(request);
                    string responseBody = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        Dictionary<string, object>? dict = JsonHelper.DeserializeDictionary(responseBody);
                        // Only a deserialized bool true matches; a string "true" would not, and
                        // the code goes on to the token check.
                        if (dict != null && 
                            dict.TryGetValue("verificationRequired", out object vr) && 
                            vr is bool bvr && bvr)
                        {
                            return (true, "Регистрация успешна! На ваш email отправлена ссылка для активации аккаунта.");
                        }

                        string? accessToken = null;
                        if (dict != null && dict.TryGetValue("accessToken", out object atObj))
                        {
                            accessToken = atObj?.ToString();
                        }

                        if (!string.IsNullOrEmpty(accessToken))
                        {
                            string extractedRefreshToken = ExtractRefreshToken(response, dict);
                            
                            // Unlike login, the username and email are stored as typed, untrimmed,
                            // until the profile fetch overwrites them.
                            _currentUser = new UserProfile
                            {
                                IsLoggedIn = true,
                                AuthToken = accessToken,
                                RefreshToken = extractedRefreshToken,
                                Username = username,
                                Email = email,
                                PlanName = "Базовый (Бесплатный)",
                                TotalStorageQuotaBytes = 15L * 1024 * 1024 * 1024
                            };

                            await FetchProfileInternalAsync(apiUrl, accessToken);
                            JsonHelper.SaveToFile(_sessionFilePath, _currentUser);
                            AuthStateChanged?.Invoke(this, _currentUser);

                            return (true, "Аккаунт успешно создан и активирован!");
                        }
                        else
                        {
                            // Success with no token means the account was created but no session
                            // was started.
                            return (true, "Регистрация выполнена успешно. Теперь вы можете войти в аккаунт.");
                        }
                    }
                    else
                    {
                        string errorMsg = ExtractErrorMessage(responseBody, "Ошибка регистрации.");
                        return (false, errorMsg);
                    }
                }
            }
            catch (Exception ex)
            {
                return (false, "Ошибка подключения к серверу: " + ex.Message);
            }
        }

        /// <summary>
        /// Gets a valid token (refreshing if needed), reloads the profile, then saves and announces
        /// it. FetchProfileInternalAsync catches its own errors, so the save and the event still
        /// run with the cached data after a failed fetch.
        /// </summary>
        public async Task RefreshProfileAsync()
        {
            if (!_currentUser.IsLoggedIn) return;

            string? validToken = await GetValidAccessTokenAsync();
            if (string.IsNullOrEmpty(validToken)) return;

            try
            {
                string apiUrl = GetNormalizedApiBaseUrl();
                await FetchProfileInternalAsync(apiUrl, validToken!);

                JsonHelper.SaveToFile(_sessionFilePath, _currentUser);
                AuthStateChanged?.Invoke(this, _currentUser);
            }
            catch { /* silently skip on manual refresh, keep cached data */ }
        }

        /// <summary>
        /// Tries /helper/profile first. On a 401 it refreshes once and retries with the new token;
        /// any other failure falls through to /users/me, which follows the same retry pattern.
        /// Errors are logged and never thrown, so callers keep whatever profile data they already
        /// had.
        /// </summary>
        private async Task FetchProfileInternalAsync(string apiUrl, string accessToken)
        {
            try
            {
                // 1. Try /helper/profile first
                using (var req = new HttpRequestMessage(HttpMethod.Get, apiUrl + "/helper/profile"))
                {
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                    HttpResponseMessage r = await _httpClient.SendAsync(req);
                    if (r.IsSuccessStatusCode)
                    {
                        string json = await r.Content.ReadAsStringAsync();
                        ParseProfileData(json);
                        return;
                    }
                    else if (r.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        AppLogger.Log("[Auth] /helper/profile returned 401. Trying to refresh token...");
                        bool refreshed = await TryRefreshSessionAsync();
                        // The retry happens only if the refresh really produced a different token;
                        // resending the same token would just repeat the 401.
                        if (refreshed && !string.IsNullOrEmpty(_currentUser.AuthToken) && _currentUser.AuthToken != accessToken)
                        {
                            using (var retryReq = new HttpRequestMessage(HttpMethod.Get, apiUrl + "/helper/profile"))
                            {
                                retryReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _currentUser.AuthToken);
                                HttpResponseMessage retryResp = await _httpClient.SendAsync(retryReq);
                                if (retryResp.IsSuccessStatusCode)
                                {
                                    string json = await retryResp.Content.ReadAsStringAsync();
                                    ParseProfileData(json);
                                    return;
                                }
                            }
                        }
                    }
                }

                // 2. Fallback to /users/me if /helper/profile fails
                string currentTok = string.IsNullOrEmpty(_currentUser.AuthToken) ? accessToken : _currentUser.AuthToken;
                // Uses the latest token, because a refresh in the first step may already have
                // replaced the one passed in.
                using (var reqMe = new HttpRequestMessage(HttpMethod.Get, apiUrl + "/users/me"))
                {
                    reqMe.Headers.Authorization = new AuthenticationHeaderValue("Bearer", currentTok);
                    HttpResponseMessage rMe = await _httpClient.SendAsync(reqMe);
                    if (rMe.IsSuccessStatusCode)
                    {
                        string json = await rMe.Content.ReadAsStringAsync();
                        // Statuses other than success and 401 are ignored, which leaves the
                        // placeholder or cached values in place.
                        ParseProfileData(json);
                    }
                    else if (rMe.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        AppLogger.Log("[Auth] /users/me returned 401. Trying to refresh token...");
                        bool refreshed = await TryRefreshSessionAsync();
                        if (refreshed && !string.IsNullOrEmpty(_currentUser.AuthToken) && _currentUser.AuthToken != currentTok)
                        {
                            using (var retryReq = new HttpRequestMessage(HttpMethod.Get, apiUrl + "/users/me"))
                            {
                                retryReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _currentUser.AuthToken);
                                HttpResponseMessage retryResp = await _httpClient.SendAsync(retryReq);
                                if (retryResp.IsSuccessStatusCode)
                                {
                                    string json = await retryResp.Content.ReadAsStringAsync();
                                    ParseProfileData(json);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Log("[Auth] FetchProfileInternalAsync error: " + ex.Message);
            }
        }

        /// <summary>
        /// Overwrites only the fields present in the reply and leaves missing keys untouched.
        /// Values go through ToString, so a JSON number and a numeric string are read alike, while
        /// a fractional value such as "1.5" fails long.TryParse and is skipped.
        /// </summary>
        private void ParseProfileData(string json)
        {
            Dictionary<string, object>? dict = JsonHelper.DeserializeDictionary(json);
            if (dict != null)
            {
                if (dict.TryGetValue("username", out object unObj) && unObj != null) _currentUser.Username = unObj.ToString();
                if (dict.TryGetValue("email", out object eObj) && eObj != null) _currentUser.Email = eObj.ToString();
                if (dict.TryGetValue("planName", out object pObj) && pObj != null) _currentUser.PlanName = pObj.ToString();
                if (dict.TryGetValue("isAdmin", out object aObj) && aObj != null)
                {
                    // bool.TryParse accepts "True" or "true", which covers a boxed bool's
                    // ToString.
                    if (bool.TryParse(aObj.ToString(), out bool adminVal)) _currentUser.IsAdmin = adminVal;
                }
                // "usedStorageBytes" takes precedence; "usedStorage" is read only when the first
                // key is absent.
                if (dict.TryGetValue("usedStorageBytes", out object usObj) && usObj != null)
                {
                    if (long.TryParse(usObj.ToString(), out long usVal)) _currentUser.UsedStorageBytes = usVal;
                }
                else if (dict.TryGetValue("usedStorage", out object uStObj) && uStObj != null)
                {
                    if (long.TryParse(uStObj.ToString(), out long uStVal)) _currentUser.UsedStorageBytes = uStVal;
                }

                if (dict.TryGetValue("totalStorageQuotaBytes", out object tqObj) && tqObj != null)
                {
                    // Only positive quotas are accepted, so a zero or negative value never
                    // replaces the 15 GiB default.
                    if (long.TryParse(tqObj.ToString(), out long tqVal) && tqVal > 0) _currentUser.TotalStorageQuotaBytes = tqVal;
                }
                else if (dict.TryGetValue("storageQuotaLimit", out object slObj) && slObj != null)
                {
                    if (long.TryParse(slObj.ToString(), out long slVal) && slVal > 0) _currentUser.TotalStorageQuotaBytes = slVal;
                }

                if (dict.TryGetValue("activeSharesCount", out object asObj) && asObj != null)
                {
                    if (int.TryParse(asObj.ToString(), out int asVal)) _currentUser.ActiveSharesCount = asVal;
                }
            }
        }

        /// <summary>
        /// Exchanges the refresh token for a new access token, one call at a time. The token is
        /// read before waiting on the lock. If another caller changed it during the wait and the
        /// new one has over 60 seconds left, this call returns true without a request. For example,
        /// two callers both see token A; the first refreshes to B, then the second wakes, sees B
        /// with hours left, and returns.
        /// </summary>
        public async Task<bool> TryRefreshSessionAsync()
        {
            // This check runs before the lock, so a session with nothing to refresh never waits on
            // it.
            if (!_currentUser.IsLoggedIn || string.IsNullOrEmpty(_currentUser.RefreshToken)) return false;

            string tokenBeforeWait = _currentUser.AuthToken;
            await _refreshLock.WaitAsync();
            try
            {
                if (_currentUser.AuthToken != tokenBeforeWait && !IsJwtTokenExpiringSoon(_currentUser.AuthToken, 60))
                {
                    return true;
                }

                string apiUrl = GetNormalizedApiBaseUrl();
                string url = apiUrl + "/auth/token";
                // The reference is captured so the check after the request can tell whether a
                // logout or login replaced the session meanwhile.
                UserProfile user = _currentUser;

                using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    // The refresh token is sent both as a cookie and in the JSON body, so the
                    // server finds it whichever place it reads.
                    request.Headers.Add("Cookie", "refresh_token=" + _currentUser.RefreshToken);
                    string jsonContent = JsonHelper.Serialize(new Dictionary<string, string>
                    {
                        { "refreshToken", _currentUser.RefreshToken }
                    });
                    request.Content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

                    HttpResponseMessage response = await _httpClient.SendAsync(request);
                    string responseBody = await response.Content.ReadAsStringAsync();

                    // Пока шёл запрос, пользователь вышел или вошёл заново: ответ относится к прежней сессии
                    if (user != _currentUser) return false;

                    // A success status without an accessToken falls through to return false and
                    // does not log out.
                    if (response.IsSuccessStatusCode)
                    {
                        Dictionary<string, object>? dict = JsonHelper.DeserializeDictionary(responseBody);
                        string? accessToken = null;
                        if (dict != null && dict.TryGetValue("accessToken", out object atObj) && atObj != null)
                        {
                            accessToken = atObj.ToString();
                        }

                        if (!string.IsNullOrEmpty(accessToken))
                        {
                            // The profile is changed in place, so anyone holding the same object
                            // sees the new token.
                            _currentUser.AuthToken = accessToken!;
                            _currentUser.IsLoggedIn = true;
                            string extracted = ExtractRefreshToken(response, dict);
                            // The old refresh token is kept when the server does not send a new
                            // one.
                            if (!string.IsNullOrEmpty(extracted))
                            {
                                _currentUser.RefreshToken = extracted;
                            }

                            JsonHelper.SaveToFile(_sessionFilePath, _currentUser);
                            AuthStateChanged?.Invoke(this, _currentUser);
                            AppLogger.Log("[Auth] Successfully refreshed auth token.");
                            return true;
                        }
                    }
                    else
                    {
                        AppLogger.Log($"[Auth] Token refresh failed (status {(int)response.StatusCode}): {responseBody}");
                        // Only 401 and 403 end the session. Other statuses and network errors keep
                        // it, so the timer or the next caller can try again.
                        if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                        {
                            AppLogger.Log("[Auth] Refresh token has expired or been revoked. Logging out user.");
                            Logout();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Log("[Auth] TryRefreshSessionAsync error: " + ex.Message);
            }
            finally
            {
                // Released on every path, including the early returns inside the try, because
                // finally always runs.
                _refreshLock.Release();
            }
            return false;
        }

        /// <summary>
        /// Checks the body's refreshToken first, then the Set-Cookie headers, splitting each header
        /// into attributes on ';' and each attribute into name and value on '='. For example,
        /// "refresh_token=abc; Path=/; HttpOnly" yields "abc". Returns an empty string when neither
        /// source has the token.
        /// </summary>
        private static string ExtractRefreshToken(HttpResponseMessage response, Dictionary<string, object>? bodyDict)
        {
            if (bodyDict != null && bodyDict.TryGetValue("refreshToken", out object rtObj) && rtObj != null)
            {
                string rt = rtObj.ToString();
                if (!string.IsNullOrWhiteSpace(rt))
                {
                    return rt;
                }
            }

            if (response.Headers.TryGetValues("Set-Cookie", out IEnumerable<string>? setCookieHeaders))
            {
                foreach (string cookieHeader in setCookieHeaders)
                {
                    string[] tokens = cookieHeader.Split(';');
                    foreach (string token in tokens)
                    {
                        string[] kv = token.Trim().Split('=');
                        if (kv.Length == 2 && string.Equals(kv[0].Trim(), "refresh_token", StringComparison.OrdinalIgnoreCase))
                        {
                            return kv[1].Trim();
                        }
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Decodes the middle JWT segment from base64url to standard base64 and reads its exp
        /// claim, with no signature check. Returns true when now is at or past exp minus the
        /// buffer: with exp 1000 and buffer 30, it is true from second 970 on. Any token that
        /// cannot be read counts as expiring, which pushes callers to refresh.
        /// </summary>
        public static bool IsJwtTokenExpiringSoon(string token, int bufferSeconds = 30)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return true;
            }

            try
            {
                string[] tokenParts = token.Split('.');
                if (tokenParts.Length < 2)
                {
                    return true;
                }

                string payload = tokenParts[1].Replace('-', '+').Replace('_', '/');
                // The payload is padded to a multiple of 4: a length of 10 (remainder 2) gets
                // "==", and a remainder of 3 gets "=". A remainder of 1 is left as is, so
                // FromBase64String throws, and the catch turns that into true.
                int mod = payload.Length % 4;
                switch (mod)
                {
                    case 2: payload += "=="; break;
                    case 3: payload += "="; break;
                }

                byte[] bytes = Convert.FromBase64String(payload);
                string jsonStr = Encoding.UTF8.GetString(bytes);
                Dictionary<string, object>? payloadDict = JsonHelper.DeserializeDictionary(jsonStr);

                if (payloadDict != null && payloadDict.TryGetValue("exp", out object expObj) && expObj != null)
                {
                    if (long.TryParse(expObj.ToString(), out long expUnix))
                    {
                        long nowUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                        return nowUnix >= (expUnix - bufferSeconds);
                    }
                }
            }
            catch { }

            // Reached on a missing or unparsable exp, or after any decode error.
            return true;
        }

        /// <summary>
        /// With a zero buffer, this is true once the current time reaches exp.
        /// </summary>
        public static bool IsJwtTokenExpired(string token)
        {
            return IsJwtTokenExpiringSoon(token, 0);
        }

        /// <summary>
        /// Logs out locally only; no server request is made. The file is overwritten with a
        /// logged-out profile, which drops the stored tokens. Because the profile object is
        /// replaced, an in-flight refresh detects that its session is gone and discards its reply.
        /// </summary>
        public void Logout()
        {
            _currentUser = new UserProfile { IsLoggedIn = false };
            JsonHelper.SaveToFile(_sessionFilePath, _currentUser);
            AuthStateChanged?.Invoke(this, _currentUser);
        }

        /// <summary>
        /// Reads "message" from a JSON error body. When the deserialized value is a non-empty
        /// ArrayList, its items are joined, so ["a","b"] gives "a; b"; any other value is returned
        /// via ToString. An empty body, a missing key or a parse error returns the fallback.
        /// </summary>
        private static string ExtractErrorMessage(string responseBody, string fallback)
        {
            if (string.IsNullOrWhiteSpace(responseBody)) return fallback;
            try
            {
                Dictionary<string, object>? dict = JsonHelper.DeserializeDictionary(responseBody);
                if (dict != null && dict.TryGetValue("message", out object msgObj) && msgObj != null)
                {
                    if (msgObj is ArrayList arr && arr.Count > 0)
                    {
                        return string.Join("; ", arr.ToArray());
                    }
                    return msgObj.ToString();
                }
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// A second call does nothing. The timer is disposed first, so no new ticks start; the
        /// constructor's background task is not cancelled.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                _autoRefreshTimer?.Dispose();
                _refreshLock?.Dispose();
                _httpClient?.Dispose();
            }
        }
    }
}
