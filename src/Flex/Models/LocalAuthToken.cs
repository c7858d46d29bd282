namespace Flex.Models;

/// <summary>
/// Server-side authentication token for the desktop client. One row per login session, keyed by
/// the token issued to the client.
/// </summary>
public class LocalAuthToken
{
    public int Id { get; set; }

    /// <summary>The opaque bearer token issued to the client on login.</summary>
    public string Token { get; set; } = string.Empty;

    /// <summary>The authenticated user's email.</summary>
    public string UserEmail { get; set; } = string.Empty;

    /// <summary>The authenticated user's sync identity at login time.</summary>
    public Guid UserSyncId { get; set; }

    public DateTime IssuedAt { get; set; }

    /// <summary>
    /// An unexpired row is not by itself a full sign-in. A step-1 token with SecondFactorVerified
    /// false still has to be refused wherever the second factor is required.
    /// </summary>
    public DateTime ExpiresAt { get; set; }

    /// <summary>Two-factor status at login: true once verified (or when the user has no 2FA), false for the step-1-only token a 2FA-enabled user holds between sign-in steps.</summary>
    public bool SecondFactorVerified { get; set; }
}
