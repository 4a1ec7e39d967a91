/*
 * Covers share management against a StandIn server: listing, expiring and deleting remote shares,
 * updating every editable field and reading it back, refusing another account's share, and the
 * ShareSettingsViewModel save flow. Each test signs up through Client, uploads files made by
 * MakeFile and then calls the API with the resulting share ids. The update test runs with the
 * helper API on and off, so the same expectations hold in both server modes.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using GALDALIA.Share.Helper.Models;
using GALDALIA.Share.Helper.ViewModels;
using Xunit;

namespace GALDALIA.Share.Helper.Tests
{
    public class ShareManagementTests : TestBase
    {
        [Fact]
        public async Task List_Stop_Delete()
        {
            using (var server = new StandIn())
            using (var client = new Client(server.BaseUrl))
            {
                await client.SignUpAsync("alice");
                UploadHistoryItem older = await client.UploadAsync(MakeFile("older.txt", 10));
                UploadHistoryItem newer = await client.UploadAsync(MakeFile("x/newer.txt", 20), MakeFile("y/two.txt", 30));

                var (success, shares, _) = await client.Api.GetRemoteSharesAsync();
                Assert.True(success);
                // Shares come back newest first, so the second upload precedes the first.
                Assert.Equal(new[] { newer.ShareId, older.ShareId }, shares.Select(s => s.Id));
                Assert.Equal(2, shares[0].FileCount);
                // The newer share holds files of 20 and 30 bytes, which gives FileCount 2 and Size
                // 50.
                Assert.Equal(50, shares[0].Size);
                Assert.Equal(newer.ShareUrl, shares[0].ShareUrl);

                // Expiring makes the link return 404, but the share stays in the owner's list;
                // only the later delete removes it from the list.
                Assert.True((await client.Api.ExpireShareAsync(older.ShareId)).Success);
                Assert.Equal(HttpStatusCode.NotFound, StandIn.Open(older.ShareUrl));
                Assert.Contains(older.ShareId, (await client.Api.GetRemoteSharesAsync()).Shares.Select(s => s.Id));

                Assert.Equal((true, "Раздача успешно удалена с сервера."), await client.Api.DeleteRemoteShareAsync(newer.ShareId));
                Assert.Equal(HttpStatusCode.NotFound, StandIn.Open(newer.ShareUrl));
                Assert.Equal(new[] { older.ShareId }, (await client.Api.GetRemoteSharesAsync()).Shares.Select(s => s.Id));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task Update_EveryField_ReadBackFromDetails(bool withoutHelperApi)
        {
            // The Theory runs once with the normal server and once with --no-helper-api, so every
            // update must work on both.
            using (var server = withoutHelperApi ? new StandIn("--no-helper-api") : new StandIn())
            using (var client = new Client(server.BaseUrl))
            {
                await client.SignUpAsync("alice");
                string id = (await client.UploadAsync(MakeFile("a/one.txt", 1), MakeFile("b/two.txt", 2))).ShareId;

                // Every field changes in one request; MaxViews is sent together with
                // ChangeMaxViews set to true.
                var update = new ShareUpdateRequest { Name = "Renamed", Description = "About", Expiration = "7-days", NewPassword = "secret", ChangeMaxViews = true, MaxViews = 5 };
                Assert.Equal((true, "Настройки раздачи сохранены."), await client.Api.UpdateShareAsync(id, update));

                var (success, info, _) = await client.Api.GetShareDetailsAsync(id);
                Assert.True(success);
                Assert.Equal(("Renamed", "About", 2, true, 5), (info.Name, info.Description, info.FileCount, info.HasPassword, info.MaxViews));
                // The expiration is checked within ±5 minutes of now plus seven days because the
                // server computes it when the request arrives.
                Assert.InRange(info.Expiration.Value, DateTime.Now.AddDays(7).AddMinutes(-5), DateTime.Now.AddDays(7).AddMinutes(5));

                // ChangeMaxViews with MaxViews null clears the view limit, and RemovePassword
                // clears the password, as the reads below confirm.
                update = new ShareUpdateRequest { RemovePassword = true, ChangeMaxViews = true, MaxViews = null };
                Assert.True((await client.Api.UpdateShareAsync(id, update)).Success);
                info = (await client.Api.GetShareDetailsAsync(id)).Info;
                Assert.False(info.HasPassword);
                Assert.Null(info.MaxViews);

                // A two-character name is refused, and the server's status code 400 and its
                // message are carried into the returned text.
                Assert.Equal(
                    (false, "Не удалось сохранить настройки (400): name must be between 3 and 30 characters"),
                    await client.Api.UpdateShareAsync(id, new ShareUpdateRequest { Name = "ab" }));
            }
        }

        [Fact]
        public async Task AnotherAccountsShare_IsRefused()
        {
            using (var server = new StandIn())
            using (var owner = new Client(server.BaseUrl))
            using (var other = new Client(server.BaseUrl))
            {
                await owner.SignUpAsync("alice");
                string id = (await owner.UploadAsync(MakeFile("mine.txt", 3))).ShareId;
                // The second account signs up only after the upload, so the share belongs to the
                // first account alone.
                await other.SignUpAsync("mallory");

                // Every management call from the other account fails; the owner's successful read
                // afterwards shows that the refused calls left the share intact.
                Assert.Equal((false, null, "Управлять раздачей может только её владелец."), await other.Api.GetShareDetailsAsync(id));
                Assert.False((await other.Api.DeleteRemoteShareAsync(id)).Success);
                Assert.False((await other.Api.ExpireShareAsync(id)).Success);
                Assert.True((await owner.Api.GetShareDetailsAsync(id)).Success);
            }
        }

        [Fact]
        public async Task SettingsWindowModel_OffersExpiriesWithinTheServerLimit_AndSaves()
        {
            using (var server = new StandIn("--max-expiration", "1-months"))
            using (var client = new Client(server.BaseUrl))
            {
                await client.SignUpAsync("admin");
                await client.SignUpAsync("alice");
                UploadHistoryItem item = await client.UploadAsync(MakeFile("doc.txt", 4));
                // The view model is built on the item's ResolvedShareId and reports completion
                // through its Saved event, which the test turns into an awaitable task.
                var vm = new ShareSettingsViewModel(client.Api, client.Auth, item.ResolvedShareId);
                var saved = new TaskCompletionSource<ShareManagementInfo>();
                vm.Saved += info => saved.TrySetResult(info);

                await vm.LoadAsync();
                Assert.True(vm.IsAvailable, vm.ErrorMessage);
                // With the server limit at "1-months", the offered keys stop at "30-days", and an
                // empty key comes first.
                Assert.Equal(new[] { "", "1-hour", "1-day", "7-days", "30-days" }, vm.ExpirationOptions.Select(o => o.Key));

                vm.Name = "New name";
                vm.SelectedExpiration = vm.ExpirationOptions.Last();
                vm.SaveCommand.Execute(null);
                // SaveCommand.Execute returns before the save finishes, so the test waits for the
                // Saved event.
                ShareManagementInfo result = await saved.Task;

                Assert.True(vm.NameChanged);
                Assert.Equal("New name", result.Name);
                Assert.Equal("New name", (await client.Api.GetRemoteSharesAsync()).Shares.Single().Name);

                // A fresh TaskCompletionSource is needed because the first one has already
                // completed. The second save changes only the name, and the expiration set by the
                // first save must carry over.
                saved = new TaskCompletionSource<ShareManagementInfo>();
                vm.Name = "Second name";
                vm.SaveCommand.Execute(null);
                Assert.Equal(result.Expiration, (await saved.Task).Expiration);
            }
        }
    }
}
