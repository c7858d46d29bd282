using System.Net;
using Flex.Models;

namespace Flex.Services;

/// <summary>
/// Only create and authenticate handle plaintext keys. The other calls take an organization id
/// together with a key id.
/// </summary>
public interface IApiKeyService
{
    // permissions  = what the key gets.
    // creatorPermissions = the creating person's resolved permission names — the
    // "don't exceed creator" ceiling.
    Task<ApiKeyCreateResult> CreateAsync(
        int organizationId,
        string name,
        IEnumerable<string> permissions,
        IReadOnlyCollection<string> creatorPermissions,
        string createdByUserId,
        int? rateLimitPerMinute = null,
        DateTime? expiresUtc = null,
        string? allowedIpRanges = null,
        CancellationToken ct = default);

    // Authenticates a plaintext key + evaluates access policy (IP allowlist + expiry) for
    // a caller IP.
    Task<ApiKeyAuthenticationResult> AuthenticateAsync(string plaintext, IPAddress? remoteIp,
        CancellationToken ct = default);

    // Returns principal info, or null when invalid/revoked.
    Task<ApiKeyPrincipalInfo?> ValidateAsync(string plaintext, CancellationToken ct = default);

    /// <summary>
    /// Replaces the expiry and IP allowlist that AuthenticateAsync evaluates. Both stay nullable,
    /// as in CreateAsync.
    /// </summary>
    Task<ApiKeyUpdateResult> UpdateRestrictionsAsync(int organizationId, int apiKeyId,
        DateTime? expiresUtc, string? allowedIpRanges, CancellationToken ct = default);

    /// <summary>
    /// Returns a bool for one key, while RevokeAllCreatedByAsync returns a count.
    /// DeleteRevokedAsync accepts only keys revoked here.
    /// </summary>
    Task<bool> RevokeAsync(int organizationId, int apiKeyId, CancellationToken ct = default);

    // Revokes every active key created by this user.
    Task<int> RevokeAllCreatedByAsync(string userId, CancellationToken ct = default);

    // Hard-deletes a REVOKED key; active keys must be revoked first.
    Task<ApiKeyDeleteResult> DeleteRevokedAsync(int organizationId, int apiKeyId,
        CancellationToken ct = default);

    /// <summary>
    /// Lists keys for one organization only.
    /// </summary>
    Task<IReadOnlyList<ApiKey>> ListAsync(int organizationId, CancellationToken ct = default);
}
