/*
 * Contract for sign-in, registration, profile refresh, token access, session refresh and logout.
 * It exposes the current profile and an event that carries a UserProfile on authentication-state
 * changes.
 */
using System;
using System.Threading.Tasks;
using GALDALIA.Share.Helper.Models;

namespace GALDALIA.Share.Helper.Services
{
    public interface IAuthService
    {
        UserProfile CurrentUser { get; }

        event EventHandler<UserProfile> AuthStateChanged;

        Task<(bool Success, string Message)> LoginAsync(string usernameOrEmail, string password);

        Task<(bool Success, string Message)> RegisterAsync(string username, string email, string password);

        Task RefreshProfileAsync();

        Task<string?> GetValidAccessTokenAsync(bool forceRefresh = false);

        Task<bool> TryRefreshSessionAsync();

        void Logout();
    }
}
