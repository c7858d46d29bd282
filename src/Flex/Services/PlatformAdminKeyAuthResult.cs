namespace Flex.Services;

/// <summary>
/// How a presented platform admin key was judged. Valid is zero, so a default-initialized status
/// reads as Valid.
/// </summary>
public enum PlatformAdminKeyStatus
{
    Valid = 0,
    Invalid = 1,
    Expired = 2,
    IpNotAllowed = 3
}

/// <summary>
/// Outcome of authenticating a platform admin key. <see cref="Info"/> is set for a known key, also
/// when it is refused as expired or from a disallowed address; it is null for an unknown key.
/// </summary>
public sealed record PlatformAdminKeyAuthResult(PlatformAdminKeyStatus Status, PlatformAdminKeyInfo? Info = null)
{
    /// <summary>No key matched.</summary>
    public static PlatformAdminKeyAuthResult Invalid { get; } = new(PlatformAdminKeyStatus.Invalid);

    public bool Succeeded => Status == PlatformAdminKeyStatus.Valid;
}
