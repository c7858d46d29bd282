using Microsoft.AspNetCore.Authentication;

namespace Flex.Api.Authentication;

/// <summary>
/// Options for the app device authentication scheme, with the switch that enables it.
/// </summary>
public sealed class AppDeviceAuthenticationOptions : AuthenticationSchemeOptions
{
    /// <summary>
    /// Defaults to false when configuration never sets it.
    /// </summary>
    public bool Enabled { get; set; }
}
