using Flex.Models;

namespace Flex.ViewModels.Inventory;

/// <summary>
/// Top-level row in Inventory view: one row per Template or Bundle.
/// Expandable to show locations, which can expand to show items.
/// </summary>
public class InventoryIndexRowViewModel
{
    /// <summary>
    /// ItemTemplateId for assigned items, null for unassigned inventory.
    /// </summary>
    public int? ItemTemplateId { get; set; }

    /// <summary>
    /// Display name: TemplateBuilderName for assigned, "Unassigned" for unassigned.
    /// </summary>
    public string ItemName { get; set; } = string.Empty;

    /// <summary>
    /// TemplateBuilderName for assigned items, null for unassigned.
    /// </summary>
    public string? TemplateBuilderName { get; set; }

    /// <summary>
    /// Primary barcode from Template.
    /// </summary>
    public string? PrimaryBarcode { get; set; }

    /// <summary>
    /// Total inventory count across all locations for this template/bundle.
    /// </summary>
    public int InventoryCount { get; set; }

    /// <summary>
    /// Union of categories from Template.Categories and all Item.Categories for this template.
    /// </summary>
    public List<CategoryViewModel> Categories { get; set; } = new();

    /// <summary>
    /// Rows without a template are the "Unassigned" bucket.
    /// </summary>
    public bool IsUnassigned => ItemTemplateId == null;
}

/// <summary>
/// View model for the consolidated index with row-based pagination.
/// </summary>
public class ConsolidatedInventoryIndexViewModel
{
    public List<InventoryIndexRowViewModel> Rows { get; set; } = new();
    public int CurrentPage { get; set; } = 1;
    public int PageSize { get; set; } = 25;
    public int TotalInventoryCount { get; set; }
    public int TotalItemCount { get; set; }
    public int UnassignedCount { get; set; }

    /// <summary>
    /// Paging is based on TotalItemCount, not the row count. With 51 items and 25 per page this
    /// gives 3 pages. A PageSize of 0 makes the division infinite and breaks the cast.
    /// </summary>
    public int TotalPages => (int)Math.Ceiling((double)TotalItemCount / PageSize);
    /// <summary>
    /// With zero items TotalPages is 0, so there is never a next page.
    /// </summary>
    public bool HasNextPage => CurrentPage < TotalPages;
    public bool HasPreviousPage => CurrentPage > 1;
}
