using Microsoft.AspNetCore.Authentication;

namespace Flex.Api.Authentication;

/// <summary>
/// Identifies the <c>flx_admin_</c> platform-admin key scheme and the claim shape it produces.
/// Kept apart from the handler so the program startup and the handler agree on the same strings.
/// </summary>
public static class PlatformAdminApiKeyDefaults
{
    /// <summary>The authentication scheme name.</summary>
    public const string Scheme = "PlatformAdminApiKey";

    /// <summary>
    /// Claim carrying the id of the platform-admin key that authenticated the request. Its
    /// presence on a principal marks an action as coming from a key rather than a person.
    /// </summary>
    public const string KeyIdClaim = "PlatformAdminApiKeyId";

    // The two ways a key can be valid-but-not-admitted, recorded so the challenge hook can
    // answer with 401 (expired) or 403 (address not allowed).
    private const string ReasonExpired = "expired";
    private const string ReasonIpNotAllowed = "ip_not_allowed";
    /// <summary>
    /// Context.Items key that HandleAuthenticateAsync writes and HandleChallengeAsync reads, once
    /// per request.
    /// </summary>
    internal const string ReasonItem = "PlatformAdminApiKey.Reason";
    /// <summary>
    /// The handler compares against these internal aliases; the private values are what
    /// Context.Items holds and the log shows.
    /// </summary>
    internal const string ExpiredReason = ReasonExpired;
    internal const string IpReason = ReasonIpNotAllowed;
}
