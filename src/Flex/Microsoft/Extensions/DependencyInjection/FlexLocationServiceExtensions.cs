using Flex.Services;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Registration extensions for Core's locations service (<see cref="ILocationService"/>).
/// </summary>
public static class FlexLocationServiceExtensions
{
    /// <summary>
    /// Registers Core's locations service (<see cref="ILocationService"/>) as scoped, unless
    /// already registered.
    /// </summary>
    public static IServiceCollection AddFlexLocationServices(this IServiceCollection services)
    {
        // TryAdd keeps a location service the host registered first, and a repeat call is a no-op.
        services.TryAddScoped<ILocationService, LocationService>();

        return services;
    }
}
