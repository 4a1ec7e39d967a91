/*
 * Registers, removes and checks an Explorer context-menu verb for the current user under HKCU.
 * Install and Uninstall both walk ShellKeys, which holds one entry for all files and one for
 * folders. IsInstalled treats the menu as present only when both command keys carry a default
 * value. Each method logs its outcome and turns an exception into false.
 */
using System;
using System.Reflection;
using Microsoft.Win32;

namespace GALDALIA.Share.Helper.Services
{
    /// <summary>
    /// Пункт «Поделиться через Share» для файлов и папок в HKCU\Software\Classes.
    /// Каждый выбранный элемент запускает exe с "%1"; единственный экземпляр собирает их в одну загрузку.
    /// </summary>
    public class ContextMenuService : IContextMenuService
    {
        private const string MenuText = "Поделиться через Share";
        private const string VerbName = "GALDALIA.Share";

        /// <summary>
        /// '*' applies the verb to every file type and 'Directory' to folders. IsInstalled checks
        /// exactly these entries, so the list must match what Install writes.
        /// </summary>
        private static readonly string[] ShellKeys =
        {
            @"Software\Classes\*\shell\" + VerbName,
            @"Software\Classes\Directory\shell\" + VerbName
        };

        public bool Install()
        {
            try
            {
                // The stored path is fixed at install time, so a moved program needs Install
                // called again.
                string exePath = Assembly.GetExecutingAssembly().Location;
                foreach (string keyPath in ShellKeys)
                {
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath))
                    {
                        key.SetValue(string.Empty, MenuText);
                        key.SetValue("Icon", exePath);
                        // Player keeps the verb available when several items are selected.
                        key.SetValue("MultiSelectModel", "Player");
                    }

                    using (RegistryKey command = Registry.CurrentUser.CreateSubKey(keyPath + @"\command"))
                    {
                        // Both paths are quoted so spaces survive. For an exe in C:\Program
                        // Files\App\app.exe, the command becomes "C:\Program Files\App\app.exe"
                        // "%1".
                        command.SetValue(string.Empty, $"\"{exePath}\" \"%1\"");
                    }
                }

                AppLogger.Log("[ContextMenu] Explorer entry installed for " + exePath);
                return true;
            }
            catch (Exception ex)
            {
                // Keys written before the exception stay in place, so a failed install can leave
                // one entry while IsInstalled reports false.
                AppLogger.LogException("[ContextMenu] Install failed", ex);
                return false;
            }
        }

        public bool Uninstall()
        {
            try
            {
                foreach (string keyPath in ShellKeys)
                {
                    // The false argument makes a missing key no error, so uninstalling twice still
                    // returns true.
                    Registry.CurrentUser.DeleteSubKeyTree(keyPath, false);
                }

                AppLogger.Log("[ContextMenu] Explorer entry removed");
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.LogException("[ContextMenu] Uninstall failed", ex);
                return false;
            }
        }

        public bool IsInstalled()
        {
            try
            {
                foreach (string keyPath in ShellKeys)
                {
                    using (RegistryKey command = Registry.CurrentUser.OpenSubKey(keyPath + @"\command"))
                    {
                        // OpenSubKey gives null for a missing key, and the null-conditional turns
                        // that into a missing value.
                        if (command?.GetValue(string.Empty) == null)
                        {
                            return false;
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                AppLogger.LogException("[ContextMenu] IsInstalled check failed", ex);
                return false;
            }
        }
    }
}
