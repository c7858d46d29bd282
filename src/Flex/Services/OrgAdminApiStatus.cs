namespace Flex.Services;

/// <summary>
/// How a call to the sync server's organization admin API ended.
/// </summary>
public enum OrgAdminApiStatus
{
    /// <summary>The server answered with success.</summary>
    Ok = 0,

    /// <summary>This device has no sync registration or endpoint, so nothing was sent.</summary>
    NotConnected = 1,

    /// <summary>The server could not be reached or did not answer in time.</summary>
    Unreachable = 2,

    /// <summary>The server answered and refused.</summary>
    Rejected = 3
}
