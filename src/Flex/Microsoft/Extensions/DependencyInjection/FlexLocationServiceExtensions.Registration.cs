using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Flex.Services;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Extension methods for location service registration.
/// </summary>
public static class FlexLocationServiceExtensions
{
    /// <summary>
    /// Adds QB location sync services to the service collection.
    /// </summary>
    public static IServiceCollection AddFlexLocationServices(this IServiceCollection services)
    {
        // TryAdd lets a host register its own location service beforehand without it being
        // overwritten.
        services.TryAddScoped<ILocationService, LocationService>();
        return services;
    }
}
