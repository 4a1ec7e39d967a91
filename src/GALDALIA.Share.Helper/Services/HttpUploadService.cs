/*
 * Uploads local files and folders to a sharing server and returns a history record with the share
 * link. Selected paths are flattened into a list of files, each with a unique forward-slash
 * relative name. A share is registered, and files are uploaded in parallel in 10 MB chunks.
 * Finally the share is marked complete. For each file, upload-init either returns presigned URLs,
 * so the chunks are PUT straight to S3 and then joined through upload-complete, or leaves the
 * chunks to be posted through the backend. All workers add their bytes to one Interlocked counter,
 * and a throttled local reporter turns that counter into progress reports. The order is always:
 * create share, then per-file init, chunks and completion, then complete share.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GALDALIA.Share.Helper.Models;

namespace GALDALIA.Share.Helper.Services
{
    /// <summary>
    /// Сервис загрузки файлов по HTTP с макс. параллелизмом разделения на чанки.
    /// </summary>
    public class HttpUploadService : IUploadService
    {
        private readonly ISettingsStorageService _settingsService;
        private readonly IAuthService _authService;
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Used both as the per-file read buffer size and as the divisor for the chunk count. Each
        /// running worker holds its own buffer of this size, so ten parallel files keep up to 100
        /// MB of buffers alive at once.
        /// </summary>
        private const int ChunkSize = 10 * 1024 * 1024; // 10 MB
        /// <summary>
        /// Caps how many files upload at the same time. A single file always gets one worker, and
        /// its chunks are sent one after another.
        /// </summary>
        private const int MaxParallelFolderFiles = 10;

        /// <summary>
        /// One HttpClient is created here and shared by every request, including those of
        /// concurrent workers. Its 30-minute timeout applies per request, so a single 10 MB chunk
        /// under a very low speed limit must still finish within that window.
        /// </summary>
        public HttpUploadService(ISettingsStorageService settingsService, IAuthService authService)
        {
            _settingsService = settingsService;
            _authService = authService;

            var handler = new HttpClientHandler();
            _httpClient = new HttpClient(handler)
            {
                // Высокий таймаут для больших файлов
                Timeout = TimeSpan.FromMinutes(30)
            };
        }

        /// <summary>
        /// Wraps one path in an array so files and folders share the counting rules of ScanPaths.
        /// </summary>
        public (long TotalBytes, int TotalFiles) ScanPath(string path)
        {
            return ScanPaths(new[] { path });
        }

        /// <summary>
        /// Returns byte and file totals without reading file contents. A null sequence yields (0,
        /// 0), and paths that exist as neither file nor folder add nothing. Folders are counted
        /// recursively through EnumerateAccessibleFiles. A failure on one path is logged and the
        /// loop moves on, so the totals can be partial. The same path listed twice is counted
        /// twice.
        /// </summary>
        public (long TotalBytes, int TotalFiles) ScanPaths(IEnumerable<string> paths)
        {
            if (paths == null)
                return (0, 0);

            long totalBytes = 0;
            int totalFiles = 0;

            foreach (var path in paths)
            {
                // Null or empty entries are skipped silently instead of reaching File.Exists.
                if (string.IsNullOrEmpty(path)) continue;
                try
                {
                    if (File.Exists(path))
                    {
                        var fi = new FileInfo(path);
                        totalBytes += fi.Length;
                        totalFiles++;
                    }
                    else if (Directory.Exists(path))
                    {
                        var dirInfo = new DirectoryInfo(path);
                        foreach (var file in EnumerateAccessibleFiles(dirInfo))
                        {
                            // Reading Length can throw if a file disappeared after enumeration.
                            // That one file is left out of the totals instead of aborting the
                            // whole folder.
                            try
                            {
                                totalBytes += file.Length;
                                totalFiles++;
                            }
                            catch { }
                        }
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.LogException($"ScanPaths for {path}", ex);
                }
            }
            return (totalBytes, totalFiles);
        }

        /// <summary>
        /// Runs the whole pipeline: collect files, create share, upload all files, complete share.
        /// A failure or cancellation at any step is logged once and rethrown unchanged, and the
        /// share is then left uncompleted. The first report uses the caller's estimated size
        /// because the real file list is not built yet.
        /// </summary>
        public async Task<UploadHistoryItem> UploadItemAsync(UploadTaskItem task, IProgress<UploadProgressInfo> progress, CancellationToken cancellationToken)
        {
            AppLogger.Log($"[Upload] Start upload item: {task.Name} (path={task.FullPath}, isDir={task.IsDirectory}, size={task.TotalSizeBytes}, count={task.FileCount})");
            try
            {
                progress.Report(new UploadProgressInfo
                {
                    TotalBytes = task.TotalSizeBytes,
                    UploadedBytes = 0,
                    Percentage = 0,
                    SpeedBytesPerSec = 0,
                    StatusMessage = "Подготовка файлов к отправке..."
                });

                // 1. Собираем все пути
                var sourcePaths = task.SourcePaths != null && task.SourcePaths.Count > 0
                    ? task.SourcePaths
                    : (!string.IsNullOrEmpty(task.FullPath) 
                        ? new List<string> { task.FullPath } 
                        : new List<string>());

                // SourcePaths wins when it has entries; otherwise FullPath alone is used. If both
                // are empty the upload fails before any network call.
                if (sourcePaths.Count == 0)
                    throw new InvalidOperationException("Нет файлов или папок для отправки.");

                // Each entry keeps the disk path for reading, the name the server will store, and
                // the length used for totals and chunk math.
                var filesToUpload = new List<(string PathOnDisk, string RelativeName, long Length)>();
                // Case-insensitive, so names differing only in case are still renamed. For
                // example, "a.txt" then "A.txt" becomes "A (2).txt".
                var usedRelativeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // With several selected items, folder contents are prefixed with their folder's
                // name so the items stay apart on the server. A lone folder is uploaded without
                // its own name. Files picked directly never get a prefix.
                bool multipleTopLevelItems = sourcePaths.Count > 1;

                foreach (var path in sourcePaths)
                {
                    // Whitespace-only entries are skipped; they would otherwise fall through both
                    // existence checks anyway.
                    if (string.IsNullOrWhiteSpace(path)) continue;

                    if (Directory.Exists(path))
                    {
                        var dirInfo = new DirectoryInfo(path);
                        var files = EnumerateAccessibleFiles(dirInfo);
                        // Trailing separators are trimmed so the substring starts right at the
                        // separator before the relative part. For example, path "C:\Docs\" becomes
                        // "C:\Docs", and file "C:\Docs\sub\a.txt" becomes "sub/a.txt".
                        string parentPath = path.TrimEnd('\\', '/');
                        // Falls back to "Folder" when DirectoryInfo reports an empty name, so the
                        // prefix never starts with a slash.
                        string topFolderName = string.IsNullOrEmpty(dirInfo.Name) ? "Folder" : dirInfo.Name;

                        foreach (var file in files)
                        {
                            try
                            {
                                string relativeName;
                                // The ordinal, case-insensitive prefix test guards the Substring.
                                // When the enumerated path does not start with the given path,
                                // only the bare file name is used and the subfolder structure is
                                // lost.
                                if (file.FullName.StartsWith(parentPath, StringComparison.OrdinalIgnoreCase))
                                {
                                    relativeName = file.FullName.Substring(parentPath.Length)
                                        .TrimStart('\\', '/')
                                        .Replace('\\', '/');
                                }
                                else
                                {
                                    relativeName = file.Name;
                                }

                                // Сохраняем иерархию пути на сервере (с именем верхней папки)
                                string candidate = multipleTopLevelItems
                                    ? $"{topFolderName}/{relativeName}"
                                    : relativeName;

                                // Every relative name passes through the shared set, so files from
                                // different folders or direct picks cannot collide on the server.
                                var uniqueRelName = EnsureUniqueRelativePath(candidate, usedRelativeNames);

                                filesToUpload.Add((file.FullName, uniqueRelName, file.Length));
                            }
                            catch (Exception ex)
                            {
                                // Only this file is dropped; the rest of the folder still uploads.
                                AppLogger.Log($"[Upload] Skip inaccessible file {file.FullName}: {ex.Message}");
                            }
                        }
                    }
                    else if (File.Exists(path))
                    {
                        // A directly selected file keeps just its name, even when other items are
                        // selected alongside it.
                        var fi = new FileInfo(path);
                        var uniqueRelName = EnsureUniqueRelativePath(fi.Name, usedRelativeNames);
                        filesToUpload.Add((fi.FullName, uniqueRelName, fi.Length));
                    }
                }

                // Reached when every path was missing or every file inside was unreadable.
                if (filesToUpload.Count == 0)
                    throw new InvalidOperationException("Не удалось получить доступ к файлам для отправки.");

                // Totals come from the actual collected files and can differ from the estimate in
                // the task. All later progress and the returned record use these values.
                long totalFilesSize = filesToUpload.Sum(f => f.Length);
                int totalFileCount = filesToUpload.Count;

                // 2. Регистрируем раздачу на сервере (создаём share)
                string shareId = GenerateShareId();

                // Both URLs come from settings on each call. The API URL receives all requests,
                // and the web URL is only used to build the final link.
                var (apiUrl, webUrl) = GetNormalizedUrls();

                AppLogger.Log($"[Upload] Target shareId={shareId}, totalFiles={totalFileCount}, totalSize={totalFilesSize}, apiUrl={apiUrl}, webUrl={webUrl}");

                progress.Report(new UploadProgressInfo
                {
                    TotalBytes = totalFilesSize,
                    UploadedBytes = 0,
                    Percentage = 0,
                    SpeedBytesPerSec = 0,
                    StatusMessage = "Инициализация раздачи на сервере..."
                });

                // The share must exist before any file init. The expiration returned is the one
                // the server finally accepted, which may be "30-days" even when the settings say
                // "never".
                string expiration = await CreateShareOnServerAsync(apiUrl, shareId, task.Name, totalFilesSize, cancellationToken);

                // 3. Загружаем файлы параллельно
                long totalUploadedBytes = 0;
                // Incremented by workers and read by the reporter, hence the Interlocked and
                // Volatile access.
                int completedFilesCount = 0;
                
                // Started after share creation, so the reported speed covers the transfer phase
                // only.
                var stopwatch = Stopwatch.StartNew();
                
                var settings = _settingsService.LoadSettings();
                // The setting is in KB/s; for example, 500 becomes 512000 B/s. A value of 0 turns
                // off throttling all the way down to the content class.
                long maxBytesPerSec = settings.UploadSpeedLimitKbps * 1024L; // 0 = unlimited
                
                // Shared by all workers to throttle reports; it holds Stopwatch timestamps, not
                // DateTime ticks.
                long lastReportTicks = 0;
                object reportLock = new object();

                // Если загружается несколько файлов, параллелизм до 10 одновременных загрузок.
                // Одиночный файл загружается в один поток.
                int maxWorkers = totalFileCount > 1 ? Math.Min(MaxParallelFolderFiles, totalFileCount) : 1;
                // The limit is split evenly across workers with a floor of 1024 B/s. For example,
                // 512000 B/s over 10 workers gives 51200 each. A 5120 B/s limit over 10 workers
                // gives 512, which is raised to 1024 each, 10240 in total.
                long perWorkerSpeedLimit = maxBytesPerSec > 0 
                    ? Math.Max(1024, maxBytesPerSec / maxWorkers) 
                    : 0;

                // Called from chunk uploads on any thread with byte deltas. Interlocked.Add
                // returns the new running total across all files, which is passed on to the
                // reporter.
                Action<long> onProgressDelta = (delta) =>
                {
                    long currentTotalUploaded = Interlocked.Add(ref totalUploadedBytes, delta);
                    ReportProgress(currentTotalUploaded, false);
                };

                // A local function so it can capture the totals, stopwatch and lock of this
                // upload. Unforced calls are dropped if fewer than Frequency/20 timestamp units,
                // that is 50 ms, have passed since the last report.
                void ReportProgress(long currentTotalUploaded, bool force = false)
                {
                    // Clamps the total so the percentage and remaining bytes never go past the
                    // end.
                    if (currentTotalUploaded > totalFilesSize)
                        currentTotalUploaded = totalFilesSize;

                    long now = Stopwatch.GetTimestamp();
                    if (!force && Stopwatch.Frequency > 0 && now - Interlocked.Read(ref lastReportTicks) < Stopwatch.Frequency / 20)
                        return;

                    Interlocked.Exchange(ref lastReportTicks, now);

                    lock (reportLock)
                    {
                        double totalSecondsElapsed = stopwatch.Elapsed.TotalSeconds;
                        // Average speed since the stopwatch started, not instantaneous. It is 0 in
                        // the first instant to avoid division by zero.
                        double currentSpeed = totalSecondsElapsed > 0 ? currentTotalUploaded / totalSecondsElapsed : 0;
                        
                        // An upload whose files total zero bytes reports 100% immediately.
                        double percentage = totalFilesSize > 0 
                            ? (double)currentTotalUploaded / totalFilesSize * 100 
                            : 100;
                            
                        if (percentage > 100) percentage = 100;

                        long remainingBytes = Math.Max(0, totalFilesSize - currentTotalUploaded);
                        // ETA is remaining bytes over average speed; for example, 50 MB left at 5
                        // MB/s gives 10 seconds. It stays null until some speed is measured.
                        TimeSpan? eta = currentSpeed > 0 
                            ? TimeSpan.FromSeconds(remainingBytes / currentSpeed) 
                            : (TimeSpan?)null;

                        // Completed files are shown only for multi-file uploads; a single file
                        // shows just the percentage.
                        int currentCompletedFiles = Volatile.Read(ref completedFilesCount);
                        string statusText = totalFileCount > 1
                            ? $"Загрузка ({currentCompletedFiles}/{totalFileCount} файлов)... {percentage:F1}%"
                            : $"Загрузка... {percentage:F1}%";

                        progress.Report(new UploadProgressInfo
                        {
                            TotalBytes = totalFilesSize,
                            UploadedBytes = currentTotalUploaded,
                            Percentage = percentage,
                            SpeedBytesPerSec = currentSpeed,
                            StatusMessage = statusText,
                            EstimatedTimeRemaining = eta
                        });
                    }
                }

                // The semaphore admits at most maxWorkers file uploads at a time. It is disposed
                // only after WhenAll, so no worker can touch it afterwards.
                using (var parallelSemaphore = new SemaphoreSlim(maxWorkers))
                {
                    // ToList starts every lambda immediately. Each one waits on the semaphore, so
                    // all files are queued at once but only maxWorkers run.
                    var tasksList = filesToUpload.Select(async fileItem =>
                    {
                        // Acquired outside the try, so a cancellation while waiting throws without
                        // calling Release for a slot never taken.
                        await parallelSemaphore.WaitAsync(cancellationToken);
                        try
                        {
                            await UploadSingleFileAsync(apiUrl, shareId, fileItem.PathOnDisk, fileItem.RelativeName, fileItem.Length, onProgressDelta, perWorkerSpeedLimit, cancellationToken);
                            Interlocked.Increment(ref completedFilesCount);
                            // The forced report makes each finished file show up in the count even
                            // inside the 50 ms throttle window.
                            ReportProgress(Interlocked.Read(ref totalUploadedBytes), true);
                        }
                        finally
                        {
                            parallelSemaphore.Release();
                        }
                    }).ToList();

                    // Waits for every file. If any failed or was cancelled, the await throws and
                    // share completion below is never reached.
                    await Task.WhenAll(tasksList);
                }

                // 4. Завершаем раздачу на сервере
                progress.Report(new UploadProgressInfo
                {
                    TotalBytes = totalFilesSize,
                    UploadedBytes = totalFilesSize,
                    Percentage = 100,
                    SpeedBytesPerSec = 0,
                    StatusMessage = "Финализация и создание ссылки..."
                });

                // Called only after every file, including its S3 part assembly, has finished.
                await CompleteShareOnServerAsync(apiUrl, shareId, cancellationToken);

                // Built from the web URL, without the /api segment.
                string shareUrl = $"{webUrl}/share/{shareId}";
                AppLogger.Log($"[Upload] SUCCESS: share created {shareUrl}");

                // Expiry is computed locally from now using the accepted expiration string, not
                // read from any server response.
                DateTime? expiresAt = CalculateExpirationDate(expiration);

                // Keeps the caller's Id and FullPath, but takes size and count from the files
                // actually uploaded.
                return new UploadHistoryItem
                {
                    Id = task.Id,
                    Name = task.Name,
                    OriginalPath = task.FullPath,
                    IsDirectory = task.IsDirectory,
                    SizeBytes = totalFilesSize,
                    FileCount = totalFileCount,
                    UploadDate = DateTime.Now,
                    ShareUrl = shareUrl,
                    ExpiresAt = expiresAt,
                    ShareId = shareId
                };
            }
            catch (Exception ex)
            {
                // Logs the failure and rethrows with the original stack, so cancellation still
                // reaches the caller as a cancellation exception.
                AppLogger.LogException($"UploadItemAsync failed for {task.Name}", ex);
                throw;
            }
        }

        /// <summary>
        /// Uploads one file: init with the server, read and send each chunk in order, then assemble
        /// the S3 parts if needed. Progress reaches the caller only as byte deltas through
        /// onChunkDelta, which adds exactly fileLength bytes over the whole file.
        /// </summary>
        private async Task UploadSingleFileAsync(string apiUrl, string shareId, string filePath, string relativeName, long fileLength, Action<long> onChunkDelta, long speedLimitBytesPerSec, CancellationToken cancellationToken)
        {
            // A fresh GUID per file; the server ties init, chunks and completion of this file
            // together by it.
            string fileId = Guid.NewGuid().ToString();
            // Chunk count is a ceiling division with a minimum of 1. For example, 25 MB gives
            // ceil(2.5) = 3. A zero-byte file still sends one empty chunk so the server records
            // it.
            int totalChunks = (int)Math.Max(1, Math.Ceiling((double)fileLength / ChunkSize));

            // 1. Инициализируем загрузку (получаем S3 предподписанные URL-адреса, если S3 включен)
            var initInfo = await InitFileUploadAsync(apiUrl, shareId, fileId, relativeName, totalChunks, cancellationToken);

            // Filled only on the S3 path, with a 1-based PartNumber and the ETag of each chunk.
            var partsList = new List<Dictionary<string, object>>();

            // 2. Передаём файл чанками
            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // One buffer per file is reused for every full chunk to avoid a 10 MB allocation
                // per chunk.
                byte[] buffer = new byte[ChunkSize];
                long fileUploadedBytes = 0;

                for (int chunkIndex = 0; chunkIndex < totalChunks; chunkIndex++)
                {
                    // Checked once per chunk; a chunk already being sent is cancelled through the
                    // HTTP call's own token.
                    cancellationToken.ThrowIfCancellationRequested();

                    // Bytes that belong to this chunk. For a 25 MB file, chunks 0 and 1 take 10 MB
                    // and chunk 2 takes 5 MB; an empty file gives 0.
                    int remaining = (int)Math.Min(ChunkSize, fileLength - fileUploadedBytes);
                    int bytesRead = 0;
                    // ReadAsync may return fewer bytes than asked, so it loops until the chunk is
                    // full. If the file shrank and read returns 0, a shorter chunk is sent.
                    while (bytesRead < remaining)
                    {
                        int read = await fileStream.ReadAsync(buffer, bytesRead, remaining - bytesRead, cancellationToken);
                        if (read == 0) break;
                        bytesRead += read;
                    }

                    byte[] chunkData;
                    // A full chunk is sent straight from the shared buffer. This works only
                    // because each chunk is awaited to completion before the next read overwrites
                    // it. Shorter chunks are copied to an exact-size array.
                    if (bytesRead == buffer.Length)
                    {
                        chunkData = buffer;
                    }
                    else
                    {
                        chunkData = new byte[bytesRead];
                        Buffer.BlockCopy(buffer, 0, chunkData, 0, bytesRead);
                    }

                    // The content reports cumulative bytes sent in this chunk, and this closure
                    // turns them into deltas. A retry that restarts from 0 adds nothing until it
                    // passes the earlier high mark, so retried bytes are not counted twice.
                    long lastSentInChunk = 0;
                    Action<long> chunkProgressAction = (sentInChunk) =>
                    {
                        long delta = sentInChunk - lastSentInChunk;
                        if (delta > 0)
                        {
                            lastSentInChunk = sentInChunk;
                            onChunkDelta(delta);
                        }
                    };

                    // Each chunk goes to S3 only when the server chose S3, returned URLs, and has
                    // a URL for this index; otherwise that chunk is posted through the backend.
                    if (initInfo.DirectToS3 && initInfo.Urls != null && chunkIndex < initInfo.Urls.Count)
                    {
                        // ПРЯМАЯ ЗАГРУЗКА В S3 (Direct-to-S3 Multipart Presigned)
                        string s3Url = initInfo.Urls[chunkIndex];
                        // Part numbers are 1-based and follow chunk order, matching the URL list
                        // index plus one.
                        string etag = await UploadChunkToS3DirectAsync(s3Url, chunkData, chunkProgressAction, speedLimitBytesPerSec, cancellationToken);
                        
                        partsList.Add(new Dictionary<string, object>
                        {
                            { "ETag", etag },
                            { "PartNumber", chunkIndex + 1 }
                        });
                    }
                    else
                    {
                        // ПРОКСИ-ЗАГРУЗКА ЧЕРЕЗ БЭКЕНД (Proxy Streaming)
                        await UploadChunkToProxyAsync(apiUrl, shareId, fileId, relativeName, chunkIndex, totalChunks, chunkData, chunkProgressAction, speedLimitBytesPerSec, cancellationToken);
                    }

                    // Досчитываем остаток прогресса, если ProgressByteArrayContent не отрапортовал об этом
                    long deltaRemaining = bytesRead - lastSentInChunk;
                    // Tops up any bytes the content did not report, so each chunk adds exactly
                    // bytesRead to the shared total.
                    if (deltaRemaining > 0)
                    {
                        onChunkDelta(deltaRemaining);
                    }

                    // Advances the file offset used by the next remaining-bytes calculation.
                    fileUploadedBytes += bytesRead;
                }
            }

            // 3. Если загрузка была прямой в S3, вызываем эндпоинт завершения для сборки частей в S3
            if (initInfo.DirectToS3 && !string.IsNullOrEmpty(initInfo.UploadId))
            {
                // Needed only for S3 multipart uploads; without it the parts are never assembled.
                // It is skipped when the server returned no upload id.
                await CompleteS3UploadOnServerAsync(apiUrl, shareId, fileId, relativeName, initInfo.UploadId, partsList, cancellationToken);
            }
        }

        // --- ВСПОМОГАТЕЛЬНЫЕ КЛАССЫ И МЕТОДЫ ДЛЯ СЕРВЕРНЫХ ЗАПРОСОВ ---

        private class InitUploadResult
        {
            /// <summary>
            /// False, the default, sends every chunk through the backend proxy.
            /// </summary>
            public bool DirectToS3 { get; set; }
            public string UploadId { get; set; }
            /// <summary>
            /// Indexed by chunk number; entry i is the presigned PUT URL for chunk i.
            /// </summary>
            public List<string> Urls { get; set; }
        }

        /// <summary>
        /// Registers the share and returns the expiration string the server accepted. On a 401 sent
        /// with a token, it refreshes the session and retries, then retries without auth if still
        /// rejected. Any failure with "never" is retried once with "30-days".
        /// </summary>
        private async Task<string> CreateShareOnServerAsync(string apiUrl, string shareId, string name, long sizeBytes, CancellationToken cancellationToken)
        {
            string endpoint = $"{apiUrl}/shares";
            
            var safeName = name;
            // The name is clipped to 30 characters or padded to 3 with underscores; for example,
            // "ab" becomes "ab_". The payload sent is always 3 to 30 characters long.
            if (safeName.Length > 30) safeName = safeName.Substring(0, 30);
            else if (safeName.Length < 3) safeName = safeName.PadRight(3, '_');

            var settings = _settingsService.LoadSettings();
            // Falls back to "30-days" when the setting is blank; otherwise the trimmed value is
            // sent as-is.
            string expiration = string.IsNullOrWhiteSpace(settings.DefaultExpiration) ? "30-days" : settings.DefaultExpiration.Trim();

            var payload = new Dictionary<string, object>
            {
                { "id", shareId },
                { "name", safeName },
                { "expiration", expiration },
                { "recipients", new string[0] },
                { "security", new Dictionary<string, object>() },
                { "size", sizeBytes }
            };

            string json = JsonHelper.Serialize(payload);
            using (var req = new HttpRequestMessage(HttpMethod.Post, endpoint))
            {
                req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                await AttachAuthHeaderAsync(req);
                var response = await _httpClient.SendAsync(req, cancellationToken);
                
                // РАЗОВАЯ РЕФРЕШ-ПОПЫТКА ПРИ 401
                if (response.StatusCode == HttpStatusCode.Unauthorized && req.Headers.Authorization != null)
                {
                    AppLogger.Log("[CreateShare] Token rejected with 401 Unauthorized. Attempting session refresh...");
                    bool refreshed = await _authService.TryRefreshSessionAsync();
                    if (refreshed)
                    {
                        using (var retryAuthReq = new HttpRequestMessage(HttpMethod.Post, endpoint))
                        {
                            retryAuthReq.Content = new StringContent(json, Encoding.UTF8, "application/json");
                            await AttachAuthHeaderAsync(retryAuthReq);
                            response = await _httpClient.SendAsync(retryAuthReq, cancellationToken);
                        }
                    }
                    // Reached with the original 401 when the refresh failed, or with the retried
                    // response. Either way a remaining 401 leads to one anonymous attempt.
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        AppLogger.Log("[CreateShare] Refresh failed or token still rejected. Retrying anonymously...");
                        using (var retryAuthReq = new HttpRequestMessage(HttpMethod.Post, endpoint))
                        {
                            retryAuthReq.Content = new StringContent(json, Encoding.UTF8, "application/json");
                            response = await _httpClient.SendAsync(retryAuthReq, cancellationToken);
                        }
                    }
                }

                // Автоматический Fallback на "30-days", если сервер отклонил "never"
                if (!response.IsSuccessStatusCode && expiration == "never")
                {
                    // The exact, case-sensitive "never" value triggers this after any failure, not
                    // only a rejected expiration. The payload is changed in place, so the method
                    // then returns "30-days".
                    AppLogger.Log("[CreateShare] 'never' expiration rejected by server. Retrying with '30-days'...");
                    payload["expiration"] = "30-days";
                    json = JsonHelper.Serialize(payload);
                    using (var retryReq = new HttpRequestMessage(HttpMethod.Post, endpoint))
                    {
                        retryReq.Content = new StringContent(json, Encoding.UTF8, "application/json");
                        // Attaches auth again, so this retry is authenticated whenever a user is
                        // logged in, even if the previous attempt was anonymous.
                        await AttachAuthHeaderAsync(retryReq);
                        response = await _httpClient.SendAsync(retryReq, cancellationToken);
                    }
                }

                if (!response.IsSuccessStatusCode)
                {
                    string errBody = await response.Content.ReadAsStringAsync();
                    AppLogger.Log($"[CreateShare] Error ({response.StatusCode}): {errBody}");
                    // Uses the server's message field when present, so the user sees the backend's
                    // own wording.
                    throw new Exception($"Не удалось создать раздачу на сервере ({response.StatusCode}): {ExtractErrorMessage(errBody, response.ReasonPhrase)}");
                }
            }
            // Read back from the payload so the fallback value, if used, reaches the expiry
            // calculation.
            return (string)payload["expiration"];
        }

        /// <summary>
        /// Asks the server how this file's chunks should be sent. Any non-success status, including
        /// 401, quietly yields a proxy-mode result instead of an error. There is no refresh retry
        /// here.
        /// </summary>
        private async Task<InitUploadResult> InitFileUploadAsync(
            string apiUrl, string shareId, string fileId, string fileName, int totalChunks, CancellationToken cancellationToken)
        {
            string endpoint = $"{apiUrl}/shares/{shareId}/files/upload-init";
            var payload = new Dictionary<string, object>
            {
                { "id", fileId },
                { "name", fileName },
                { "totalChunks", totalChunks }
            };
            string json = JsonHelper.Serialize(payload);
            using (var req = new HttpRequestMessage(HttpMethod.Post, endpoint))
            {
                req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                await AttachAuthHeaderAsync(req);
                var response = await _httpClient.SendAsync(req, cancellationToken);
                if (response.IsSuccessStatusCode)
                {
                    string body = await response.Content.ReadAsStringAsync();
                    // The JSON helper's arrays are matched as ArrayList below, so only that shape
                    // yields URLs.
                    var resultDict = JsonHelper.DeserializeDictionary(body);
                    var result = new InitUploadResult();
                    if (resultDict != null)
                    {
                        // Accepted only as a JSON boolean; a string like "true" leaves proxy mode
                        // on.
                        if (resultDict.TryGetValue("directToS3", out var directToS3Obj) && directToS3Obj is bool directToS3)
                            result.DirectToS3 = directToS3;
                        if (resultDict.TryGetValue("uploadId", out var uploadIdObj) && uploadIdObj != null)
                            result.UploadId = uploadIdObj.ToString();
                        if (resultDict.TryGetValue("urls", out var urlsObj))
                        {
                            if (urlsObj is ArrayList arr)
                            {
                                // Null-free string URLs are kept in order; empty entries are
                                // dropped.
                                result.Urls = arr.Cast<object>().Select(o => o.ToString() ?? "").Where(s => !string.IsNullOrEmpty(s)).ToList();
                            }
                        }
                    }
                    return result;
                }
                // Proxy mode is the fallback whenever init fails.
                return new InitUploadResult { DirectToS3 = false };
            }
        }

        /// <summary>
        /// PUTs one chunk to a presigned URL and returns its ETag without quotes. No auth header is
        /// added, since the URL carries its own signature, and there is no 401 retry.
        /// </summary>
        private async Task<string> UploadChunkToS3DirectAsync(
            string s3PutUrl, byte[] chunkData, Action<long> onProgress, long speedLimitBytesPerSec, CancellationToken cancellationToken)
        {
            using (var req = new HttpRequestMessage(HttpMethod.Put, s3PutUrl))
            {
                // Передаем бинарный контент чанка с поддержкой обратного вызова прогресса и лимита скорости напрямую в S3 хранилище
                req.Content = new ProgressByteArrayContent(chunkData, onProgress, speedLimitBytesPerSec, cancellationToken);
                req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                var response = await _httpClient.SendAsync(req, cancellationToken);
                if (!response.IsSuccessStatusCode)
                {
                    string errBody = await response.Content.ReadAsStringAsync();
                    AppLogger.Log($"[S3ChunkUpload] S3 PUT Error ({response.StatusCode}): {errBody}");
                    throw new Exception($"Ошибка загрузки блока в S3 ({response.StatusCode}): {errBody}");
                }

                string etag = "";
                // Tries the raw header values first, then the typed ETag property. It returns an
                // empty string if the server sent neither.
                if (response.Headers.TryGetValues("ETag", out var etagValues))
                {
                    etag = etagValues.FirstOrDefault() ?? "";
                }
                else if (response.Headers.ETag != null)
                {
                    etag = response.Headers.ETag.Tag;
                }

                // Quotes are stripped; for example, "\"abc\"" becomes abc.
                return etag.Trim('"');
            }
        }

        /// <summary>
        /// Sends the ordered part list so the server can assemble the S3 multipart upload. A
        /// failure throws and fails the whole item.
        /// </summary>
        private async Task CompleteS3UploadOnServerAsync(
            string apiUrl, string shareId, string fileId, string fileName, string uploadId, List<Dictionary<string, object>> parts, CancellationToken cancellationToken)
        {
            string endpoint = $"{apiUrl}/shares/{shareId}/files/upload-complete";
            var payload = new Dictionary<string, object>
            {
                { "id", fileId },
                { "name", fileName },
                { "uploadId", uploadId },
                { "parts", parts }
            };
            string json = JsonHelper.Serialize(payload);
            using (var req = new HttpRequestMessage(HttpMethod.Post, endpoint))
            {
                req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                await AttachAuthHeaderAsync(req);
                var response = await _httpClient.SendAsync(req, cancellationToken);
                if (!response.IsSuccessStatusCode)
                {
                    string errBody = await response.Content.ReadAsStringAsync();
                    AppLogger.Log($"[CompleteS3Upload] Error ({response.StatusCode}): {errBody}");
                    throw new Exception($"Ошибка финализации S3 на сервере ({response.StatusCode}): {ExtractErrorMessage(errBody, response.ReasonPhrase)}");
                }
            }
        }

        /// <summary>
        /// Posts one chunk to the backend, with file id, name and chunk position in the query
        /// string. The name is URL-escaped so slashes and spaces in relative paths survive.
        /// </summary>
        private async Task UploadChunkToProxyAsync(
            string apiUrl, string shareId, string fileId, string fileName, int chunkIndex, int totalChunks, byte[] chunkData, Action<long> onProgress, long speedLimitBytesPerSec, CancellationToken cancellationToken)
        {
            string encodedName = Uri.EscapeDataString(fileName);
            string url = $"{apiUrl}/shares/{shareId}/files?id={fileId}&name={encodedName}&chunkIndex={chunkIndex}&totalChunks={totalChunks}";

            using (var req = new HttpRequestMessage(HttpMethod.Post, url))
            {
                req.Content = new ProgressByteArrayContent(chunkData, onProgress, speedLimitBytesPerSec, cancellationToken);
                req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                await AttachAuthHeaderAsync(req);
                var response = await _httpClient.SendAsync(req, cancellationToken);

                // РАЗОВАЯ РЕФРЕШ-ПОПЫТКА ПРИ 401
                if (response.StatusCode == HttpStatusCode.Unauthorized && req.Headers.Authorization != null)
                {
                    AppLogger.Log("[ProxyChunkUpload] Received 401 with token. Attempting session refresh...");
                    bool refreshed = await _authService.TryRefreshSessionAsync();
                    if (refreshed)
                    {
                        using (var retryAuthReq = new HttpRequestMessage(HttpMethod.Post, url))
                        {
                            // The retry reuses the same data and progress callback. The delta
                            // logic in the caller keeps the resent bytes from being counted again.
                            retryAuthReq.Content = new ProgressByteArrayContent(chunkData, onProgress, speedLimitBytesPerSec, cancellationToken);
                            retryAuthReq.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                            await AttachAuthHeaderAsync(retryAuthReq);
                            response = await _httpClient.SendAsync(retryAuthReq, cancellationToken);
                        }
                    }
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        AppLogger.Log("[ProxyChunkUpload] Retrying anonymously...");
                        using (var retryAuthReq = new HttpRequestMessage(HttpMethod.Post, url))
                        {
                            retryAuthReq.Content = new ProgressByteArrayContent(chunkData, onProgress, speedLimitBytesPerSec, cancellationToken);
                            retryAuthReq.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                            response = await _httpClient.SendAsync(retryAuthReq, cancellationToken);
                        }
                    }
                }

                if (!response.IsSuccessStatusCode)
                {
                    string errBody = await response.Content.ReadAsStringAsync();
                    AppLogger.Log($"[ProxyChunkUpload] Error ({response.StatusCode}): {errBody}");
                    throw new Exception($"Ошибка при передаче части {chunkIndex + 1}/{totalChunks} ({response.StatusCode}): {ExtractErrorMessage(errBody, response.ReasonPhrase)}");
                }
            }
        }

        /// <summary>
        /// Marks the share finished with a body-less POST, using the same refresh-then-anonymous
        /// retry on 401 as share creation.
        /// </summary>
        private async Task CompleteShareOnServerAsync(string apiUrl, string shareId, CancellationToken cancellationToken)
        {
            string endpoint = $"{apiUrl}/shares/{shareId}/complete";
            using (var req = new HttpRequestMessage(HttpMethod.Post, endpoint))
            {
                await AttachAuthHeaderAsync(req);
                var response = await _httpClient.SendAsync(req, cancellationToken);

                // РАЗОВАЯ РЕФРЕШ-ПОПЫТКА ПРИ 401
                if (response.StatusCode == HttpStatusCode.Unauthorized && req.Headers.Authorization != null)
                {
                    AppLogger.Log("[CompleteShare] Received 401 with token. Attempting session refresh...");
                    bool refreshed = await _authService.TryRefreshSessionAsync();
                    if (refreshed)
                    {
                        using (var retryAuthReq = new HttpRequestMessage(HttpMethod.Post, endpoint))
                        {
                            await AttachAuthHeaderAsync(retryAuthReq);
                            response = await _httpClient.SendAsync(retryAuthReq, cancellationToken);
                        }
                    }
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        AppLogger.Log("[CompleteShare] Retrying anonymously...");
                        using (var retryAuthReq = new HttpRequestMessage(HttpMethod.Post, endpoint))
                        {
                            response = await _httpClient.SendAsync(retryAuthReq, cancellationToken);
                        }
                    }
                }

                if (!response.IsSuccessStatusCode)
                {
                    string errBody = await response.Content.ReadAsStringAsync();
                    AppLogger.Log($"[CompleteShare] Error ({response.StatusCode}): {errBody}");
                    throw new Exception($"Ошибка завершения раздачи ({response.StatusCode}): {ExtractErrorMessage(errBody, response.ReasonPhrase)}");
                }
            }
        }

        /// <summary>
        /// Adds a Bearer header only when a user is logged in and a non-empty token comes back;
        /// otherwise the request goes out anonymous.
        /// </summary>
        private async Task AttachAuthHeaderAsync(HttpRequestMessage request)
        {
            if (_authService.CurrentUser.IsLoggedIn)
            {
                var token = await _authService.GetValidAccessTokenAsync(false);
                if (!string.IsNullOrEmpty(token))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                }
            }
        }

        private (string ApiUrl, string WebUrl) GetNormalizedUrls()
        {
            var settings = _settingsService.LoadSettings();
            string baseUrl = string.IsNullOrWhiteSpace(settings.ServerUrl) ? "http://localhost:8080" : settings.ServerUrl.Trim();
            baseUrl = baseUrl.TrimEnd('/');

            string apiUrl = baseUrl;
            string webUrl = baseUrl;

            if (baseUrl.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
            {
                webUrl = baseUrl.Substring(0, baseUrl.Length - 4);
                apiUrl = baseUrl;
            }
            else if (baseUrl.EndsWith("/api/v1", StringComparison.OrdinalIgnoreCase))
            {
                webUrl = baseUrl.Substring(0, baseUrl.Length - 7);
                apiUrl = webUrl + "/api";
            }
            else
            {
                // По умолчанию дописываем /api для бэкенда
                apiUrl = baseUrl + "/api";
            }

            return (apiUrl.TrimEnd('/'), webUrl.TrimEnd('/'));
        }

        /// <summary>
        /// Picks the most readable error text. A JSON message string is used as-is, and a message
        /// array is joined with "; ". A blank body gives the reason phrase, and any other body is
        /// returned raw. Parse errors are swallowed.
        /// </summary>
        private static string ExtractErrorMessage(string responseBody, string fallback)
        {
            if (string.IsNullOrWhiteSpace(responseBody)) return fallback;
            try
            {
                var dict = JsonHelper.DeserializeDictionary(responseBody);
                if (dict != null && dict.TryGetValue("message", out var msg) && msg != null)
                {
                    if (msg is ArrayList arr && arr.Count > 0)
                        return string.Join("; ", arr.Cast<object>());
                    return msg.ToString();
                }
            }
            catch { }
            // The blank check at the top means the raw body is what returns here.
            return !string.IsNullOrEmpty(responseBody) ? responseBody : fallback;
        }

        // --- ВСПОМОГАТЕЛЬНЫЕ УТИЛИТЫ ---

        /// <summary>
        /// Все файлы папки и её подпапок; недоступные подпапки пропускаются, а не обрывают обход
        /// </summary>
        internal static List<FileInfo> EnumerateAccessibleFiles(DirectoryInfo dir)
        {
            // Walks the folder depth-first, listing each folder's files before its subfolders. An
            // access-denied folder is logged and contributes only what was collected before the
            // error; other exception types propagate to the caller.
            var files = new List<FileInfo>();
            try
            {
                files.AddRange(dir.EnumerateFiles());
                foreach (var subDir in dir.EnumerateDirectories())
                {
                    files.AddRange(EnumerateAccessibleFiles(subDir));
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                AppLogger.Log($"[Upload] Skip inaccessible folder {dir.FullName}: {ex.Message}");
            }
            return files;
        }

        /// <summary>
        /// Turns "never" into null and strings like "7-days" or "2-weeks" into local times, for
        /// example now plus 7 or 14 days. Units are matched by prefix. Anything unparseable or
        /// unknown falls back to 30 days from now.
        /// </summary>
        private static DateTime? CalculateExpirationDate(string expiration)
        {
            if (string.Equals(expiration, "never", StringComparison.OrdinalIgnoreCase))
                return null;

            try
            {
                // Splitting on '-' requires exactly two parts, so a value like "-5-days" gives
                // three parts and takes the 30-day default.
                var parts = expiration.ToLowerInvariant().Trim().Split('-');
                if (parts.Length == 2 && int.TryParse(parts[0], out int val))
                {
                    var unit = parts[1];
                    if (unit.StartsWith("minute")) return DateTime.Now.AddMinutes(val);
                    if (unit.StartsWith("hour")) return DateTime.Now.AddHours(val);
                    if (unit.StartsWith("day")) return DateTime.Now.AddDays(val);
                    if (unit.StartsWith("week")) return DateTime.Now.AddDays(val * 7);
                    if (unit.StartsWith("month")) return DateTime.Now.AddMonths(val);
                    if (unit.StartsWith("year")) return DateTime.Now.AddYears(val);
                }
            }
            catch { }
            return DateTime.Now.AddDays(30);
        }

        /// <summary>
        /// Builds an 8-character id from lowercase letters and digits using cryptographic random
        /// bytes, each reduced modulo 36. No check against existing shares is made here.
        /// </summary>
        private static string GenerateShareId()
        {
            const string chars = "abcdefghijklmnopqrstuvwxyz0123456789";
            var sb = new StringBuilder(8);
            using (var rng = new RNGCryptoServiceProvider())
            {
                var randomBytes = new byte[8];
                rng.GetBytes(randomBytes);
                for (int i = 0; i < 8; i++)
                {
                    sb.Append(chars[randomBytes[i] % chars.Length]);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the path unchanged if unused, otherwise appends " (n)" before the extension
        /// starting at 2. For example, "docs/a.txt" then "docs/a (2).txt" then "docs/a (3).txt",
        /// and "README" becomes "README (2)". Every returned name is recorded in the set.
        /// </summary>
        private static string EnsureUniqueRelativePath(string relPath, HashSet<string> usedNames)
        {
            string normalized = relPath.Replace('\\', '/');
            if (usedNames.Add(normalized)) return normalized;

            // GetDirectoryName may return backslashes on Windows, so the directory is converted
            // back to forward slashes.
            string dir = Path.GetDirectoryName(normalized)?.Replace('\\', '/') ?? "";
            string name = Path.GetFileNameWithoutExtension(normalized);
            string ext = Path.GetExtension(normalized);

            int counter = 2;
            while (true)
            {
                string candidateName = $"{name} ({counter}){ext}";
                string candidate = string.IsNullOrEmpty(dir) ? candidateName : $"{dir}/{candidateName}";
                if (usedNames.Add(candidate)) return candidate;
                counter++;
            }
        }
    }
}
