/*
 * Carries one share's server data and derives the display strings for the management window, with
 * size formatting handed to SizeFormatter.
 */
using System;

namespace GALDALIA.Share.Helper.Models
{
    /// <summary>
    /// Данные раздачи для окна управления
    /// </summary>
    public class ShareManagementInfo
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public long Size { get; set; }

        public int FileCount { get; set; }

        public int Views { get; set; }

        public DateTime CreatedAt { get; set; }

        public DateTime? Expiration { get; set; }

        public string ShareUrl { get; set; }

        public bool HasPassword { get; set; }

        public int? MaxViews { get; set; }

        public string FormattedSize => SizeFormatter.Format(Size);

        public string ExpirationText
        {
            get
            {
                if (!Expiration.HasValue)
                {
                    return "Бессрочно";
                }

                // The value is compared with the local current time on every read, so the same
                // Expiration switches from «До …» to «Истекла …» once that moment passes.
                return Expiration.Value <= DateTime.Now
                    ? $"Истекла {Expiration.Value:dd.MM.yyyy HH:mm}"
                    : $"До {Expiration.Value:dd.MM.yyyy HH:mm}";
            }
        }

        public string PasswordText => HasPassword ? "Установлен" : "Не установлен";

        /// <summary>
        /// Example: Views 3 with MaxViews 10 reads «3 из 10»; a null MaxViews means no view cap.
        /// </summary>
        public string ViewsText => MaxViews.HasValue
            ? $"{Views} из {MaxViews.Value}"
            : $"{Views} (без ограничения)";
    }
}
