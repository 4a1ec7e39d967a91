/*
 * Contract for loading and saving the AppSettings object.
 */
using GALDALIA.Share.Helper.Models;

namespace GALDALIA.Share.Helper.Services
{
    public interface ISettingsStorageService
    {
        AppSettings LoadSettings();

        void SaveSettings(AppSettings settings);
    }
}
