/*
 * Connects a desktop helper to a share server's HTTP API. It builds the API and web base addresses
 * from the stored ServerUrl setting, checks server status by trying three endpoints in turn, and
 * lists, deletes, reads, edits and stops the signed-in user's shares. Operations that need an
 * owner first require a logged-in user and a non-empty access token, then go through
 * SendAuthorizedAsync, which attaches the bearer token and retries once after a session refresh on
 * 401. JSON replies are turned into loose dictionaries by JsonHelper and read key by key with
 * tolerant parsing, so a missing or mistyped field leaves the model's default. Public methods
 * return tuples holding a success flag and a user-facing message, and exceptions inside their try
 * blocks become such messages rather than propagating.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using GALDALIA.Share.Helper.Models;

namespace GALDALIA.Share.Helper.Services
{
    /// <summary>
    /// Holds one HttpClient for the service's lifetime, and every request goes through it, so the
    /// 15-second timeout set in the constructor applies to each single request.
    /// </summary>
    public class WebShareApiService : IWebShareApiService
    {
        /// <summary>
        /// Read again on every URL build, so a changed ServerUrl takes effect on the next call
        /// without recreating the service.
        /// </summary>
        private readonly ISettingsStorageService _settingsService;
        /// <summary>
        /// Supplies the login state, the current access token and the session refresh used before
        /// and during authorized requests.
        /// </summary>
        private readonly IAuthService _authService;
        /// <summary>
        /// Shared by every request here; no default headers are set on it, so the bearer token is
        /// attached per request message instead.
        /// </summary>
        private readonly HttpClient _httpClient;

        public WebShareApiService(ISettingsStorageService settingsService, IAuthService authService)
        {
            _settingsService = settingsService;
            _authService = authService;
            // A plain handler with default settings; the client built on it times out each request
            // after 15 seconds, so CheckServerStatusAsync can wait about 45 seconds in total when
            // all three of its probes hang.
            var handler = new HttpClientHandler();
            _httpClient = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(15)
            };
        }

        /// <summary>
        /// Normalizes the configured address so it always ends in "/api", which every endpoint path
        /// below is appended to.
        /// </summary>
        public string GetApiBaseUrl()
        {
            var settings = _settingsService.LoadSettings();
            string baseUrl = string.IsNullOrWhiteSpace(settings.ServerUrl)
                ? "http://localhost:8080"
                : settings.ServerUrl.Trim().TrimEnd('/');

            // The suffix checks ignore case, so "/API" counts as already present and is kept as
            // written.
            if (!baseUrl.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
            {
                if (baseUrl.EndsWith("/api/v1", StringComparison.OrdinalIgnoreCase))
                {
                    baseUrl = baseUrl.Substring(0, baseUrl.Length - 3);
                }
                else
                {
                    baseUrl += "/api";
                }
            }

            return baseUrl.TrimEnd('/');
        }

        /// <summary>Базовый адрес веб-интерфейса: настроенный ServerUrl без суффикса /api — именно по нему строятся ссылки вида {WebBase}/share/{id}.</summary>
        public string GetWebBaseUrl()
        {
            // Uses the same blank fallback and trimming as GetApiBaseUrl, so both addresses come
            // from the same cleaned ServerUrl.
            var settings = _settingsService.LoadSettings();
            string baseUrl = string.IsNullOrWhiteSpace(settings.ServerUrl)
                ? "http://localhost:8080"
                : settings.ServerUrl.Trim().TrimEnd('/');

            if (baseUrl.EndsWith("/api/v1", StringComparison.OrdinalIgnoreCase))
                return baseUrl.Substring(0, baseUrl.Length - 7).TrimEnd('/');
            if (baseUrl.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
                return baseUrl.Substring(0, baseUrl.Length - 4).TrimEnd('/');
            return baseUrl;
        }

        /// <summary>
        /// Tries three endpoints in a fixed order and returns on the first 2xx reply. Each probe
        /// has its own empty catch, so a timeout or refused connection on one probe just moves on
        /// to the next.
        /// </summary>
        public async Task<(bool Success, ServerStatusInfo ServerInfo, string Message)> CheckServerStatusAsync()
        {
            try
            {
                // Only this call sits outside the per-probe catches, so a failure while loading
                // settings reaches the outer handler and its "connection error" message.
                string apiUrl = GetApiBaseUrl();

                // 1. Пинг Helper API
                string pingUrl = $"{apiUrl}/helper/ping";
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, pingUrl);
                    var response = await _httpClient.SendAsync(request);
                    // A non-success status is not an error here; control falls through to the
                    // configuration probe.
                    if (response.IsSuccessStatusCode)
                    {
                        var json = await response.Content.ReadAsStringAsync();
                        // A body that is not a JSON object leaves dict null, and the probe still
                        // reports success with an empty ServerStatusInfo.
                        var dict = JsonHelper.DeserializeDictionary(json);
                        var serverInfo = new ServerStatusInfo();
                        if (dict != null)
                        {
                            if (dict.TryGetValue("status", out var status) && status != null) serverInfo.Status = status.ToString();
                            if (dict.TryGetValue("version", out var version) && version != null) serverInfo.Version = version.ToString();
                            if (dict.TryGetValue("appName", out var appName) && appName != null) serverInfo.AppName = appName.ToString();
                            if (dict.TryGetValue("appUrl", out var appUrl) && appUrl != null) serverInfo.AppUrl = appUrl.ToString();
                            if (dict.TryGetValue("maxShareSize", out var maxShareSize) && maxShareSize != null) serverInfo.MaxShareSize = maxShareSize.ToString();
                            // The "is bool" patterns accept only real JSON booleans, so a string
                            // "true" under these keys is ignored. The numeric chunkSize, by
                            // contrast, is parsed from its text and so accepts a number or a
                            // numeric string.
                            if (dict.TryGetValue("allowRegistration", out var allowReg) && allowReg is bool b1) serverInfo.AllowRegistration = b1;
                            if (dict.TryGetValue("allowAnonymous", out var allowAnon) && allowAnon is bool b2) serverInfo.AllowAnonymous = b2;
                            if (dict.TryGetValue("chunkSize", out var chunk) && chunk != null && int.TryParse(chunk.ToString(), out int cInt)) serverInfo.ChunkSize = cInt;

                            // maxExpiration is read only when it comes back as a nested dictionary
                            // with "value" and "unit". Any other shape leaves both expiration
                            // fields unset.
                            if (dict.TryGetValue("maxExpiration", out var maxExp))
                            {
                                if (maxExp is Dictionary<string, object> expDict)
                                {
                                    if (expDict.TryGetValue("value", out var expVal) && expVal != null && int.TryParse(expVal.ToString(), out int vInt)) serverInfo.MaxExpirationValue = vInt;
                                    if (expDict.TryGetValue("unit", out var expUnit) && expUnit != null) serverInfo.MaxExpirationUnit = expUnit.ToString();
                                }
                            }
                        }
                        return (true, serverInfo, "Сервер онлайн и доступен.");
                    }
                }
                catch { }

                // 2. Резервный публичный эндпоинт конфигурации
                try
                {
                    // Second probe. It reads a list of key/value configuration entries and fills
                    // in only the fields it recognizes.
                    string configsUrl = apiUrl + "/configs";
                    using var request = new HttpRequestMessage(HttpMethod.Get, configsUrl);
                    var response = await _httpClient.SendAsync(request);
                    if (response.IsSuccessStatusCode)
                    {
                        var json = await response.Content.ReadAsStringAsync();
                        var arr = JsonHelper.DeserializeList(json);
                        // Status, version and name are preset because this endpoint may not report
                        // them; a "general.appName" entry below can still replace the name.
                        var serverInfo = new ServerStatusInfo { Status = "ok", Version = "2.x", AppName = "GALDALIA.Share" };
                        if (arr != null)
                        {
                            foreach (var item in arr)
                            {
                                if (item is Dictionary<string, object> dict)
                                {
                                    if (dict.TryGetValue("key", out var keyObj) && keyObj != null)
                                    {
                                        string key = keyObj.ToString();
                                        object valObj = null;
                                        // A non-null "value" wins over "defaultValue", so the
                                        // server's effective setting is preferred to its default.
                                        if (dict.TryGetValue("value", out var cVal) && cVal != null) valObj = cVal;
                                        else if (dict.TryGetValue("defaultValue", out var dVal) && dVal != null) valObj = dVal;
                                        if (valObj != null)
                                        {
                                            // Boolean entries are read through bool.TryParse on
                                            // their text form, so both a JSON true (text "True")
                                            // and the string "true" are accepted. Values that fail
                                            // to parse leave the field as it was.
                                            if (key == "general.appName") serverInfo.AppName = valObj.ToString();
                                            else if (key == "general.appUrl") serverInfo.AppUrl = valObj.ToString();
                                            else if (key == "security.allowRegistration" && bool.TryParse(valObj.ToString(), out bool b)) serverInfo.AllowRegistration = b;
                                            else if (key == "security.allowUnauthenticatedShares" && bool.TryParse(valObj.ToString(), out bool b2)) serverInfo.AllowAnonymous = b2;
                                            else if (key == "share.maxSize") serverInfo.MaxShareSize = valObj.ToString();
                                            else if (key == "share.chunkSize" && int.TryParse(valObj.ToString(), out int cInt)) serverInfo.ChunkSize = cInt;
                                        }
                                    }
                                }
                            }
                        }
                        return (true, serverInfo, "Сервер онлайн и доступен.");
                    }
                }
                catch { }

                // 3. Резервный публичный эндпоинт здоровья
                try
                {
                    // Last probe. It only proves the server answers, so fixed status, version and
                    // name values are returned without reading the body.
                    string healthUrl = apiUrl + "/health";
                    using var request = new HttpRequestMessage(HttpMethod.Get, healthUrl);
                    var response = await _httpClient.SendAsync(request);
                    if (response.IsSuccessStatusCode)
                    {
                        return (true, new ServerStatusInfo { Status = "ok", Version = "2.0", AppName = "GALDALIA.Share" }, "Сервер онлайн и доступен.");
                    }
                }
                catch { }

                // Reached only when none of the three probes got a 2xx reply.
                return (false, null, "Сервер недоступен или вернул ошибку при запросе статуса.");
            }
            catch (Exception ex)
            {
                return (false, null, $"Ошибка подключения к серверу: {ex.Message}");
            }
        }

        /// <summary>
        /// The list is created first so every return, including failures, gives the caller a
        /// non-null, possibly empty collection.
        /// </summary>
        public async Task<(bool Success, List<RemoteShareItem> Shares, string Message)> GetRemoteSharesAsync()
        {
            var shares = new List<RemoteShareItem>();

            // Both the login flag and a usable token must be present; a logged-in state whose
            // token cannot be obtained gets the same sign-in message.
            if (!_authService.CurrentUser.IsLoggedIn)
            {
                return (false, shares, "Для просмотра серверных раздач необходимо войти в аккаунт.");
            }

            string accessToken = await _authService.GetValidAccessTokenAsync(false);
            if (string.IsNullOrEmpty(accessToken))
            {
                return (false, shares, "Для просмотра серверных раздач необходимо войти в аккаунт.");
            }

            try
            {
                string apiUrl = GetApiBaseUrl();
                string reqUrl = apiUrl + "/helper/shares";

                // A 401 here has already gone through one refresh-and-retry inside
                // SendAuthorizedAsync, so the Unauthorized branch below means the session could
                // not be renewed.
                using var response = await SendAuthorizedAsync(
                    () => new HttpRequestMessage(HttpMethod.Get, reqUrl),
                    "GetRemoteShares");
                    if (response.IsSuccessStatusCode)
                    {
                        var json = await response.Content.ReadAsStringAsync();
                        // Elements that are not JSON objects are skipped. Fields that are missing
                        // or fail to parse keep the RemoteShareItem defaults instead of dropping
                        // the item.
                        var listObj = JsonHelper.DeserializeList(json);
                        if (listObj != null)
                        {
                            foreach (var itemObj in listObj)
                            {
                                if (itemObj is Dictionary<string, object> dict)
                                {
                                    var share = new RemoteShareItem();
                                    if (dict.TryGetValue("id", out var id) && id != null) share.Id = id.ToString();
                                    if (dict.TryGetValue("name", out var name) && name != null) share.Name = name.ToString();
                                    if (dict.TryGetValue("size", out var size) && size != null && long.TryParse(size.ToString(), out long sInt)) share.Size = sInt;
                                    if (dict.TryGetValue("fileCount", out var fc) && fc != null && int.TryParse(fc.ToString(), out int fInt)) share.FileCount = fInt;
                                    if (dict.TryGetValue("shareUrl", out var url) && url != null) share.ShareUrl = url.ToString();
                                    if (dict.TryGetValue("views", out var viewsObj) && viewsObj != null && int.TryParse(viewsObj.ToString(), out int vInt)) share.Views = vInt;
                                    if (dict.TryGetValue("isZipReady", out var zipReadyObj) && zipReadyObj is bool b1) share.IsZipReady = b1;

                                    if (dict.TryGetValue("description", out var descObj) && descObj != null) share.Description = descObj.ToString();
                                    if (dict.TryGetValue("hasPassword", out var hasPassObj) && hasPassObj is bool b2) share.HasPassword = b2;
                                    // Only positive limits are stored, so 0 or a negative maxViews
                                    // from the server leaves MaxViews at its default, which
                                    // callers can treat as "no limit".
                                    if (dict.TryGetValue("maxViews", out var maxViewsObj) && maxViewsObj != null && int.TryParse(maxViewsObj.ToString(), out int mvInt) && mvInt > 0) share.MaxViews = mvInt;
                                    // DateTime.TryParse follows the current culture's rules; an
                                    // unparseable date leaves CreatedAt or Expiration at its
                                    // default.
                                    if (dict.TryGetValue("createdAt", out var createdObj) && createdObj != null && DateTime.TryParse(createdObj.ToString(), out DateTime cDt)) share.CreatedAt = cDt;
                                    if (dict.TryGetValue("expiration", out var expObj) && expObj != null && DateTime.TryParse(expObj.ToString(), out DateTime eDt)) share.Expiration = eDt;

                                    shares.Add(share);
                                }
                            }
                        }
                        // The count in the message is the number of items actually parsed, which
                        // can be lower than the number of array elements.
                        return (true, shares, $"Загружено {shares.Count} раздач с сервера.");
                    }
                    else if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        return (false, shares, "Сессия истекла. Пожалуйста, выполните вход заново.");
                    }
                    else
                    {
                        return (false, shares, $"Ошибка при получении списка раздач ({(int)response.StatusCode}).");
                    }
            }
            catch (Exception ex)
            {
                return (false, shares, $"Ошибка сети: {ex.Message}");
            }
        }

        /// <summary>
        /// A blank id is rejected before any auth check or network call.
        /// </summary>
        public async Task<(bool Success, string Message)> DeleteRemoteShareAsync(string shareId)
        {
            if (string.IsNullOrWhiteSpace(shareId)) return (false, "Идентификатор раздачи не указан.");
            if (!_authService.CurrentUser.IsLoggedIn)
            {
                return (false, "Для удаления раздачи необходимо войти в аккаунт.");
            }

            string accessToken = await _authService.GetValidAccessTokenAsync(false);
            if (string.IsNullOrEmpty(accessToken))
            {
                return (false, "Для удаления раздачи необходимо войти в аккаунт.");
            }

            try
            {
                string apiUrl = GetApiBaseUrl();
                // The id is inserted into the path as given, without URL encoding.
                string reqUrl = apiUrl + $"/shares/{shareId}";

                using var response = await SendAuthorizedAsync(
                    () => new HttpRequestMessage(HttpMethod.Delete, reqUrl),
                    "DeleteRemoteShare");
                    if (response.IsSuccessStatusCode)
                    {
                        return (true, "Раздача успешно удалена с сервера.");
                    }
                    else if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        return (false, "Сессия истекла. Пожалуйста, выполните вход заново.");
                    }
                    else
                    {
                        // The raw error body is placed in the message as-is; UpdateShareAsync and
                        // ExpireShareAsync pass it through ExtractErrorMessage instead.
                        var err = await response.Content.ReadAsStringAsync();
                        return (false, $"Не удалось удалить раздачу ({(int)response.StatusCode}): {err}");
                    }
                }
            catch (Exception ex)
            {
                return (false, $"Ошибка при удалении: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads one share for editing. It asks the helper endpoint first and, on 404 only, tries
        /// the owner endpoint before reporting the share as gone.
        /// </summary>
        public async Task<(bool Success, ShareManagementInfo Info, string Message)> GetShareDetailsAsync(string shareId)
        {
            if (string.IsNullOrWhiteSpace(shareId))
                return (false, null, "Идентификатор раздачи не указан.");

            string accessError = await CheckManageAccessAsync();
            if (accessError != null)
                return (false, null, accessError);

            // Computed once outside the try, so the fallback call below reuses the same base
            // address.
            string apiUrl = GetApiBaseUrl();
            try
            {
                using var response = await SendAuthorizedAsync(
                    () => new HttpRequestMessage(HttpMethod.Get, apiUrl + $"/helper/shares/{shareId}"),
                    "GetShareDetails");

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    var dict = JsonHelper.DeserializeDictionary(json);
                    // ParseShareDetails returns null only when the body did not become a
                    // dictionary, and that case is reported as an unexpected reply.
                    var details = ParseShareDetails(dict, shareId);
                    return details != null
                        ? (true, details, string.Empty)
                        : (false, null, "Сервер вернул неожиданный ответ при запросе раздачи.");
                }
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                    return (false, null, "Сессия истекла. Пожалуйста, выполните вход заново.");
                if (response.StatusCode == HttpStatusCode.Forbidden)
                    return (false, null, "Управлять раздачей может только её владелец.");
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    // Страховка на случай, если эндпоинт Helper API не сработал в данной сборке сервера.
                    var fallback = await GetShareDetailsFromOwnerAsync(apiUrl, shareId);
                    if (fallback.Success)
                        return fallback;
                    return (false, null, "Раздача не найдена на сервере — она удалена или срок её хранения истёк.");
                }
                return (false, null, $"Не удалось получить данные раздачи ({(int)response.StatusCode}).");
            }
            catch (Exception ex)
            {
                AppLogger.LogException($"GetShareDetailsAsync failed for {shareId}", ex);
                return (false, null, $"Ошибка сети: {ex.Message}");
            }
        }

        /// <summary>
        /// Sends a partial PATCH that includes only the fields the request actually changes.
        /// </summary>
        public async Task<(bool Success, string Message)> UpdateShareAsync(string shareId, ShareUpdateRequest request)
        {
            if (string.IsNullOrWhiteSpace(shareId))
                return (false, "Идентификатор раздачи не указан.");
            // An empty request is refused locally, so no empty PATCH is ever sent.
            if (request == null || !request.HasChanges)
                return (false, "Нет изменений для сохранения.");

            string accessError = await CheckManageAccessAsync();
            if (accessError != null)
                return (false, accessError);

            var body = new Dictionary<string, object>();
            // Only null means "unchanged". An empty string for Name or Description is sent and
            // would be applied by the server.
            if (request.Name != null)
                body["name"] = request.Name;
            if (request.Description != null)
                body["description"] = request.Description;
            if (request.Expiration != null)
                body["expiration"] = request.Expiration;
            // The nested security object is added only when a password or view-limit change is
            // requested, which keeps the server's existing security settings otherwise.
            if (request.RemovePassword || !string.IsNullOrEmpty(request.NewPassword) || request.ChangeMaxViews)
            {
                var security = new Dictionary<string, object>();
                // RemovePassword takes priority. If it is set together with NewPassword, only
                // removal is sent and the new password is dropped.
                if (request.RemovePassword)
                    security["removePassword"] = true;
                else if (!string.IsNullOrEmpty(request.NewPassword))
                    security["password"] = request.NewPassword;
                // MaxViews is sent whenever ChangeMaxViews is set, whatever its value, so the
                // server decides how zero or a null value is treated.
                if (request.ChangeMaxViews)
                    security["maxViews"] = request.MaxViews;
                body["security"] = security;
            }

            // Serialized once; the request factory below wraps the same string in new content on
            // each attempt, so a retry after a token refresh sends an identical body.
            string json = JsonHelper.Serialize(body);
            try
            {
                string url = GetApiBaseUrl() + $"/shares/{shareId}";
                using var response = await SendAuthorizedAsync(
                    () => new HttpRequestMessage(new HttpMethod("PATCH"), url)
                    {
                        Content = new StringContent(json, Encoding.UTF8, "application/json")
                    },
                    "UpdateShare");

                if (response.IsSuccessStatusCode)
                    return (true, "Настройки раздачи сохранены.");

                string responseBody = await response.Content.ReadAsStringAsync();
                // The full response body is logged before the status is mapped to a message, so
                // the server's reason stays in the log even when the user sees a generic text.
                AppLogger.Log($"[WebShareApiService] UpdateShare {shareId} failed ({(int)response.StatusCode}): {responseBody}");
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                    return (false, "Сессия истекла. Пожалуйста, выполните вход заново.");
                if (response.StatusCode == HttpStatusCode.Forbidden)
                    return (false, "Изменять раздачу может только её владелец (анонимные раздачи изменять нельзя).");
                if (response.StatusCode == HttpStatusCode.NotFound)
                    return (false, "Раздача не найдена на сервере — она удалена или срок её хранения истёк.");
                return (false, $"Не удалось сохранить настройки ({(int)response.StatusCode}): {ExtractErrorMessage(responseBody, response.ReasonPhrase)}");
            }
            catch (Exception ex)
            {
                AppLogger.LogException($"UpdateShareAsync failed for {shareId}", ex);
                return (false, $"Ошибка сети: {ex.Message}");
            }
        }

        public async Task<(bool Success, string Message)> ExpireShareAsync(string shareId)
        {
            if (string.IsNullOrWhiteSpace(shareId))
                return (false, "Идентификатор раздачи не указан.");

            string accessError = await CheckManageAccessAsync();
            if (accessError != null)
                return (false, accessError);

            try
            {
                // The POST has no body; the action is carried entirely by the "/expire" path.
                string url = GetApiBaseUrl() + $"/shares/{shareId}/expire";
                using var response = await SendAuthorizedAsync(
                    () => new HttpRequestMessage(HttpMethod.Post, url),
                    "ExpireShare");

                if (response.IsSuccessStatusCode)
                    return (true, "Раздача остановлена: ссылка больше не открывается.");

                // The body is read before the status check, but on 401 it is not used.
                string err = await response.Content.ReadAsStringAsync();
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                    return (false, "Сессия истекла. Пожалуйста, выполните вход заново.");
                return (false, $"Не удалось остановить раздачу ({(int)response.StatusCode}): {ExtractErrorMessage(err, response.ReasonPhrase)}");
            }
            catch (Exception ex)
            {
                AppLogger.LogException($"ExpireShareAsync failed for {shareId}", ex);
                return (false, $"Ошибка сети: {ex.Message}");
            }
        }

        /// <summary>Проверка возможности управлять раздачей. Возвращает текст ошибки или null, если управление доступно.</summary>
        private async Task<string> CheckManageAccessAsync()
        {
            // Returns null on success so callers can test for one value and pass any text straight
            // through as their failure message. The token fetched here is not kept;
            // SendAuthorizedAsync fetches it again.
            if (!_authService.CurrentUser.IsLoggedIn)
                return "Для управления раздачей необходимо войти в аккаунт.";
            string accessToken = await _authService.GetValidAccessTokenAsync(false);
            if (string.IsNullOrEmpty(accessToken))
                return "Для управления раздачей необходимо войти в аккаунт.";
            return null;
        }

        /// <summary>
        /// Fallback source for share details. Any failure becomes a failed tuple, and the only
        /// caller replaces that message with its own "not found" text.
        /// </summary>
        private async Task<(bool Success, ShareManagementInfo Info, string Message)> GetShareDetailsFromOwnerAsync(string apiUrl, string shareId)
        {
            try
            {
                using var response = await SendAuthorizedAsync(
                    () => new HttpRequestMessage(HttpMethod.Get, apiUrl + $"/shares/{shareId}/from-owner"),
                    "GetShareFromOwner");
                if (!response.IsSuccessStatusCode)
                    return (false, null, $"Не удалось получить данные раздачи ({(int)response.StatusCode}).");
                string json = await response.Content.ReadAsStringAsync();
                var dict = JsonHelper.DeserializeDictionary(json);
                var details = ParseShareDetails(dict, shareId);
                return details != null
                    ? (true, details, string.Empty)
                    : (false, null, "Сервер вернул неожиданный ответ при запросе раздачи.");
            }
            catch (Exception ex)
            {
                return (false, null, $"Ошибка сети: {ex.Message}");
            }
        }

        /// <summary>
        /// Maps a share reply onto ShareManagementInfo. It accepts either flat fields or password
        /// and view-limit data nested under "security", and fills the link and name locally when
        /// the server leaves them out.
        /// </summary>
        private ShareManagementInfo ParseShareDetails(Dictionary<string, object> dict, string shareId)
        {
            if (dict == null) return null;

            var info = new ShareManagementInfo();
            info.Id = shareId; // локальный запасной вариант на случай, если сервер не вернул id
            if (dict.TryGetValue("id", out var idObj) && idObj != null)
                info.Id = idObj.ToString();
            if (dict.TryGetValue("name", out var nameObj) && nameObj != null)
                info.Name = nameObj.ToString();
            if (dict.TryGetValue("description", out var descObj) && descObj != null)
                info.Description = descObj.ToString();
            if (dict.TryGetValue("size", out var sizeObj) && sizeObj != null && long.TryParse(sizeObj.ToString(), out long sInt))
                info.Size = sInt;
            if (dict.TryGetValue("views", out var viewsObj) && viewsObj != null && int.TryParse(viewsObj.ToString(), out int vInt))
                info.Views = vInt;
            if (dict.TryGetValue("createdAt", out var createdObj) && createdObj != null && DateTime.TryParse(createdObj.ToString(), out DateTime cDt))
                info.CreatedAt = cDt;
            if (dict.TryGetValue("expiration", out var expObj) && expObj != null && DateTime.TryParse(expObj.ToString(), out DateTime eDt))
                info.Expiration = eDt;
            if (dict.TryGetValue("shareUrl", out var urlObj) && urlObj != null)
                info.ShareUrl = urlObj.ToString();

            // An explicit fileCount wins. Otherwise the length of a "files" array is used, when
            // JsonHelper returned it as an ArrayList; with neither, FileCount keeps its default.
            if (dict.TryGetValue("fileCount", out var fcObj) && fcObj != null && int.TryParse(fcObj.ToString(), out int fcInt))
            {
                info.FileCount = fcInt;
            }
            else if (dict.TryGetValue("files", out var filesObj) && filesObj is ArrayList filesArr)
            {
                info.FileCount = filesArr.Count;
            }

            // Защита паролем/лимит просмотров: берём прямой ключ, иначе ищем внутри объекта "security".
            var security = dict.TryGetValue("security", out var secObj) ? secObj as Dictionary<string, object> : null;
            // hasPassword must be a real boolean to be used. If it is missing or of another type,
            // the nested security.passwordProtected flag is tried next.
            if (dict.TryGetValue("hasPassword", out var hpObj) && hpObj is bool hpBool)
                info.HasPassword = hpBool;
            else if (security != null && security.TryGetValue("passwordProtected", out var hpInner) && hpInner is bool hpInnerBool)
                info.HasPassword = hpInnerBool;

            object maxViewsObj = null;
            // Presence of the top-level key decides. The nested security.maxViews is read only
            // when "maxViews" is absent at top level, even if the top-level value is null.
            if (dict.TryGetValue("maxViews", out var mvDirect))
                maxViewsObj = mvDirect;
            else if (security != null && security.TryGetValue("maxViews", out var mvInner))
                maxViewsObj = mvInner;
            // As in the list parser, only a positive limit is stored. For example, "maxViews": "5"
            // gives 5, while 0 or "-1" leaves MaxViews unset.
            if (maxViewsObj != null && int.TryParse(maxViewsObj.ToString(), out int mvInt) && mvInt > 0)
                info.MaxViews = mvInt;

            if (string.IsNullOrEmpty(info.ShareUrl))
                info.ShareUrl = GetWebBaseUrl() + "/share/" + info.Id;
            // A share without a name shows its id, so the name field is never left empty when an
            // id is known.
            if (string.IsNullOrEmpty(info.Name))
                info.Name = info.Id;

            return info;
        }

        /// <summary>
        /// Отправляет авторизованный запрос и при ответе 401 один раз обновляет access-токен по refresh-токену и повторяет запрос.
        /// Фабрика вызывается заново на каждую попытку, чтобы не использовать disposed-запрос повторно.
        /// </summary>
        private async Task<HttpResponseMessage> SendAuthorizedAsync(Func<HttpRequestMessage> requestFactory, string context)
        {
            // A missing token is not treated as an error here. The first request is then sent
            // without an Authorization header, and the server's 401 leads to the refresh path.
            string accessToken = await _authService.GetValidAccessTokenAsync(false);

            HttpRequestMessage request = requestFactory();
            if (!string.IsNullOrEmpty(accessToken))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            HttpResponseMessage response = await _httpClient.SendAsync(request);
            // Only the request message is disposed. The response stays open and belongs to the
            // caller, which wraps it in using.
            request.Dispose();

            // Any status other than 401, including 403 and 404, is returned at once with no retry.
            if (response.StatusCode != HttpStatusCode.Unauthorized)
                return response;

            AppLogger.Log($"[WebShareApiService] {context} returned 401. Refreshing token and retrying...");
            bool refreshed = await _authService.TryRefreshSessionAsync();
            // If the refresh fails, the original 401 response is returned undisposed, so callers
            // can still map it to their "session expired" message.
            if (!refreshed)
                return response;

            accessToken = await _authService.GetValidAccessTokenAsync(false);
            if (string.IsNullOrEmpty(accessToken))
                return response;

            // The first response is disposed only now, once a retry is certain, because it would
            // otherwise be lost after being replaced.
            response.Dispose();
            HttpRequestMessage retryRequest = requestFactory();
            retryRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            // Only one retry is made; a second 401 is returned to the caller as-is.
            HttpResponseMessage retryResponse = await _httpClient.SendAsync(retryRequest);
            retryRequest.Dispose();
            return retryResponse;
        }

        /// <summary>Извлекает человекочитаемое сообщение из тела ошибки сервера (массив или строка в поле message).</summary>
        private static string ExtractErrorMessage(string responseBody, string fallback)
        {
            // Any parsing failure is swallowed so that the raw-body fallback below still runs.
            try
            {
                var dict = JsonHelper.DeserializeDictionary(responseBody);
                if (dict != null && dict.TryGetValue("message", out var messageObj) && messageObj != null)
                {
                    // Validation errors may arrive as an array of messages. Non-null entries are
                    // joined with "; ", so ["name too long", null, "bad date"] becomes "name too
                    // long; bad date".
                    if (messageObj is ArrayList messages)
                        return string.Join("; ", messages.Cast<object>().Where(m => m != null).Select(m => m.ToString()));
                    return messageObj.ToString();
                }
            }
            catch { }
            // With no usable "message" field, the raw body is shown; only a blank body falls back
            // to the given text, which callers pass as the HTTP reason phrase.
            return string.IsNullOrWhiteSpace(responseBody) ? fallback : responseBody;
        }
    }
}
