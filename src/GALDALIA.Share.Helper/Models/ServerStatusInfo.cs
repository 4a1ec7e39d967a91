/*
 * Holds the server's reported status and limits. MaxExpiration turns the value and unit pair into
 * a duration through ExpirationOption.ToTimeSpan.
 */
using System;

namespace GALDALIA.Share.Helper.Models
{
    /// <summary>
    /// Состояние и настройки сервера GALDALIA.Share
    /// </summary>
    public class ServerStatusInfo
    {
        public string Status { get; set; }

        public string Version { get; set; }

        public string AppName { get; set; }

        public string AppUrl { get; set; }

        public string MaxShareSize { get; set; }

        public bool AllowRegistration { get; set; }

        public bool AllowAnonymous { get; set; }

        public int ChunkSize { get; set; }

        /// <summary>
        /// A value of zero or less means no limit. With a positive value, an unrecognised
        /// MaxExpirationUnit also leaves MaxExpiration null. Example: 6 and 'months' give 180 days.
        /// </summary>
        public int MaxExpirationValue { get; set; }

        public string MaxExpirationUnit { get; set; }

        /// <summary>
        /// Наибольший срок жизни раздачи (null — без ограничения)
        /// </summary>
        public TimeSpan? MaxExpiration => MaxExpirationValue > 0
            ? ExpirationOption.ToTimeSpan(MaxExpirationValue, MaxExpirationUnit)
            : null;
    }
}
