using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Flex.Services;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Extension methods for item service registration.
/// </summary>
public static class FlexItemServiceExtensions
{
    /// <summary>
    /// Adds item pricing and calculation services to the service collection.
    /// </summary>
    public static IServiceCollection AddFlexItemServices(this IServiceCollection services)
    {
        // Each TryAdd is skipped when that interface is already registered, so these calls can run
        // repeatedly and hosts can swap in their own implementations first.
        services.TryAddScoped<IItemPricingService, ItemPricingService>();
        services.TryAddScoped<ISubUnitConfigService, SubUnitConfigService>();
        services.TryAddScoped<IItemEditService, ItemEditService>();
        services.TryAddScoped<IItemMaterializationService, ItemMaterializationService>();
        services.TryAddScoped<IItemTemplateService, ItemTemplateService>();
        services.TryAddScoped<IItemBulkActionService, ItemBulkActionService>();
        return services;
    }
}
