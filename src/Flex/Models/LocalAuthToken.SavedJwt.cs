using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// Persists the local JWT so the app can silently re-authenticate on next launch.
/// Stores one row per logged-in user on this device.
/// </summary>
public class LocalAuthToken
{
    public int Id { get; set; }

    public string UserEmail { get; set; } = string.Empty;
    public Guid UserSyncId { get; set; }

    public string Token { get; set; } = string.Empty;

    public DateTime IssuedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
}
