/*
 * Simulates uploading a file or folder: it totals the size and file count of the given paths, then
 * fakes a chunked transfer with progress reports and returns a history record with a generated
 * share link. ScanPaths adds up single files directly and, for directories, the files yielded by
 * HttpUploadService.EnumerateAccessibleFiles, skipping any path that throws. UploadItemAsync loads
 * settings once per call for the speed limit and server URL, then runs a preparation phase, a tick
 * loop and a finalization phase. Cancellation surfaces as OperationCanceledException from any
 * delay or check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using GALDALIA.Share.Helper.Models;

namespace GALDALIA.Share.Helper.Services
{
    /// <summary>
    /// Реализация IUploadService с проходом по папкам и имитацией фоновой выгрузки чанков.
    /// </summary>
    public class MockUploadService : IUploadService
    {
        private readonly ISettingsStorageService _settingsService;
        /// <summary>
        /// Drives both the fallback base speed and the per-tick variance.
        /// </summary>
        private readonly Random _random = new Random();

        public MockUploadService(ISettingsStorageService settingsService)
        {
            _settingsService = settingsService;
        }

        public (long TotalBytes, int TotalFiles) ScanPath(string path)
        {
            // Wraps the single path so both entry points share one counting routine.
            return ScanPaths(new[] { path });
        }

        public (long TotalBytes, int TotalFiles) ScanPaths(IEnumerable<string> paths)
        {
            // A null sequence yields (0, 0) rather than throwing; empty entries are skipped below.
            if (paths == null) return (0L, 0);
            long totalSize = 0L;
            int fileCount = 0;

            foreach (var path in paths)
            {
                if (string.IsNullOrEmpty(path)) continue;

                try
                {
                    if (File.Exists(path))
                    {
                        var fi = new FileInfo(path);
                        totalSize += fi.Length;
                        fileCount++;
                    }
                    else if (Directory.Exists(path))
                    {
                        var dir = new DirectoryInfo(path);
                        // Each file is guarded separately, so one unreadable length does not
                        // discard the rest of the folder's totals.
                        foreach (var file in HttpUploadService.EnumerateAccessibleFiles(dir))
                        {
                            try
                            {
                                totalSize += file.Length;
                                fileCount++;
                            }
                            catch { }
                        }
                    }
                }
                catch (Exception)
                {
                    // Пропускаем неиндексируемые папки/файлы (например, системные папки или с доступом DENIED)
                }
            }
            return (totalSize, fileCount);
        }

        public async Task<UploadHistoryItem> UploadItemAsync(UploadTaskItem task, IProgress<UploadProgressInfo> progress, CancellationToken cancellationToken)
        {
            // Фаза 1: Подготовка и индексация (эмуляция)
            progress.Report(new UploadProgressInfo
            {
                TotalBytes = task.TotalSizeBytes,
                UploadedBytes = 0L,
                Percentage = 0,
                SpeedBytesPerSec = 0,
                StatusMessage = "Подготовка и сканирование файлов..."
            });

            // The token is passed to the delay, so cancellation during preparation throws before
            // any chunk is simulated.
            await Task.Delay(400, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            // A zero or negative size is simulated as 1 MiB (1048576 bytes), so the loop always
            // runs at least once.
            long totalBytes = task.TotalSizeBytes > 0 ? task.TotalSizeBytes : (1024L * 1024L);
            long uploadedBytes = 0L;

            var settings = _settingsService.LoadSettings();
            // Example: a limit of 512 Kbps gives 524288 bytes per second; with no limit a random
            // 3.5–6.5 MiB/s is chosen once per upload.
            double baseSpeed = settings.UploadSpeedLimitKbps > 0
                ? settings.UploadSpeedLimitKbps * 1024.0
                : (3.5 + (_random.NextDouble() * 3.0)) * 1024.0 * 1024.0; // Если 0 — реалистичная симуляция 3.5-6.5 МБ/с

            var sw = Stopwatch.StartNew();
            // Example: at 524288 B/s a tenth is 52428 bytes, below the 65536 floor, so each step
            // is 65536 bytes.
            long chunkStep = Math.Max(64 * 1024L, (long)(baseSpeed / 10.0)); // Обновляем прогресс ~10 раз в секунду

            while (uploadedBytes < totalBytes)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Scales both the chunk and the reported speed by 0.85–1.15; a 65536 step becomes
                // 55705–75366 bytes.
                double varianceFactor = 0.85 + (_random.NextDouble() * 0.30); // Реалистичные колебания скорости
                long chunk = (long)(chunkStep * varianceFactor);
                uploadedBytes += chunk;

                // Clamping makes the last tick report exactly 100% and ends the loop.
                if (uploadedBytes > totalBytes) uploadedBytes = totalBytes;

                double percentage = (double)uploadedBytes / totalBytes * 100.0;
                double currentSpeed = baseSpeed * varianceFactor;
                double dataLeft = totalBytes - uploadedBytes;
                // Example: 1000000 bytes left at 500000 B/s gives an estimate of 2 seconds.
                TimeSpan? estimatedTime = currentSpeed > 0
                    ? TimeSpan.FromSeconds(dataLeft / currentSpeed)
                    : (TimeSpan?)null;

                progress.Report(new UploadProgressInfo
                {
                    TotalBytes = totalBytes,
                    UploadedBytes = uploadedBytes,
                    Percentage = percentage,
                    SpeedBytesPerSec = currentSpeed,
                    StatusMessage = $"Загрузка... {percentage:F1}%",
                    EstimatedTimeRemaining = estimatedTime
                });

                await Task.Delay(100, cancellationToken); // Пульс ~10 обновлений прогресса в секунду
            }

            // Генерация ссылки и финализация
            progress.Report(new UploadProgressInfo
            {
                TotalBytes = totalBytes,
                UploadedBytes = totalBytes,
                Percentage = 100.0,
                SpeedBytesPerSec = 0,
                StatusMessage = "Генерация защищенной ссылки доступа..."
            });

            await Task.Delay(300, cancellationToken);

            string baseUrl = string.IsNullOrWhiteSpace(settings.ServerUrl)
                ? "https://share.cloud.local"
                : settings.ServerUrl.TrimEnd('/');

            // The "N" format is 32 hex digits without hyphens; only the first 8 form the link
            // token.
            string shareToken = Guid.NewGuid().ToString("N").Substring(0, 8);
            string shareUrl = $"{baseUrl}/f/{shareToken}";

            // SizeBytes uses the simulated total, so a zero-size task is recorded as 1 MiB; expiry
            // is 30 days after the local upload time.
            var historyItem = new UploadHistoryItem
            {
                Id = task.Id,
                Name = task.Name,
                OriginalPath = task.FullPath,
                IsDirectory = task.IsDirectory,
                SizeBytes = totalBytes,
                FileCount = task.FileCount,
                UploadDate = DateTime.Now,
                ShareUrl = shareUrl,
                ExpiresAt = DateTime.Now.AddDays(30)
            };

            return historyItem;
        }
    }
}
