/*
 * Immutable result of an org-admin API call, with convenience checks on its status.
 */
namespace Flex.Services;

public sealed record OrgAdminApiResponse(
    OrgAdminApiStatus Status,
    int StatusCode,
    string? ServerError,
    string? Json,
    string? ErrorCode = null,
    bool SentUserToken = false)
{
    public bool Ok => Status == OrgAdminApiStatus.Ok;

    /// <summary>
    /// True only for Rejected responses whose error code starts exactly, case-sensitively, with
    /// "user_session_".
    /// </summary>
    public bool IsUserSessionRefusal =>
        Status == OrgAdminApiStatus.Rejected
        && ErrorCode is not null
        && ErrorCode.StartsWith("user_session_", StringComparison.Ordinal);
}
