// STAND-IN: the GALDALIA.Share server can't be had here. This is its small working replacement:
// an ASP.NET Core minimal API, bound to loopback, serving the routes that GALDALIA.Share.Helper's
// services call (HttpAuthService, WebShareApiService, HttpUploadService) and doing that work for real:
// accounts, signed access tokens, refresh tokens, shares with their files on disk.
// Written from the program's calls (see ../shared/share-server.md), not from any published server.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Buffers.Text;

var options = StandInOptions.Parse(args);
var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls(options.Urls);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var store = new Store(options);

// A server build without the helper API answers 404 on every /api/helper/* route.
app.Use(async (context, next) =>
{
    if (options.NoHelperApi && context.Request.Path.StartsWithSegments("/api/helper"))
    {
        context.Response.StatusCode = 404;
        return;
    }
    await next();
});

static IResult Error(int status, object message) => Results.Json(new { message }, statusCode: status);
static string BaseUrl(HttpRequest r) => $"{r.Scheme}://{r.Host}";

// ---- Accounts and tokens ----

app.MapPost("/api/auth/signUp", async (HttpRequest r) =>
{
    JsonObject body = await Json.Body(r) ?? new JsonObject();
    string username = Json.Str(body, "username") ?? "", email = Json.Str(body, "email") ?? "", password = Json.Str(body, "password") ?? "";
    var problems = new List<string>();
    if (username.Trim().Length < 3) problems.Add("username must be longer than or equal to 3 characters");
    if (!email.Contains('@') || !email.Contains('.')) problems.Add("email must be an email");
    if (password.Length < 8) problems.Add("password must be longer than or equal to 8 characters");
    if (problems.Count > 0) return Error(400, problems);

    lock (store)
    {
        if (store.Users.Any(u => u.Username.Equals(username.Trim(), StringComparison.OrdinalIgnoreCase) || u.Email.Equals(email.Trim(), StringComparison.OrdinalIgnoreCase)))
            return Error(400, "A user with this username or email already exists");
        var user = new User(Guid.NewGuid().ToString("N"), username.Trim(), email.Trim(), Passwords.Hash(password), store.Users.Count == 0);
        store.Users.Add(user);
        return Results.Json(store.IssueTokens(user), statusCode: 201);
    }
});

app.MapPost("/api/auth/signIn", async (HttpRequest r, HttpResponse response) =>
{
    JsonObject body = await Json.Body(r) ?? new JsonObject();
    string login = Json.Str(body, "email") ?? Json.Str(body, "username") ?? "";
    string password = Json.Str(body, "password") ?? "";
    lock (store)
    {
        User? user = store.Users.FirstOrDefault(u => u.Email.Equals(login, StringComparison.OrdinalIgnoreCase) || u.Username.Equals(login, StringComparison.OrdinalIgnoreCase));
        if (user == null || !Passwords.Verify(password, user.PasswordHash))
            return Error(401, "Wrong email or password");
        var tokens = store.IssueTokens(user);
        response.Headers.Append("Set-Cookie", $"refresh_token={tokens.RefreshToken}; Path=/api/auth/token; HttpOnly");
        return Results.Json(tokens);
    }
});

app.MapPost("/api/auth/token", async (HttpRequest r) =>
{
    JsonObject? body = await Json.Body(r);
    string? refreshToken = (body != null ? Json.Str(body, "refreshToken") : null) ?? r.Cookies["refresh_token"];
    lock (store)
    {
        if (string.IsNullOrEmpty(refreshToken) || !store.RefreshTokens.Remove(refreshToken, out string? userId))
            return Error(401, "Invalid refresh token");
        return Results.Json(store.IssueTokens(store.Users.First(u => u.Id == userId)));
    }
});

app.MapGet("/api/helper/profile", (HttpRequest r) =>
{
    lock (store)
    {
        User? user = store.Caller(r, out _);
        if (user == null) return Error(401, "Unauthorized");
        var owned = store.Shares.Values.Where(s => s.OwnerId == user.Id).ToList();
        return Results.Json(new
        {
            username = user.Username,
            email = user.Email,
            planName = "Free",
            isAdmin = user.IsAdmin,
            usedStorageBytes = owned.Sum(s => s.Size),
            totalStorageQuotaBytes = Store.StorageQuotaBytes,
            activeSharesCount = owned.Count(s => !s.IsExpired)
        });
    }
});

app.MapGet("/api/users/me", (HttpRequest r) =>
{
    lock (store)
    {
        User? user = store.Caller(r, out _);
        return user == null ? Error(401, "Unauthorized") : Results.Json(new { username = user.Username, email = user.Email, isAdmin = user.IsAdmin });
    }
});

// ---- Server status ----

app.MapGet("/api/helper/ping", (HttpRequest r) => Results.Json(new
{
    status = "ok",
    version = "1.0.0-standin",
    appName = Store.AppName,
    appUrl = BaseUrl(r),
    maxShareSize = Store.MaxShareSize,
    allowRegistration = true,
    allowAnonymous = true,
    chunkSize = Store.ChunkSize,
    maxExpiration = new { value = options.MaxExpirationValue, unit = options.MaxExpirationUnit }
}));

app.MapGet("/api/configs", (HttpRequest r) => Results.Json(new[]
{
    new { key = "general.appName", value = Store.AppName },
    new { key = "general.appUrl", value = BaseUrl(r) },
    new { key = "security.allowRegistration", value = "true" },
    new { key = "security.allowUnauthenticatedShares", value = "true" },
    new { key = "share.maxSize", value = Store.MaxShareSize.ToString() },
    new { key = "share.chunkSize", value = Store.ChunkSize.ToString() }
}));

app.MapGet("/api/health", () => Results.Ok());

// ---- Creating shares and uploading ----

app.MapPost("/api/shares", async (HttpRequest r) =>
{
    JsonObject body = await Json.Body(r) ?? new JsonObject();
    string id = Json.Str(body, "id") ?? "", name = Json.Str(body, "name") ?? "", expiration = Json.Str(body, "expiration") ?? "";
    long size = Json.Long(body, "size") ?? 0;
    lock (store)
    {
        User? caller = store.Caller(r, out bool invalidToken);
        if (invalidToken) return Error(401, "Unauthorized");
        if (!Store.IsValidShareId(id) || store.Shares.ContainsKey(id)) return Error(400, "Share id is taken or malformed");
        if (name.Length < 3 || name.Length > 30) return Error(400, new[] { "name must be between 3 and 30 characters" });
        if (!store.TryParseExpiration(expiration, caller, out DateTime? expiresAt, out string? expirationError)) return Error(400, expirationError!);
        if (size > Store.MaxShareSize) return Error(400, "Share size exceeds the maximum allowed size");
        store.Shares[id] = new Share(id, caller?.Id, name, DateTime.UtcNow) { Expiration = expiresAt };
        Directory.CreateDirectory(store.ShareDir(id));
        return Results.Json(new { id }, statusCode: 201);
    }
});

app.MapPost("/api/shares/{id}/files/upload-init", async (string id, HttpRequest r) =>
{
    JsonObject body = await Json.Body(r) ?? new JsonObject();
    string fileId = Json.Str(body, "id") ?? "", name = Json.Str(body, "name") ?? "";
    int totalChunks = (int)(Json.Long(body, "totalChunks") ?? 0);
    lock (store)
    {
        if (!store.Shares.TryGetValue(id, out Share? share)) return Error(404, "Share not found");
        if (share.Completed) return Error(400, "Share is already completed");
        if (!options.DirectS3) return Results.Json(new { directToS3 = false });
        if (store.FilePath(id, name) == null || totalChunks < 1) return Error(400, "Invalid file name or chunk count");
        string uploadId = Guid.NewGuid().ToString("N");
        store.Multiparts[uploadId] = new Multipart(id, fileId, name, totalChunks);
        var urls = Enumerable.Range(1, totalChunks).Select(part => $"{BaseUrl(r)}/s3/{uploadId}/{part}").ToArray();
        return Results.Json(new { directToS3 = true, uploadId, urls });
    }
});

// The presigned part URLs of the S3 branch, served by the stand-in itself.
app.MapPut("/s3/{uploadId}/{part:int}", async (string uploadId, int part, HttpRequest r, HttpResponse response) =>
{
    byte[] data = await Json.RawBody(r);
    lock (store)
    {
        if (!store.Multiparts.TryGetValue(uploadId, out Multipart? upload) || part < 1 || part > upload.TotalChunks)
            return Error(404, "Unknown upload or part");
        upload.Parts[part] = data;
    }
    response.Headers.ETag = $"\"{Convert.ToHexStringLower(MD5.HashData(data))}\"";
    return Results.Ok();
});

app.MapPost("/api/shares/{id}/files/upload-complete", async (string id, HttpRequest r) =>
{
    JsonObject body = await Json.Body(r) ?? new JsonObject();
    string uploadId = Json.Str(body, "uploadId") ?? "";
    var etags = new Dictionary<long, string>();
    foreach (JsonNode? part in body["parts"] as JsonArray ?? new JsonArray())
    {
        if (part is JsonObject p && Json.Long(p, "PartNumber") is long number)
            etags[number] = (Json.Str(p, "ETag") ?? "").Trim('"');
    }
    lock (store)
    {
        if (!store.Shares.TryGetValue(id, out Share? share)) return Error(404, "Share not found");
        if (!store.Multiparts.TryGetValue(uploadId, out Multipart? upload) || upload.ShareId != id) return Error(400, "Unknown upload");
        using var joined = new MemoryStream();
        for (int number = 1; number <= upload.TotalChunks; number++)
        {
            if (!upload.Parts.TryGetValue(number, out byte[]? data) || !etags.TryGetValue(number, out string? etag))
                return Error(400, $"Part {number} is missing");
            if (!string.Equals(etag, Convert.ToHexStringLower(MD5.HashData(data)), StringComparison.OrdinalIgnoreCase))
                return Error(400, $"ETag of part {number} does not match");
            joined.Write(data);
        }
        store.Multiparts.Remove(uploadId);
        store.StoreFile(share, upload.FileId, upload.Name, joined.ToArray());
        return Results.Ok(new { id = upload.FileId, name = upload.Name });
    }
});

app.MapPost("/api/shares/{id}/files", async (string id, string? name, int chunkIndex, int totalChunks, HttpRequest r) =>
{
    string fileId = r.Query["id"].ToString();
    byte[] data = await Json.RawBody(r);
    lock (store)
    {
        if (!store.Shares.TryGetValue(id, out Share? share)) return Error(404, "Share not found");
        if (share.Completed) return Error(400, "Share is already completed");
        if (string.IsNullOrEmpty(fileId) || store.FilePath(id, name ?? "") == null) return Error(400, "Invalid file id or name");
        store.Chunked.TryGetValue(fileId, out Chunked? upload);
        int expected = upload?.NextIndex ?? 0;
        if (chunkIndex != expected || totalChunks < 1 || chunkIndex >= totalChunks) return Error(400, $"Expected chunk {expected}");
        upload ??= store.Chunked[fileId] = new Chunked(name!);
        upload.Data.Write(data);
        upload.NextIndex++;
        if (upload.NextIndex == totalChunks)
        {
            store.Chunked.Remove(fileId);
            store.StoreFile(share, fileId, upload.Name, upload.Data.ToArray());
        }
        return Results.Ok(new { id = fileId, name });
    }
});

app.MapPost("/api/shares/{id}/complete", (string id) =>
{
    lock (store)
    {
        if (!store.Shares.TryGetValue(id, out Share? share)) return Error(404, "Share not found");
        share.Completed = true;
        return Results.Ok(new { id });
    }
});

// ---- The owner's shares ----

app.MapGet("/api/helper/shares", (HttpRequest r) =>
{
    lock (store)
    {
        User? user = store.Caller(r, out _);
        if (user == null) return Error(401, "Unauthorized");
        return Results.Json(store.Shares.Values.Where(s => s.OwnerId == user.Id).OrderByDescending(s => s.CreatedAt).Select(s => s.ToHelperView(BaseUrl(r))).ToList());
    }
});

app.MapGet("/api/helper/shares/{id}", (string id, HttpRequest r) =>
{
    lock (store)
    {
        return store.Owned(r, id, out Share? share) ?? Results.Json(share!.ToHelperView(BaseUrl(r)));
    }
});

app.MapGet("/api/shares/{id}/from-owner", (string id, HttpRequest r) =>
{
    lock (store)
    {
        return store.Owned(r, id, out Share? share) ?? Results.Json(new
        {
            id = share!.Id,
            name = share.Name,
            description = share.Description,
            size = share.Size,
            views = share.Views,
            createdAt = share.CreatedAt,
            expiration = share.Expiration,
            files = share.Files.Select(f => new { id = f.Id, name = f.Name, size = f.Size }),
            security = new { passwordProtected = share.PasswordHash != null, maxViews = share.MaxViews }
        });
    }
});

app.MapPatch("/api/shares/{id}", async (string id, HttpRequest r) =>
{
    JsonObject body = await Json.Body(r) ?? new JsonObject();
    lock (store)
    {
        IResult? refused = store.Owned(r, id, out Share? share);
        if (refused != null) return refused;
        User caller = store.Caller(r, out _)!;

        string? name = Json.Str(body, "name"), description = Json.Str(body, "description"), expiration = Json.Str(body, "expiration");
        var security = body["security"] as JsonObject;
        string? password = security != null ? Json.Str(security, "password") : null;
        bool removePassword = security?["removePassword"] is JsonValue rp && rp.TryGetValue(out bool remove) && remove;
        bool changeMaxViews = security != null && security.ContainsKey("maxViews");
        long? maxViews = changeMaxViews ? Json.Long(security!, "maxViews") : null;
        DateTime? expiresAt = null;

        if (name != null && (name.Length < 3 || name.Length > 30)) return Error(400, new[] { "name must be between 3 and 30 characters" });
        if (description != null && description.Length > 512) return Error(400, new[] { "description must be shorter than or equal to 512 characters" });
        if (password != null && (password.Length < 3 || password.Length > 30)) return Error(400, new[] { "password must be between 3 and 30 characters" });
        if (maxViews != null && maxViews < 1) return Error(400, new[] { "maxViews must not be less than 1" });
        if (expiration != null && !store.TryParseExpiration(expiration, caller, out expiresAt, out string? expirationError)) return Error(400, expirationError!);

        if (name != null) share!.Name = name;
        if (description != null) share!.Description = description;
        if (expiration != null) share!.Expiration = expiresAt;
        if (removePassword) share!.PasswordHash = null;
        else if (password != null) share!.PasswordHash = Passwords.Hash(password);
        if (changeMaxViews) share!.MaxViews = (int?)maxViews;
        return Results.Ok(new { id });
    }
});

app.MapPost("/api/shares/{id}/expire", (string id, HttpRequest r) =>
{
    lock (store)
    {
        IResult? refused = store.Owned(r, id, out Share? share);
        if (refused != null) return refused;
        share!.Expiration = DateTime.UtcNow;
        return Results.Ok(new { id });
    }
});

app.MapDelete("/api/shares/{id}", (string id, HttpRequest r) =>
{
    lock (store)
    {
        IResult? refused = store.Owned(r, id, out _);
        if (refused != null) return refused;
        store.Shares.Remove(id);
        if (Directory.Exists(store.ShareDir(id))) Directory.Delete(store.ShareDir(id), true);
        return Results.Ok(new { id });
    }
});

// ---- The share's link ----

app.MapGet("/share/{id}", (string id) =>
{
    lock (store)
    {
        if (!store.Shares.TryGetValue(id, out Share? share) || share.IsExpired || (share.MaxViews.HasValue && share.Views >= share.MaxViews.Value))
            return Results.Content("<html><body><h1>Share not found</h1></body></html>", "text/html", statusCode: 404);
        share.Views++;
        var html = new StringBuilder($"<html><body><h1>{System.Net.WebUtility.HtmlEncode(share.Name)}</h1><ul>");
        foreach (ShareFile file in share.Files)
            html.Append($"<li>{System.Net.WebUtility.HtmlEncode(file.Name)} ({file.Size} bytes)</li>");
        return Results.Content(html.Append("</ul></body></html>").ToString(), "text/html");
    }
});

Console.WriteLine($"GALDALIA.Share stand-in: {options.Urls}, data in {options.DataDir}");
app.Run();

record Tokens(string AccessToken, string RefreshToken);

record User(string Id, string Username, string Email, string PasswordHash, bool IsAdmin);

record ShareFile(string Id, string Name, long Size);

class Share(string id, string? ownerId, string name, DateTime createdAt)
{
    public string Id { get; } = id;
    public string? OwnerId { get; } = ownerId;
    public string Name { get; set; } = name;
    public string Description { get; set; } = "";
    public DateTime CreatedAt { get; } = createdAt;
    public DateTime? Expiration { get; set; }
    public string? PasswordHash { get; set; }
    public int? MaxViews { get; set; }
    public int Views { get; set; }
    public bool Completed { get; set; }
    public List<ShareFile> Files { get; } = new();
    public long Size => Files.Sum(f => f.Size);
    public bool IsExpired => Expiration.HasValue && Expiration.Value <= DateTime.UtcNow;

    public object ToHelperView(string baseUrl) => new
    {
        id = Id,
        name = Name,
        size = Size,
        fileCount = Files.Count,
        shareUrl = $"{baseUrl}/share/{Id}",
        views = Views,
        isZipReady = Completed,
        description = Description,
        hasPassword = PasswordHash != null,
        maxViews = MaxViews,
        createdAt = CreatedAt,
        expiration = Expiration
    };
}

record Multipart(string ShareId, string FileId, string Name, int TotalChunks)
{
    public Dictionary<int, byte[]> Parts { get; } = new();
}

record Chunked(string Name)
{
    public int NextIndex { get; set; }
    public MemoryStream Data { get; } = new();
}

class StandInOptions
{
    public string Urls { get; private set; } = "http://127.0.0.1:8080";
    public string DataDir { get; private set; } = Path.Combine(Path.GetTempPath(), "share-standin-" + Guid.NewGuid().ToString("N"));
    public bool DirectS3 { get; private set; }
    public bool NoHelperApi { get; private set; }
    public int AccessTokenSeconds { get; private set; } = 900;
    public int MaxExpirationValue { get; private set; }
    public string MaxExpirationUnit { get; private set; } = "days";

    public static StandInOptions Parse(string[] args)
    {
        var options = new StandInOptions();
        for (int i = 0; i < args.Length; i++)
        {
            string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value");
            switch (args[i])
            {
                case "--urls": options.Urls = Next(); break;
                case "--data": options.DataDir = Path.GetFullPath(Next()); break;
                case "--direct-s3": options.DirectS3 = true; break;
                case "--no-helper-api": options.NoHelperApi = true; break;
                case "--access-token-seconds": options.AccessTokenSeconds = int.Parse(Next()); break;
                case "--max-expiration":
                    string[] parts = Next().Split('-');
                    options.MaxExpirationValue = int.Parse(parts[0]);
                    options.MaxExpirationUnit = parts[1];
                    break;
                default: throw new ArgumentException($"Unknown option {args[i]}");
            }
        }
        Directory.CreateDirectory(options.DataDir);
        return options;
    }
}

class Store(StandInOptions options)
{
    public const string AppName = "GALDALIA.Share";
    public const long MaxShareSize = 10L * 1024 * 1024 * 1024;
    public const int ChunkSize = 10 * 1024 * 1024;
    public const long StorageQuotaBytes = 15L * 1024 * 1024 * 1024;

    private readonly byte[] _signingKey = RandomNumberGenerator.GetBytes(32);

    public List<User> Users { get; } = new();
    public Dictionary<string, string> RefreshTokens { get; } = new();
    public Dictionary<string, Share> Shares { get; } = new();
    public Dictionary<string, Multipart> Multiparts { get; } = new();
    public Dictionary<string, Chunked> Chunked { get; } = new();

    public static bool IsValidShareId(string id) => id.Length >= 3 && id.Length <= 50 && id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_');

    public Tokens IssueTokens(User user)
    {
        string header = Base64Url.EncodeToString("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"u8);
        string payload = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { sub = user.Id, exp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + options.AccessTokenSeconds }));
        string signature = Base64Url.EncodeToString(HMACSHA256.HashData(_signingKey, Encoding.ASCII.GetBytes(header + "." + payload)));
        string refreshToken = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        RefreshTokens[refreshToken] = user.Id;
        return new Tokens($"{header}.{payload}.{signature}", refreshToken);
    }

    /// <summary>The caller of a Bearer token; invalidToken when a token is sent but is not valid.</summary>
    public User? Caller(HttpRequest request, out bool invalidToken)
    {
        string authorization = request.Headers.Authorization.ToString();
        invalidToken = false;
        if (!authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        invalidToken = true;
        string[] parts = authorization.Substring(7).Trim().Split('.');
        if (parts.Length != 3) return null;
        byte[] expected = HMACSHA256.HashData(_signingKey, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]));
        try
        {
            if (!CryptographicOperations.FixedTimeEquals(expected, Base64Url.DecodeFromChars(parts[2]))) return null;
            using JsonDocument payload = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1]));
            if (payload.RootElement.GetProperty("exp").GetInt64() <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
            string userId = payload.RootElement.GetProperty("sub").GetString()!;
            User? user = Users.FirstOrDefault(u => u.Id == userId);
            invalidToken = user == null;
            return user;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Null when the caller owns share id; else the refusal (401, 404 or 403).</summary>
    public IResult? Owned(HttpRequest request, string id, out Share? share)
    {
        User? user = Caller(request, out _);
        Shares.TryGetValue(id, out share);
        if (user == null) return Results.Json(new { message = "Unauthorized" }, statusCode: 401);
        if (share == null) return Results.Json(new { message = "Share not found" }, statusCode: 404);
        if (share.OwnerId != user.Id) return Results.Json(new { message = "You are not the owner of this share" }, statusCode: 403);
        return null;
    }

    /// <summary>"never" (null) or "N-unit" from now; a non-admin may not pass --max-expiration.</summary>
    public bool TryParseExpiration(string value, User? caller, out DateTime? expiresAt, out string? error)
    {
        expiresAt = null;
        error = null;
        bool limited = options.MaxExpirationValue > 0 && caller?.IsAdmin != true;
        if (value == "never")
        {
            if (!limited) return true;
            error = "Shares that never expire are not allowed";
            return false;
        }
        string[] parts = value.Split('-');
        DateTime now = DateTime.UtcNow;
        if (parts.Length != 2 || !int.TryParse(parts[0], out int amount) || amount < 1 || AddUnit(now, amount, parts[1]) is not DateTime end)
        {
            error = "Invalid expiration";
            return false;
        }
        if (limited && end > AddUnit(now, options.MaxExpirationValue, options.MaxExpirationUnit))
        {
            error = $"Expiration is longer than the maximum of {options.MaxExpirationValue} {options.MaxExpirationUnit}";
            return false;
        }
        expiresAt = end;
        return true;
    }

    private static DateTime? AddUnit(DateTime from, int amount, string unit) => unit.TrimEnd('s') switch
    {
        "minute" => from.AddMinutes(amount),
        "hour" => from.AddHours(amount),
        "day" => from.AddDays(amount),
        "week" => from.AddDays(amount * 7),
        "month" => from.AddMonths(amount),
        "year" => from.AddYears(amount),
        _ => null
    };

    public string ShareDir(string shareId) => Path.Combine(options.DataDir, shareId);

    /// <summary>Where a file of a share is kept; null for a name that is empty, rooted or climbs out with "..".</summary>
    public string? FilePath(string shareId, string name)
    {
        if (string.IsNullOrWhiteSpace(name) || Path.IsPathRooted(name) || name.Replace('\\', '/').Split('/').Any(p => p == ".." || p.Length == 0))
            return null;
        return Path.Combine(ShareDir(shareId), name);
    }

    public void StoreFile(Share share, string fileId, string name, byte[] data)
    {
        string path = FilePath(share.Id, name)!;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
        share.Files.RemoveAll(f => f.Name == name);
        share.Files.Add(new ShareFile(fileId, name, data.Length));
    }
}

static class Passwords
{
    public static string Hash(string password)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        return Convert.ToHexString(salt) + ":" + Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(password, salt, 10000, HashAlgorithmName.SHA256, 32));
    }

    public static bool Verify(string password, string hash)
    {
        string[] parts = hash.Split(':');
        byte[] expected = Convert.FromHexString(parts[1]);
        return CryptographicOperations.FixedTimeEquals(expected, Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromHexString(parts[0]), 10000, HashAlgorithmName.SHA256, 32));
    }
}

static class Json
{
    public static async Task<JsonObject?> Body(HttpRequest request)
    {
        try
        {
            return await JsonNode.ParseAsync(request.Body) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static async Task<byte[]> RawBody(HttpRequest request)
    {
        using var buffer = new MemoryStream();
        await request.Body.CopyToAsync(buffer);
        return buffer.ToArray();
    }

    public static string? Str(JsonObject obj, string key) => obj[key] is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    public static long? Long(JsonObject obj, string key) => obj[key] is JsonValue v && v.TryGetValue(out long l) ? l : null;
}
