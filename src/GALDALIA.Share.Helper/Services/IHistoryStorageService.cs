/*
 * Contract for the stored upload history: load or replace the whole list, or add, update, remove
 * by id and clear entries.
 */
using System.Collections.Generic;
using GALDALIA.Share.Helper.Models;

namespace GALDALIA.Share.Helper.Services
{
    public interface IHistoryStorageService
    {
        List<UploadHistoryItem> LoadHistory();

        void SaveHistory(IEnumerable<UploadHistoryItem> history);

        void AddHistoryItem(UploadHistoryItem item);

        void UpdateHistoryItem(UploadHistoryItem item);

        void RemoveHistoryItem(string id);

        void ClearHistory();
    }
}
