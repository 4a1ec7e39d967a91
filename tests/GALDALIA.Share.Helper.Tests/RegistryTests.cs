/*
 * Exercises the registry integration of ContextMenuService and AutoStartService by checking both
 * the raw keys under HKEY_CURRENT_USER and what the services report. Each test turns entries on,
 * and the overridden Dispose turns them off again before the base class deletes its temporary
 * folder, so a failed assertion leaves nothing behind for the next test. The last test drives the
 * same service instances through SettingsViewModel to show that its toggles reach both the
 * registry and the saved settings file.
 */
using GALDALIA.Share.Helper.Models;
using GALDALIA.Share.Helper.Services;
using GALDALIA.Share.Helper.ViewModels;
using Microsoft.Win32;
using Xunit;

namespace GALDALIA.Share.Helper.Tests
{
    /// <summary>
    /// Under Mono the registry lives in ~/.mono/registry; every test leaves the entries removed.
    /// </summary>
    public class RegistryTests : TestBase
    {
        /// <summary>
        /// These instances are shared by each test body and by Dispose, which lets cleanup undo
        /// whatever the test turned on.
        /// </summary>
        private readonly ContextMenuService _contextMenu = new ContextMenuService();
        private readonly AutoStartService _autoStart = new AutoStartService();

        public override void Dispose()
        {
            // Cleanup runs after every test, including tests that never installed anything, so
            // Uninstall and SetAutoStart(false) are called here on entries that may not exist.
            _contextMenu.Uninstall();
            _autoStart.SetAutoStart(false);
            base.Dispose();
        }

        [Fact]
        public void ExplorerEntry_IsInstalledReportedAndRemoved_ForFilesAndFolders()
        {
            Assert.True(_contextMenu.Install());
            Assert.True(_contextMenu.IsInstalled());

            // The verb is registered twice, under the "*" class for any file and under "Directory"
            // for folders, and both copies must carry the same label and command.
            foreach (string classKey in new[] { "*", "Directory" })
            {
                using (RegistryKey verb = Registry.CurrentUser.OpenSubKey($@"Software\Classes\{classKey}\shell\GALDALIA.Share"))
                using (RegistryKey command = verb.OpenSubKey("command"))
                {
                    Assert.Equal("Поделиться через Share", verb.GetValue(string.Empty));
                    string line = (string)command.GetValue(string.Empty);
                    Assert.Contains("GALDALIA.Share.Helper.exe\"", line);
                    // The command ends with the quoted "%1" placeholder, so Explorer passes the
                    // clicked path as a single argument even when it contains spaces.
                    Assert.EndsWith("\"%1\"", line);
                }
            }

            Assert.True(_contextMenu.Uninstall());
            Assert.False(_contextMenu.IsInstalled());
            // After uninstalling, the whole verb key is gone rather than left empty.
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\Directory\shell\GALDALIA.Share"));
        }

        [Fact]
        public void AutoStart_TurnsOnWithMinimizedAndOff()
        {
            _autoStart.SetAutoStart(true);
            Assert.True(_autoStart.IsAutoStartEnabled());
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                // The Run value starts the executable with --minimized, so logon launches it
                // without a window.
                Assert.EndsWith("GALDALIA.Share.Helper.exe\" --minimized", (string)run.GetValue("GALDALIA.Share.Helper"));
            }

            _autoStart.SetAutoStart(false);
            Assert.False(_autoStart.IsAutoStartEnabled());
        }

        [Fact]
        public void SettingsToggles_ReachTheRegistryAndTheSettingsFile()
        {
            var settings = new SettingsStorageService();
            var api = new WebShareApiService(settings, new MockAuthService());
            var vm = new SettingsViewModel(settings, _contextMenu, _autoStart, api);
            Assert.False(vm.IsContextMenuInstalled);

            vm.IsContextMenuInstalled = true;
            vm.IsAutoStartActive = true;
            Assert.True(_contextMenu.IsInstalled());
            Assert.True(_autoStart.IsAutoStartEnabled());
            AppSettings saved = settings.LoadSettings();
            Assert.True(saved.IsContextMenuEnabled);
            Assert.True(saved.IsAutoStartEnabled);
            // Resetting defaults leaves the stored auto-start flag true, as asserted on the next
            // line.
            vm.ResetDefaultsCommand.Execute(null);
            Assert.True(settings.LoadSettings().IsAutoStartEnabled);

            // The context menu is turned off through the uninstall command rather than the
            // property, and the saved setting still follows it.
            vm.UninstallContextMenuCommand.Execute(null);
            vm.IsAutoStartActive = false;
            Assert.False(_contextMenu.IsInstalled());
            Assert.False(_autoStart.IsAutoStartEnabled());
            saved = settings.LoadSettings();
            Assert.False(saved.IsContextMenuEnabled);
            Assert.False(saved.IsAutoStartEnabled);
        }
    }
}
