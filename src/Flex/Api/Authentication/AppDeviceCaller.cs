namespace Flex.Api.Authentication;

/// <summary>
/// What the sync API last said about an App-client device: the user it belongs to and the
/// organisation that user is in. The scheme resolves <c>UserId</c> against the local user store.
/// </summary>
/// <remarks>
/// A caller that cannot be used is still an answer:
/// <c>UserId</c> and <c>OrganizationId</c> are empty, <c>FailCode</c> and
/// <c>FailMessage</c> say why, and that message is what gets shown to the user.
/// </remarks>
public sealed record AppDeviceCaller(
    string? UserId,
    int OrganizationId,
    string? FailCode,
    string? FailMessage)
{
    /// <summary>True when the sync API vouched for both, with nothing that must be turned away.</summary>
    public bool Ok => FailCode is null && !string.IsNullOrEmpty(UserId);

    /// <summary>
    /// A failed caller has no user and organisation 0, so Ok is false whenever a code is set. The
    /// message is shown to the user unchanged.
    /// </summary>
    public static AppDeviceCaller Fail(string code, string message) => new(null, 0, code, message);
}
