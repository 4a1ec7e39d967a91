/*
 * Plain data for the user session: login flag, access and refresh tokens, identity, plan, storage
 * usage and quota in bytes, admin flag and active share count.
 */
namespace GALDALIA.Share.Helper.Models
{
    /// <summary>
    /// Профиль и сессия пользователя (session.json)
    /// </summary>
    public class UserProfile
    {
        public bool IsLoggedIn { get; set; }

        public string AuthToken { get; set; }

        public string RefreshToken { get; set; }

        public string Username { get; set; }

        public string Email { get; set; }

        public string PlanName { get; set; }

        public long UsedStorageBytes { get; set; }

        public long TotalStorageQuotaBytes { get; set; }

        public bool IsAdmin { get; set; }

        public int ActiveSharesCount { get; set; }
    }
}
