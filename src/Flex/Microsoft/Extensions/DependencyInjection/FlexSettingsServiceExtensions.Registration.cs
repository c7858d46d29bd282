using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Flex.Services;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Extension methods for organization settings service registration.
/// </summary>
public static class FlexSettingsServiceExtensions
{
    /// <summary>
    /// Adds organization settings services to the service collection.
    /// </summary>
    public static IServiceCollection AddFlexSettingsServices(this IServiceCollection services)
    {
        // Uses TryAdd, so an earlier registration of the settings service stays in effect and
        // repeated calls do nothing.
        services.TryAddScoped<IOrganizationSettingsService, OrganizationSettingsService>();
        return services;
    }
}
