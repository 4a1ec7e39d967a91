/*
 * Tests SettingsStorageService and HistoryStorageService against the per-test AppData folder set
 * up by TestBase. It covers a settings round-trip, history ordering and editing, the 500-item cap,
 * and the one-time migration of a legacy history.json. Reads mostly go through a new service
 * instance, so the assertions check what was persisted rather than in-memory state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GALDALIA.Share.Helper.Models;
using GALDALIA.Share.Helper.Services;
using Xunit;

namespace GALDALIA.Share.Helper.Tests
{
    public class StorageTests : TestBase
    {
        /// <summary>
        /// Builds a history item whose ShareUrl ends with the share id; passing null leaves ShareId
        /// null while the link still carries an id.
        /// </summary>
        private static UploadHistoryItem Item(string id, DateTime date, string shareId = "abc12345") => new UploadHistoryItem
        {
            Id = id,
            Name = "file-" + id,
            OriginalPath = "/tmp/" + id,
            SizeBytes = 10,
            FileCount = 1,
            UploadDate = date,
            ShareUrl = "http://localhost:8080/share/" + shareId,
            ShareId = shareId
        };

        [Fact]
        public void Settings_AreSavedAndReadBack()
        {
            var service = new SettingsStorageService();
            // A fresh AppData folder yields the default expiration "30-days".
            Assert.Equal("30-days", service.LoadSettings().DefaultExpiration);

            AppSettings settings = service.LoadSettings();
            settings.ServerUrl = "http://127.0.0.1:9999";
            settings.UploadSpeedLimitKbps = 512;
            settings.CloseToTray = false;
            service.SaveSettings(settings);

            // A new instance reads from disk; IsContextMenuEnabled was never changed and is
            // expected to be true.
            AppSettings loaded = new SettingsStorageService().LoadSettings();
            Assert.Equal("http://127.0.0.1:9999", loaded.ServerUrl);
            Assert.Equal(512, loaded.UploadSpeedLimitKbps);
            Assert.False(loaded.CloseToTray);
            Assert.True(loaded.IsContextMenuEnabled);
        }

        [Fact]
        public void History_AddUpdateRemoveClear_NewestFirst()
        {
            var service = new HistoryStorageService();
            service.AddHistoryItem(Item("old", DateTime.Now.AddDays(-1)));
            service.AddHistoryItem(Item("new", DateTime.Now, "xyz98765"));

            // Items come back newest first by UploadDate, whatever the order they were added in.
            List<UploadHistoryItem> history = new HistoryStorageService().LoadHistory();
            Assert.Equal(new[] { "new", "old" }, history.Select(h => h.Id));
            Assert.Equal("xyz98765", history[0].ShareId);

            UploadHistoryItem old = history[1];
            old.Name = "renamed";
            old.ExpiresAt = new DateTime(2030, 1, 2, 3, 4, 5);
            // The update is found again by Id, and both the name and the nullable ExpiresAt come
            // back changed.
            service.UpdateHistoryItem(old);
            old = service.LoadHistory().Single(h => h.Id == "old");
            Assert.Equal("renamed", old.Name);
            Assert.Equal(new DateTime(2030, 1, 2, 3, 4, 5), old.ExpiresAt);

            service.RemoveHistoryItem("new");
            Assert.Equal(new[] { "old" }, service.LoadHistory().Select(h => h.Id));

            service.ClearHistory();
            Assert.Empty(service.LoadHistory());
        }

        [Fact]
        public void History_IsCappedAt500_DroppingTheOldest()
        {
            var service = new HistoryStorageService();
            DateTime start = DateTime.Now.AddDays(-1);
            // Saves 500 items dated one second apart from a day ago, so i0 is the oldest and i499
            // the newest.
            service.SaveHistory(Enumerable.Range(0, 500).Select(i => Item("i" + i, start.AddSeconds(i))));

            // Adding a 501st item drops the oldest one, so the count stays 500 and the new item
            // comes first.
            service.AddHistoryItem(Item("latest", DateTime.Now));

            List<UploadHistoryItem> history = service.LoadHistory();
            Assert.Equal(500, history.Count);
            Assert.Equal("latest", history[0].Id);
            Assert.DoesNotContain(history, h => h.Id == "i0");
        }

        [Fact]
        public void LegacyJsonHistory_IsMigratedOnce_WithShareIdFromTheLink()
        {
            Directory.CreateDirectory(AppDataDir);
            var legacy = new List<UploadHistoryItem> { Item("legacy", DateTime.Now.AddHours(-2), null) };
            // The legacy item has no ShareId, so migration must take "legacy01" from the last
            // segment of its link.
            legacy[0].ShareUrl = "http://localhost:8080/share/legacy01";
            JsonHelper.SaveToFile(Path.Combine(AppDataDir, "history.json"), legacy);

            List<UploadHistoryItem> history = new HistoryStorageService().LoadHistory();
            Assert.Equal("legacy01", Assert.Single(history).ShareId);
            // After migration the JSON file is renamed with a .migrated suffix, so later loads do
            // not import it again, which the clear and reload below rely on.
            Assert.False(File.Exists(Path.Combine(AppDataDir, "history.json")));
            Assert.True(File.Exists(Path.Combine(AppDataDir, "history.json.migrated")));

            new HistoryStorageService().ClearHistory();
            Assert.Empty(new HistoryStorageService().LoadHistory());
        }
    }
}
