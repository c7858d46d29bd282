/*
 * Registers the "AppDevice" authentication scheme along with the memory cache, HTTP client factory
 * and caller verifier that are added to the services with it.
 */
using Flex.Api.Authentication;
using Microsoft.AspNetCore.Authentication;

namespace Microsoft.Extensions.DependencyInjection;

public static class AppDeviceAuthenticationBuilderExtensions
{
    public static AuthenticationBuilder AddAppDevice(this AuthenticationBuilder builder, bool enabled)
    {
        builder.Services.AddMemoryCache();
        builder.Services.AddHttpClient();
        builder.Services.AddSingleton<IAppDeviceCallerVerifier, SyncApiAppDeviceCallerVerifier>();
        // The enabled flag only sets an option, so the scheme is registered even when it is false.
        return builder.AddScheme<AppDeviceAuthenticationOptions, AppDeviceAuthenticationHandler>(
            "AppDevice",
            "Flex mobile app",
            o => o.Enabled = enabled);
    }
}
