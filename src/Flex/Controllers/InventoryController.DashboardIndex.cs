/*
 * Builds the inventory dashboard page from optional query-string filters. Comma-separated filter
 * values are parsed, an EF Core query over items is narrowed step by step and loaded newest first,
 * and dropdown options, store-wide summary counts and per-filter counts are then computed. Summary
 * counts come from the database and sum Quantity, while the filtered counts are taken in memory
 * from the loaded items and sum ActualQuantity. When showUnassigned is set, items and placeholder
 * items for the store's Eastern/Western rooms are appended after every count is taken. All results
 * reach the view through ViewBag and ViewData.
 */
#nullable disable
using Flex.DataAccess;
using Flex.DataAccess.Models;
using Flex.DataAccess.Services;
using Flex.Models;
using Flex.Models.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers;

/// <summary>
/// Controller for the Inventory dashboard and item management.
/// </summary>
public partial class InventoryController : Controller
{
    /// <summary>
    /// Displays the inventory dashboard with filtered items and summary statistics.
    /// Supports filtering by template, location, quantity, status, and free-text search.
    /// </summary>
    /// <param name="locationIds">Comma-separated list of location IDs to filter by.</param>
    /// <param name="templateBuilderIds">Comma-separated list of template builder IDs to filter by.</param>
    /// <param name="minQuantity">Minimum quantity filter.</param>
    /// <param name="maxQuantity">Maximum quantity filter.</param>
    /// <param name="statuses">Comma-separated list of ItemStatus values to filter by.</param>
    /// <param name="conditions">Comma-separated list of ItemCondition values to filter by.</param>
    /// <param name="status">Optional item status filter.</param>
    /// <param name="searchTerm">Free-text search term matched against item number, description, and template name.</param>
    /// <returns>The inventory dashboard view.</returns>
    [HttpGet]
    public async Task<IActionResult> Index(
        string locationIds = null,
        string templateBuilderIds = null,
        bool showUnassigned = false,
        int? minQuantity = null,
        int? maxQuantity = null,
        string statuses = null,
        string conditions = null,
        string status = null,
        string searchTerm = null)
    {
        // When this has a value it scopes the item query, the location options and the summary
        // statistics to one retail store; the template options are not scoped by it.
        var retailStoreFilter = await GetRetailStoreFilterAsync();

        // Parse multi-select filter values
        var selectedLocationIds = string.IsNullOrWhiteSpace(locationIds)
            ? null
            : locationIds.Split(',').Select(int.Parse).ToList();
        // int.Parse throws on any token that is not a number, such as the empty token in "3,,4",
        // and nothing here catches it; padded tokens like "3, 4" still parse because int.Parse
        // accepts surrounding whitespace.
        var selectedTemplateBuilderIds = string.IsNullOrWhiteSpace(templateBuilderIds)
            ? null
            : templateBuilderIds.Split(',').Select(int.Parse).ToList();
        // Parsing ignores case, so "available" and "Available" select the same ItemStatus; an
        // unknown name throws.
        var selectedStatuses = string.IsNullOrWhiteSpace(statuses)
            ? null
            : statuses.Split(',').Select(s => Enum.Parse<ItemStatus>(s, true)).ToList();
        var selectedConditions = string.IsNullOrWhiteSpace(conditions)
            ? null
            : conditions.Split(',').Select(c => Enum.Parse<ItemCondition>(c, true)).ToList();

        // These includes are needed later: the in-memory counts read Location.Name,
        // Location.RetailStore.Name and TemplateBuilder.Title, and without them those groups would
        // fall back to empty or "Unknown" names.
        var query = _context.Items
            .Include(i => i.TemplateBuilder)
            .Include(i => i.Location)
                .ThenInclude(l => l!.RetailStore)
            .Include(i => i.ProductList)
            .Include(i => i.SerializedInventoryData)
            .AsQueryable();

        // Auto-filter by user's store for branding/display purposes
        if (retailStoreFilter.HasValue)
        {
            // This condition requires a location, so while a store filter is active, items with no
            // location never reach the result, whatever showUnassigned says.
            query = query.Where(i => i.Location != null && i.Location.RetailStoreId == retailStoreFilter.Value);
        }

        // Template filter (multi-select)
        if (selectedTemplateBuilderIds?.Any() == true || showUnassigned)
        {
            // With both set, the result is the union, for example IDs 2 and 5 plus showUnassigned
            // keeps items on template 2, template 5, or no template at all.
            if (selectedTemplateBuilderIds?.Any() == true && showUnassigned)
            {
                // The null check comes before .Value so the lambda is also valid if evaluated in
                // memory; in SQL this becomes an IN list plus an IS NULL test.
                query = query.Where(i =>
                    (i.TemplateBuilderId != null && selectedTemplateBuilderIds.Contains(i.TemplateBuilderId.Value)) ||
                    i.TemplateBuilderId == null);
            }
            else if (selectedTemplateBuilderIds?.Any() == true)
            {
                query = query.Where(i => i.TemplateBuilderId != null && selectedTemplateBuilderIds.Contains(i.TemplateBuilderId.Value));
            }
            else
            {
                // showUnassigned only
                query = query.Where(i => i.TemplateBuilderId == null);
            }
        }

        // Location filter (multi-select)
        if (selectedLocationIds?.Any() == true || showUnassigned)
        {
            // The location branch mirrors the template one, except that showUnassigned alone adds
            // the null-location rule only when no template IDs were chosen. So showUnassigned with
            // template 2 keeps template-2-or-unassigned items at any location, while
            // showUnassigned alone keeps only items with neither a template nor a location,
            // because the two filters are ANDed.
            if (selectedLocationIds?.Any() == true && showUnassigned)
            {
                query = query.Where(i =>
                    (i.LocationId != null && selectedLocationIds.Contains(i.LocationId.Value)) ||
                    i.LocationId == null);
            }
            else if (selectedLocationIds?.Any() == true)
            {
                query = query.Where(i => i.LocationId != null && selectedLocationIds.Contains(i.LocationId.Value));
            }
            else if (selectedTemplateBuilderIds?.Any() != true)
            {
                // showUnassigned only
                query = query.Where(i => i.LocationId == null);
            }
        }

        // Quantity range filter
        if (minQuantity.HasValue)
            query = query.Where(i => i.Quantity >= minQuantity.Value);
        // Both bounds are inclusive and independent; a minimum of 5 and maximum of 3 yields no
        // rows.
        if (maxQuantity.HasValue)
            query = query.Where(i => i.Quantity <= maxQuantity.Value);

        // Status filter (multi-select)
        if (selectedStatuses?.Any() == true)
        {
            // Contains on the in-memory list is sent to the database as an IN list of the selected
            // enum values.
            query = query.Where(i => selectedStatuses.Contains(i.Status));
        }

        // Condition filter (multi-select)
        if (selectedConditions?.Any() == true)
        {
            query = query.Where(i => selectedConditions.Contains(i.Condition));
        }

        // Free-text search across itemNumber, description, and template name
        if (!string.IsNullOrWhiteSpace(searchTerm))
        {
            // Both the term and the compared columns are lowered, giving a case-insensitive
            // substring match such as " Desk " matching "STANDING DESK".
            var term = searchTerm.Trim().ToLower();
            query = query.Where(i =>
                i.ItemNumber.ToLower().Contains(term) ||
                (i.CustomDescription != null && i.CustomDescription.ToLower().Contains(term)) ||
                (i.TemplateBuilder != null && i.TemplateBuilder.Title.ToLower().Contains(term)));
        }

        // Materialized here so later steps can group in memory and append room items to this list.
        var items = await query
            .OrderByDescending(i => i.CreatedDate)
            .ToListAsync();

        // --- Filter options lookups for the dropdowns ---
        var locationsQuery = _context.Locations.AsQueryable();
        // Location options follow the same store scope as the items.
        if (retailStoreFilter.HasValue)
            locationsQuery = locationsQuery.Where(l => l.RetailStoreId == retailStoreFilter.Value);

        // Ordered by store name, then location name; StoreName is an empty string for locations
        // without a store.
        var availableLocations = await locationsQuery
            .OrderBy(l => l.RetailStore!.Name)
            .ThenBy(l => l.Name)
            .Select(l => new { l.LocationId, l.Name, StoreName = l.RetailStore != null ? l.RetailStore.Name : "" })
            .ToListAsync();

        // Template options are listed from all templates, ordered by class name only, with an
        // empty class name for unclassified templates.
        var availableTemplates = await _context.TemplatesBuilder
            .OrderBy(t => t.TemplateClass != null ? t.TemplateClass.ClassName : "")
            .Select(t => new { t.TemplateBId, t.Title, ClassName = t.TemplateClass != null ? t.TemplateClass.ClassName : "" })
            .ToListAsync();

        // Value and Label are both the enum name, which is also the form the selected statuses are
        // echoed back in.
        var statusValues = Enum.GetValues<ItemStatus>().Select(v => new { Value = v.ToString(), Label = v.ToString() }).ToList();
        var conditionValues = Enum.GetValues<ItemCondition>().Select(v => new { Value = v.ToString(), Label = v.ToString() }).ToList();

        // --- Summary statistics ---
        var allItemsQuery = _context.Items.AsQueryable();
        // The summary query starts fresh from all items, so it ignores every user filter and keeps
        // only the store scope.
        if (retailStoreFilter.HasValue)
        {
            allItemsQuery = allItemsQuery.Where(i => i.Location != null && i.Location.RetailStoreId == retailStoreFilter.Value);
        }

        // These database aggregates sum Quantity per item, unlike the filtered counts below, which
        // sum ActualQuantity.
        var totalItems = await allItemsQuery.SumAsync(i => i.Quantity);
        var statusCounts = await allItemsQuery
            .GroupBy(i => i.Status)
            .Select(g => new { Status = g.Key, Count = g.Sum(i => i.Quantity) })
            .ToListAsync();
        var conditionCounts = await allItemsQuery
            .GroupBy(i => i.Condition)
            .Select(g => new { Condition = g.Key, Count = g.Sum(i => i.Quantity) })
            .ToListAsync();
        // Grouping on the nullable TemplateBuilderId gives one null-key group holding items with
        // no template.
        var templateCounts = await allItemsQuery
            .GroupBy(i => i.TemplateBuilderId)
            .Select(g => new
            {
                TemplateId = g.Key,
                Count = g.Sum(i => i.Quantity)
            })
            .ToListAsync();

        // Get template names for the template counts
        var templateIds = templateCounts.Where(tc => tc.TemplateId.HasValue).Select(tc => tc.TemplateId!.Value).ToList();
        // Titles are fetched in a second query for the non-null template IDs only, then matched by
        // key when the view data is built.
        var templateNames = await _context.TemplatesBuilder
            .Where(t => templateIds.Contains(t.TemplateBId))
            .ToDictionaryAsync(t => t.TemplateBId, t => t.Title);

        // --- Build totals for the filtered result set ---
        // Expand each item into its individual units for counting
        var filteredStatusCounts = items
            .GroupBy(i => i.Status)
            .Select(g => new { Status = g.Key, Count = g.Sum(i => i.ActualQuantity) })
            .OrderByDescending(x => x.Count)
            .ToList();

        // The composite anonymous key compares by value, so all items at the same location fall in
        // one group; items without a location form a group with a null ID and empty names.
        var filteredLocationCounts = items
            .GroupBy(i => new { i.LocationId, LocationName = i.Location != null ? i.Location.Name : "", StoreName = i.Location != null && i.Location.RetailStore != null ? i.Location.RetailStore.Name : "" })
            .Select(g => new { g.Key.LocationId, g.Key.LocationName, g.Key.StoreName, Count = g.Sum(i => i.ActualQuantity) })
            .OrderByDescending(x => x.Count)
            .ToList();

        // Items without a loaded template are grouped under the name "Unknown".
        var filteredTemplateCounts = items
            .GroupBy(i => new { i.TemplateBuilderId, TemplateName = i.TemplateBuilder != null ? i.TemplateBuilder.Title : "Unknown" })
            .Select(g => new { g.Key.TemplateBuilderId, g.Key.TemplateName, Count = g.Sum(i => i.ActualQuantity) })
            .OrderByDescending(x => x.Count)
            .ToList();

        // Taken before the room items are appended, so this total and the filtered groups never
        // include them.
        var filteredTotal = items.Sum(i => i.ActualQuantity);

        // Title with store context
        var storeName = retailStoreFilter.HasValue
            ? (await _context.RetailStores.FindAsync(retailStoreFilter.Value))?.Name
            : null;
        // Without a store scope, or when the store record is not found, the plain title is used;
        // otherwise the store name is prefixed.
        ViewData["Title"] = storeName == null
            ? "Inventory Dashboard"
            : $"{storeName} – Inventory Dashboard";

        // List of items currently on an open IT request OR approved requisition
        // Exclude items the user has approved for return (they're part of that request)
        var reservedItemIds = await GetReservedItemIdsAsync();
        // The view receives these IDs to mark items that are reserved.
        ViewBag.ReservedItemIds = reservedItemIds;

        // If "show unassigned" is checked, augment items with product list items from rooms (eastern/western)
        if (showUnassigned)
        {
            // The room lookup depends on the signed-in user's store name, not on the store filter
            // above.
            var user = await _userManager.GetUserAsync(User);
            if (user != null)
            {
                // Get store info to determine which rooms to fetch
                var userStoreId = await _context.RetailStores
                    .AsNoTracking()
                    .Where(rs => rs.Name == user.StoreName)
                    .Select(rs => rs.RetailStoreID)
                    .FirstOrDefaultAsync();

                // No store with that exact name yields the default ID, which fails this check and
                // skips the room step. Every ID reaching here is at least 1, so the prefix is
                // always "S" plus the ID plus a dash, for example "S3-" for store 3.
                if (userStoreId > 0)
                {
                    // Find the eastern and western room location IDs for this store
                    var storePrefix = userStoreId > 1 ? $"S{userStoreId}-" : "S1-";

                    // Rooms are locations whose number starts with the store prefix and whose name
                    // contains "Eastern" or "Western".
                    var roomLocations = await _context.Locations
                        .AsNoTracking()
                        .Where(l => l.LocationNumber.StartsWith(storePrefix) &&
                                   (l.Name.Contains("Eastern") || l.Name.Contains("Western")))
                        .Select(l => new { l.LocationId, l.LocationNumber, l.Name })
                        .ToListAsync();

                    if (roomLocations.Any())
                    {
                        // Get the location IDs for eastern and western using LocationNumber
                        var easternLocation = roomLocations.FirstOrDefault(l => l.LocationNumber.Contains("013"));
                        var westernLocation = roomLocations.FirstOrDefault(l => l.LocationNumber.Contains("014"));

                        // These IDs drive both the item query and the product list query for the
                        // rooms. Each active room product list not already represented in the
                        // filtered items becomes a one-unit placeholder Item with ItemId equal to
                        // the negated ProductListId and number "ROOM-" plus that ID, carrying
                        // in-memory template and location objects so the view can show names.
                        var roomLocationIds = roomLocations.Select(l => l.LocationId).ToList();

                        // Get actual ITEMS assigned directly to these rooms
                        var itemsInRooms = await _context.Items
                            .AsNoTracking()
                            .Include(i => i.ProductList)
                            .Where(i => i.LocationId != null && roomLocationIds.Contains(i.LocationId.Value))
                            .ToListAsync();

                        // One real item per product list is kept, the first returned; a
                        // placeholder whose product list has such an item is swapped for it.
                        var itemsAssignedToRooms = itemsInRooms
                            .Where(i => i.ProductListId.HasValue)
                            .GroupBy(i => i.ProductListId!.Value)
                            .ToDictionary(g => g.Key, g => g.First());

                        // Get ProductLists for eastern and western room locations
                        var roomProductLists = await _context.ProductLists
                            .AsNoTracking()
                            .Where(pl => pl.IsActive && roomLocationIds.Contains(pl.LocationId))
                            .Include(pl => pl.TemplateBuilder)
                            .Include(pl => pl.Location)
                            .Select(pl => new
                            {
                                pl.ProductListId,
                                pl.ExternalID,
                                pl.TemplateBuilderId,
                                pl.LocationId,
                                TemplateTitle = pl.TemplateBuilder != null ? pl.TemplateBuilder.Title : null,
                                LocationName = pl.Location != null ? pl.Location.Name : null,
                                LocationNumber = pl.Location != null ? pl.Location.LocationNumber : null
                            })
                            .ToListAsync();

                        // Get ProductLists already associated with real inventory items
                        var existingProductListIds = items
                            .Where(i => i.ProductListId.HasValue)
                            .Select(i => i.ProductListId!.Value)
                            .ToHashSet();

                        // Create fake inventory items from ProductLists not already in inventory
                        var fakeItems = roomProductLists
                            .Where(pl => !existingProductListIds.Contains(pl.ProductListId))
                            .Select(pl => new Item
                            {
                                ItemId = -pl.ProductListId, // Negative ID to identify as fake
                                ItemNumber = $"ROOM-{pl.ProductListId}",
                                ProductListId = pl.ProductListId,
                                TemplateBuilderId = pl.TemplateBuilderId,
                                LocationId = pl.LocationId,
                                Quantity = 1,
                                Condition = ItemCondition.New,
                                Status = ItemStatus.Available,
                                IsWriteOff = false,
                                IsSerialized = false,
                                CreatedDate = DateTime.UtcNow,
                                LastUpdated = DateTime.UtcNow,
                                ProductList = new ProductList
                                {
                                    ProductListId = pl.ProductListId,
                                    ExternalId = pl.ExternalID,
                                    TemplateBuilderId = pl.TemplateBuilderId,
                                    LocationId = pl.LocationId,
                                    TemplateBuilder = new TemplateBuilder
                                    {
                                        TemplateBId = pl.TemplateBuilderId,
                                        Title = pl.TemplateTitle ?? "Unknown Template"
                                    }
                                },
                                TemplateBuilder = new TemplateBuilder
                                {
                                    TemplateBId = pl.TemplateBuilderId,
                                    Title = pl.TemplateTitle ?? "Unknown Template"
                                },
                                Location = new Location
                                {
                                    LocationId = pl.LocationId,
                                    Name = pl.LocationName ?? "Unknown Location",
                                    LocationNumber = pl.LocationNumber
                                }
                            })
                            .ToList();

                        // Replace fake items with actual items where they exist
                        var updatedItems = fakeItems.Select(f =>
                            f.ProductListId.HasValue && itemsAssignedToRooms.ContainsKey(f.ProductListId.Value)
                                ? itemsAssignedToRooms[f.ProductListId.Value]
                                : f
                        ).ToList();

                        // Add any actual items in rooms that don't have ProductLists (orphaned items)
                        var orphanedItems = itemsInRooms
                            .Where(i => !i.ProductListId.HasValue && !items.Any(x => x.ItemId == i.ItemId))
                            .ToList();
                        // Room items with no product list are added unless an item with the same
                        // ItemId is already in the filtered list, which prevents showing it twice.
                        updatedItems.AddRange(orphanedItems);

                        // Add the updated items to the main items list
                        items.AddRange(updatedItems);
                    }
                }
            }
        }

        // This list includes any appended room items, unlike the counts passed below.
        ViewBag.Items = items;
        ViewBag.TotalItems = totalItems;
        ViewBag.StatusCounts = statusCounts;
        ViewBag.ConditionCounts = conditionCounts;
        // A template ID missing from the name lookup yields a null name, while the null-ID group
        // is labelled "Unknown".
        ViewBag.TemplateCounts = templateCounts.Select(tc => new
        {
            TemplateBuilderId = tc.TemplateId,
            TemplateName = tc.TemplateId.HasValue ? templateNames.GetValueOrDefault(tc.TemplateId.Value) : "Unknown",
            Count = tc.Count
        }).ToList();

        // These four values describe only the filtered items loaded from the database.
        ViewBag.FilteredStatusCounts = filteredStatusCounts;
        ViewBag.FilteredLocationCounts = filteredLocationCounts;
        ViewBag.FilteredTemplateCounts = filteredTemplateCounts;
        ViewBag.FilteredTotal = filteredTotal;

        // Filter options data
        ViewBag.AvailableLocations = availableLocations;
        // The available options are unaffected by the current selection.
        ViewBag.AvailableTemplates = availableTemplates;
        ViewBag.StatusValues = statusValues;
        ViewBag.ConditionValues = conditionValues;

        // Selected multi-values (for pre-checking checkboxes)
        ViewBag.SelectedLocationIds = selectedLocationIds ?? new List<int>();
        // Empty lists stand in for null so the view can test membership without null checks.
        ViewBag.SelectedTemplateBuilderIds = selectedTemplateBuilderIds ?? new List<int>();
        // Enum names are used so they compare directly with the Value strings in the option lists.
        ViewBag.SelectedStatuses = selectedStatuses?.Select(s => s.ToString()).ToList() ?? new List<string>();
        ViewBag.SelectedConditions = selectedConditions?.Select(c => c.ToString()).ToList() ?? new List<string>();
        // Echoed back so the checkbox keeps its state on the next request.
        ViewBag.ShowUnassigned = showUnassigned;

        // Raw filter values (for the search box)
        ViewBag.MinQuantity = minQuantity;
        // The raw nullable values are echoed so empty inputs stay empty.
        ViewBag.MaxQuantity = maxQuantity;
        // The untrimmed original term is shown, not the lowered one used for matching.
        ViewBag.SearchTerm = searchTerm;

        // Renders the default view for this action; all data travels through ViewBag and ViewData.
        return View();
    }
}
