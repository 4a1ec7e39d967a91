/*
 * Contract for measuring total bytes and file counts of one or several paths. It also uploads a
 * queued task with progress reports and cancellation, and returns the resulting history record.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GALDALIA.Share.Helper.Models;

namespace GALDALIA.Share.Helper.Services
{
    public interface IUploadService
    {
        (long TotalBytes, int TotalFiles) ScanPath(string path);

        (long TotalBytes, int TotalFiles) ScanPaths(IEnumerable<string> paths);

        Task<UploadHistoryItem> UploadItemAsync(UploadTaskItem task, IProgress<UploadProgressInfo> progress, CancellationToken cancellationToken);
    }
}
