/*
 * Contract for the share server: its API and web base addresses, server status, and listing,
 * deleting, reading, updating and expiring the user's shares. Each async call returns a Success
 * flag and a Message alongside any data, instead of a bare result.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using GALDALIA.Share.Helper.Models;

namespace GALDALIA.Share.Helper.Services
{
    public interface IWebShareApiService
    {
        string GetApiBaseUrl();

        string GetWebBaseUrl();

        Task<(bool Success, ServerStatusInfo ServerInfo, string Message)> CheckServerStatusAsync();

        Task<(bool Success, List<RemoteShareItem> Shares, string Message)> GetRemoteSharesAsync();

        Task<(bool Success, string Message)> DeleteRemoteShareAsync(string shareId);

        Task<(bool Success, ShareManagementInfo Info, string Message)> GetShareDetailsAsync(string shareId);

        Task<(bool Success, string Message)> UpdateShareAsync(string shareId, ShareUpdateRequest request);

        Task<(bool Success, string Message)> ExpireShareAsync(string shareId);
    }
}
