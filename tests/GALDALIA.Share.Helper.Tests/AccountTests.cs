/*
 * Runs the account flow end to end against a StandIn server through a Client: sign-up, sign-in by
 * name or by email, token refresh, profile figures and sign-out. Each test makes its own server
 * and client in using blocks, so the auth service is disposed before the server. A second
 * HttpAuthService built on the same Settings acts as a restarted program and shows which session
 * state carries over between instances.
 */
using System.IO;
using System.Threading.Tasks;
using GALDALIA.Share.Helper.Models;
using GALDALIA.Share.Helper.Services;
using Xunit;

namespace GALDALIA.Share.Helper.Tests
{
    public class AccountTests : TestBase
    {
        [Fact]
        public async Task SignUp_SignInByNameAndEmail_Profile_SessionKept_SignOut()
        {
            using (var server = new StandIn())
            using (var client = new Client(server.BaseUrl))
            {
                (bool registered, string message) = await client.Auth.RegisterAsync("alice", "alice@test.local", "password123");
                Assert.True(registered, message);
                Assert.True(client.Auth.CurrentUser.IsLoggedIn);
                // The test expects the first account on a fresh server to come back as an admin.
                Assert.True(client.Auth.CurrentUser.IsAdmin);
                client.Auth.Logout();
                Assert.False(client.Auth.CurrentUser.IsLoggedIn);

                Assert.True((await client.Auth.LoginAsync("alice", "password123")).Success);
                Assert.Equal("alice@test.local", client.Auth.CurrentUser.Email);
                string refreshToken = client.Auth.CurrentUser.RefreshToken;
                // forceRefresh makes the service trade in the refresh token even though the access
                // token is fresh. A new refresh token afterwards shows that the token was rotated.
                Assert.NotNull(await client.Auth.GetValidAccessTokenAsync(forceRefresh: true));
                Assert.NotEqual(refreshToken, client.Auth.CurrentUser.RefreshToken);
                await client.UploadAsync(MakeFile("a.bin", 1000));
                // Profile counters are only read again by RefreshProfileAsync. After that, the one
                // 1000-byte upload must show as 1000 used bytes and one active share.
                await client.Auth.RefreshProfileAsync();
                Assert.Equal(1000, client.Auth.CurrentUser.UsedStorageBytes);
                Assert.Equal(1, client.Auth.CurrentUser.ActiveSharesCount);

                // A new service over the same settings has to find the saved session, with the
                // same user and the refresh token that was just rotated.
                using (var restarted = new HttpAuthService(client.Settings))
                {
                    Assert.True(restarted.CurrentUser.IsLoggedIn);
                    Assert.Equal("alice", restarted.CurrentUser.Username);
                    Assert.Equal(client.Auth.CurrentUser.RefreshToken, restarted.CurrentUser.RefreshToken);
                }

                Assert.True((await client.Auth.LoginAsync("alice@test.local", "password123")).Success);
                Assert.Equal("alice", client.Auth.CurrentUser.Username);
                // The refresh starts but is not awaited, so Logout runs while it is in flight. The
                // refresh must then report failure rather than bring the session back, and the
                // next instance must find no login.
                Task<bool> refreshing = client.Auth.TryRefreshSessionAsync();
                client.Auth.Logout();
                Assert.False(await refreshing);
                using (var restarted = new HttpAuthService(client.Settings))
                {
                    Assert.False(restarted.CurrentUser.IsLoggedIn);
                }
            }
        }

        [Fact]
        public async Task WrongOrMissingCredentials_AreRefusedWithTheProgramsMessages()
        {
            using (var server = new StandIn())
            using (var client = new Client(server.BaseUrl))
            {
                await client.SignUpAsync("alice");
                client.Auth.Logout();

                // Each refusal is compared as a whole tuple, so the exact text matters. The
                // server's refusals are English, while the blank-password and short-password cases
                // give the program's Russian messages.
                Assert.Equal((false, "Wrong email or password"), await client.Auth.LoginAsync("alice", "wrong-password"));
                Assert.Equal((false, "Пожалуйста, введите логин/email и пароль."), await client.Auth.LoginAsync("alice", " "));
                Assert.Equal((false, "Пароль должен содержать минимум 8 символов."), await client.Auth.RegisterAsync("bob", "bob@test.local", "short"));
                Assert.Equal((false, "A user with this username or email already exists"), await client.Auth.RegisterAsync("alice", "other@test.local", "password123"));
                // None of the refused calls may leave a session behind after the earlier Logout.
                Assert.False(client.Auth.CurrentUser.IsLoggedIn);
            }
        }

        [Fact]
        public async Task TokenNearExpiry_IsRefreshed_AndARefusedRefreshSignsOut()
        {
            // With 20-second access tokens, even a new token counts as close to expiry. That is
            // why the plain GetValidAccessTokenAsync below refreshes and replaces the refresh
            // token.
            using (var server = new StandIn("--access-token-seconds", "20"))
            using (var client = new Client(server.BaseUrl))
            {
                await client.SignUpAsync("alice");
                string oldRefreshToken = client.Auth.CurrentUser.RefreshToken;

                string token = await client.Auth.GetValidAccessTokenAsync();
                Assert.NotEqual(oldRefreshToken, client.Auth.CurrentUser.RefreshToken);
                Assert.Equal(token, client.Auth.CurrentUser.AuthToken);
                Assert.True((await client.Api.GetRemoteSharesAsync()).Success);

                // The session file gets the refresh token that was already spent, so the next
                // service starts from a stale login.
                var stale = new UserProfile { IsLoggedIn = true, AuthToken = token, RefreshToken = oldRefreshToken, Username = "alice" };
                JsonHelper.SaveToFile(Path.Combine(AppDataDir, "session.json"), stale);
                using (var restarted = new HttpAuthService(client.Settings))
                {
                    // The server refuses the spent token, and that refusal must sign out, after
                    // which no access token is handed out.
                    Assert.False(await restarted.TryRefreshSessionAsync());
                    Assert.False(restarted.CurrentUser.IsLoggedIn);
                    Assert.Null(await restarted.GetValidAccessTokenAsync());
                }
            }
        }
    }
}
