namespace Flex.ViewModels.Inventory;

/// <summary>
/// Item-level row in the consolidated Inventory view.
/// Shows stock summary and can be expanded to show locations → inventory items.
/// </summary>
public class ItemStockViewModel
{
    /// <summary>
    /// ItemTemplateId for assigned items, null for unassigned inventory.
    /// </summary>
    public int? ItemTemplateId { get; set; }

    /// <summary>
    /// Display name: "TemplateBuilderName - TemplateName" or "Unassigned"
    /// </summary>
    public string ItemName { get; set; } = string.Empty;

    /// <summary>
    /// TemplateBuilder name (for right column display)
    /// </summary>
    public string? TemplateBuilderName { get; set; }

    /// <summary>
    /// TemplateBuilder ID (for category action link)
    /// </summary>
    public int? TemplateBuilderId { get; set; }

    /// <summary>
    /// Total inventory count across all locations.
    /// </summary>
    public int TotalInventoryCount { get; set; }

    /// <summary>
    /// Shows "+10 Each", or "+2 Each, 3 to Reorder"
    /// </summary>
    public string? StockDisplay { get; set; }

    /// <summary>
    /// True if stock displays a negative ("-N Each") value — rendered red in the view.
    /// </summary>
    public bool StockIsNegative { get; set; }

    /// <summary>
    /// True if ItemTemplate has SellByUnits and UnitsPerParent &gt; 1.
    /// </summary>
    public bool SellByUnits { get; set; }

    public string? UnitName { get; set; }
    /// <summary>
    /// Null unless the template sells by units.
    /// </summary>
    public int? UnitsPerParent { get; set; }

    /// <summary>
    /// Locations containing this item's inventory, each with their items.
    /// </summary>
    public List<LocationGroupViewModel> LocationGroups { get; set; } = new();

    /// <summary>
    /// Null template ID marks the unassigned inventory row.
    /// </summary>
    public bool IsUnassigned => ItemTemplateId == null;
}

/// <summary>
/// Location grouping within an item row.
/// </summary>
public class LocationGroupViewModel
{
    public int? LocationId { get; set; }
    public string LocationName { get; set; } = string.Empty;
    public string LocationPath { get; set; } = string.Empty;
    public int ItemCount { get; set; }
    public string? StockDisplay { get; set; }
    /// <summary>
    /// A null LocationId groups items that have no location.
    /// </summary>
    public bool IsNoLocation => LocationId == null;

    /// <summary>
    /// Individual inventory items at this location.
    /// </summary>
    public List<InventoryItemRowViewModel> Items { get; set; } = new();
}

/// <summary>
/// Individual inventory item row within a location group.
/// </summary>
public class InventoryItemRowViewModel
{
    public int ItemId { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Null when the item has no price, which is not the same as a price of zero.
    /// </summary>
    public decimal? Price { get; set; }

    /// <summary>
    /// True if this item has unique properties beyond template defaults.
    /// </summary>
    public bool HasUniqueProperties { get; set; }

    /// <summary>
    /// Summary of unique properties (e.g., "Clock: 3.66 GHz, RAM: 64GB").
    /// </summary>
    public string? UniquePropertySummary { get; set; }

    /// <summary>
    /// Categories assigned to this item.
    /// </summary>
    public List<CategoryViewModel> Categories { get; set; } = new();

    /// <summary>
    /// Shows indicator if item is in transit.
    /// </summary>
    public bool IsInTransit { get; set; }

    /// <summary>
    /// Active transfer ID if IsInTransit is true, null otherwise.
    /// </summary>
    public int? ActiveTransferId { get; set; }

    /// <summary>
    /// Full property differences for tooltip (from comparison with template).
    /// </summary>
    public List<UniquePropertyDifference> UniquePropertyDifferences { get; set; } = new();
}

/// <summary>
/// Represents a single property that differs between template and item.
/// </summary>
public class UniquePropertyDifference
{
    public string PropertyName { get; set; } = string.Empty;
    public string? TemplateValue { get; set; }
    public string? ItemValue { get; set; }
    /// <summary>
    /// Holds one of the three listed strings; the values are not enforced.
    /// </summary>
    public string DifferenceType { get; set; } = string.Empty; // "Added", "Removed", "Changed"
}
