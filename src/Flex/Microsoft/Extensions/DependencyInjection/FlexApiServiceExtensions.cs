using Flex.Services;
using Microsoft.Extensions.Caching.Memory;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Registration extensions for the Flex Core REST API's cross-cutting services —
/// apikey resolution + caching, per-key request/rate-limit accounting, and the
/// API activity service.
/// </summary>
/// <remarks>
/// The in-memory <see cref="ApiKeyCache"/> is registered as a <b>singleton</b>; its
/// dependencies are constructor-injected by the container. <see cref="IApiKeyService"/>,
/// <see cref="IPlatformAdminApiKeyService"/> and <see cref="IApiActivityService"/> are
/// registered scoped.
/// </remarks>
public static class FlexApiServiceExtensions
{
    /// <summary>
    /// Registers Core's REST-API infrastructure services: the in-memory API-key resolution cache
    /// (singleton), the scoped <see cref="IApiKeyService"/>, the scoped
    /// <see cref="IPlatformAdminApiKeyService"/>, and the scoped API activity service
    /// <see cref="IApiActivityService"/>.
    /// </summary>
    public static IServiceCollection AddFlexApiServices(this IServiceCollection services)
    {
        // IMemoryCache — ApiKeyCache's in-memory store.
        services.AddMemoryCache();

        // The per-key resolution cache — its dependencies are resolved by the container.
        services.AddSingleton<ApiKeyCache>();
        // These are scoped while ApiKeyCache is a singleton. The singleton outlives any scope, so
        // it must not hold on to these services.
        services.AddScoped<IApiKeyService, ApiKeyService>();
        services.AddScoped<IPlatformAdminApiKeyService, PlatformAdminApiKeyService>();
        // The scoped per-request API activity service.
        services.AddScoped<IApiActivityService, ApiActivityService>();

        // Returns the same collection so registration calls can be chained.
        return services;
    }
}
