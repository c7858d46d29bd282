/*
 * Registers the "PlatformAdminApiKey" authentication scheme with its key handler.
 */
using Flex.Api.Authentication;
using Microsoft.AspNetCore.Authentication;

namespace Microsoft.Extensions.DependencyInjection;

public static class PlatformAdminApiKeyBuilderExtensions
{
    /// <summary>
    /// The empty callback leaves every option at its default value.
    /// </summary>
    public static AuthenticationBuilder AddPlatformAdminApiKey(this AuthenticationBuilder builder)
        => builder.AddScheme<PlatformAdminApiKeyOptions, PlatformAdminApiKeyHandler>(
            "PlatformAdminApiKey",
            "Flex platform-admin key",
            _ => { });
}
