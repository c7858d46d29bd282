using Flex.Models;
using Flex.ViewModels.Items;

namespace Flex.ViewModels.Inventory;

/// <summary>
/// Main ViewModel for the Inventory index page.
/// </summary>
public class InventoryIndexViewModel
{
    /// <summary>
    /// View mode: "location" or "template"
    /// </summary>
    public string ViewMode { get; set; } = "location";

    /// <summary>
    /// Summary totals for the page header, independent of LocationTree and TemplateGroups.
    /// </summary>
    public int TotalItemCount { get; set; }
    public int TotalBundleCount { get; set; }
    public int TotalTemplateCount { get; set; }
    public int TotalLocationCount { get; set; }

    /// <summary>
    /// Location tree view data
    /// </summary>
    public List<LocationTreeNodeViewModel> LocationTree { get; set; } = new();

    /// <summary>
    /// Template-based grouped view data
    /// </summary>
    public List<EnhancedTemplateGroupViewModel> TemplateGroups { get; set; } = new();

    /// <summary>
    /// Flat list of locations for filter dropdown.
    /// </summary>
    public List<LocationFilterOption> LocationFilterOptions { get; set; } = new();

    /// <summary>
    /// All categories for filter dropdown.
    /// </summary>
    public List<CategoryFilterOption> CategoryFilterOptions { get; set; } = new();

    /// <summary>
    /// Starts empty, so a first visit applies no filters.
    /// </summary>
    public InventoryFilters Filters { get; set; } = new();
}

/// <summary>
/// ViewModel for a Template group with pre-built item hierarchy.
/// </summary>
public class EnhancedTemplateGroupViewModel
{
    public int TemplateId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Barcode { get; set; } = string.Empty;
    /// <summary>
    /// Nullable because a template can have no primary category; CategoryName is then left empty.
    /// </summary>
    public int? CategoryId { get; set; }
    public string CategoryName { get; set; } = string.Empty;
    /// <summary>
    /// Full badge list; may hold more than the single CategoryId above.
    /// </summary>
    public List<CategoryViewModel> Categories { get; set; } = new();

    /// <summary>
    /// Total item count for this template.
    /// Returns 0 if FlattenedItems is null or empty.
    /// </summary>
    public int ItemCount => FlattenedItems?.Count ?? 0;

    /// <summary>
    /// Pre-built hierarchical structure (parents with nested children).
    /// Built via ItemHierarchyViewModel.BuildHierarchy().
    /// </summary>
    public List<ItemHierarchyViewModel> HierarchicalItems { get; set; } = new();

    /// <summary>
    /// Flattened list of items for rendering (ordered depth-first).
    /// Built via depth-first traversal of HierarchicalItems.
    /// </summary>
    public List<ItemHierarchyViewModel> FlattenedItems { get; set; } = new();

    /// <summary>
    /// Summary of item counts by location (for location-specific views).
    /// Key = LocationId, Value = count of items at that location.
    /// Used to display "X items here" in location view mode.
    /// </summary>
    public Dictionary<int, int> ItemsByLocation { get; set; } = new();
}

/// <summary>
/// Location option for filter dropdown.
/// </summary>
public class LocationFilterOption
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    /// <summary>
    /// Direct count at this location, shown next to the name in the dropdown.
    /// </summary>
    public int ItemCount { get; set; }
    public int BundleCount { get; set; }
    /// <summary>
    /// Null for top-level locations; together with Depth it indents the dropdown.
    /// </summary>
    public int? ParentLocationId { get; set; }
    public bool IsTransportVehicle { get; set; }
    /// <summary>
    /// Marks the pseudo-entry for items that have no location.
    /// </summary>
    public bool IsNoLocation { get; set; }
    public int Depth { get; set; }
    public int SortOrder { get; set; }
}

/// <summary>
/// Category option for filter dropdown.
/// </summary>
public class CategoryFilterOption
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int ItemCount { get; set; }
}

/// <summary>
/// Filter parameters for the inventory page.
/// </summary>
public class InventoryFilters
{
    /// <summary>
    /// Empty means no location filter; several IDs allow selecting more than one location.
    /// </summary>
    public List<int> LocationIds { get; set; } = new();
    public int? CategoryId { get; set; }
    public int? TemplateId { get; set; }
    /// <summary>
    /// Empty string, not null, means no search.
    /// </summary>
    public string Search { get; set; } = string.Empty;
}
