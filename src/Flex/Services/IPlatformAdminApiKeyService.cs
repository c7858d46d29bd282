using System.Net;
using Flex.Models;

namespace Flex.Services;

/// <summary>
/// Service-account keys for the platform admin API.
///
/// Lives in Core, as service-shared code goes here.
/// </summary>
/// <remarks>
/// Service-owned result, never an `IResult` — this service is shared
/// with Admin. The seven resolver methods it absorbed were never consumed cross-service at
/// all, which is why they were already in the wrong place.
///
/// It ended up in Flex.Api, where this interface points.
/// </remarks>
public interface IPlatformAdminApiKeyService
{
    /// <summary>Generates and stores a key. The plaintext is in the result and nowhere else.</summary>
    Task<PlatformAdminKeyCreateResult> CreateAsync(
        string name,
        string? createdByUserId,
        DateTime? expiresUtc = null,
        string? allowedIpRanges = null,
        CancellationToken ct = default);

    /// <summary>
    /// Resolves a presented key to its service account, or — for the one run that generates them
    /// — to the platform administrator, or nothing. A
    /// durable service identity the original 1.0 resolver always resolved to nothing (expiry
    /// is enforced there as well, through `ApiKey.IsEffectivelyActive`).
    /// </summary>
    Task<PlatformAdminKeyAuthResult?> AuthenticateAsync(string? plaintext, IPAddress? remoteIp, CancellationToken ct = default);

    /// <summary>
    /// Takes only the key's id, with no caller or organization. The bool is the whole outcome.
    /// </summary>
    Task<bool> RevokeAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Takes no arguments, so it spans every platform admin key. The plaintext lives only in
    /// CreateAsync's result, so nothing listed here can give it back.
    /// </summary>
    Task<IReadOnlyList<PlatformAdminApiKey>> ListAsync(CancellationToken ct = default);
}
