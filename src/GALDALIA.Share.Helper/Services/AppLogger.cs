/*
 * Appends timestamped lines to one log file under the roaming application data folder. Every write
 * goes through a single lock, and any error is swallowed, so logging never throws to its callers.
 */
using System;
using System.IO;

namespace GALDALIA.Share.Helper.Services
{
    /// <summary>
    /// Журнал приложения: app.log в папке программы в AppData
    /// </summary>
    public static class AppLogger
    {
        private static readonly string LogFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "GALDALIA.Share.Helper",
            "app.log");

        private static readonly object LogLock = new object();

        public static void Log(string message)
        {
            try
            {
                lock (LogLock)
                {
                    // The folder is created on each write, so logging keeps working if the folder
                    // is removed while the program runs.
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
                    // ReadWrite sharing lets other handles keep the file open while lines are
                    // appended.
                    using (var fs = new FileStream(LogFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    using (var sw = new StreamWriter(fs))
                    {
                        sw.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] {message}");
                    }
                }
            }
            catch { }
        }

        public static void LogException(string context, Exception ex)
        {
            // Interpolating the exception uses its ToString, which includes type, message and
            // stack trace.
            Log($"[ERROR] {context}: {ex}");
        }
    }
}
