using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Flex.Services;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Extension methods for API key service registration.
/// </summary>
public static class FlexApiServiceExtensions
{
    /// <summary>
    /// Adds API key services to the service collection.
    /// </summary>
    public static IServiceCollection AddFlexApiServices(this IServiceCollection services)
    {
        // ApiKeyCache is a singleton and is registered next to the memory cache it probably relies
        // on, which AddMemoryCache supplies.
        services.AddMemoryCache();
        // Registered as a singleton so cached keys outlive each request, while the scoped service
        // below can still use the per-request database context.
        services.AddSingleton<ApiKeyCache>();
        services.AddScoped<IApiKeyService, ApiKeyService>();
        return services;
    }
}
