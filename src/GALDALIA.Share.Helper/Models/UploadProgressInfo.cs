/*
 * Plain snapshot of an upload's byte counts, percentage, speed and status text.
 * EstimatedTimeRemaining may be null, so readers must handle a missing estimate.
 */
using System;

namespace GALDALIA.Share.Helper.Models
{
    /// <summary>
    /// Снимок прогресса загрузки
    /// </summary>
    public class UploadProgressInfo
    {
        public long TotalBytes { get; set; }

        public long UploadedBytes { get; set; }

        public double Percentage { get; set; }

        public double SpeedBytesPerSec { get; set; }

        public string StatusMessage { get; set; }

        public TimeSpan? EstimatedTimeRemaining { get; set; }
    }
}
