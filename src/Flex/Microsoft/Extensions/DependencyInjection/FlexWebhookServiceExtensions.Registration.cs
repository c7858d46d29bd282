using Microsoft.Extensions.DependencyInjection;
using Flex.Services;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Extension methods for webhook service registration.
/// </summary>
public static class FlexWebhookServiceExtensions
{
    /// <summary>
    /// Adds webhook emitter services to the service collection.
    /// </summary>
    public static IServiceCollection AddFlexWebhookServices(this IServiceCollection services)
    {
        // Plain Add, so a second call adds another emitter registration and any code that resolves
        // all of them would see duplicates.
        services.AddScoped<IWebhookEmitter, WebhookEmitter>();
        return services;
    }
}
