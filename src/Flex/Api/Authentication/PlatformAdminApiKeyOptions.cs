using Microsoft.AspNetCore.Authentication;

namespace Flex.Api.Authentication;

/// <summary>Options of the platform-admin key scheme.</summary>
public sealed class PlatformAdminApiKeyOptions : AuthenticationSchemeOptions
{
    /// <summary>The realm named in the <c>WWW-Authenticate</c> challenge.</summary>
    public string Realm { get; set; } = "Flex Admin API";
}
