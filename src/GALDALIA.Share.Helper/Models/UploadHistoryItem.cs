/*
 * Records one finished upload for the history list and resolves the server share id for entries
 * that have no stored ShareId.
 */
using System;
using System.Web.Script.Serialization;

namespace GALDALIA.Share.Helper.Models
{
    /// <summary>
    /// Запись истории загрузок
    /// </summary>
    public class UploadHistoryItem
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string OriginalPath { get; set; }

        public bool IsDirectory { get; set; }

        public long SizeBytes { get; set; }

        public int FileCount { get; set; }

        public DateTime UploadDate { get; set; }

        public string ShareUrl { get; set; }

        public DateTime? ExpiresAt { get; set; }

        public string ShareId { get; set; }

        /// <summary>
        /// Идентификатор раздачи; для старых записей без ShareId — последний сегмент ссылки …/share/{id}
        /// </summary>
        [ScriptIgnore]
        public string ResolvedShareId
        {
            // ScriptIgnore keeps this derived value out of JavaScriptSerializer output, so only
            // ShareId and ShareUrl are persisted.
            get
            {
                if (!string.IsNullOrEmpty(ShareId))
                {
                    return ShareId;
                }

                // Trailing slashes are removed first, so '…/share/abc/' yields 'abc'. The last
                // '/share/' is matched case-insensitively, and a link without it yields an empty
                // id.
                string url = (ShareUrl ?? string.Empty).Trim().TrimEnd('/');
                int index = url.LastIndexOf("/share/", StringComparison.OrdinalIgnoreCase);
                return index >= 0 ? url.Substring(index + "/share/".Length) : string.Empty;
            }
        }
    }
}
