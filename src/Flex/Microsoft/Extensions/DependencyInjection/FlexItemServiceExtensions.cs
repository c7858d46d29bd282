using Flex.Services;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Registration extensions for Core's item services — pricing, catalog, editing, templates,
/// bulk actions, inventory adjustments, reorder points and category management.
/// </summary>
public static class FlexItemServiceExtensions
{
    /// <summary>
    /// Registers the item services — the item-pricing evaluator (<see cref="IItemPricingService"/>),
    /// the sub-unit config service (<see cref="ISubUnitConfigService"/>), the property value
    /// read/write service (<see cref="IItemEditService"/>), the item/variant materialization service
    /// (<see cref="IItemMaterializationService"/>), the named-template service
    /// (<see cref="IItemTemplateService"/>), the item-bulk-action service
    /// (<see cref="IItemBulkActionService"/>), the inventory-adjustments service
    /// (<see cref="IInventoryAdjustmentService"/>), the item CRUD/catalog service
    /// (<see cref="IItemCatalogService"/>), the reorder-point service
    /// (<see cref="IReorderPointService"/>), and the category services
    /// (<see cref="ICategoryPropertyService"/>/<see cref="ICategoryManagementService"/>), all scoped.
    /// Idempotent via <c>TryAdd</c> so a composition root that wires the same service itself
    /// still resolves to the host's own binding.
    /// </summary>
    public static IServiceCollection AddFlexItemServices(this IServiceCollection services)
    {
        // Each TryAdd is independent, and their order does not matter. A host that pre-registers
        // one of these interfaces keeps its own binding, and only the missing ones are filled in.
        // Calling this method repeatedly adds nothing further.
        services.TryAddScoped<IItemPricingService, ItemPricingService>();
        services.TryAddScoped<ISubUnitConfigService, SubUnitConfigService>();
        services.TryAddScoped<IItemEditService, ItemEditService>();
        services.TryAddScoped<IItemMaterializationService, ItemMaterializationService>();
        services.TryAddScoped<IItemTemplateService, ItemTemplateService>();
        services.TryAddScoped<IItemBulkActionService, ItemBulkActionService>();
        services.TryAddScoped<IInventoryAdjustmentService, InventoryAdjustmentService>();
        services.TryAddScoped<IItemCatalogService, ItemCatalogService>();
        services.TryAddScoped<IReorderPointService, ReorderPointService>();
        // Both category services are registered here. The category service consumed by
        // CalculationPropertyReferenceExtensions is an ICategoryService, which is not among these
        // registrations.
        services.TryAddScoped<ICategoryPropertyService, CategoryPropertyService>();
        services.TryAddScoped<ICategoryManagementService, CategoryManagementService>();

        return services;
    }
}
