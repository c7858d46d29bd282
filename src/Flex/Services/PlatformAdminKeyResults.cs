using Flex.Models;

namespace Flex.Services;

/// <summary>Result of creating a platform admin API key.</summary>
public sealed record PlatformAdminKeyCreateResult(
    bool Succeeded,
    PlatformAdminApiKey? Key,
    string? Plaintext,
    string? Error);

/// <summary>
/// When ExpiresUtc and AllowedIpRanges are not supplied, they are null.
/// </summary>
public sealed record PlatformAdminKeyInfo(
    int Id,
    string Name,
    string Prefix,
    DateTime? ExpiresUtc = null,
    IReadOnlyList<ApiKeyIpRange>? AllowedIpRanges = null);
