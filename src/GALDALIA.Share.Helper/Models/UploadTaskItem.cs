/*
 * Represents one row of the upload queue that the UI binds to. Identity and source data (Id, Name,
 * paths, sizes, file count) are plain properties with no change notification. Status, progress,
 * speed, time, status text, link and error go through BaseViewModel.SetField so the view can
 * observe them. Status additionally re-announces IsActive, which is computed from it.
 */
using System;
using System.Collections.Generic;
using GALDALIA.Share.Helper.ViewModels;

namespace GALDALIA.Share.Helper.Models
{
    /// <summary>
    /// Задача загрузки в очереди (строка вкладки «Загрузки»)
    /// </summary>
    public class UploadTaskItem : BaseViewModel
    {
        private UploadStatus _status = UploadStatus.Queued;
        private double _percentage;
        /// <summary>
        /// String fields start empty rather than null, so bound text shows nothing before the first
        /// update.
        /// </summary>
        private string _speedText = string.Empty;
        private string _timeLeftText = string.Empty;
        private string _statusText = string.Empty;
        private string _shareUrl = string.Empty;
        private string _errorMessage = string.Empty;

        /// <summary>
        /// Each new item gets a fresh GUID in 32-digit form without hyphens, so ids stay distinct
        /// even when the same path is queued twice.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        public string Name { get; set; }

        public string FullPath { get; set; }

        public bool IsDirectory { get; set; }

        public long TotalSizeBytes { get; set; }

        public int FileCount { get; set; }

        /// <summary>
        /// Starts empty rather than null, so callers can add paths straight away.
        /// </summary>
        public List<string> SourcePaths { get; set; } = new List<string>();

        public UploadStatus Status
        {
            get => _status;
            set
            {
                // IsActive has no backing field, so its change is raised here whenever SetField
                // reports a new Status. Paused counts as inactive.
                if (SetField(ref _status, value))
                {
                    OnPropertyChanged(nameof(IsActive));
                }
            }
        }

        /// <summary>
        /// Загрузка ещё идёт (её можно отменить)
        /// </summary>
        public bool IsActive => Status == UploadStatus.Queued || Status == UploadStatus.Scanning || Status == UploadStatus.Uploading;

        public double Percentage
        {
            get => _percentage;
            set => SetField(ref _percentage, value);
        }

        public string SpeedText
        {
            get => _speedText;
            set => SetField(ref _speedText, value);
        }

        public string TimeLeftText
        {
            get => _timeLeftText;
            set => SetField(ref _timeLeftText, value);
        }

        public string StatusText
        {
            get => _statusText;
            set => SetField(ref _statusText, value);
        }

        public string ShareUrl
        {
            get => _shareUrl;
            set => SetField(ref _shareUrl, value);
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set => SetField(ref _errorMessage, value);
        }
    }
}
