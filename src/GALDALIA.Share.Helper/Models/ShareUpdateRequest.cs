/*
 * Collects pending edits to one share, and HasChanges reports whether any of them is set.
 */
namespace GALDALIA.Share.Helper.Models
{
    /// <summary>
    /// Изменения раздачи; null означает «не менять»
    /// </summary>
    public class ShareUpdateRequest
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public string Expiration { get; set; }

        public string NewPassword { get; set; }

        public bool RemovePassword { get; set; }

        public bool ChangeMaxViews { get; set; }

        public int? MaxViews { get; set; }

        /// <summary>
        /// An empty NewPassword does not count, but an empty Name or Description does, since those
        /// are only tested against null. MaxViews counts only through ChangeMaxViews.
        /// </summary>
        public bool HasChanges =>
            Name != null
            || Description != null
            || Expiration != null
            || !string.IsNullOrEmpty(NewPassword)
            || RemovePassword
            || ChangeMaxViews;
    }
}
