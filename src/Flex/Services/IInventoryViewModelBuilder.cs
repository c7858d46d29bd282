using Flex.Models;
using Flex.ViewModels.Inventory;

namespace Flex.Services;

/// <summary>
/// Interface for building inventory view models from various sources
/// </summary>
public interface IInventoryViewModelBuilder
{
    /// <summary>
    /// Builds InventoryIndexViewModel for view rendering
    /// </summary>
    Task<InventoryIndexViewModel> BuildIndexViewModelAsync(
        ApplicationUser user,
        string? viewMode,
        string? search,
        List<int>? locationIds,
        int? categoryId,
        int? templateId);

    /// <summary>
    /// The page number and page size default to 1 and 25.
    /// </summary>
    Task<ConsolidatedInventoryIndexViewModel> BuildConsolidatedIndexViewModelAsync(ApplicationUser user, int page = 1, int pageSize = 25);

    /// <summary>
    /// itemTemplateId may be null.
    /// </summary>
    Task<ItemStockViewModel> BuildItemStockViewModelAsync(
        ApplicationUser user,
        int? itemTemplateId);

    /// <summary>
    /// One page of the all-items card view: a row per template with its stock count (plus the
    /// unassigned row), filtered by location, builder, category, property, price, cost, vendor and
    /// search.
    /// </summary>
    Task<ConsolidatedInventoryIndexViewModel> BuildAllItemsCardSearchViewModelAsync(
        ApplicationUser user, string? search, List<int>? locationIds, List<int>? categoryIds, List<int>? templateBuilderIds,
        bool showUnassigned, Dictionary<string, string>? propertyFilters, decimal? minPrice, decimal? maxPrice,
        decimal? minCost, decimal? maxCost, List<int>? vendorIds, string? stockFilter, bool locationFilterWasPresent,
        int page = 1, int pageSize = 50);

    /// <summary>The filter panel's categories and vendors for the stock of the given builders.</summary>
    Task<object> GetInventoryFilterOptionsAsync(ApplicationUser user, List<int>? templateBuilderIds, bool showUnassigned, List<int>? locationIds);

    /// <summary>The sidebar's location tree with item counts.</summary>
    Task<List<LocationTreeNodeViewModel>> BuildLocationTreeViewModelAsync(ApplicationUser user);

    /// <summary>Property names and their values among the templates in stock, for property filters.</summary>
    Task<object> GetInventoryPropertyOptionsAsync(ApplicationUser user, int? templateBuilderId, bool showUnassigned, List<int>? locationIds);

    /// <summary>The stock table of one template (or the unassigned items), narrowed by the filters.</summary>
    Task<ItemStockViewModel> BuildItemsStockViewModelAsync(ApplicationUser user, int? itemTemplateId, List<int>? locationIds,
        List<int>? categoryIds, Dictionary<string, string>? propertyFilters, bool locationFilterWasPresent);
}
