/*
 * Loads and saves AppSettings as settings.json in the same application-data folder that the mock
 * auth session file uses, going through JsonHelper. When nothing is loaded, callers get default
 * settings.
 */
using System;
using System.IO;
using GALDALIA.Share.Helper.Models;
using GALDALIA.Share.Helper.Services;

namespace GALDALIA.Share.Helper.Services
{
    /// <summary>
    /// Сервис хранения настроек GALDALIA.Share.Helper
    /// </summary>
    public class SettingsStorageService : ISettingsStorageService
    {
        private readonly string _settingsFilePath;

        public SettingsStorageService()
        {
            var appDataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), 
                "GALDALIA.Share.Helper");
            
            _settingsFilePath = Path.Combine(appDataDir, "settings.json");
        }

        public AppSettings LoadSettings()
        {
            var loaded = JsonHelper.LoadFromFile<AppSettings>(_settingsFilePath);
            // A null load yields new defaults, and they are not written back until SaveSettings is
            // called.
            return loaded ?? new AppSettings();
        }

        public void SaveSettings(AppSettings settings)
        {
            JsonHelper.SaveToFile(_settingsFilePath, settings);
        }
    }
}
