namespace Flex.Api.Authentication;

/// <summary>Constants shared between the scheme, its options and the header parser.</summary>
public static class AppDeviceAuthenticationDefaults
{
    /// <summary>
    /// Name the assistant-device scheme is registered under; it is also the authentication type on
    /// the identities the handler issues.
    /// </summary>
    public const string Scheme = "AppDevice";

    /// <summary>
    /// Header carrying the assistant sync API user-session token. It travels next to
    /// <c>Authorization</c>, which carries the sync API device token.
    /// </summary>
    public const string UserTokenHeader = "X-User-Token";
}
