using Flex.Services;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Registration extensions for Core's organization settings service
/// (<see cref="IOrganizationSettingsService"/>).
/// </summary>
public static class FlexSettingsServiceExtensions
{
    /// <summary>
    /// Registers Core's organization settings service as scoped, unless already registered.
    /// </summary>
    public static IServiceCollection AddFlexSettingsServices(this IServiceCollection services)
    {
        // An organization settings binding registered earlier by the host wins. Repeat calls add
        // nothing.
        services.TryAddScoped<IOrganizationSettingsService, OrganizationSettingsService>();

        return services;
    }
}
