/*
 * Describes the share lifetimes the client can offer and converts their server keys into
 * durations. CreateDefaults builds the fixed list, and FilterByServerLimit trims it against a
 * server maximum. Both the filter and ServerStatusInfo.MaxExpiration depend on the two ToTimeSpan
 * overloads, so a key or unit they do not recognise yields no duration at all.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GALDALIA.Share.Helper.Models
{
    /// <summary>
    /// Вариант срока жизни раздачи: ключ в формате сервера ("N-unit" или "never") и подпись
    /// </summary>
    public class ExpirationOption
    {
        public const string NeverKey = "never";

        public ExpirationOption(string key, string title)
        {
            // A null key becomes empty, which IsKeepCurrent treats as the keep-current choice
            // rather than as an unparsable key.
            Key = key ?? string.Empty;
            Title = title;
        }

        public string Key { get; }

        public string Title { get; }

        /// <summary>
        /// Пустой ключ: оставить текущий срок без изменений
        /// </summary>
        public bool IsKeepCurrent => string.IsNullOrEmpty(Key);

        public static List<ExpirationOption> CreateDefaults()
        {
            return new List<ExpirationOption>
            {
                new ExpirationOption("1-hour", "1 час"),
                new ExpirationOption("1-day", "1 день"),
                new ExpirationOption("7-days", "7 дней"),
                new ExpirationOption("30-days", "30 дней"),
                new ExpirationOption("3-months", "3 месяца"),
                new ExpirationOption("1-year", "1 год"),
                new ExpirationOption(NeverKey, "Бессрочно")
            };
        }

        /// <summary>
        /// Убирает варианты длиннее ограничения сервера (и «Бессрочно»); без ограничения возвращает все
        /// </summary>
        public static List<ExpirationOption> FilterByServerLimit(IEnumerable<ExpirationOption> options, TimeSpan? limit)
        {
            if (!limit.HasValue)
            {
                // With no server limit the list is copied unchanged, «never» included.
                return options.ToList();
            }

            // Keep-current entries always pass. Any other key whose duration is null (never, or
            // unrecognised) compares as false against the limit and is dropped. Example: a 30-day
            // limit keeps 30-days (30 days) but drops 3-months (90 days).
            return options
                .Where(o => o.IsKeepCurrent || ToTimeSpan(o.Key) <= limit.Value)
                .ToList();
        }

        /// <summary>
        /// Длительность ключа "N-unit"; null для "never" и нераспознанных ключей
        /// </summary>
        public static TimeSpan? ToTimeSpan(string key)
        {
            string[] parts = (key ?? string.Empty).Trim().Split('-');
            // Exactly two dash-separated parts are required, so a bare 'never' or '-5-days' (three
            // parts) returns null. Example: '7-days' gives value 7 and unit 'days'.
            if (parts.Length == 2 && int.TryParse(parts[0], out int value))
            {
                return ToTimeSpan(value, parts[1]);
            }

            return null;
        }

        public static TimeSpan? ToTimeSpan(int value, string unit)
        {
            // One trailing s is trimmed so plural and singular match: 'days' and 'day' both become
            // 'day'. Months count as 30 days and years as 365.
            switch ((unit ?? string.Empty).Trim().ToLowerInvariant().TrimEnd('s'))
            {
                case "minute": return TimeSpan.FromMinutes(value);
                case "hour": return TimeSpan.FromHours(value);
                case "day": return TimeSpan.FromDays(value);
                case "week": return TimeSpan.FromDays(value * 7);
                case "month": return TimeSpan.FromDays(value * 30);
                case "year": return TimeSpan.FromDays(value * 365);
                default: return null;
            }
        }

        public override string ToString() => Title;
    }
}
