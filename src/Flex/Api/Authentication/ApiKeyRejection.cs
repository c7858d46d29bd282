using Microsoft.AspNetCore.Http;

namespace Flex.Api.Authentication;

/// <summary>
/// Why a presented API key failed to resolve (revoked, expired, or denied by IP). It is stored on the request under <see cref="ItemKey"/> so the error response can name the specific reason instead of a generic missing-credential message.
/// </summary>
public sealed record ApiKeyRejection(int ApiKeyId, int OrganizationId, string Prefix, string Reason, DateTime? ExpiresUtc)
{
    /// <summary>
    /// From reads this back with "as", so a value of another type under this key counts as no
    /// rejection. Reason is compared case-sensitively, and only the exact "ip_not_allowed" gives
    /// 403.
    /// </summary>
    public const string ItemKey = "Flex.ApiKeyRejection";

    /// <summary>
    /// Only "ip_not_allowed" is a 403 (the key resolved, the caller is wrong). Every other reason, "revoked" and "expired" included, is a 401.
    /// </summary>
    public int StatusCode => Reason == "ip_not_allowed" ? StatusCodes.Status403Forbidden : StatusCodes.Status401Unauthorized;

    /// <summary>The stored rejection off a request, or null when this request carries none.</summary>
    public static ApiKeyRejection? From(HttpContext context) =>
        context.Items.TryGetValue(ItemKey, out var value) ? value as ApiKeyRejection : null;
}
