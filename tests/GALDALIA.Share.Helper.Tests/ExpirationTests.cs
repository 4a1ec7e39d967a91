/*
 * Checks how ExpirationOption.FilterByServerLimit trims the default expiration choices against the
 * maximum taken from ServerStatusInfo.
 */
using System.Linq;
using GALDALIA.Share.Helper.Models;
using Xunit;

namespace GALDALIA.Share.Helper.Tests
{
    public class ExpirationTests
    {
        [Fact]
        public void Options_AreCutByTheServerLimit_NeverIncluded()
        {
            var server = new ServerStatusInfo { MaxExpirationValue = 1, MaxExpirationUnit = "weeks" };
            var keep = new ExpirationOption(string.Empty, "Не изменять");

            // With a one-week limit, 1-hour, 1-day and 7-days stay, never is dropped, and the
            // empty-key "Не изменять" option is kept.
            var allowed = ExpirationOption.FilterByServerLimit(
                new[] { keep }.Concat(ExpirationOption.CreateDefaults()), server.MaxExpiration);

            Assert.Equal(new[] { "", "1-hour", "1-day", "7-days" }, allowed.Select(o => o.Key));
        }

        [Fact]
        public void WithoutServerLimit_EveryOptionStays()
        {
            var server = new ServerStatusInfo { MaxExpirationValue = 0, MaxExpirationUnit = "days" };
            // A MaxExpirationValue of 0 gives no limit, so nothing is filtered, never included.
            Assert.Null(server.MaxExpiration);
            Assert.Contains(ExpirationOption.FilterByServerLimit(ExpirationOption.CreateDefaults(), server.MaxExpiration), o => o.Key == "never");
        }
    }
}
