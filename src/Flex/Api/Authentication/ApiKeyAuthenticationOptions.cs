using Microsoft.AspNetCore.Authentication;

namespace Flex.Api.Authentication;

/// <summary>
/// Options for the "ApiKey" scheme, which reads `Authorization: Bearer flx_live_…`.
/// </summary>
public sealed class ApiKeyAuthenticationOptions : AuthenticationSchemeOptions
{
    /// <summary>The realm reported on 401 challenges.</summary>
    public string Realm { get; set; } = "Flex API";
}

/// <summary>
/// The name of the API-key authentication scheme.
/// </summary>
public static class ApiKeyAuthenticationDefaults
{
    /// <summary>
    /// Must equal the authentication type ApiKeyPermissionHandler compares against.
    /// </summary>
    public const string Scheme = "ApiKey";
}
