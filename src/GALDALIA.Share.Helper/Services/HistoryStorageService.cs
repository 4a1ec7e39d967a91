/*
 * Keeps a list of upload history records in a SQLite file, history.db, inside a
 * "GALDALIA.Share.Helper" folder under the user's application-data directory. The constructor
 * creates that folder, builds a WAL-mode connection string, and makes sure the table, index and
 * share_id column exist. It then imports a leftover history.json once and renames it. Each public
 * method opens its own short-lived connection while holding the shared _lock, so calls on one
 * instance run one at a time. Failures in those methods are logged and swallowed rather than
 * rethrown, and dates go to the database as round-trip "o" strings that are parsed back on load.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using GALDALIA.Share.Helper.Models;

namespace GALDALIA.Share.Helper.Services
{
    /// <summary>
    /// Implements IHistoryStorageService; the instance is ready to use once the constructor has
    /// finished both the schema setup and the JSON import.
    /// </summary>
    public class HistoryStorageService : IHistoryStorageService
    {
        /// <summary>
        /// Full path of history.db; in this class it is only used to build _connectionString.
        /// </summary>
        private readonly string _dbPath;
        private readonly string _connectionString;
        /// <summary>
        /// Shared by every database method so that reads, rewrites and trims from different threads
        /// never overlap on this instance.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// The order matters: InitializeDatabase must run before MigrateFromJsonIfNeeded, because
        /// the import inserts into upload_history and would fail if the table did not exist yet.
        /// </summary>
        public HistoryStorageService()
        {
            var appFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "GALDALIA.Share.Helper");

            if (!Directory.Exists(appFolder))
                Directory.CreateDirectory(appFolder);

            _dbPath = Path.Combine(appFolder, "history.db");
            // 使用 WAL（Write-Ahead Logging）模式
            _connectionString = "Data Source=" + _dbPath + ";Version=3;Journal Mode=WAL;";
            // A failure here is only logged, so construction still succeeds; every later call
            // would then fail and be logged in its own method.
            InitializeDatabase();
            // If the import throws, the JSON file is not renamed, so the import is tried again the
            // next time this service is constructed.
            MigrateFromJsonIfNeeded(appFolder);
        }

        /// <summary>
        /// Both CREATE statements use IF NOT EXISTS, so running this on every start leaves an
        /// existing table and its rows untouched.
        /// </summary>
        private void InitializeDatabase()
        {
            lock (_lock)
            {
                try
                {
                    using (var conn = new SQLiteConnection(_connectionString))
                    {
                        conn.Open();
                        // Dates are TEXT columns, and the descending index on upload_date serves
                        // the ORDER BY upload_date DESC used by LoadHistory and by the trim in
                        // AddHistoryItem.
                        string sql = @"
                        CREATE TABLE IF NOT EXISTS upload_history (
                            id TEXT PRIMARY KEY,
                            name TEXT NOT NULL,
                            original_path TEXT,
                            is_directory INTEGER NOT NULL DEFAULT 0,
                            size_bytes INTEGER NOT NULL DEFAULT 0,
                            file_count INTEGER NOT NULL DEFAULT 1,
                            upload_date TEXT NOT NULL,
                            share_url TEXT NOT NULL,
                            expires_at TEXT,
                            share_id TEXT
                        );
                        CREATE INDEX IF NOT EXISTS idx_upload_history_date ON upload_history(upload_date DESC);
                    ";
                        using (var cmd = new SQLiteCommand(sql, conn))
                        {
                            cmd.ExecuteNonQuery();
                            // 兼容老版本数据库：确保存在 share_id 列（早期版本没有）
                            AddColumnIfMissing(conn, "share_id", "TEXT");
                        }
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.LogException("Failed to initialize SQLite history database", ex);
                }
            }
        }

        /// <summary>
        /// Reads the table's column list and returns early if the name is already there. Otherwise
        /// it issues ALTER TABLE, so calling it repeatedly adds the column at most once.
        /// </summary>
        private static void AddColumnIfMissing(SQLiteConnection conn, string columnName, string columnType)
        {
            using (var check = new SQLiteCommand("PRAGMA table_info(upload_history);", conn))
            using (var reader = check.ExecuteReader())
            {
                while (reader.Read())
                {
                    if (string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
                        return;
                }
            }

            // The column name and type are concatenated into the SQL text because ALTER TABLE
            // cannot take them as parameters; in this class they come only from fixed strings.
            using (var add = new SQLiteCommand("ALTER TABLE upload_history ADD COLUMN " + columnName + " " + columnType + ";", conn))
            {
                add.ExecuteNonQuery();
                AppLogger.Log("[SQLite] Added missing column '" + columnName + "' to upload_history");
            }
        }

        /// <summary>
        /// Returns without taking the lock when no history.json exists, which is the usual case
        /// once the file has been renamed.
        /// </summary>
        private void MigrateFromJsonIfNeeded(string appFolder)
        {
            string jsonPath = Path.Combine(appFolder, "history.json");
            if (!File.Exists(jsonPath))
                return;

            lock (_lock)
            {
                try
                {
                    var legacyHistory = JsonHelper.LoadFromFile<List<UploadHistoryItem>>(jsonPath);
                    // A null or empty list skips the inserts, but execution still falls through to
                    // the rename, so an empty JSON file is retired as well.
                    if (legacyHistory != null && legacyHistory.Count > 0)
                    {
                        using (var conn = new SQLiteConnection(_connectionString))
                        {
                            conn.Open();
                            // All rows go in one transaction. If any insert throws, the
                            // transaction is disposed without Commit, which rolls back every
                            // inserted row, and the rename below is skipped.
                            using (var transaction = conn.BeginTransaction())
                            {
                                // INSERT OR IGNORE keeps any row whose id already exists in the
                                // database, so rows from an earlier partial import are neither
                                // duplicated nor overwritten.
                                string sql = @"
                            INSERT OR IGNORE INTO upload_history 
                            (id, name, original_path, is_directory, size_bytes, file_count, upload_date, share_url, expires_at, share_id)
                            VALUES (@id, @name, @path, @isDir, @size, @count, @uploadDate, @url, @expiresAt, @shareId);
                        ";
                                foreach (var item in legacyHistory)
                                {
                                    using (var cmd = new SQLiteCommand(sql, conn, transaction))
                                    {
                                        // An item with no Id gets a new 32-hex-digit GUID ("N"
                                        // format has no hyphens), so the PRIMARY KEY is never
                                        // null.
                                        cmd.Parameters.AddWithValue("@id", item.Id ?? Guid.NewGuid().ToString("N"));
                                        cmd.Parameters.AddWithValue("@name", item.Name ?? string.Empty);
                                        cmd.Parameters.AddWithValue("@path", item.OriginalPath ?? string.Empty);
                                        cmd.Parameters.AddWithValue("@isDir", item.IsDirectory ? 1 : 0);
                                        cmd.Parameters.AddWithValue("@size", item.SizeBytes);
                                        cmd.Parameters.AddWithValue("@count", item.FileCount);
                                        // The "o" format keeps fractional seconds and the
                                        // DateTimeKind marker, which LoadHistory restores with
                                        // DateTimeStyles.RoundtripKind.
                                        cmd.Parameters.AddWithValue("@uploadDate", item.UploadDate.ToString("o", CultureInfo.InvariantCulture));
                                        cmd.Parameters.AddWithValue("@url", item.ShareUrl ?? string.Empty);
                                        // The cast to object gives both branches a common type,
                                        // since string and DBNull are unrelated; a missing expiry
                                        // is stored as SQL NULL.
                                        cmd.Parameters.AddWithValue("@expiresAt", item.ExpiresAt.HasValue ? (object)item.ExpiresAt.Value.ToString("o", CultureInfo.InvariantCulture) : DBNull.Value);
                                        cmd.Parameters.AddWithValue("@shareId", item.ResolvedShareId);
                                        cmd.ExecuteNonQuery();
                                    }
                                }
                                transaction.Commit();
                                // The logged count is the number of items read from JSON, which
                                // includes any rows that INSERT OR IGNORE skipped.
                                AppLogger.Log($"[SQLite] Successfully migrated {legacyHistory.Count} history items from history.json");
                            }
                        }
                    }

                    // 移走旧 JSON 文件（保留为备份）
                    string migratedPath = Path.Combine(appFolder, "history.json.migrated");
                    // File.Move throws when the destination already exists, so an earlier
                    // .migrated copy is deleted first and replaced by the current file.
                    if (File.Exists(migratedPath))
                        File.Delete(migratedPath);
                    File.Move(jsonPath, migratedPath);
                }
                catch (Exception ex)
                {
                    AppLogger.LogException("Failed to migrate history from JSON to SQLite", ex);
                }
            }
        }

        /// <summary>
        /// Returns at most the 500 rows with the largest upload_date strings, in that order. NULL
        /// columns become empty strings, false, 0, or 1 for FileCount.
        /// </summary>
        public List<UploadHistoryItem> LoadHistory()
        {
            lock (_lock)
            {
                var list = new List<UploadHistoryItem>();
                try
                {
                    using (var conn = new SQLiteConnection(_connectionString))
                    {
                        conn.Open();
                        string sql = "SELECT id, name, original_path, is_directory, size_bytes, file_count, upload_date, share_url, expires_at, share_id FROM upload_history ORDER BY upload_date DESC LIMIT 500;";
                        using (var cmd = new SQLiteCommand(sql, conn))
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // The reader ordinals follow the SELECT column order. Ordinals 6
                                // and 8 hold the two dates, which are parsed separately below.
                                var item = new UploadHistoryItem
                                {
                                    Id = reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
                                    Name = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                                    OriginalPath = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                                    IsDirectory = !reader.IsDBNull(3) && reader.GetInt64(3) == 1,
                                    SizeBytes = reader.IsDBNull(4) ? 0L : reader.GetInt64(4),
                                    FileCount = reader.IsDBNull(5) ? 1 : (int)reader.GetInt64(5),
                                    ShareUrl = reader.IsDBNull(7) ? string.Empty : reader.GetString(7),
                                    ShareId = reader.IsDBNull(9) ? string.Empty : reader.GetString(9)
                                };
                                if (!reader.IsDBNull(6))
                                {
                                    string dateStr = reader.GetString(6);
                                    // First tries an invariant round-trip parse of the stored "o"
                                    // text. It then falls back to parsing with the current
                                    // culture, and if both fail the property keeps the value
                                    // UploadHistoryItem starts with.
                                    if (DateTime.TryParse(dateStr, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime dt))
                                        item.UploadDate = dt;
                                    else if (DateTime.TryParse(dateStr, out dt))
                                        item.UploadDate = dt;
                                }
                                if (!reader.IsDBNull(8))
                                {
                                    string expiresStr = reader.GetString(8);
                                    // Same two-step parse as for upload_date; a NULL expires_at
                                    // leaves ExpiresAt unset.
                                    if (DateTime.TryParse(expiresStr, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime dt))
                                        item.ExpiresAt = dt;
                                    else if (DateTime.TryParse(expiresStr, out dt))
                                        item.ExpiresAt = dt;
                                }
                                list.Add(item);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.LogException("Failed to load history from SQLite", ex);
                }
                // Returned inside the lock even after an error, in which case the list holds only
                // the rows read before the failure.
                return list;
            }
        }

        /// <summary>
        /// Replaces the whole table with the given items. The delete and all inserts share one
        /// transaction, so any failure rolls back to the previous contents; no 500-row cap is
        /// applied here.
        /// </summary>
        public void SaveHistory(IEnumerable<UploadHistoryItem> history)
        {
            lock (_lock)
            {
                try
                {
                    using (var conn = new SQLiteConnection(_connectionString))
                    {
                        conn.Open();
                        using (var transaction = conn.BeginTransaction())
                        {
                            // Clearing first makes the table mirror the collection exactly, so
                            // rows missing from history are removed.
                            using (var clearCmd = new SQLiteCommand("DELETE FROM upload_history;", conn, transaction))
                            {
                                clearCmd.ExecuteNonQuery();
                            }
                            // This is a plain INSERT, so two items with the same Id break the
                            // primary key; the save is then rolled back and logged, and the old
                            // rows stay.
                            string sql = @"
                        INSERT INTO upload_history 
                        (id, name, original_path, is_directory, size_bytes, file_count, upload_date, share_url, expires_at, share_id)
                        VALUES (@id, @name, @path, @isDir, @size, @count, @uploadDate, @url, @expiresAt, @shareId);
                    ";
                            foreach (var item in history)
                            {
                                using (var cmd = new SQLiteCommand(sql, conn, transaction))
                                {
                                    // Items without an Id get a fresh GUID on every save, so their
                                    // stored id changes each time the history is saved.
                                    cmd.Parameters.AddWithValue("@id", item.Id ?? Guid.NewGuid().ToString("N"));
                                    cmd.Parameters.AddWithValue("@name", item.Name ?? string.Empty);
                                    cmd.Parameters.AddWithValue("@path", item.OriginalPath ?? string.Empty);
                                    cmd.Parameters.AddWithValue("@isDir", item.IsDirectory ? 1 : 0);
                                    cmd.Parameters.AddWithValue("@size", item.SizeBytes);
                                    cmd.Parameters.AddWithValue("@count", item.FileCount);
                                    cmd.Parameters.AddWithValue("@uploadDate", item.UploadDate.ToString("o", CultureInfo.InvariantCulture));
                                    cmd.Parameters.AddWithValue("@url", item.ShareUrl ?? string.Empty);
                                    cmd.Parameters.AddWithValue("@expiresAt", item.ExpiresAt.HasValue ? (object)item.ExpiresAt.Value.ToString("o", CultureInfo.InvariantCulture) : DBNull.Value);
                                    cmd.Parameters.AddWithValue("@shareId", item.ResolvedShareId);
                                    cmd.ExecuteNonQuery();
                                }
                            }
                            transaction.Commit();
                        }
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.LogException("Failed to save history to SQLite", ex);
                }
            }
        }

        /// <summary>
        /// INSERT OR REPLACE overwrites any row with the same id. The trim then keeps the 500
        /// newest rows; the two statements are not wrapped in a transaction, so the insert stays
        /// even if the trim fails.
        /// </summary>
        public void AddHistoryItem(UploadHistoryItem item)
        {
            lock (_lock)
            {
                try
                {
                    using (var conn = new SQLiteConnection(_connectionString))
                    {
                        conn.Open();
                        string sql = @"
                        INSERT OR REPLACE INTO upload_history 
                        (id, name, original_path, is_directory, size_bytes, file_count, upload_date, share_url, expires_at, share_id)
                        VALUES (@id, @name, @path, @isDir, @size, @count, @uploadDate, @url, @expiresAt, @shareId);
                    ";
                        using (var cmd = new SQLiteCommand(sql, conn))
                        {
                            cmd.Parameters.AddWithValue("@id", item.Id ?? Guid.NewGuid().ToString("N"));
                            cmd.Parameters.AddWithValue("@name", item.Name ?? string.Empty);
                            cmd.Parameters.AddWithValue("@path", item.OriginalPath ?? string.Empty);
                            cmd.Parameters.AddWithValue("@isDir", item.IsDirectory ? 1 : 0);
                            cmd.Parameters.AddWithValue("@size", item.SizeBytes);
                            cmd.Parameters.AddWithValue("@count", item.FileCount);
                            cmd.Parameters.AddWithValue("@uploadDate", item.UploadDate.ToString("o", CultureInfo.InvariantCulture));
                            cmd.Parameters.AddWithValue("@url", item.ShareUrl ?? string.Empty);
                            cmd.Parameters.AddWithValue("@expiresAt", item.ExpiresAt.HasValue ? (object)item.ExpiresAt.Value.ToString("o", CultureInfo.InvariantCulture) : DBNull.Value);
                            cmd.Parameters.AddWithValue("@shareId", item.ResolvedShareId);
                            cmd.ExecuteNonQuery();

                            // 保持最多最近 500 条
                            using (var trimCmd = new SQLiteCommand(@"
                        DELETE FROM upload_history 
                        WHERE id NOT IN (
                            SELECT id FROM upload_history ORDER BY upload_date DESC LIMIT 500
                        );
                    ", conn))
                            {
                                trimCmd.ExecuteNonQuery();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.LogException("Failed to add history item to SQLite", ex);
                }
            }
        }

        /// <summary>
        /// Changes only name, expires_at and share_id on an existing row. An id that matches no row
        /// updates nothing and inserts nothing.
        /// </summary>
        public void UpdateHistoryItem(UploadHistoryItem item)
        {
            // Returns before locking or opening a connection, because an update cannot match a row
            // without an id.
            if (item == null || string.IsNullOrEmpty(item.Id))
                return;

            lock (_lock)
            {
                try
                {
                    using (var conn = new SQLiteConnection(_connectionString))
                    {
                        conn.Open();
                        using (var cmd = new SQLiteCommand(@"
                        UPDATE upload_history
                        SET name = @name, expires_at = @expiresAt, share_id = @shareId
                        WHERE id = @id;
                    ", conn))
                        {
                            cmd.Parameters.AddWithValue("@name", item.Name ?? string.Empty);
                            cmd.Parameters.AddWithValue("@expiresAt", item.ExpiresAt.HasValue ? (object)item.ExpiresAt.Value.ToString("o", CultureInfo.InvariantCulture) : DBNull.Value);
                            cmd.Parameters.AddWithValue("@shareId", item.ResolvedShareId);
                            cmd.Parameters.AddWithValue("@id", item.Id);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.LogException("Failed to update history item " + item.Id + " in SQLite", ex);
                }
            }
        }

        /// <summary>
        /// Deleting an id that is not present affects no rows and raises no error.
        /// </summary>
        public void RemoveHistoryItem(string id)
        {
            lock (_lock)
            {
                try
                {
                    using (var conn = new SQLiteConnection(_connectionString))
                    {
                        conn.Open();
                        using (var cmd = new SQLiteCommand("DELETE FROM upload_history WHERE id = @id;", conn))
                        {
                            cmd.Parameters.AddWithValue("@id", id);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.LogException("Failed to remove history item " + id + " from SQLite", ex);
                }
            }
        }

        /// <summary>
        /// Removes every row but keeps the table and index, so later adds work without running
        /// InitializeDatabase again.
        /// </summary>
        public void ClearHistory()
        {
            lock (_lock)
            {
                try
                {
                    using (var conn = new SQLiteConnection(_connectionString))
                    {
                        conn.Open();
                        using (var cmd = new SQLiteCommand("DELETE FROM upload_history;", conn))
                        {
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.LogException("Failed to clear history in SQLite", ex);
                }
            }
        }
    }
}
