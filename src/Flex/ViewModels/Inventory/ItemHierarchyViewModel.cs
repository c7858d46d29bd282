using Flex.Models;
using Flex.ViewModels.Items;

namespace Flex.ViewModels.Inventory;

/// <summary>
/// ViewModel for item hierarchy display in Inventory view.
/// Supports nested parent-child relationships with depth tracking.
/// </summary>
public class ItemHierarchyViewModel
{
    /// <summary>
    /// Item ID
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Item name
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Item description
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Location ID where this item is stored
    /// </summary>
    public int? LocationId { get; set; }

    /// <summary>
    /// Full location path from root to this location
    /// </summary>
    public string LocationPath { get; set; } = string.Empty;

    /// <summary>
    /// Template ID used by this item
    /// </summary>
    public int? TemplateId { get; set; }

    /// <summary>
    /// Template name for display
    /// </summary>
    public string? TemplateName { get; set; }

    /// <summary>
    /// Categories assigned to this item
    /// </summary>
    public List<CategoryViewModel> Categories { get; set; } = new();

    /// <summary>
    /// Parent item ID if this is a child item.
    /// NULL = root item, otherwise = child item.
    /// </summary>
    public int? ParentItemId { get; set; }

    /// <summary>
    /// ID of the active transfer if item is in transit.
    /// NULL if item is not in transit.
    /// </summary>
    public int? ActiveTransferId { get; set; }

    /// <summary>
    /// Whether item is currently in transit.
    /// </summary>
    public bool IsInTransit { get; set; }

    /// <summary>
    /// Child items nested under this item (recursive structure).
    /// Empty list if item has no children.
    /// </summary>
    public List<ItemHierarchyViewModel> Children { get; set; } = new();

    /// <summary>
    /// Depth in hierarchy (0 = top-level item, 1 = child item, 2 = grandchild, etc.).
    /// Used for visual indentation in view.
    /// </summary>
    public int Depth { get; set; }

    /// <summary>
    /// Computed property: true if this item has any child items.
    /// Used to show expand/collapse indicator.
    /// </summary>
    public bool HasChildren => Children?.Any() ?? false;

    /// <summary>
    /// Computed property: number of immediate child items.
    /// </summary>
    public int ChildCount => Children?.Count ?? 0;

    /// <summary>
    /// Computed property: total number of descendants (recursive).
    /// Includes all children, grandchildren, etc.
    /// </summary>
    public int TotalDescendantCount
    {
        get
        {
            // Leaves are 0 here, which also stops the recursion.
            if (!HasChildren) return 0;

            // Counts the immediate children, then adds each child's own descendants. A node with 2
            // children, one of which has 3, gives 2 + 3 = 5.
            int count = Children.Count;
            foreach (var child in Children)
            {
                count += child.TotalDescendantCount;
            }
            return count;
        }
    }

    /// <summary>
    /// Converts an Item entity to ItemHierarchyViewModel.
    /// Used in both flat list and hierarchy building.
    /// </summary>
    public static ItemHierarchyViewModel FromItem(Item item, string locationPath, int depth = 0)
    {
        // Extract direct-assignment category IDs from JSON
        var directCategoryIds = new HashSet<int>();
        // DirectCategoryIds is a JSON array of ints; null or empty means nothing is directly
        // assigned.
        if (!string.IsNullOrEmpty(item.DirectCategoryIds))
        {
            try
            {
                // A JSON "null" deserializes to null, so the check below is needed before building
                // the set.
                var ids = System.Text.Json.JsonSerializer.Deserialize<List<int>>(item.DirectCategoryIds);
                if (ids != null)
                    directCategoryIds = new HashSet<int>(ids);
            }
            catch { /* ignore malformed JSON */ }
        }

        return new ItemHierarchyViewModel
        {
            Id = item.Id,
            Name = item.Name,
            Description = item.Description,
            LocationId = item.LocationId,
            LocationPath = locationPath,
            TemplateId = item.TemplateId,
            TemplateName = item.Template?.Name,
            ParentItemId = item.ParentItemId,
            ActiveTransferId = item.ActiveTransferId,
            IsInTransit = item.IsInTransit,
            Depth = depth,
            Children = new List<ItemHierarchyViewModel>(),
            Categories = item.Categories?.Select(c => new CategoryViewModel
            {
                Id = c.Id,
                Name = c.Name,
                IsTemplateBuilderCategory = c.TemplateBuilderId != null,
                IsDirectAssignment = directCategoryIds.Contains(c.Id)
            }).ToList() ?? new List<CategoryViewModel>()
        };
    }

    /// <summary>
    /// Builds a nested hierarchy structure from a flat list of items.
    /// Detects orphaned children (parent not in filtered results) and treats them as root items.
    /// </summary>
    /// <param name="items">Flat list of Item entities from database</param>
    /// <param name="locationPaths">Dictionary mapping location IDs to full paths</param>
    /// <returns>List of root-level items with nested child structures</returns>
    /// <remarks>
    /// This method performs hierarchy building in multiple passes:
    /// 1. Create ItemHierarchyViewModel for each item with location path
    /// 2. Build parent-child relationships by nesting children under parents
    /// 3. Detect orphaned children (parent not in filter results) and treat as roots
    /// </remarks>
    public static List<ItemHierarchyViewModel> BuildHierarchy(
        List<Item> items,
        Dictionary<int, string> locationPaths)
    {
        // ToDictionary throws on duplicate item IDs, so the list must hold each item once.
        var itemDict = items.ToDictionary(i => i.Id);
        var viewModelDict = new Dictionary<int, ItemHierarchyViewModel>();

        // Create view models for all items
        foreach (var item in items)
        {
            // Items with no location, or a location missing from locationPaths, show the path
            // "None".
            var locationPath = item.LocationId.HasValue &&
                               locationPaths.ContainsKey(item.LocationId.Value)
                ? locationPaths[item.LocationId.Value]
                : "None";

            // Depth starts at 0 and is raised only when the item is nested below.
            viewModelDict[item.Id] = FromItem(item, locationPath, 0);
        }

        // Build hierarchy
        var rootItems = new List<ItemHierarchyViewModel>();

        // Depth is set from the parent's current depth here and recomputed from the roots once
        // all items are nested, so input order does not affect the final depths.
        foreach (var item in items)
        {
            var viewModel = viewModelDict[item.Id];

            // An item whose parent was filtered out stays visible as a root and is not lost.
            if (item.ParentItemId == null)
            {
                // Root item
                rootItems.Add(viewModel);
            }
            else if (viewModelDict.ContainsKey(item.ParentItemId.Value))
            {
                // Child item - nest under parent
                var parentViewModel = viewModelDict[item.ParentItemId.Value];
                parentViewModel.Children.Add(viewModel);
                viewModel.Depth = parentViewModel.Depth + 1;
            }
            else
            {
                // Orphaned child (parent not in filtered results)
                // Treat as root item to avoid orphaning entirely
                rootItems.Add(viewModel);
            }
        }

        foreach (var root in rootItems)
        {
            SetDepths(root, 0);
        }

        // Roots are returned in input order; Flatten sorts them by name.
        return rootItems;
    }

    private static void SetDepths(ItemHierarchyViewModel item, int depth)
    {
        item.Depth = depth;
        foreach (var child in item.Children)
        {
            SetDepths(child, depth + 1);
        }
    }

    /// <summary>
    /// Flattens the hierarchical structure back to a flat list for easier rendering.
    /// Useful for simple iteration when you want both flat and nested representations.
    /// </summary>
    public static List<ItemHierarchyViewModel> Flatten(List<ItemHierarchyViewModel> hierarchicalItems)
    {
        var result = new List<ItemHierarchyViewModel>();

        void FlattenRecursive(ItemHierarchyViewModel item)
        {
            result.Add(item);
            // Siblings are sorted by name at every level; the Children lists themselves are not
            // reordered.
            foreach (var child in item.Children.OrderBy(c => c.Name))
            {
                FlattenRecursive(child);
            }
        }

        // The result is depth-first: each parent is followed directly by its whole subtree, which
        // the indented view relies on.
        foreach (var root in hierarchicalItems.OrderBy(i => i.Name))
        {
            FlattenRecursive(root);
        }

        return result;
    }
}
