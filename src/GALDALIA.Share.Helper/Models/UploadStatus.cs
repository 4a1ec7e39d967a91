/*
 * Lifecycle states of a queued upload, ending in Completed, Failed or Cancelled.
 */
namespace GALDALIA.Share.Helper.Models
{
    public enum UploadStatus
    {
        Queued,
        Scanning,
        Uploading,
        Paused,
        Completed,
        Failed,
        Cancelled
    }
}
