using Flex.ViewModels.Items;

namespace Flex.ViewModels.Inventory;

/// <summary>
/// Represents a location node in the hierarchical location tree view.
/// Supports nested locations with item counts, template groups, and child locations.
/// </summary>
public class LocationTreeNodeViewModel
{
    /// <summary>
    /// Location ID.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Location name.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Full location path from root (e.g., "Main Warehouse / Shelf A / Bin 1").
    /// </summary>
    public string FullPath { get; set; } = string.Empty;

    /// <summary>
    /// Parent location ID, null for root locations.
    /// </summary>
    public int? ParentLocationId { get; set; }

    /// <summary>
    /// Depth in hierarchy (0 = root, 1 = child, 2 = grandchild, etc.).
    /// Used for visual indentation.
    /// </summary>
    public int Depth { get; set; }

    /// <summary>
    /// Direct item count at this location (items directly assigned to this location, not nested).
    /// </summary>
    public int DirectItemCount { get; set; }

    /// <summary>
    /// Total item count at this location and all nested child locations.
    /// </summary>
    public int TotalItemCount { get; set; }

    /// <summary>
    /// Direct bundle count at this location.
    /// </summary>
    public int DirectBundleCount { get; set; }

    /// <summary>
    /// Total bundle count at this location and all nested child locations.
    /// </summary>
    public int TotalBundleCount { get; set; }

    /// <summary>
    /// Items grouped by item template at this location.
    /// Key = TemplateId, Value = TemplateGroupAtLocationViewModel with items and metadata.
    /// </summary>
    public Dictionary<int, TemplateGroupAtLocationViewModel> TemplateGroups { get; set; } = new();

    /// <summary>
    /// Bundles at this location.
    /// </summary>
    public List<BundleViewModel> Bundles { get; set; } = new();

    /// <summary>
    /// Child locations nested under this location (recursive tree structure).
    /// </summary>
    public List<LocationTreeNodeViewModel> Children { get; set; } = new();

    /// <summary>
    /// Computed property: true if this location has child locations.
    /// </summary>
    public bool HasChildren => Children?.Any() ?? false;

    /// <summary>
    /// Computed property: true if this location has any items or bundles (direct or nested).
    /// </summary>
    public bool HasAnyItems => TotalItemCount > 0 || TotalBundleCount > 0;

    /// <summary>
    /// Computed property: true if this location has direct items or bundles.
    /// </summary>
    public bool HasDirectItems => DirectItemCount > 0 || DirectBundleCount > 0;

    /// <summary>
    /// Builds a location tree hierarchy from locations and items.
    /// </summary>
    public static List<LocationTreeNodeViewModel> BuildTree(
        List<Models.Location> locations,
        Dictionary<int, string> locationPaths,
        Dictionary<int, int> itemCounts,
        Dictionary<int, int> bundleCounts,
        Func<int, int> getTotalItemCount,
        Func<int, int> getTotalBundleCount)
    {
        var nodeDict = new Dictionary<int, LocationTreeNodeViewModel>();

        // Create view models for all locations
        foreach (var loc in locations)
        {
            // Falls back to the plain name when no path is known for the location.
            var fullPath = locationPaths.ContainsKey(loc.Id) ? locationPaths[loc.Id] : loc.Name;

            nodeDict[loc.Id] = new LocationTreeNodeViewModel
            {
                Id = loc.Id,
                Name = loc.Name,
                FullPath = fullPath,
                ParentLocationId = loc.ParentLocationId,
                Depth = 0,
                DirectItemCount = itemCounts.GetValueOrDefault(loc.Id, 0),
                TotalItemCount = getTotalItemCount(loc.Id),
                DirectBundleCount = bundleCounts.GetValueOrDefault(loc.Id, 0),
                TotalBundleCount = getTotalBundleCount(loc.Id),
                TemplateGroups = new(),
                Bundles = new(),
                Children = new()
            };
        }

        // Build hierarchy
        var rootNodes = new List<LocationTreeNodeViewModel>();

        foreach (var loc in locations)
        {
            var node = nodeDict[loc.Id];

            // A location whose parent was filtered out is kept as a root rather than dropped.
            if (loc.ParentLocationId == null)
            {
                // Root location
                rootNodes.Add(node);
            }
            else if (nodeDict.ContainsKey(loc.ParentLocationId.Value))
            {
                // Child location - nest under parent
                var parentNode = nodeDict[loc.ParentLocationId.Value];
                parentNode.Children.Add(node);
                // Depth is set from the parent's current depth, so a parent that is nested later
                // in the loop leaves this child with a depth that is too low. Listing parents
                // first keeps depths correct.
                node.Depth = parentNode.Depth + 1;
            }
            else
            {
                // Orphaned child (parent not in filtered results)
                // Treat as root location
                rootNodes.Add(node);
            }
        }

        // Sort children recursively
        foreach (var root in rootNodes)
        {
            SortChildren(root);
        }

        // Roots and, through SortChildren, every level are ordered by name.
        return rootNodes.OrderBy(n => n.Name).ToList();
    }

    /// <summary>
    /// Recursively sorts children by name.
    /// </summary>
    private static void SortChildren(LocationTreeNodeViewModel node)
    {
        // Replaces the list with a new sorted list, so references to the old Children list go
        // stale.
        node.Children = node.Children.OrderBy(c => c.Name).ToList();
        foreach (var child in node.Children)
        {
            SortChildren(child);
        }
    }

    /// <summary>
    /// Populates items for locations in the tree from a flat list, grouped by template.
    /// </summary>
    public static void PopulateItems(
        List<LocationTreeNodeViewModel> tree,
        List<ItemHierarchyViewModel> items)
    {
        var nodeDict = new Dictionary<int, LocationTreeNodeViewModel>();

        // Build dictionary for quick lookup
        void BuildDict(LocationTreeNodeViewModel node)
        {
            // Covers every node at any depth, so items can land on nested locations.
            nodeDict[node.Id] = node;
            foreach (var child in node.Children)
            {
                BuildDict(child);
            }
        }

        foreach (var root in tree)
        {
            BuildDict(root);
        }

        // Populate items by location and group by template
        foreach (var item in items)
        {
            // Items with no location, or at a location missing from the tree, are skipped and
            // appear under no node.
            if (item.LocationId.HasValue && nodeDict.ContainsKey(item.LocationId.Value))
            {
                var node = nodeDict[item.LocationId.Value];
                // Items without a template are grouped under key 0 and named "No Template".
                var templateId = item.TemplateId ?? 0;

                if (!node.TemplateGroups.ContainsKey(templateId))
                {
                    node.TemplateGroups[templateId] = new TemplateGroupAtLocationViewModel
                    {
                        TemplateId = templateId,
                        TemplateName = item.TemplateName ?? "No Template",
                        Items = new()
                    };
                }

                node.TemplateGroups[templateId].Items.Add(item);
            }
        }
    }

    /// <summary>
    /// Populates bundles for locations in the tree from a flat list.
    /// </summary>
    public static void PopulateBundles(
        List<LocationTreeNodeViewModel> tree,
        List<BundleViewModel> bundles)
    {
        var nodeDict = new Dictionary<int, LocationTreeNodeViewModel>();

        // Build dictionary for quick lookup
        void BuildDict(LocationTreeNodeViewModel node)
        {
            nodeDict[node.Id] = node;
            foreach (var child in node.Children)
            {
                BuildDict(child);
            }
        }

        foreach (var root in tree)
        {
            BuildDict(root);
        }

        // Populate bundles by location
        foreach (var bundle in bundles)
        {
            // Bundles at a location that is not in the tree are dropped silently.
            if (nodeDict.ContainsKey(bundle.LocationId))
            {
                nodeDict[bundle.LocationId].Bundles.Add(bundle);
            }
        }
    }
}

/// <summary>
/// ViewModel for a template group within a location.
/// </summary>
public class TemplateGroupAtLocationViewModel
{
    /// <summary>
    /// Template ID.
    /// </summary>
    public int TemplateId { get; set; }

    /// <summary>
    /// Template name for display.
    /// </summary>
    public string TemplateName { get; set; } = string.Empty;

    /// <summary>
    /// Items in this template group at this location.
    /// </summary>
    public List<ItemHierarchyViewModel> Items { get; set; } = new();

    /// <summary>
    /// Computed property: total count of items in this group.
    /// </summary>
    public int ItemCount => Items?.Count ?? 0;
}
