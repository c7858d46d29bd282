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
}
