/*
 * Builds category lists, report-filter dropdown data and item search results for the items
 * controller, using the shared _context for database reads and _userManager for the signed-in
 * user. The category helpers load each organization's categories once and walk the parent links in
 * memory. BuildDropdownDataAsync checks that the template builder belongs to the user's
 * organization and collects the categories, property definitions and option lists used by its
 * items. It then runs the item-type and location lookups at the same time. Search splits the term
 * into tokens, finds matching templates and ranks them by name hits, then attaches stock, oversold
 * counts and location paths. The AI endpoints hand a parsed envelope to ItemSearchService.
 */
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Flex.ViewModels;
using Flex.ViewModels.Items;
using Flex.Models;
using Flex.Services;
using Microsoft.EntityFrameworkCore.Query;

namespace Flex.Controllers;

public partial class ItemsController : Controller
{
    /// <summary>
    /// Gets a flat list of all descendant category IDs for a top-level category.
    /// Used for filtering primary location counts and templates by category.
    /// </summary>
    private async Task<List<int>> GetFlatCategoryIdsForTopLevel(int topLevelCategoryId, int organizationId)
    {
        // Only Id and parent are loaded, and the traversal below runs in memory. Archived
        // categories are excluded, so a child under an archived category is not reached through
        // it.
        var allCategories = await _context.ItemCategories
            .Where(c => c.OrganizationId == organizationId && !c.IsArchived)
            .Select(c => new { c.Id, c.ParentCategoryId })
            .ToListAsync();

        // The starting ID is always the first entry of the result, even if it is not among the
        // loaded categories.
        var allIds = new List<int>();
        var queue = new Queue<int>();
        queue.Enqueue(topLevelCategoryId);

        // Breadth-first walk that ends only if the parent links form no cycle.
        while (queue.Count > 0)
        {
            // Each pass drains one whole level and then finds the children of that level. Example:
            // 1 has children 2 and 3, and 3 has child 4. The passes are [1], [2,3], [4], so the
            // result is [1,2,3,4].
            var level = new List<int>();
            while (queue.Count > 0)
                level.Add(queue.Dequeue());

            allIds.AddRange(level);
            var children = allCategories
                .Where(c => c.ParentCategoryId.HasValue && level.Contains(c.ParentCategoryId.Value))
                .Select(c => c.Id)
                .ToList();
            foreach (var childId in children)
                queue.Enqueue(childId);
        }

        return allIds;
    }

    /// <summary>
    /// Builds a flat dropdown list of all categories with indent and path prefixes based on the hierarchy.
    /// </summary>
    private List<CategoryDropdownItem> BuildCategoryDropdownList(List<ItemCategory> allCategories, int? currentEditingCategoryId = null)
    {
        // Depth-first, pre-order walk: each category is followed at once by its subtree, and
        // siblings are sorted by name. Only categories with a null parent start a walk, so a
        // category whose parent is missing from allCategories is never listed.
        var dropdownItems = new List<CategoryDropdownItem>();
        
        // Find top-level categories
        var topLevelCategories = allCategories.Where(c => c.ParentCategoryId == null).ToList();
        
        // Build hierarchy recursively
        void AddCategoryWithDescendants(ItemCategory category, int level)
        {
            // Build full path
            var path = category.FullPath;
            // Four dashes per level. A level-2 category named "Bolts" gets IndentedName
            // "--------Bolts", and the same dashes go into PathPrefix.
            var indent = new string('-', level * 4);
            
            dropdownItems.Add(new CategoryDropdownItem
            {
                Id = category.Id,
                Name = category.Name,
                FullPath = path,
                IndentedName = indent + category.Name,
                PathPrefix = indent,
                HasColor = !string.IsNullOrEmpty(category.BackgroundColor) || !string.IsNullOrEmpty(category.TextColor)
            });
            
            // Add descendants
            var descendants = allCategories.Where(c => c.ParentCategoryId == category.Id).OrderBy(c => c.Name);
            // Each recursive call rescans all of allCategories to find the children of the current
            // category.
            foreach (var descendant in descendants)
            {
                AddCategoryWithDescendants(descendant, level + 1);
            }
        }
        
        // Add all top-level categories and their descendants
        foreach (var category in topLevelCategories.OrderBy(c => c.Name))
        {
            AddCategoryWithDescendants(category, 0);
        }
        
        return dropdownItems;
    }

    /// <summary>
    /// Returns the filter data for one template builder, or throws UnauthorizedAccessException.
    /// GetDropdownData turns that exception into an error payload.
    /// </summary>
    private async Task<Flex.ViewModels.Items.ItemFiltersViewModel> BuildDropdownDataAsync(int templateBuilderId, ApplicationUser user)
    {
        // Verify the template builder  belongs to the user's organization
        var templateBuilder = await _context.TemplateBuilders
            .FirstOrDefaultAsync(t => t.Id == templateBuilderId && t.OrganizationId == user.OrganizationId);

        // The lookup is scoped to the user's organization, so a builder from another organization
        // gives the same result as a missing one.
        if (templateBuilder == null)
        {
            throw new UnauthorizedAccessException("Template builder not found or access denied.");
        }

        // Verify user has access to this organization
        if (!await _organizationService.IsUserInOrganizationAsync(user.Id, user.OrganizationId!.Value))
        {
            throw new UnauthorizedAccessException("Access denied to organization.");
        }

        // Get available categories for this template builder .
        var availableCategories = new List<Flex.ViewModels.Items.CategoryFilterItem>();

        // Get categories used by this template builder. Templates/items can only be filtered by category
        if (templateBuilder.Settings == null)
        {
            // With no Settings, the caller gets empty lists and dictionaries, and no properties or
            // items are queried.
            return new Flex.ViewModels.Items.ItemFiltersViewModel()
            {
                TemplateBuilderId = templateBuilderId,
                TemplateBuilderName = templateBuilder.Name,
                AvailableCategories = availableCategories,
                ItemPropertyDefinitions = new List<TemplateBuilderProperty>(),
                DynamicPropertyOptions = new Dictionary<string, List<string>>(),
                AvailableItemTypes = new List<Flex.ViewModels.Items.ItemTypeOption>(),
                AvailableLocationsByItemType = new()
            };
        }

        // These rows, ordered by DisplayOrder, are returned as ItemPropertyDefinitions. The option
        // lookups below also search them by key.
        var templateBuilderPropertyDefinitions = await _context.TemplateBuilderProperties
            .Where(x => x.TemplateBuilderId == templateBuilderId)
            .OrderBy(x => x.DisplayOrder)
            .ToListAsync();

        // Loads the builder's non-archived items that have at least one category. Categories and
        // BuilderProperties are included because both are read in memory below.
        var templateBuilderQuery = _context.Items
            .Include(i => i.Categories)
            .Include(i => i.BuilderProperties)
        // Filter by template builder if specified
            .Where(i => !i.IsArchived && i.TemplateId == templateBuilderId && i.Categories != null && i.Categories.Any());

        // Get all items for this template builder and filter categories client-side
        var templateBuilderItems = await templateBuilderQuery.ToListAsync();
        // DistinctBy keeps the first category per Id, so two loaded instances with the same Id
        // count once. The result is then sorted by name.
        var usedCategories = templateBuilderItems
            .SelectMany(i => i.Categories)
            .Where(c => c != null && c.Id > 0 && c.Name != null)
            .Distinct()
            .DistinctBy(c => c.Id)
            .OrderBy(c => c.Name)
            .ToList();

        availableCategories = usedCategories
            .Select(c => new Flex.ViewModels.Items.CategoryFilterItem
            {
                Id = c.Id,
                Name = c.Name
            }).ToList();

        // Extract property definitions from template builder items for dynamic filter options
        // Prefer Settings.Properties if defined, otherwise aggregate from existing items
        var itemPropertyDefinitions = new List<TemplateBuilderPropertyDefinition>();
        // Definitions from Settings.Properties win. Only when there are none are keys gathered
        // from the items' own properties.
        if (templateBuilder.Settings?.Properties != null && templateBuilder.Settings.Properties.Any())
        {
            itemPropertyDefinitions = templateBuilder.Settings.Properties.Select(p => new TemplateBuilderPropertyDefinition
            {
                Key = p.Key,
                DisplayName = p.DisplayName,
                Type = p.Type,
                DefaultValue = p.DefaultValue
            }).ToList();
        }
        else
        {
            // Aggregate unique property definitions from existing items
            var propertyKeys = new HashSet<string>();
            foreach (var item in templateBuilderItems)
            {
                if (item.BuilderProperties != null)
                {
                    foreach (var prop in item.BuilderProperties)
                    {
                        // The first item to carry a key sets its definition, and its value becomes
                        // the default. Example: items A {color=red} and B {color=blue, size=L}
                        // give color (default red) and size (default L).
                        if (!string.IsNullOrWhiteSpace(prop.Key) && !propertyKeys.Contains(prop.Key))
                        {
                            propertyKeys.Add(prop.Key);
                            itemPropertyDefinitions.Add(new TemplateBuilderPropertyDefinition
                            {
                                Key = prop.Key,
                                DisplayName = prop.DisplayName,
                                Type = prop.Type,
                                DefaultValue = prop.Value // Use first occurrence as default
                            });
                        }
                    }
                }
            }
        }

        // Build dynamic filter options from property definitions
        var dynamicPropertyOptions = new Dictionary<string, List<string>>();

        // Collect all unique option values by property key
        var optionsByKey = new Dictionary<string, HashSet<string>>();

        foreach (var itemPropDef in itemPropertyDefinitions)
        {
            // Only dropdown and multi-select definitions get option lists; every other type is
            // skipped.
            if (!itemPropDef.IsDropdown && !itemPropDef.IsMultiSelect) continue;

            if (itemPropDef.IsDropdown)
            {
                // First throws InvalidOperationException when no TemplateBuilderProperty has this
                // key. GetDropdownData reports that as an error.
                var templateBuilderPropertyDefinition = templateBuilderPropertyDefinitions.First(x => x.Key == itemPropDef.Key);
                // optionsByKey holds one HashSet per key, so an option value appears once per key.
                AddOptionsForKey(optionsByKey, itemPropDef.Key, templateBuilderPropertyDefinition.GetDropdownOptions());
            }
            else if (itemPropDef.IsMultiSelect)
            {
                var templateBuilderPropertyDefinition = templateBuilderPropertyDefinitions.First(x => x.Key == itemPropDef.Key);
                AddOptionsForKey(optionsByKey, itemPropDef.Key, templateBuilderPropertyDefinition.GetMultiSelectOptions());
            }
        }

        // Convert to final dictionary with sorted options
        foreach (var kvp in optionsByKey)
        {
            // Options are sorted with the default string comparer before they reach the view
            // model.
            dynamicPropertyOptions[kvp.Key] = kvp.Value.OrderBy(o => o).ToList();
        }

        // Get item types and locations for the template builder categories - run in parallel
        var categoryIds = availableCategories.Select(c => c.Id).ToList();
        // Both lookups start before either is awaited, so they run at the same time with the same
        // category IDs.
        var itemTypeTask = GetAvailableItemTypesAsync(templateBuilderId, categoryIds, user.OrganizationId!.Value);
        var locationsTask = GetAvailableLocationsByItemTypeForTemplateBuilderAsync(templateBuilderId, categoryIds, user.OrganizationId!.Value);

        // WhenAll throws if either task fails. The awaits below then only read results that are
        // already finished.
        await Task.WhenAll(itemTypeTask, locationsTask);
        
        var availableItemTypes = await itemTypeTask;
        var locationPathsByItemType = await locationsTask;

        // ItemPropertyDefinitions carries the database rows loaded earlier. The aggregated
        // itemPropertyDefinitions only decide which keys get option lists.
        return new Flex.ViewModels.Items.ItemFiltersViewModel()
        {
            TemplateBuilderId = templateBuilderId,
            TemplateBuilderName = templateBuilder.Name,
            AvailableCategories = availableCategories,
            ItemPropertyDefinitions = templateBuilderPropertyDefinitions,
            DynamicPropertyOptions = dynamicPropertyOptions,
            AvailableItemTypes = availableItemTypes,
            AvailableLocationsByItemType = locationPathsByItemType
        };
    }

    /// <summary>
    /// Type-to-search for organization items (templates). Requires authentication.
    /// Returns items matching the query along with stock quantity at the user's org
    /// and how many have been oversold at the org's stock locations.
    /// </summary>
    [HttpGet("Items/Search")]
    public async Task<IActionResult> Search(string? term, int take = 15)
    {
        // A blank term returns an empty list before the user or the database is touched.
        if (string.IsNullOrWhiteSpace(term))
            return Json(new { items = Array.Empty<object>() });
        var stopWords = new HashSet<string> { "and", "a", "an", "the", "for", "with", "of", "in", "on", "to", "per", "set", "pcs", "ct" };
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Json(new { items = Array.Empty<object>() });

        // Lowercased tokens shorter than three characters or listed as stop words are dropped.
        // Example: "Box of 12 screws" gives ["box","screws"], because "of" is a stop word and "12"
        // is too short.
        var tokens = System.Text.RegularExpressions.Regex.Split(term.Trim().ToLower(), @"\s+")
            .Where(t => t.Length >= 3 && !stopWords.Contains(t))
            .ToList();
        // A term made only of short or stop words returns an empty list.
        if (tokens.Count == 0)
            return Json(new { items = Array.Empty<object>() });

        // Fetch more than we need so the C# scoring below has room to
        // reorder.
        var query = _context.ItemTemplates
            .AsSplitQuery()
            .Where(t => t.OrganizationId == user.OrganizationId && !t.IsArchived && !t.ExternalLink);

        // The seed t => false matches nothing by itself. Each token adds its name, barcode and Id
        // conditions through OrElseAlso.
        Expression<Func<ItemTemplate, bool>> tokenFilter = t => false;
        foreach (var tok in tokens)
        {
            // parsed and tokenInt are declared inside the loop, so each token's predicate captures
            // its own values. A positive numeric token such as "1234" also matches the template
            // with that Id.
            var parsed = int.TryParse(tok, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var tokenInt);
            tokenFilter = tokenFilter.OrElseAlso(t =>
                EF.Functions.Like(t.Name, $"%{tok}%") ||
                t.Barcodes.Any(b => EF.Functions.Like(b.BarcodeValue, $"%{tok}%")) ||
                (parsed && tokenInt > 0 && t.Id == tokenInt));
        }

        // Candidates are ordered by name and capped at take × 10 (150 for the default 15). Scoring
        // below only ever sees this capped set.
        var tokenMatched = await query
            .Where(tokenFilter)
            .OrderBy(t => t.Name)
            .Select(t => new { t.Id, t.Name })
            .Take(take * 10)
            .ToListAsync();

        var ids = tokenMatched.Select(t => t.Id).Distinct().ToList();

        // Stock rows are limited to the user's organization. A row can have no location, and those
        // rows are shown as "No Location" later.
        var stockRows = await _context.StockLevels
            .Where(sl => sl.OrganizationId == user.OrganizationId && ids.Contains(sl.TemplateId))
            .Select(sl => new { sl.TemplateId, LocationId = sl.StockLocationId, Count = sl.Quantity })
            .ToListAsync();

        // Oversold counts are summed per template over all matching StockLocationOversold rows.
        // Templates with no rows are absent from the dictionary and read as 0.
        var oversold = await _context.StockLocationOversold
            .Where(o => ids.Contains(o.TemplateId))
            .GroupBy(o => o.TemplateId)
            .Select(g => new { TemplateId = g.Key, Count = g.Sum(x => x.OversoldCount) })
            .ToDictionaryAsync(x => x.TemplateId, x => x.Count);

        // Only locations named by stock rows are loaded. Parents are not fetched separately, so a
        // path stops at the first ancestor that was not loaded.
        var locationIds = stockRows.Where(sr => sr.LocationId.HasValue).Select(sr => sr.LocationId!.Value).Distinct().ToList();
        var locations = await _context.StockLocations
            .Where(l => locationIds.Contains(l.Id))
            .Select(l => new { l.Id, l.ParentId, l.Code, l.Section })
            .ToListAsync();
        var locById = locations.ToDictionary(l => l.Id);
        // Each segment uses Code, then Section, then "Row {id}", and parent paths are joined with
        // " / ". Example: location 5 with code "B2" under loaded location 3 with code "Shelf A"
        // gives "Shelf A / B2". The recursion ends only if the parent links form no cycle.
        string? BuildPath(int lid)
        {
            if (!locById.TryGetValue(lid, out var l) || l == null) return null;
            string baseName = !string.IsNullOrEmpty(l.Code) ? l.Code! : (!string.IsNullOrEmpty(l.Section) ? l.Section! : $"Row {lid}");
            if (l.ParentId.HasValue && locById.ContainsKey(l.ParentId.Value))
            {
                var p = BuildPath(l.ParentId.Value);
                if (!string.IsNullOrEmpty(p)) return $"{p} / {baseName}";
            }
            return baseName;
        }
        // Every referenced location gets an entry; an ID that cannot be resolved maps to an empty
        // string.
        var locationPaths = locationIds.ToDictionary(lid => lid, lid => BuildPath(lid) ?? "");

        // Category is always null here. Score is the share of tokens found in the lowercased name.
        var scored = new List<(int Id, string Name, string? Category, double Score)>();
        foreach (var t in tokenMatched)
        {
            var candidateLower = t.Name.ToLower();
            // Example: tokens ["box","screws"] against "Screw Box" find only "box", so the score
            // is 0.5. A template matched only by barcode or Id scores 0 but stays in the list.
            var hits = tokens.Count(tok => candidateLower.Contains(tok));
            scored.Add((t.Id, t.Name, (string?)null, (double)hits / tokens.Count));
        }

        // The highest score comes first, ties go by name, and only take results are kept.
        var items = scored
            .OrderByDescending(t => t.Score)
            .ThenBy(t => t.Name)
            .Take(take)
            .Select(t =>
            {
                var stock = stockRows.Where(sr => sr.TemplateId == t.Id).ToList();
                var breakdown = stock
                    .Select(sr => new
                    {
                        locationId = sr.LocationId,
                        locationName = sr.LocationId.HasValue && locationPaths.TryGetValue(sr.LocationId.Value, out var p) && !string.IsNullOrEmpty(p) ? p : "No Location",
                        quantity = sr.Count
                    })
                    .OrderByDescending(x => x.quantity)
                    .ThenBy(x => x.locationName)
                    .ToList();

                // stock is on-hand quantity minus the oversold total and can go negative. Example:
                // rows of 6 and 4 with 3 oversold give stock 7 and oversold 3.
                return new
                {
                    id = t.Id,
                    name = t.Name,
                    category = t.Category,
                    stock = stock.Sum(sr => sr.Count) - oversold.GetValueOrDefault(t.Id),
                    oversold = oversold.GetValueOrDefault(t.Id),
                    stockBreakdown = breakdown
                };
            })
            .ToList();

        return Json(new { items });
    }

    /// <summary>
    /// Searches item templates for AI selection - uses an existing chat id to load context
    /// </summary>
    /// <returns>A list of item templates.</returns>
    [HttpGet("Items/SearchTemplatesAI")]
    public async Task<IActionResult> SearchTemplatesAI(int chatId, string searchTerm)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Unauthorized();

        try
        {
            // A user with no organization is searched as organization 0, with a limit of 20
            // results. Any exception, including parse errors, comes back as a JSON error field
            // instead of an error status.
            var envelope = ItemsControllerHelper.ParseFilterEnvelope(searchTerm);
            var searchService = HttpContext.RequestServices.GetRequiredService<ItemSearchService>();
            var results = await searchService.SearchItemTemplatesAsync(user.OrganizationId ?? 0, envelope.Raw, envelope.Template, 20, chatId);
            return Json(new { items = results });
        }
        catch (Exception ex)
        {
            return Json(new { error = ex.Message });
        }
    }

    /// <summary>
    /// Searches item templates for AI selection - uses an existing chat id to load context
    /// </summary>
    /// <returns>A list of item templates.</returns>
    [HttpPost("Items/SearchItemTemplatesAI")]
    public async Task<IActionResult> SearchItemTemplatesAI(int chatId, string searchTerm)
    {
        // Same search as SearchTemplatesAI, served over POST; the parameters are bound the same
        // way the framework binds them for POST.
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Unauthorized();

        try
        {
            var envelope = ItemsControllerHelper.ParseFilterEnvelope(searchTerm);
            var searchService = HttpContext.RequestServices.GetRequiredService<ItemSearchService>();
            var results = await searchService.SearchItemTemplatesAsync(user.OrganizationId ?? 0, envelope.Raw, envelope.Template, 20, chatId);
            return Json(new { items = results });
        }
        catch (Exception ex)
        {
            return Json(new { error = ex.Message });
        }
    }

    /// <summary>
    /// Retrieves dropdown data for report filters based on selected template builder : custom properties and item types.
    /// </summary>
    /// <param name="templateBuilderId">The ID of the selected template builder </param>
    /// <returns>Dropdown data as JSON including dynamic filter options</returns>
    [HttpGet]
    public async Task<IActionResult> GetDropdownData(int templateBuilderId)
    {
        // An unauthenticated caller gets success false and an empty list rather than a 401.
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Json(new { success = false, availableCategories = new List<Flex.ViewModels.CategorySelectionViewModel>() });

        try
        {
            // Exceptions from BuildDropdownDataAsync, including the access checks, are caught
            // below and returned as success false with the message.
            var filters = await BuildDropdownDataAsync(templateBuilderId, user);

            return Json(new { success = true, data = filters});
        }
        catch (Exception ex)
        {
            return Json(new { success = false, error = ex.Message });
        }
    }

    /// <summary>
    /// Gets all select categories - same presentation as new items
    /// </summary>
    private async Task<List<Flex.ViewModels.CategorySelectionViewModel>> GetAvailableCategoriesForSelectAsync(int organizationId, List<int> selectedCategoryIds)
    {
        // Get all non-archived categories for the organization
        var allCategories = await _context.ItemCategories
            .Where(c => c.OrganizationId == organizationId && c.IsArchived == false)
            .OrderBy(c => c.Name)
            .ToListAsync();

        // Roots are categories whose parent is null or not loaded. Unlike
        // BuildCategoryDropdownList, a child of an archived category therefore appears as a
        // top-level entry.
        var selectedIds = selectedCategoryIds.ToHashSet();
        var result = new List<Flex.ViewModels.CategorySelectionViewModel>();
        
        // Create a dictionary for quick lookups
        var categoryDict = allCategories.ToDictionary(c => c.Id, c => c);
        
        // Helper function to get all ancestors    
        List<int> GetAncestorIds(int categoryId)
        {
            // Walks upward through loaded parents, nearest first. Example: 4 under 3 under 1 gives
            // [3,1]. The walk stops at the first parent that is not loaded, and it ends only if
            // the parent links form no cycle.
            var ancestors = new List<int>();
            var current = categoryDict.GetValueOrDefault(categoryId);
            
            while (current != null && current.ParentCategoryId.HasValue && categoryDict.ContainsKey(current.ParentCategoryId.Value))
            {
                ancestors.Add(current.ParentCategoryId.Value);
                current = categoryDict[current.ParentCategoryId.Value];
            }
            
            return ancestors;
        }

        // Helper function to get all descendants
        List<int> GetDescendantIds(int categoryId)
        {
            // Depth-first, with children in the name order of allCategories. Example: 1 has
            // children 2 and 3, and 3 has child 4, which gives [2,3,4].
            var descendants = new List<int>();
            var children = allCategories.Where(c => c.ParentCategoryId == categoryId).ToList();
            
            foreach (var child in children)
            {
                descendants.Add(child.Id);
                descendants.AddRange(GetDescendantIds(child.Id));
            }
            
            return descendants;
        }

        // Recursive function to add category and its hierarchy
        void AddCategoryWithHierarchy(ItemCategory category, int level)
        {
            // Ancestor and descendant lists are rebuilt for every entry, so each entry carries its
            // full hierarchy for the client to use.
            result.Add(new Flex.ViewModels.CategorySelectionViewModel
            {
                Id = category.Id,
                Name = category.Name,
                ParentId = category.ParentCategoryId,
                Level = level,
                IsSelected = selectedIds.Contains(category.Id),
                IsTemplateBuilderCategory = category.TemplateBuilderId != null,
                AncestorIds = GetAncestorIds(category.Id),
                DescendantIds = GetDescendantIds(category.Id)
            });

            // Add children
            var children = allCategories
                .Where(c => c.ParentCategoryId == category.Id)
                .OrderBy(c => c.Name)
                .ToList();

            // Children are placed right after their parent at level + 1, giving the same nested
            // order as the dropdown list.
            foreach (var child in children)
            {
                AddCategoryWithHierarchy(child, level + 1);
            }
        }

        // Start with root categories (those without a parent among the loaded categories)
        var rootCategories = allCategories
            .Where(c => !c.ParentCategoryId.HasValue || !categoryDict.ContainsKey(c.ParentCategoryId.Value))
            .OrderBy(c => c.Name)
            .ToList();

        // Roots are taken in name order, and each brings its whole subtree before the next root
        // starts.
        foreach (var rootCategory in rootCategories)
        {
            AddCategoryWithHierarchy(rootCategory, 0);
        }

        return result;
    }
}
