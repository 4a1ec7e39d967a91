/*
 * Owns the notification-area icon and its context menu and turns each menu choice into a
 * parameterless event, so the rest of the app never touches WinForms menu objects. Initialize must
 * run first: ShowNotification does nothing until the icon exists and is visible. Errors during
 * setup, notifications and icon lookup are logged and swallowed rather than thrown. Dispose hides
 * and releases both objects and nulls the fields, so repeated calls do nothing further.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using GALDALIA.Share.Helper.Services;

namespace GALDALIA.Share.Helper.Services
{
    /// <summary>
    /// Must be created and used on a thread able to host WinForms controls, since it builds a
    /// NotifyIcon and ContextMenuStrip.
    /// </summary>
    public class TrayIconManager : IDisposable
    {
        /// <summary>
        /// Null until Initialize gets as far as creating the icon, and null again after Dispose.
        /// </summary>
        private NotifyIcon? _notifyIcon;
        private ContextMenuStrip? _contextMenu;

        public event Action? OpenRequested;
        public event Action? UploadsRequested;
        public event Action? HistoryRequested;
        public event Action? RemoteSharesRequested;
        public event Action? ProfileRequested;
        public event Action? SettingsRequested;
        public event Action? OpenWebRequested;
        public event Action? ExitRequested;

        public void Initialize()
        {
            try
            {
                _contextMenu = new ContextMenuStrip();

                // The bold font marks this as the default action; clicking the icon raises the
                // same event.
                var openItem = new ToolStripMenuItem("📂 Открыть GALDALIA.Share", null, (s, e) => OpenRequested?.Invoke());
                openItem.Font = new System.Drawing.Font(openItem.Font, System.Drawing.FontStyle.Bold);

                var uploadsItem = new ToolStripMenuItem("⚡ Загрузки", null, (s, e) => UploadsRequested?.Invoke());
                var historyItem = new ToolStripMenuItem("📋 История", null, (s, e) => HistoryRequested?.Invoke());
                var remoteSharesItem = new ToolStripMenuItem("🌐 Раздачи на сервере", null, (s, e) => RemoteSharesRequested?.Invoke());
                var profileItem = new ToolStripMenuItem("👤 Профиль", null, (s, e) => ProfileRequested?.Invoke());
                var settingsItem = new ToolStripMenuItem("⚙️ Настройки", null, (s, e) => SettingsRequested?.Invoke());
                var webItem = new ToolStripMenuItem("🌍 Открыть веб-интерфейс", null, (s, e) => OpenWebRequested?.Invoke());
                var exitItem = new ToolStripMenuItem("🚪 Выход", null, (s, e) => ExitRequested?.Invoke());

                _contextMenu.Items.Add(openItem);
                _contextMenu.Items.Add(new ToolStripSeparator());
                _contextMenu.Items.Add(uploadsItem);
                _contextMenu.Items.Add(historyItem);
                _contextMenu.Items.Add(remoteSharesItem);
                _contextMenu.Items.Add(profileItem);
                _contextMenu.Items.Add(settingsItem);
                _contextMenu.Items.Add(new ToolStripSeparator());
                _contextMenu.Items.Add(webItem);
                _contextMenu.Items.Add(exitItem);

                // Setting Visible to true shows the icon at once. GetApplicationIcon always
                // returns an icon, falling back to a system one, so this never gets a null Icon.
                _notifyIcon = new NotifyIcon
                {
                    Text = "GALDALIA.Share — Обмен файлами",
                    Icon = GetApplicationIcon(),
                    ContextMenuStrip = _contextMenu,
                    Visible = true
                };

                _notifyIcon.DoubleClick += (s, e) => OpenRequested?.Invoke();
                // Only the left button opens the window here, while a right click shows the
                // attached context menu.
                _notifyIcon.MouseClick += (s, e) =>
                {
                    if (e.Button == MouseButtons.Left)
                    {
                        OpenRequested?.Invoke();
                    }
                };

                AppLogger.Log("[TrayIconManager] NotifyIcon initialized successfully and visible.");
            }
            catch (Exception ex)
            {
                // Setup continues no further after an exception; if it failed before _notifyIcon
                // was assigned, notifications are silently skipped from then on.
                AppLogger.LogException("[TrayIconManager] Error initializing NotifyIcon", ex);
            }
        }

        public void ShowNotification(string title, string message, ToolTipIcon icon = ToolTipIcon.Info, int timeoutMs = 3000)
        {
            try
            {
                // Skipped when Initialize was never called, failed, or Dispose already ran.
                if (_notifyIcon != null && _notifyIcon.Visible)
                {
                    _notifyIcon.ShowBalloonTip(timeoutMs, title, message, icon);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Log($"[TrayIconManager] ShowNotification error: {ex.Message}");
            }
        }

        /// <summary>
        /// Tries three sources in order: the executable's associated icon, then Resources/app.ico
        /// under the base directory, then the system default icon.
        /// </summary>
        private static Icon GetApplicationIcon()
        {
            try
            {
                // 1. Стандартное извлечение ассоциированной иконки из исполняемого файла
                string exePath = Assembly.GetExecutingAssembly().Location;
                // Assembly.Location can be empty, for example in single-file apps, so the check
                // avoids passing an unusable path to ExtractAssociatedIcon.
                if (!string.IsNullOrEmpty(exePath) && File.Exists(exePath))
                {
                    var extracted = Icon.ExtractAssociatedIcon(exePath);
                    if (extracted != null)
                    {
                        return extracted;
                    }
                }

                // 2. Попытка прочитать из папки Resources внутри рабочего каталога (BaseDirectory)
                string baseDirPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "app.ico");
                if (File.Exists(baseDirPath))
                {
                    return new Icon(baseDirPath);
                }
            }
            catch (Exception ex)
            {
                // Both file lookups share one try block, so an exception while extracting the
                // executable's icon also skips the Resources/app.ico attempt.
                AppLogger.Log($"[TrayIconManager] Icon extraction error: {ex.Message}");
            }

            // 3. Системная иконка по умолчанию (гарантированно непустая)
            return SystemIcons.Application;
        }

        /// <summary>
        /// Event subscriptions are left in place; only the WinForms objects are released.
        /// </summary>
        public void Dispose()
        {
            if (_notifyIcon != null)
            {
                // Hiding before disposing takes the icon out of the notification area instead of
                // leaving a stale entry.
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
                _notifyIcon = null;
            }

            // The menu is released after the icon that refers to it.
            _contextMenu?.Dispose();
            _contextMenu = null;
        }
    }
}
