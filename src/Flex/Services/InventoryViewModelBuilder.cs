/*
 * Builds the inventory screens' view models from EF Core queries scoped to the user's
 * organization: a filtered index shown as a location tree or as template groups, a paged
 * per-template summary, and a per-template stock page grouped by location. Item queries keep only
 * undeleted items that are not in a bundle and are not at a jobsite-type location, and bundles are
 * filtered the same way. BuildIndexViewModelAsync loads items and bundles first, then the
 * organization's locations and their full paths, and passes these lists and the path dictionary to
 * the tree, template-group and filter-option builders. A shared rule turns a template's JSON list
 * of category ids and its template-builder id into a source for each category.
 */
using Flex.Data;
using Flex.Helpers;
using Flex.Models;
using Flex.ViewModels;
using Flex.ViewModels.Inventory;
using Flex.ViewModels.Items;
using Microsoft.EntityFrameworkCore;
using System.Linq;

namespace Flex.Services;

/// <summary>
/// Implementation of IInventoryViewModelBuilder that consolidates all inventory
/// view model building logic in one place
/// </summary>
public partial class InventoryViewModelBuilder : IInventoryViewModelBuilder
{
    /// <summary>
    /// Context for every query in this class; most queries add their own OrganizationId filter
    /// against the user, while the location lookup in BuildItemStockViewModelAsync filters by id
    /// only.
    /// </summary>
    private readonly ApplicationDbContext _context;
    /// <summary>
    /// Resolves a location's full path string; it is awaited once per location in both the index
    /// and stock builders, so the number of calls grows with the number of locations.
    /// </summary>
    private readonly ILocationPathHelper _locationPathHelper;
    private readonly ICalculationService _calculationService;
    /// <summary>
    /// Supplies on-hand quantities and sub-unit info for a parent template; only
    /// BuildItemStockViewModelAsync uses it, once for the whole template and once per location
    /// group.
    /// </summary>
    private readonly ISubUnitStockService _subUnits;

    public InventoryViewModelBuilder(
        ApplicationDbContext context,
        ILocationPathHelper locationPathHelper,
        ICalculationService calculationService,
        ISubUnitStockService subUnits)
    {
        _context = context;
        _locationPathHelper = locationPathHelper;
        _calculationService = calculationService;
        _subUnits = subUnits;
    }

    /// <summary>
    /// Assembles the index page. Items and bundles are filtered first, and when a location filter
    /// is set, their locations decide which part of the hierarchy is kept. A viewMode of exactly
    /// "location" fills LocationTree; any other value fills TemplateGroups, and only one of the two
    /// is set. The filter echo stores an empty string and an empty list for null inputs.
    /// </summary>
    public async Task<InventoryIndexViewModel> BuildIndexViewModelAsync(
        ApplicationUser user,
        string viewMode,
        string? search,
        List<int>? locationIds,
        int? categoryId,
        int? templateId)
    {
        // Step 1: Get filtered items and bundles
        var allItems = await GetFilteredItemsAsync(user, search, locationIds, categoryId, templateId);
        // Bundles take only the search and location filters; the category and template filters
        // apply to items alone.
        var allBundles = await GetFilteredBundlesAsync(user, search, locationIds);

        // Step 2: Get user's locations and build hierarchy
        var userLocations = await GetUserLocationsAsync(user);
        // Paths are computed for every active non-jobsite location of the organization, not just
        // the relevant ones, so any location kept below already has its path.
        var locationPaths = await BuildLocationPathsDictionaryAsync(userLocations);

        // Filter locations to only those relevant for current user's filtered items/bundles
        List<Location> relevantLocations;
        // With a location filter, the kept set is the locations holding at least one filtered item
        // or bundle, plus their ancestors. A selected location that holds nothing is dropped
        // unless it is an ancestor of one that does.
        if (locationIds != null && locationIds.Any())
        {
            // When specific locations are selected, include them and their ancestors
            var relevantLocationIds = allItems
                .Where(i => i.LocationId.HasValue)
                .Select(i => i.LocationId!.Value)
                .Distinct()
                .ToHashSet();
            
            // Bundle LocationId is a plain int, since it goes straight into a HashSet<int>, so no
            // HasValue check is needed as it is for items.
            var bundleLocationIds = allBundles.Select(b => b.LocationId).Distinct().ToHashSet();
            var allRelevantIds = relevantLocationIds.Union(bundleLocationIds).ToHashSet();
            
            // Also include ancestors of relevant locations
            foreach (var locId in allRelevantIds.ToArray())
            {
                var location = userLocations.FirstOrDefault(l => l.Id == locId);
                while (location?.ParentLocationId != null)
                {
                    allRelevantIds.Add(location.ParentLocationId.Value);
                    location = userLocations.FirstOrDefault(l => l.Id == location.ParentLocationId.Value);
                }
            }
            
            // Keeps userLocations' order; only ids that match a loaded location survive.
            relevantLocations = userLocations.Where(l => allRelevantIds.Contains(l.Id)).ToList();
        }
        else
        {
            // No specific filter - include all user locations
            relevantLocations = userLocations;
        }

        // These are direct counts only, one entry per kept location. Subtree totals are derived
        // from them later in BuildLocationTreeAsync.
        var (itemCounts, bundleCounts) = BuildCountsDictionaries(allItems, allBundles, relevantLocations);

        // The totals are the sizes of the filtered lists, so they include items with no location
        // and items at locations outside relevantLocations.
        var viewModel = new InventoryIndexViewModel
        {
            ViewMode = viewMode,
            Filters = new InventoryFilters
            {
                Search = search ?? string.Empty,
                LocationIds = locationIds ?? new List<int>(),
                CategoryId = categoryId,
                TemplateId = templateId
            },
            TotalItemCount = allItems.Count,
            TotalBundleCount = allBundles.Count
        };

        // Step 3: Build view-specific content
        if (viewMode == "location")
        {
            // Gets both the direct count dictionaries and the per-location paths; the tree only
            // covers relevantLocations.
            viewModel.LocationTree = await BuildLocationTreeAsync(relevantLocations, allItems, allBundles, locationPaths, itemCounts, bundleCounts);
        }
        else // template view (default)
        {
            viewModel.TemplateGroups = BuildTemplateGroups(allItems, locationPaths);
        }

        // Step 4: Build filter options
        viewModel.LocationFilterOptions = await BuildLocationFilterOptionsAsync(relevantLocations, locationPaths);
        // Category options list every category of the organization, not only those found among the
        // filtered items, and their ItemCount is always 0.
        viewModel.CategoryFilterOptions = await BuildCategoryFilterOptionsAsync(user);

        return viewModel;
    }

    /// <summary>
    /// All filters are composed on one IQueryable and run as a single query at ToListAsync. The
    /// early Include of Location and LocationType is there for the jobsite predicate and for
    /// searching by location name. An item with no location, or whose location has no type, passes
    /// the jobsite check.
    /// </summary>
    private async Task<List<Item>> GetFilteredItemsAsync(
        ApplicationUser user,
        string? search,
        List<int>? locationIds,
        int? categoryId,
        int? templateId)
    {
        var query = _context.Items
            .Include(i => i.Location)
                .ThenInclude(l => l!.LocationType)
            .Where(i => !i.IsDeleted &&
                       i.OrganizationId == user.OrganizationId &&
                       i.BundleId == null &&
                       // Exclude items at jobsite locations (those are in transit/virtual inventory)
                       (i.Location == null || 
                        i.Location.LocationType == null || 
                        !i.Location.LocationType.IsJobSite));

        // Apply template filter at database level
        if (templateId.HasValue)
        {
            // Template filtering happens in the database; the grouping in BuildTemplateGroups then
            // sees at most one template.
            query = query.Where(i => i.TemplateId == templateId.Value);
        }

        // For location filtering, include all descendant locations
        if (locationIds != null && locationIds.Any())
        {
            // One awaited helper call per selected location, run in sequence; the HashSet merges
            // overlapping subtrees, so selecting a parent and its child adds the shared
            // descendants once.
            var allLocationIds = new HashSet<int>();
            foreach (var locationId in locationIds)
            {
                var descendants = await InventoryHelpers.GetAllDescendantLocationIds(_context, locationId);
                foreach (var id in descendants)
                {
                    allLocationIds.Add(id);
                }
            }
            // Items with a null LocationId are compared as 0, so they match only if 0 is in the
            // descendant set.
            query = query.Where(i => allLocationIds.Contains(i.LocationId ?? 0));
        }

        // Category filter at database level
        if (categoryId.HasValue)
        {
            // Matches items that have the category directly, not through their template's
            // categories.
            query = query.Where(i => i.Categories.Any(c => c.Id == categoryId.Value));
        }

        // Search filter
        if (!string.IsNullOrWhiteSpace(search))
        {
            // The term and each column are lowered, so the match ignores case; "drill" matches a
            // name of "Cordless DRILL kit". A whitespace-only search skips this filter.
            var searchLower = search.ToLower();
            query = query.Where(i =>
                i.Name.ToLower().Contains(searchLower) ||
                (i.Description != null && i.Description.ToLower().Contains(searchLower)) ||
                (i.Location != null && i.Location.Name.ToLower().Contains(searchLower)));
        }

        // Load related data
        return await query
            .Include(i => i.Template)
                .ThenInclude(t => t!.Category)
            .Include(i => i.Template)
                .ThenInclude(t => t!.Categories)
            .Include(i => i.ParentItem)
            .Include(i => i.Components)
            .Include(i => i.Properties)
            .Include(i => i.Categories)
            .ToListAsync();
    }

    /// <summary>
    /// Also requires IsActive, which items do not have. Bundles get the same organization, deletion
    /// and jobsite rules, with LocationType null treated as non-jobsite.
    /// </summary>
    private async Task<List<Bundle>> GetFilteredBundlesAsync(
        ApplicationUser user,
        string? search,
        List<int>? locationIds)
    {
        // Organization filtering for security
        var query = _context.Bundles
            .Include(b => b.Location)
                .ThenInclude(l => l!.LocationType)
            .Where(b => !b.IsDeleted &&
                       b.IsActive &&
                       b.OrganizationId == user.OrganizationId &&
                       // Exclude bundles at jobsite locations (in transit/virtual inventory)
                       (b.Location.LocationType == null || 
                        !b.Location.LocationType.IsJobSite));

        // Location filtering including descendants
        if (locationIds != null && locationIds.Any())
        {
            // Same descendant expansion as for items, repeated here, so each selected location
            // costs two helper calls per index build.
            var allLocationIds = new HashSet<int>();
            foreach (var locationId in locationIds)
            {
                var descendants = await InventoryHelpers.GetAllDescendantLocationIds(_context, locationId);
                foreach (var id in descendants)
                {
                    allLocationIds.Add(id);
                }
            }
            // No null fallback is needed, since bundle LocationId is a plain int.
            query = query.Where(b => allLocationIds.Contains(b.LocationId));
        }

        // Search filter at database level
        if (!string.IsNullOrWhiteSpace(search))
        {
            var searchLower = search.ToLower();
            // The same case-insensitive match as for items: name, optional description, or
            // location name.
            query = query.Where(b =>
                b.Name.ToLower().Contains(searchLower) ||
                (b.Description != null && b.Description.ToLower().Contains(searchLower)) ||
                b.Location.Name.ToLower().Contains(searchLower));
        }

        // Load related data
        return await query
            .Include(b => b.BundleTemplate)
            .Include(b => b.Items)
                .ThenInclude(i => i.Properties)
            .ToListAsync();
    }

    /// <summary>
    /// Only Active locations of the organization, with a null LocationType counted as non-jobsite;
    /// this list is the universe for paths, hierarchy walks and filter options.
    /// </summary>
    private async Task<List<Location>> GetUserLocationsAsync(ApplicationUser user)
    {
        return await _context.Locations
            .Include(l => l.LocationType)
            .Where(l => l.OrganizationId == user.OrganizationId
                     && l.Status == Flex.Models.LocationStatus.Active
                     // Exclude jobsite locations from inventory management
                     && (l.LocationType == null || !l.LocationType.IsJobSite))
            .Include(l => l.ParentLocation)
            .ToListAsync();
    }

    /// <summary>
    /// Each path is awaited in turn and stored under the location id; callers read it with
    /// fallbacks such as the location's own name.
    /// </summary>
    private async Task<Dictionary<int, string>> BuildLocationPathsDictionaryAsync(List<Location> locations)
    {
        var locationPaths = new Dictionary<int, string>();
        
        foreach (var location in locations)
        {
            // Passes null as the second argument for every location.
            locationPaths[location.Id] = await _locationPathHelper.GetFullPathAsync(location, null);
        }
        
        return locationPaths;
    }

    /// <summary>
    /// Every passed location gets an entry in both dictionaries, with 0 where nothing is stored.
    /// Each count rescans the full list, so the cost is locations × (items + bundles). Items whose
    /// location is not in the list are not counted anywhere.
    /// </summary>
    private (Dictionary<int, int> itemCounts, Dictionary<int, int> bundleCounts) BuildCountsDictionaries(
        List<Item> items,
        List<Bundle> bundles,
        List<Location> locations)
    {
        var itemCounts = new Dictionary<int, int>();
        var bundleCounts = new Dictionary<int, int>();

        foreach (var location in locations)
        {
            itemCounts[location.Id] = items.Count(i => i.LocationId == location.Id);
            bundleCounts[location.Id] = bundles.Count(b => b.LocationId == location.Id);
        }

        return (itemCounts, bundleCounts);
    }

    private async Task<List<LocationTreeNodeViewModel>> BuildLocationTreeAsync(
        List<Location> locations,
        List<Item> items,
        List<Bundle> bundles,
        Dictionary<int, string> locationPaths,
        Dictionary<int, int> itemCounts,
        Dictionary<int, int> bundleCounts)
    {
        // Maps each location id to the ids of its direct children; GetCumulativeCount walks this
        // map to sum subtrees.
        var locationHierarchy = new Dictionary<int, List<int>>();
        
        // First, ensure all locations have entries
        foreach (var location in locations)
        {
            // Gives leaf locations an empty child list so lookups find an entry for every listed
            // location.
            if (!locationHierarchy.ContainsKey(location.Id))
            {
                locationHierarchy[location.Id] = new List<int>();
            }
        }
        
        // Then populate children
        foreach (var location in locations.Where(l => l.ParentLocationId.HasValue))
        {
            var parentId = location.ParentLocationId!.Value;
            // A parent that is not among the passed locations still gets an entry, so the child
            // can be appended to it.
            if (!locationHierarchy.ContainsKey(parentId))
            {
                locationHierarchy[parentId] = new List<int>();
            }
            locationHierarchy[parentId].Add(location.Id);
        }

        // Function to calculate total count including children
        int GetCumulativeCount(int locationId, Dictionary<int, int> countDict)
        {
            // Adds the location's direct count to the recursive totals of its children. For
            // example, A holds 2, its child B holds 3 and B's child C holds 1, so A gives 6, B
            // gives 4 and C gives 1. Ids missing from countDict count as 0.
            var count = countDict.GetValueOrDefault(locationId, 0);
            
            if (locationHierarchy.ContainsKey(locationId))
            {
                foreach (var childId in locationHierarchy[locationId])
                {
                    count += GetCumulativeCount(childId, countDict);
                }
            }
            
            return count;
        }

        // Build tree structure
        var rootLocations = LocationTreeNodeViewModel.BuildTree(
            locations,
            locationPaths,
            itemCounts,
            bundleCounts,
            locId => GetCumulativeCount(locId, itemCounts),
            locId => GetCumulativeCount(locId, bundleCounts)
        );

        // Build item hierarchies
        var itemHierarchies = ItemHierarchyViewModel.BuildHierarchy(items, locationPaths);

        // Populate items and bundles into location tree
        LocationTreeNodeViewModel.PopulateItems(rootLocations, itemHierarchies);
        
        // Bundles become flat view models; a missing template or location name shows as "Unknown",
        // and a null Items collection gives ItemCount 0.
        var bundleViewModels = bundles.Select(b => new BundleViewModel
        {
            Id = b.Id,
            Name = b.Name,
            Description = b.Description ?? "",
            BundleTemplateId = b.BundleTemplateId,
            BundleTemplateName = b.BundleTemplate?.Name ?? "Unknown",
            LocationId = b.LocationId,
            LocationName = b.Location?.Name ?? "Unknown",
            ItemCount = b.Items?.Count ?? 0,
            CreatedDate = b.CreatedDate,
            CreatedBy = b.CreatedBy,
            IsActive = b.IsActive,
            IsInTransit = b.IsInTransit
        }).ToList();

        // Attaches bundles to the same root nodes that already received the item hierarchies.
        LocationTreeNodeViewModel.PopulateBundles(rootLocations, bundleViewModels);

        return rootLocations;
    }

    /// <summary>
    /// Builds one group per TemplateId from items whose Template was loaded, and sorts the groups
    /// by template name at the end. Items without a template are left out of the template view.
    /// </summary>
    private List<EnhancedTemplateGroupViewModel> BuildTemplateGroups(
        List<Item> items,
        Dictionary<int, string> locationPaths)
    {
        var templateGroups = items
            .Where(i => i.TemplateId.HasValue && i.Template != null)
            .GroupBy(i => i.TemplateId!.Value);

        var groups = new List<EnhancedTemplateGroupViewModel>();

        foreach (var group in templateGroups)
        {
            // Every item in a group shares the same TemplateId, so the first item's Template
            // supplies the group's template data.
            var firstItem = group.First();
            var template = firstItem.Template!;
            var itemsInGroup = group.ToList();
            
            // Build hierarchical items
            var hierarchical = ItemHierarchyViewModel.BuildHierarchy(itemsInGroup, locationPaths);
            
            // Build flattened items with depth for template grid view
            var flattened = ItemHierarchyViewModel.Flatten(hierarchical);

            // Build items by location for location columns
            var itemsByLocation = itemsInGroup
                .Where(i => i.LocationId.HasValue)
                .GroupBy(i => i.LocationId!.Value)
                .ToDictionary(g => g.Key, g => g.Count());

            // Build category list
            var categories = new List<CategoryViewModel>();
            // The many-to-many Categories list takes precedence; the single Category is used only
            // when that list is null or empty.
            if (template.Categories != null && template.Categories.Any())
            {
                // Parse item-level direct category IDs from admin-curated categories on the template.
                var itemLevelDirectCategoryIds = new HashSet<int>();
                // DirectCategoryIds holds a JSON array of ints such as "[3,8]". A null result or
                // text that fails to parse leaves the set empty, so every category falls through
                // to the builder-based rules.
                if (!string.IsNullOrEmpty(template.DirectCategoryIds))
                {
                    try
                    {
                        var parsed = System.Text.Json.JsonSerializer.Deserialize<List<int>>(template.DirectCategoryIds);
                        if (parsed != null)
                            itemLevelDirectCategoryIds = new HashSet<int>(parsed);
                    }
                    catch { }
                }

                // Source precedence: ItemLevel if the id is in the direct list; TBCategory if the
                // category's builder id equals the template's; otherwise TBAssigned if the
                // template has any builder; otherwise UserDefined. With a template builder of 7, a
                // category with builder 7 is TBCategory and one with builder 9 is TBAssigned. When
                // both builder ids are null, HasValue fails, so the category becomes UserDefined.
                var tbId = template.TemplateBuilderId;
                categories = template.Categories
                    .Select(c => new CategoryViewModel
                    {
                        Id = c.Id,
                        Name = c.Name,
                        IsTemplateBuilderCategory = c.TemplateBuilderId.HasValue,
                        Source = itemLevelDirectCategoryIds.Contains(c.Id)
                            ? CategorySource.ItemLevel
                            : (c.TemplateBuilderId.HasValue && c.TemplateBuilderId == tbId
                                ? CategorySource.TBCategory
                                : tbId.HasValue
                                    ? CategorySource.TBAssigned
                                    : CategorySource.UserDefined)
                    })
                    .OrderBy(c => c.DisplayOrder)
                    .ThenBy(c => c.Name)
                    .ToList();
            }
            else if (template.Category != null)
            {
                // This fallback never yields ItemLevel or TBAssigned; any builder id on the
                // category makes it TBCategory.
                var catSource = template.Category.TemplateBuilderId.HasValue ? CategorySource.TBCategory : CategorySource.UserDefined;
                categories.Add(new CategoryViewModel
                {
                    Id = template.Category.Id,
                    Name = template.Category.Name,
                    IsTemplateBuilderCategory = template.Category.TemplateBuilderId.HasValue,
                    Source = catSource
                });
            }

            // CategoryName joins the names, for example "Power Tools, Rental", and falls back to
            // "None" only when neither categories nor a single Category exist. Barcode is always
            // empty here.
            groups.Add(new EnhancedTemplateGroupViewModel
            {
                TemplateId = group.Key,
                Name = template.Name,
                Description = template.Description ?? string.Empty,
                Barcode = string.Empty,
                CategoryId = template.CategoryId,
                CategoryName = categories.Any() ? string.Join(", ", categories.Select(c => c.Name)) : (template.Category?.Name ?? "None"),
                Categories = categories,
                HierarchicalItems = hierarchical,
                FlattenedItems = flattened,
                ItemsByLocation = itemsByLocation
            });
        }

        return groups.OrderBy(t => t.Name).ToList();
    }

    /// <summary>
    /// Produces filter options in display order. Item and bundle counts stay 0, and Depth and
    /// SortOrder are filled in below.
    /// </summary>
    private async Task<List<LocationFilterOption>> BuildLocationFilterOptionsAsync(
        List<Location> locations,
        Dictionary<int, string> locationPaths)
    {
        // Map locations to view model options
        var options = locations.Select(l => new LocationFilterOption
        {
            Id = l.Id,
            Name = l.Name,
            FullPath = locationPaths.GetValueOrDefault(l.Id, l.Name),
            ItemCount = 0,
            BundleCount = 0,
            ParentLocationId = l.ParentLocationId,
            IsTransportVehicle = l.LocationType?.IsTransportVehicle == true,
            IsNoLocation = l.Name == "No Location",
            Depth = 0,
            SortOrder = 0
        }).ToList();

        // Calculate depth for each location (count how many parents it has)
        var locationMap = options.ToDictionary(o => o.Id);
        // Depth is the number of ancestors present among the options; C under B under A gets 2. A
        // parent missing from the list ends the walk, so that location is treated as top level.
        foreach (var option in options)
        {
            int depth = 0;
            int? currentParent = option.ParentLocationId;
            while (currentParent.HasValue && locationMap.ContainsKey(currentParent.Value))
            {
                depth++;
                currentParent = locationMap[currentParent.Value].ParentLocationId;
            }
            option.Depth = depth;
        }

        // Sort using tree structure: fixed locations first (hierarchical), then transport vehicles (sorted by name)
        var sortedOptions = new List<LocationFilterOption>();
        
        // Step 1: Add "No Location" first
        var noLocation = options.FirstOrDefault(o => o.IsNoLocation);
        // Only a location named exactly "No Location" is pulled to the front, with SortOrder 0.
        if (noLocation != null)
        {
            noLocation.SortOrder = 0;
            sortedOptions.Add(noLocation);
        }
        
        // Step 2: Get fixed locations (non-transport, excluding No Location)
        var fixedLocations = options.Where(o => !o.IsNoLocation && !o.IsTransportVehicle).ToList();
        // Used to decide roots: a fixed location whose parent is a transport vehicle, the No
        // Location entry, or a location outside the list is treated as a root.
        var fixedLocationIds = fixedLocations.Select(l => l.Id).ToHashSet();
        
        // Step 3: Add fixed locations in hierarchical order with children right after parents
        void AddLocationWithChildren(LocationFilterOption parent, int sortOrder)
        {
            // Depth-first: each parent is followed by its children sorted by name, and each child
            // by its own subtree, so list position follows the tree. SortOrder rises by one per
            // sibling, not per descendant: A at 1 with children A1 and A2 gives A1 2 and A2 3.
            parent.SortOrder = sortOrder;
            sortedOptions.Add(parent);
            
            var children = fixedLocations
                .Where(l => l.ParentLocationId == parent.Id)
                .OrderBy(l => l.Name)
                .ToList();
            
            int childSortOrder = sortOrder + 1;
            foreach (var child in children)
            {
                AddLocationWithChildren(child, childSortOrder);
                childSortOrder++;
            }
        }
        
        // Add root locations (fixed locations with no parent or parent not in fixed list)
        var rootLocations = fixedLocations
            .Where(l => !l.ParentLocationId.HasValue || !fixedLocationIds.Contains(l.ParentLocationId.Value))
            .OrderBy(l => l.Name)
            .ToList();
        
        // After each root's subtree, sortOrder jumps to the list count plus one. With No Location
        // present and root A holding two children, the list has 4 entries, so the next root gets
        // 5.
        int sortOrder = 1;
        foreach (var root in rootLocations)
        {
            AddLocationWithChildren(root, sortOrder);
            sortOrder = sortedOptions.Count + 1;
        }
        
        // Step 4: Add transport vehicles sorted by name
        var transportVehicles = options.Where(o => o.IsTransportVehicle).OrderBy(o => o.Name).ToList();
        // Vehicles keep numbering from the last sortOrder and are listed flat by name; their
        // parent links do not affect placement.
        foreach (var vehicle in transportVehicles)
        {
            vehicle.SortOrder = sortOrder++;
            sortedOptions.Add(vehicle);
        }
        
        return sortedOptions;
    }

    private async Task<List<CategoryFilterOption>> BuildCategoryFilterOptionsAsync(ApplicationUser user)
    {
        // Categories are loaded in full and sorted by name in memory; no item counts are computed.
        var categories = await _context.ItemCategories
            .Where(c => c.OrganizationId == user.OrganizationId)
            .ToListAsync();

        return categories
            .Select(c => new CategoryFilterOption
            {
                Id = c.Id,
                Name = c.Name,
                ItemCount = 0
            })
            .OrderBy(c => c.Name)
            .ToList();
    }

    /// <summary>
    /// Builds a paged summary of one row per template plus an optional unassigned row. Counts are
    /// grouped in the database, and sorting and paging happen in memory over all rows. page is
    /// 1-based.
    /// </summary>
    public async Task<ConsolidatedInventoryIndexViewModel> BuildConsolidatedIndexViewModelAsync(
        ApplicationUser user,
        int page = 1,
        int pageSize = 25)
    {
        // Get all jobsite locations for user's organization
        var jobsiteLocationIds = await _context.Locations
            .Include(l => l.LocationType)
            .Where(l => l.OrganizationId == user.OrganizationId && l.LocationType != null && l.LocationType.IsJobSite)
            .Select(l => l.Id)
            .ToListAsync();

        // Jobsite exclusion here uses the preloaded list of every jobsite-type location in the
        // organization, whatever its status. Items with no location are kept, and GroupBy with
        // Count runs in the database.
        var groupedItems = await _context.Items
            .Where(i => !i.IsDeleted
                     && i.OrganizationId == user.OrganizationId
                     && i.BundleId == null
                     && i.TemplateId != null
                     && (i.LocationId == null || !jobsiteLocationIds.Contains(i.LocationId.Value)))
            .GroupBy(i => i.TemplateId!.Value)
            .Select(g => new { TemplateId = g.Key, Count = g.Count() })
            .ToListAsync();

        var templateIds = groupedItems.Select(g => g.TemplateId).ToList();

        // IgnoreQueryFilters lifts the context's global filters for this load, so the explicit
        // OrganizationId check is what scopes templates to the user.
        var templates = await _context.ItemTemplates
            .IgnoreQueryFilters()
            .Include(t => t.TemplateBuilder)
            .Include(t => t.Categories)
            .Include(t => t.Barcodes)
            .Where(t => templateIds.Contains(t.Id) && t.OrganizationId == user.OrganizationId)
            .ToListAsync();

        var templateDict = templates.ToDictionary(t => t.Id);

        var rows = new List<InventoryIndexRowViewModel>();

        foreach (var group in groupedItems)
        {
            // Groups whose template did not load are skipped, so their items count toward neither
            // the rows nor the totals.
            if (templateDict.TryGetValue(group.TemplateId, out var template))
            {
                // Same JSON parsing as in BuildTemplateGroups; text that fails to parse leaves the
                // set empty.
                var itemLevelDirectCategoryIds = new HashSet<int>();
                if (!string.IsNullOrEmpty(template.DirectCategoryIds))
                {
                    try
                    {
                        var parsed = System.Text.Json.JsonSerializer.Deserialize<List<int>>(template.DirectCategoryIds);
                        if (parsed != null)
                            itemLevelDirectCategoryIds = new HashSet<int>(parsed);
                    }
                    catch { }
                }
                var tbId = template.TemplateBuilderId;
                // Same source precedence as in BuildTemplateGroups; a null Categories collection
                // gives an empty list.
                var categories = template.Categories?
                    .Select(c => new CategoryViewModel
                    {
                        Id = c.Id,
                        Name = c.Name,
                        IsTemplateBuilderCategory = c.TemplateBuilderId.HasValue,
                        Source = itemLevelDirectCategoryIds.Contains(c.Id)
                            ? CategorySource.ItemLevel
                            : (c.TemplateBuilderId.HasValue && c.TemplateBuilderId == tbId
                                ? CategorySource.TBCategory
                                : tbId.HasValue
                                    ? CategorySource.TBAssigned
                                    : CategorySource.UserDefined)
                    })
                    .OrderBy(c => c.DisplayOrder)
                    .ThenBy(c => c.Name)
                    .ToList() ?? new List<CategoryViewModel>();

                rows.Add(new InventoryIndexRowViewModel
                {
                    ItemTemplateId = template.Id,
                    ItemName = template.Name,
                    TemplateBuilderName = template.TemplateBuilder?.Name,
                    PrimaryBarcode = template.PrimaryBarcode,
                    Categories = categories,
                    InventoryCount = group.Count
                });
            }
        }

        // Add unassigned items row (TemplateId is NULL — instance inventory not linked to a template)
        var unassignedCount = await _context.Items
            .Where(i => !i.IsDeleted
                     && i.OrganizationId == user.OrganizationId
                     && i.BundleId == null
                     && i.TemplateId == null
                     && (i.LocationId == null || !jobsiteLocationIds.Contains(i.LocationId.Value)))
            .CountAsync();

        // The unassigned row is added only when at least one matching item has a null TemplateId;
        // its count query repeats the other filters.
        if (unassignedCount > 0)
        {
            rows.Add(new InventoryIndexRowViewModel
            {
                ItemTemplateId = null,
                ItemName = "Unassigned Items",
                TemplateBuilderName = null,
                PrimaryBarcode = null,
                Categories = new(),
                InventoryCount = unassignedCount
            });
        }

        // false sorts before true, so rows where IsUnassigned is true go last and the others are
        // ordered by name.
        rows = rows.OrderBy(r => r.IsUnassigned).ThenBy(r => r.ItemName).ToList();

        // TotalItemCount counts rows (templates plus any unassigned row), not items; both totals
        // are taken before paging.
        var totalItemCount = rows.Count;
        var totalInventoryCount = rows.Sum(r => r.InventoryCount);
        // Page 3 with a page size of 25 skips 50 rows and takes rows 51 to 75; a page past the end
        // yields an empty list.
        var paginatedRows = rows.Skip((page - 1) * pageSize).Take(pageSize).ToList();

        return new ConsolidatedInventoryIndexViewModel
        {
            Rows = paginatedRows,
            TotalInventoryCount = totalInventoryCount,
            TotalItemCount = totalItemCount,
            UnassignedCount = unassignedCount,
            CurrentPage = page,
            PageSize = pageSize
        };
    }

    /// <summary>
    /// Lists the items of one template, or of unassigned items when itemTemplateId is null, grouped
    /// by location with optional sub-unit stock figures.
    /// </summary>
    public async Task<ItemStockViewModel> BuildItemStockViewModelAsync(ApplicationUser user, int? itemTemplateId)
    {
        // Pre-load jobsite location IDs to exclude
        var jobsiteLocationIds = await _context.Locations
            .Include(l => l.LocationType)
            .Where(l => l.OrganizationId == user.OrganizationId && l.LocationType != null && l.LocationType.IsJobSite)
            .Select(l => l.Id)
            .ToListAsync();

        // Load template for properties and categories
        ItemTemplate? template = null;
        // The template is loaded only for a given id, scoped to the organization despite
        // IgnoreQueryFilters; if none matches, template stays null.
        if (itemTemplateId.HasValue)
        {
            template = await _context.ItemTemplates
                .IgnoreQueryFilters()
                .Include(t => t.TemplateBuilder)
                .Include(t => t.Categories)
                .Include(t => t.Properties)
                .FirstOrDefaultAsync(t => t.Id == itemTemplateId.Value && t.OrganizationId == user.OrganizationId);
        }

        // Load filtered items for this template, excluding jobsite items
        var itemsQuery = _context.Items
            .Include(i => i.Location)
            .Include(i => i.Categories)
            .Include(i => i.Properties)
            .Where(i => !i.IsDeleted
                     && i.OrganizationId == user.OrganizationId
                     && i.BundleId == null
                     && (i.LocationId == null || !jobsiteLocationIds.Contains(i.LocationId.Value)));

        // A given id that loaded no template still filters items by that id, and their rows then
        // show no template differences.
        if (itemTemplateId.HasValue)
        {
            itemsQuery = itemsQuery.Where(i => i.TemplateId == itemTemplateId.Value);
        }
        else
        {
            // Unassigned items — TemplateId is null
            itemsQuery = itemsQuery.Where(i => i.TemplateId == null);
        }

        // Categories and Properties are included because BuildInventoryItemRow reads both for
        // every row.
        var items = await itemsQuery.ToListAsync();

        // Load all locations referenced by items
        var locationIds = items.Where(i => i.LocationId.HasValue).Select(i => i.LocationId!.Value).Distinct().ToList();
        // Loads only the locations the items reference, by id; paths are then resolved one awaited
        // call at a time.
        var locations = await _context.Locations.Where(l => locationIds.Contains(l.Id)).ToListAsync();

        // Build location path dictionary
        var locationPaths = new Dictionary<int, string>();
        foreach (var loc in locations)
        {
            locationPaths[loc.Id] = await _locationPathHelper.GetFullPathAsync(loc, null);
        }

        // Group items by location
        var groupedByLocation = items
            .GroupBy(i => i.LocationId)
            .OrderBy(g => g.Key == null) // "No Location" last
            .ThenBy(g => g.Key != null ? locations.FirstOrDefault(l => l.Id == g.Key!.Value)?.Name ?? "" : "");

        // Compute quantity on hand for this template
        string? subUnitDisplay = null;
        bool subUnitNegative = false;
        SubUnitInfo? subUnitInfo = null;
        // Sub-unit figures are filled only when a template id is given and the service returns an
        // entry for it. Otherwise StockDisplay stays null, the negative flag stays false and the
        // unit fields stay null.
        if (itemTemplateId.HasValue)
        {
            var onHand = await _subUnits.GetParentOnHandAsync(new[] { itemTemplateId.Value }, null);
            if (onHand.TryGetValue(itemTemplateId.Value, out var rawQty))
            {
                subUnitDisplay  = SubUnitStockService.FormatOnHand(rawQty);
                // The negative flag comes from the raw decimal, not from the formatted text.
                subUnitNegative = rawQty < 0m;
                subUnitInfo     = await _subUnits.GetInfoForParentAsync(itemTemplateId.Value);
            }
        }

        // Build view model
        var locationGroups = new List<LocationGroupViewModel>();

        foreach (var group in groupedByLocation)
        {
            var locationId = group.Key;
            var location = locationId.HasValue ? locations.FirstOrDefault(l => l.Id == locationId.Value) : null;

            string? locStockDisplay = null;
            // A per-location figure is fetched only when the template-wide figure exists, with one
            // service call per group. The group with no location passes 0 via GetValueOrDefault.
            if (subUnitDisplay != null)
            {
                var onHand = await _subUnits.GetParentOnHandAsync(new[] { itemTemplateId!.Value },
                    new[] { locationId.GetValueOrDefault() });
                if (onHand.TryGetValue(itemTemplateId!.Value, out var locRaw))
                    locStockDisplay = SubUnitStockService.FormatOnHand(locRaw);
            }

            // LocationPath falls back to "No Location" when the group has no id or its path was
            // not resolved.
            var locationGroup = new LocationGroupViewModel
            {
                LocationId      = locationId,
                LocationName    = location?.Name ?? "No Location",
                LocationPath    = locationId.HasValue && locationPaths.ContainsKey(locationId.Value) ? locationPaths[locationId.Value] : "No Location",
                ItemCount       = group.Count(),
                StockDisplay    = locStockDisplay,
                Items           = group.Select(item => BuildInventoryItemRow(item, template)).ToList()
            };

            locationGroups.Add(locationGroup);
        }

        // UnitName and UnitsPerParent are set only when SellByUnits is true, and are null
        // otherwise.
        return new ItemStockViewModel
        {
            ItemTemplateId        = itemTemplateId,
            ItemName              = template?.Name ?? "Unassigned Items",
            TemplateBuilderName   = template?.TemplateBuilder?.Name,
            TemplateBuilderId     = template?.TemplateBuilderId,
            TotalInventoryCount   = items.Count,
            StockDisplay          = subUnitDisplay,
            StockIsNegative       = subUnitNegative,
            SellByUnits           = subUnitInfo?.SellByUnits == true,
            UnitName              = (subUnitInfo?.SellByUnits == true) ? subUnitInfo.UnitName : null,
            UnitsPerParent        = (subUnitInfo?.SellByUnits == true) ? subUnitInfo.UnitsPerParent : null,
            LocationGroups        = locationGroups
        };
    }

    /// <summary>
    /// Compares one item with its template (name, categories, properties) and derives price and
    /// category sources. When template is null, no differences are recorded and categories use only
    /// the item's own direct list.
    /// </summary>
    private InventoryItemRowViewModel BuildInventoryItemRow(Item item, ItemTemplate? template)
    {
        var differences = new List<UniquePropertyDifference>();

        // Compare based on whether item has template reference or not
        if (item.IsNameOverwritten && template != null)
        {
            // Template-based item with overwritten name - show the difference
            differences.Add(new UniquePropertyDifference
            {
                DifferenceType = "Name",
                PropertyName = "Name",
                TemplateValue = template.Name,
                ItemValue = item.Name
            });
        }

        // Compare categories (for template-based items)
        if (template != null)
        {
            // Null category collections count as empty. If the template has {1,2} and the item has
            // {2,3}, then 3 is reported as added and 1 as removed.
            var templateCategoryIds = template.Categories?.Select(c => c.Id).ToHashSet() ?? new HashSet<int>();
            var itemCategoryIds = item.Categories?.Select(c => c.Id).ToHashSet() ?? new HashSet<int>();

            // Check if item HAS categories that template doesn't have (item-specific additions)
            var addedCategories = itemCategoryIds.Except(templateCategoryIds).ToList();
            // Added names come from the item's own Categories, so they come out in that
            // collection's order.
            if (addedCategories.Any())
            {
                var addedNames = item.Categories?.Where(c => addedCategories.Contains(c.Id)).Select(c => c.Name).ToList() ?? new List<string>();
                differences.Add(new UniquePropertyDifference
                {
                    DifferenceType = "Category",
                    PropertyName = "Added Categories",
                    TemplateValue = null,
                    ItemValue = string.Join(", ", addedNames)
                });
            }

            // Check if template HAS categories that item doesn't have (template categories removed by item)
            var removedCategories = templateCategoryIds.Except(itemCategoryIds).ToList();
            // Removed names come from the template's Categories, since the item no longer holds
            // them.
            if (removedCategories.Any())
            {
                var removedNames = template.Categories?.Where(c => removedCategories.Contains(c.Id)).Select(c => c.Name).ToList() ?? new List<string>();
                differences.Add(new UniquePropertyDifference
                {
                    DifferenceType = "Category",
                    PropertyName = "Removed Categories",
                    TemplateValue = string.Join(", ", removedNames),
                    ItemValue = null
                });
            }
        }

        // Compare properties
        if (template != null && item.Properties != null && template.Properties != null)
        {
            // Duplicate template property names would make ToDictionary throw. Only item
            // properties are iterated, so template properties the item lacks are not reported.
            // Names and values are compared case-sensitively.
            var templatePropertyDict = template.Properties.ToDictionary(p => p.PropertyName, p => p.PropertyValue);

            // Check for properties in item that don't exist in template, or are different
            foreach (var itemProp in item.Properties)
            {
                if (templatePropertyDict.TryGetValue(itemProp.PropertyName, out var templateValue))
                {
                    // Property exists in both - check if value changed
                    if (itemProp.PropertyValue != templateValue)
                    {
                        differences.Add(new UniquePropertyDifference
                        {
                            DifferenceType = "Property",
                            PropertyName = itemProp.PropertyName,
                            TemplateValue = templateValue,
                            ItemValue = itemProp.PropertyValue
                        });
                    }
                }
                else
                {
                    // Property exists in item but not in template - unique to this item
                    differences.Add(new UniquePropertyDifference
                    {
                        DifferenceType = "Property",
                        PropertyName = itemProp.PropertyName,
                        TemplateValue = null,
                        ItemValue = itemProp.PropertyValue
                    });
                }
            }
        }

        // Build summary
        string? summary = null;
        // Each difference type adds one phrase; a renamed item with two changed properties gives
        // "Custom name, 2 property differences".
        if (differences.Any())
        {
            var summaryParts = new List<string>();

            // Check what TYPES of differences exist
            var hasNameDiff = differences.Any(d => d.DifferenceType == "Name");
            var hasCategoryDiff = differences.Any(d => d.DifferenceType == "Category");
            var hasPropertyDiff = differences.Any(d => d.DifferenceType == "Property");

            if (hasNameDiff)
            {
                summaryParts.Add("Custom name");
            }
            if (hasCategoryDiff)
            {
                summaryParts.Add("Different categories");
            }
            if (hasPropertyDiff)
            {
                var propertyDiffCount = differences.Count(d => d.DifferenceType == "Property");
                summaryParts.Add($"{propertyDiffCount} property differences");
            }

            summary = string.Join(", ", summaryParts);
        }

        // Get unit price if available
        decimal? unitPrice = null;
        // The first property named Price, UnitPrice or Unit Price, ignoring case, is used; a value
        // that decimal.TryParse cannot read in the current culture leaves the price null.
        var priceProperty = item.Properties?.FirstOrDefault(p =>
            p.PropertyName.Equals("Price", StringComparison.OrdinalIgnoreCase) ||
            p.PropertyName.Equals("UnitPrice", StringComparison.OrdinalIgnoreCase) ||
            p.PropertyName.Equals("Unit Price", StringComparison.OrdinalIgnoreCase));
        if (priceProperty != null && decimal.TryParse(priceProperty.PropertyValue, out var price))
        {
            unitPrice = price;
        }

        // Parse item-level direct category IDs (inventory first, then item-level template categories)
        var inventoryDirectCategoryIds = new HashSet<int>();
        // The item's own direct list marks InventoryLevel categories, and the template's list
        // marks ItemLevel ones; text that fails to parse leaves either set empty.
        if (!string.IsNullOrEmpty(item.DirectCategoryIds))
        {
            try
            {
                var parsed = System.Text.Json.JsonSerializer.Deserialize<List<int>>(item.DirectCategoryIds);
                if (parsed != null)
                    inventoryDirectCategoryIds = new HashSet<int>(parsed);
            }
            catch { }
        }

        var itemLevelDirectCategoryIds = new HashSet<int>();
        if (template != null && !string.IsNullOrEmpty(template.DirectCategoryIds))
        {
            try
            {
                var parsed = System.Text.Json.JsonSerializer.Deserialize<List<int>>(template.DirectCategoryIds);
                if (parsed != null)
                    itemLevelDirectCategoryIds = new HashSet<int>(parsed);
            }
            catch { }
        }

        var tbId = template?.TemplateBuilderId;
        // Precedence: InventoryLevel, then ItemLevel, then TBCategory, then TBAssigned, then
        // UserDefined. A category in both the item's and the template's direct lists is
        // InventoryLevel, and IsDirectAssignment is true only for ids in the item's list.
        var categories = item.Categories?
            .Select(c => new CategoryViewModel
            {
                Id = c.Id,
                Name = c.Name,
                IsTemplateBuilderCategory = c.TemplateBuilderId.HasValue,
                IsDirectAssignment = inventoryDirectCategoryIds.Contains(c.Id),
                Source = inventoryDirectCategoryIds.Contains(c.Id)
                    ? CategorySource.InventoryLevel
                    : itemLevelDirectCategoryIds.Contains(c.Id)
                        ? CategorySource.ItemLevel
                        : (c.TemplateBuilderId.HasValue && c.TemplateBuilderId == tbId
                            ? CategorySource.TBCategory
                            : tbId.HasValue
                                ? CategorySource.TBAssigned
                                : CategorySource.UserDefined)
            })
            .OrderBy(c => c.DisplayOrder)
            .ThenBy(c => c.Name)
            .ToList() ?? new List<CategoryViewModel>();

        // HasUniqueProperties mirrors whether any difference was recorded, and
        // UniquePropertySummary is null when there are none.
        return new InventoryItemRowViewModel
        {
            ItemId = item.Id,
            Name = item.Name,
            Categories = categories,
            Price = unitPrice,
            HasUniqueProperties = differences.Any(),
            UniquePropertySummary = summary,
            UniquePropertyDifferences = differences,
            IsInTransit = item.IsInTransit,
            ActiveTransferId = item.ActiveTransferId
        };
    }
}
