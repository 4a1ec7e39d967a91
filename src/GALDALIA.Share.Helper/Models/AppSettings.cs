namespace GALDALIA.Share.Helper.Models
{
    /// <summary>
    /// Настройки приложения (settings.json)
    /// </summary>
    public class AppSettings
    {
        public string ServerUrl { get; set; } = "http://localhost:8080";

        public string DefaultExpiration { get; set; } = "30-days";

        /// <summary>
        /// Лимит скорости загрузки в КБ/с (0 — без ограничения)
        /// </summary>
        public int UploadSpeedLimitKbps { get; set; }

        public bool StartMinimized { get; set; }

        public bool CloseToTray { get; set; } = true;

        public bool SilentUploadOnShare { get; set; }

        public bool IsContextMenuEnabled { get; set; } = true;

        public bool IsAutoStartEnabled { get; set; }
    }
}
