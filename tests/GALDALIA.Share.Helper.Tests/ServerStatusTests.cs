/*
 * Checks how CheckServerStatusAsync reads server information from a StandIn process started with
 * different flags. It covers three cases: through the helper API, with that API switched off so
 * the values come from the fallback configs, and against a port whose server has already been
 * stopped.
 */
using System;
using System.Threading.Tasks;
using Xunit;

namespace GALDALIA.Share.Helper.Tests
{
    public class ServerStatusTests : TestBase
    {
        [Fact]
        public async Task HelperPing_ReportsTheServersSettings()
        {
            using (var server = new StandIn("--max-expiration", "7-days"))
            using (var client = new Client(server.BaseUrl + "/api"))
            {
                var (success, info, _) = await client.Api.CheckServerStatusAsync();
                Assert.True(success);
                Assert.Equal("GALDALIA.Share", info.AppName);
                // 10 * 1024 * 1024 is the 10 MiB chunk size the server reports.
                Assert.Equal(10 * 1024 * 1024, info.ChunkSize);
                Assert.Equal(TimeSpan.FromDays(7), info.MaxExpiration);
                Assert.Equal(server.BaseUrl, client.Api.GetWebBaseUrl());
            }
        }

        [Fact]
        public async Task WithoutHelperApi_ConfigsAreTheFallback()
        {
            // With --no-helper-api the values below come from the server's configs, for example
            // "10737418240" bytes as the maximum share size.
            using (var server = new StandIn("--no-helper-api"))
            using (var client = new Client(server.BaseUrl))
            {
                var (success, info, _) = await client.Api.CheckServerStatusAsync();
                Assert.True(success);
                Assert.Equal("2.x", info.Version);
                Assert.Equal(server.BaseUrl, info.AppUrl);
                Assert.True(info.AllowAnonymous);
                Assert.Equal("10737418240", info.MaxShareSize);
            }
        }

        [Fact]
        public async Task ServerThatIsDown_IsReported()
        {
            string url;
            // Starting a server and disposing it at once yields a loopback URL that no longer
            // answers.
            using (var server = new StandIn())
            {
                url = server.BaseUrl;
            }

            using (var client = new Client(url))
            {
                // A failed check returns false, null info and a message instead of throwing.
                Assert.Equal((false, null, "Сервер недоступен или вернул ошибку при запросе статуса."), await client.Api.CheckServerStatusAsync());
            }
        }
    }
}
