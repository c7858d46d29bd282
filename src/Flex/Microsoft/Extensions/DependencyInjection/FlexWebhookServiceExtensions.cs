using Flex.Services;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Registration extensions for the webhook platform's domain emitter
/// (<see cref="IWebhookEmitter"/>).
/// </summary>
public static class FlexWebhookServiceExtensions
{
    /// <summary>
    /// Registers Core's webhook emitter (<see cref="IWebhookEmitter"/>) as scoped.
    /// </summary>
    public static IServiceCollection AddFlexWebhookServices(this IServiceCollection services)
    {
        // AddScoped appends, so a second call registers a duplicate emitter descriptor.
        services.AddScoped<IWebhookEmitter, WebhookEmitter>();

        return services;
    }
}
