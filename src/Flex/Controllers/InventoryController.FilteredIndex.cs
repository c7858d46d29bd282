/*
 * Serves the inventory list as JSON, with one row per item template showing how many matching
 * items are on hand. All requested filters are narrowed onto a single item query for the user's
 * organization, and then items are counted per template. The template IDs found are then used to
 * load open job and sales order lines, categories and sub-unit totals, which are merged into rows
 * in memory. Search, stock filtering, sorting and paging run last, on that in-memory list, and may
 * append a synthetic "Unassigned Items" row.
 */
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Flex.Models.ViewModels;
using Flex.Services;

namespace Flex.Controllers;

[Authorize(Policy = "ViewInventory")]
public partial class InventoryController : Controller
{
    /// <summary>
    /// Filters stack as successive Where clauses, so an item must pass every active filter. Most
    /// filters resolve a list of template IDs first and then keep only items whose TemplateId is in
    /// that list; page is 1-based.
    /// </summary>
    public async Task<IActionResult> Index(
        string? search, string? categoryIds, string? locationIds, string? propertyFilters,
        decimal? minPrice, decimal? maxPrice,
        decimal? minCost, decimal? maxCost,
        string? templateBuilderIds,
        int page = 1, int pageSize = 20, string view = "grid", string sortField = "name", string sortDir = "asc",
        string stockFilter = "",
        string? vendorIds = null,
        bool showUnassigned = false)
    {
        var user = await _userManager.GetUserAsync(User);
        // The organization ID scopes every query that follows, so no data is read before a user is
        // resolved.
        if (user == null) return Unauthorized();
        var orgId = user.OrganizationId;

        // Each comma-style ID parameter becomes a list whose Count decides below whether its
        // filter is applied.
        var parsedCategoryIds = ParseIntList(categoryIds);
        var locIds = ParseIntList(locationIds);
        var parsedTBIds = ParseIntList(templateBuilderIds);
        var vendIds = ParseIntList(vendorIds);

        // Parse propertyFilters JSON: {"propName": ["val1","val2"], ...}
        Dictionary<string, List<string>>? parsedPropFilters = null;
        if (!string.IsNullOrWhiteSpace(propertyFilters))
        {
            // Malformed JSON is swallowed and the property filter is dropped, so bad input widens
            // the result instead of failing the request.
            try
            {
                parsedPropFilters = JsonSerializer.Deserialize<Dictionary<string, List<string>>>(propertyFilters);
                // Keys whose value list is null or empty are removed, and an all-empty object
                // turns into null, so later code only needs the null check.
                parsedPropFilters = parsedPropFilters?
                    .Where(kvp => kvp.Value != null && kvp.Value.Count > 0)
                    .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                if (parsedPropFilters?.Count == 0) parsedPropFilters = null;
            }
            catch { parsedPropFilters = null; }
        }

        // Resolve location filter: expand with descendants
        List<int>? expandedLocationIds = null;
        // Selecting a parent location also matches items stored in any of its child locations.
        if (locIds.Count > 0)
            expandedLocationIds = await ExpandLocationIdsWithDescendants(orgId, locIds);

        // The base set is items that are not deleted, belong to this organization, are not inside
        // a bundle, and are either unlocated or at a location whose type is not a job site.
        var query = _context.Items
            .Where(i => !i.IsDeleted && i.OrganizationId == orgId && i.BundleId == null && (i.Location == null || !i.Location.LocationType!.IsJobSite));

        // Once a location filter is active, items with no LocationId drop out.
        if (expandedLocationIds != null)
            query = query.Where(i => i.LocationId.HasValue && expandedLocationIds.Contains(i.LocationId.Value));

        // When template builder filter is active, only show items matching those builders
        var hasTBFilter = parsedTBIds.Count > 0 || showUnassigned;
        if (hasTBFilter)
        {
            // The selected builders and showUnassigned are combined with OR. An item passes if its
            // template belongs to a selected builder, if it has no template, or if its template
            // has no builder.
            if (parsedTBIds.Count > 0 && showUnassigned)
            {
                // Combined: specific TBs + unassigned items
                var tbTemplateIds = await _context.ItemTemplates
                    .Where(t => t.OrganizationId == orgId && t.TemplateBuilderId != null && parsedTBIds.Contains(t.TemplateBuilderId!.Value))
                    .Select(t => t.Id)
                    .ToListAsync();
                query = query.Where(i =>
                    (i.TemplateId.HasValue && tbTemplateIds.Contains(i.TemplateId!.Value)) ||
                    (!i.TemplateId.HasValue) ||
                    (i.Template != null && i.Template.TemplateBuilderId == null));
            }
            else if (parsedTBIds.Count > 0)
            {
                // Only the selected TBs
                var tbTemplateIds = await _context.ItemTemplates
                    .Where(t => t.OrganizationId == orgId && t.TemplateBuilderId != null && parsedTBIds.Contains(t.TemplateBuilderId!.Value))
                    .Select(t => t.Id)
                    .ToListAsync();
                // With builders selected and showUnassigned off, every item without a template is
                // excluded.
                query = query.Where(i => i.TemplateId.HasValue && tbTemplateIds.Contains(i.TemplateId!.Value));
            }
            else
            {
                // Unassigned only: items whose template isn't linked to any TB, or items without a template
                query = query.Where(i => !i.TemplateId.HasValue || (i.Template != null && i.Template.TemplateBuilderId == null));
            }
        }

        HashSet<int>? categoryFilteredTemplateIds = null;

        // Resolve category filter: match templates directly, then scope items to those templates
        if (parsedCategoryIds.Count > 0)
        {
            // Deleted templates are excluded here, so their items cannot match a category filter.
            var catTemplateIds = await _context.ItemTemplateCategoryAssignments
                .Where(a => parsedCategoryIds.Contains(a.CategoryId)
                     && a.ItemTemplate!.OrganizationId == orgId
                     && !a.ItemTemplate.IsDeleted)
                .Select(a => a.ItemTemplateId)
                .Distinct()
                .ToListAsync();
            categoryFilteredTemplateIds = catTemplateIds.ToHashSet();
            // An item passes if its template has any one of the chosen categories; items without a
            // template never pass.
            query = query.Where(i => i.TemplateId.HasValue && categoryFilteredTemplateIds.Contains(i.TemplateId.Value));
        }

        // Apply property filters: match templates whose ItemTemplateProperty rows contain exact selected values
        if (parsedPropFilters != null)
        {
            // Each property adds its own Where, so properties combine with AND while values within
            // one property combine with OR. For example, {"Color":["Red","Blue"],"Size":["L"]}
            // keeps items whose template is Red or Blue and also L.
            foreach (var kvp in parsedPropFilters)
            {
                var propName = kvp.Key;
                var selectedValues = kvp.Value;
                // Values are compared as exact strings against PropertyValue.
                var matchingTemplateIds = await _context.ItemTemplateProperties
                    .Where(p => p.PropertyName == propName
                             && selectedValues.Contains(p.PropertyValue)
                             && p.ItemTemplate!.OrganizationId == orgId)
                    .Select(p => p.ItemTemplateId)
                    .Distinct()
                    .ToListAsync();
                query = query.Where(i => i.TemplateId.HasValue && matchingTemplateIds.Contains(i.TemplateId.Value));
            }
        }

        // Apply price/cost range filters via indexed ItemTemplateProperty rows
        if (minPrice.HasValue || maxPrice.HasValue)
        {
            // Every "Unit Price" row for the organization is loaded, because the stored value is
            // text and must be parsed in memory before it can be compared.
            var priceProps = await _context.ItemTemplateProperties
                .Where(p => p.PropertyName == "Unit Price" && p.ItemTemplate!.OrganizationId == orgId)
                .Select(p => new { p.ItemTemplateId, p.PropertyValue })
                .ToListAsync();
            // Values that do not parse as decimal drop out. With minPrice 10 and no max, "12.50"
            // passes and "9.99" and "n/a" do not; both bounds are inclusive.
            var matchingIds = priceProps
                .Where(p => decimal.TryParse(p.PropertyValue, out var priceVal)
                    && (!minPrice.HasValue || priceVal >= minPrice.Value)
                    && (!maxPrice.HasValue || priceVal <= maxPrice.Value))
                .Select(p => p.ItemTemplateId)
                .Distinct()
                .ToList();
            query = query.Where(i => i.TemplateId.HasValue && matchingIds.Contains(i.TemplateId.Value));
        }

        // Same method as the price range, applied to the "Cost" property.
        if (minCost.HasValue || maxCost.HasValue)
        {
            var costProps = await _context.ItemTemplateProperties
                .Where(p => p.PropertyName == "Cost" && p.ItemTemplate!.OrganizationId == orgId)
                .Select(p => new { p.ItemTemplateId, p.PropertyValue })
                .ToListAsync();
            var matchingIds = costProps
                .Where(p => decimal.TryParse(p.PropertyValue, out var costVal)
                    && (!minCost.HasValue || costVal >= minCost.Value)
                    && (!maxCost.HasValue || costVal <= maxCost.Value))
                .Select(p => p.ItemTemplateId)
                .Distinct()
                .ToList();
            query = query.Where(i => i.TemplateId.HasValue && matchingIds.Contains(i.TemplateId.Value));
        }

        // Resolve vendor filter: find templates via ImportJob.VendorId
        if (vendIds.Count > 0)
        {
            // Non-positive IDs are not real vendors and are left out of the template lookup; only
            // -1 has a meaning below.
            var realVendorIds = vendIds.Where(v => v > 0).ToList();

            List<int> vendorTemplateIds;
            if (realVendorIds.Count > 0)
            {
                // A template is linked to a vendor only through the import job that created it;
                // templates without an import job never match a real vendor.
                vendorTemplateIds = await _context.ItemTemplates
                    .Where(t => t.OrganizationId == orgId
                        && t.ImportJobId != null
                        && (t.ImportJob!.VendorId != null && realVendorIds!.Contains(t.ImportJob.VendorId.Value)))
                    .Select(t => t.Id)
                    .ToListAsync();
            }
            else
            {
                vendorTemplateIds = new List<int>();
            }

            // Build the vendor filter: -1 stands for items without a vendor
            if (vendIds.Contains(-1))
            {
                // Combined: items of the selected vendors OR items without a template, import job or vendor
                query = query.Where(i =>
                    (i.TemplateId.HasValue && vendorTemplateIds.Contains(i.TemplateId.Value))
                    || !i.TemplateId.HasValue
                    || i.Template!.ImportJobId == null
                    || i.Template.ImportJob!.VendorId == null);
            }
            else
            {
                // Real vendors only
                query = query.Where(i => i.TemplateId.HasValue && vendorTemplateIds.Contains(i.TemplateId.Value));
            }
        }

        // On-hand counts are item rows per template after all filters are applied. The null group
        // holds the filtered items without a template.
        var groupRaw = await query.GroupBy(i => i.TemplateId)
            .Select(g => new { TemplateId = g.Key, Count = g.Count() })
            .ToListAsync();
        var unassignedCount = groupRaw.Where(g => !g.TemplateId.HasValue).Sum(g => g.Count);
        var templateCounts = groupRaw
            .Where(g => g.TemplateId.HasValue)
            .ToDictionary(g => g.TemplateId!.Value, g => g.Count);
        // These template IDs limit every following lookup, so templates with no matching items get
        // no row.
        var templateIds = templateCounts.Keys.ToList();

        // Only lines on jobs that are not Completed, Cancelled, Invoiced or Closed count as open
        // demand.
        var openJobItems = await _context.JobItems
            .Include(ji => ji.Job)
            .Where(ji => ji.Job!.OrganizationId == orgId && !ji.IsDeleted
                && ji.Job.Status != JobStatus.Completed && ji.Job.Status != JobStatus.Cancelled
                && ji.Job.Status != JobStatus.Invoiced && ji.Job.Status != JobStatus.Closed
                && templateIds.Contains(ji.ItemTemplateId))
            .Select(ji => new { ji.Id, ji.JobId, ji.ItemTemplateId, ji.Quantity, ji.DeliveredQuantity, ji.PreferredSourceLocationIds, ji.PreferredItemIds })
            .ToListAsync();

        // Sales orders count as open unless their status is "Cancelled" or "Complete". Lines
        // without a template are skipped, and quantities are cast to int.
        var openSalesItems = await _context.SalesOrderItems
            .Include(soi => soi.SalesOrder)
            .Where(soi => soi.SalesOrder!.OrganizationId == orgId && !soi.IsDeleted
                && soi.SalesOrder.Status != "Cancelled" && soi.SalesOrder.Status != "Complete"
                && soi.ItemTemplateId.HasValue && templateIds.Contains(soi.ItemTemplateId.Value))
            .Select(soi => new { soi.Id, soi.SalesOrderId, ItemTemplateId = soi.ItemTemplateId!.Value, QuantityOrdered = (int)soi.QuantityOrdered, QuantityPicked = (int)soi.QuantityPicked, soi.PreferredSourceLocationIds })
            .ToListAsync();

        // When location filter is active, do one location count + caches
        bool singleWarehouseOrg = false;
        Dictionary<string, List<int>> expandedLocCache = new();
        // The location-related work below is done only when a location filter produced IDs.
        bool hasLocFilter = expandedLocationIds != null && expandedLocationIds.Count > 0;

        if (hasLocFilter)
        {
            // Counts top-level locations that are not system, deleted, job-site or
            // transport-vehicle locations; zero or one such location sets singleWarehouseOrg.
            var totalLocCount = await _context.Locations!
                .Where(l => l.OrganizationId == orgId && l.ParentLocationId == null && !l.IsSystemLocation && !l.IsDeleted && (l.LocationType == null || (!l.LocationType!.IsJobSite && !l.LocationType.IsTransportVehicle)))
                .CountAsync();
            singleWarehouseOrg = totalLocCount <= 1;

            // Job lines that list preferred item IDs are left out here. The remaining raw
            // preferred-location strings are deduplicated so each one is parsed and expanded only
            // once.
            var allLocIds = openJobItems.Where(ji => !string.IsNullOrEmpty(ji.PreferredSourceLocationIds) && string.IsNullOrEmpty(ji.PreferredItemIds))
                .Select(ji => ji.PreferredSourceLocationIds!)
                .Concat(openSalesItems.Where(soi => !string.IsNullOrEmpty(soi.PreferredSourceLocationIds))
                    .Select(soi => soi.PreferredSourceLocationIds!))
                .Distinct()
                .ToList();

            foreach (var key in allLocIds)
            {
                // Strings that parse to nothing get no cache entry.
                var ids = ParsePreferredLocIds(key);
                if (ids != null && ids.Any())
                {
                    var expanded = await ExpandLocationIdsWithDescendants(orgId, ids);
                    expandedLocCache[key] = expanded;
                }
            }
        }

        // Pre-compute per-template claim totals
        var claimData = new Dictionary<int, (int localQty, int unrestrictedQty, int otherLocQty)>();

        foreach (var ji in openJobItems)
        {
            // Over-delivered lines clamp to zero and are skipped; for example, Quantity 5 with
            // DeliveredQuantity 7 gives remaining 0.
            var remaining = Math.Max(0, ji.Quantity - ji.DeliveredQuantity);
            if (remaining <= 0) continue;

            var localQty = ComputeLocBasedQty(remaining, ji.PreferredSourceLocationIds);
            var unrestrictedQty = ComputeUnrestrictedQty(remaining, ji.PreferredSourceLocationIds);

            var existing = claimData.GetValueOrDefault(ji.ItemTemplateId);
            // Job lines add their location-based amount to slot one, and both job and sales lines
            // add their unrestricted amount to slot three. GetValueOrDefault starts a new template
            // at (0,0,0).
            claimData[ji.ItemTemplateId] = (existing.localQty + localQty, existing.unrestrictedQty, existing.otherLocQty + unrestrictedQty);
        }

        foreach (var soi in openSalesItems)
        {
            var remaining = Math.Max(0, soi.QuantityOrdered - soi.QuantityPicked);
            if (remaining <= 0) continue;

            var localQty = ComputeLocBasedQty(remaining, soi.PreferredSourceLocationIds);
            var unrestrictedQty = ComputeUnrestrictedQty(remaining, soi.PreferredSourceLocationIds);

            var existing = claimData.GetValueOrDefault(soi.ItemTemplateId);
            // Sales lines put their location-based amount in slot two, which is kept apart from
            // job demand and is not subtracted from availability.
            claimData[soi.ItemTemplateId] = (existing.localQty, existing.unrestrictedQty + localQty, existing.otherLocQty + unrestrictedQty);
        }

        // Templates for the result rows
        var allTemplates = await _context.ItemTemplates
            .IgnoreQueryFilters()
            .Where(t => templateIds.Contains(t.Id) && t.OrganizationId == orgId)
            .Select(t => new { t.Id, t.Name, t.IsDeleted })
            .ToListAsync();

        // Categories
        var allCategoryAssignments = await _context.ItemTemplateCategoryAssignments
            .Where(a => templateIds.Contains(a.ItemTemplateId))
            .Include(a => a.Category)
            .Select(a => new { a.ItemTemplateId, a.Category!.Id, a.Category.Name, Source = a.Category.TemplateBuilderId != null ? "TBCategory" : (a.Category.IsSystemCategory ? "TBAssigned" : "ItemLevel") })
            .ToListAsync();

        var categoriesByTemplate = allCategoryAssignments
            .GroupBy(c => c.ItemTemplateId)
            .ToDictionary(g => g.Key, g => g.Select(c => new { c.Id, c.Name, c.Source }).ToList());

        // The name sets are used below to drop item-level categories that duplicate a template
        // category.
        var templateCatNamesByTemplate = categoriesByTemplate.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Select(c => c.Name).ToHashSet());

        // Fetch item-level (inventory) category assignments
        var allItemsForCat = await query
        .Where(i => i.TemplateId.HasValue && templateIds.Contains(i.TemplateId.Value))
        .Select(i => new { i.Id, i.TemplateId })
        .ToListAsync();
        var itemIdToTemplate = allItemsForCat.ToDictionary(x => x.Id, x => x.TemplateId!.Value);
        var allMatchingItemIds = allItemsForCat.Select(x => x.Id).ToList();
        var inventoryCategoryAssignments = await _context.ItemCategoryAssignments
            .Where(a => allMatchingItemIds.Contains(a.ItemId))
            .Select(a => new { a.ItemId, a.Category!.Name })
            .ToListAsync();

        // Item-level categories per template, excluding template-level categories to avoid double counting
        var inventoryCategoriesByTemplate = new Dictionary<int, List<object>>();
        // Item categories are grouped by the owning template through the item-to-template map,
        // which returns 0 for an unknown item; key 0 is skipped.
        foreach (var cat in inventoryCategoryAssignments.GroupBy(x => itemIdToTemplate.GetValueOrDefault(x.ItemId)))
        {
            if (cat.Key == 0) continue;
            var templateCatNames = templateCatNamesByTemplate.GetValueOrDefault(cat.Key) ?? new HashSet<string>();
            // itemCount is the number of distinct items carrying that category name within the
            // template. For example, two items tagged "Fragile" under a template that has no
            // "Fragile" category give {name:"Fragile", itemCount:2}.
            var cats = cat
                .Where(x => !templateCatNames.Contains(x.Name))
                .GroupBy(x => x.Name)
                .Select(g => new { name = g.Key, itemCount = g.Select(x => x.ItemId).Distinct().Count() })
                .Where(x => x.itemCount > 0)
                .OrderBy(x => x.name)
                .ToList<object>();
            if (cats.Any()) inventoryCategoriesByTemplate[cat.Key] = cats;
        }

        // Get subunit on-hand totals
        var subUnitOnHand = await _subUnits.GetParentOnHandAsync(
            templateIds,
            expandedLocationIds != null && expandedLocationIds.Count > 0 ? expandedLocationIds : null);
        // Sub-unit names and descriptions are fetched only for templates that returned on-hand
        // totals.
        Dictionary<int, SubUnitInfo> subUnitInfos = subUnitOnHand.Count > 0
            ? await _subUnits.GetInfoForParentsAsync(subUnitOnHand.Keys)
            : new Dictionary<int, SubUnitInfo>();

        // availableCount subtracts only the job location-based claim from on hand; for example, 10
        // on hand and a claim of 3 give 7. categoryCount and isItemLevel are fixed values.
        var items = allTemplates
            .Select(t => new
            {
                id = t.Id,
                name = t.Name,
                onHandQty = templateCounts.GetValueOrDefault(t.Id),
                localOnOrderQty = claimData.GetValueOrDefault(t.Id).localQty,
                restrictedOnOrderQty = claimData.GetValueOrDefault(t.Id).unrestrictedQty,
                unrestrictedOnOrderQty = claimData.GetValueOrDefault(t.Id).otherLocQty,
                availableCount = templateCounts.GetValueOrDefault(t.Id) - claimData.GetValueOrDefault(t.Id).localQty,
                subUnitName = subUnitInfos.TryGetValue(t.Id, out var subInfo2) ? subInfo2.Name : null,
                isDeactivated = t.IsDeleted,
                subUnitDescription = subUnitInfos.TryGetValue(t.Id, out var subInfo) ? subInfo.Description : null,
                onHandSubUnit = subUnitOnHand.TryGetValue(t.Id, out var subQty) ? (int?)subQty : null,
                categoryCount = 0,
                isItemLevel = false,
                categories = categoriesByTemplate.TryGetValue(t.Id, out var cats) ? cats : Enumerable.Empty<object>(),
                inventoryCategories = inventoryCategoriesByTemplate.GetValueOrDefault(t.Id)
            })
            .ToList();

        // Search is a case-insensitive substring match on the template name only, applied after
        // counting, so it does not change onHandQty.
        if (!string.IsNullOrWhiteSpace(search))
        {
            var term = search.Trim().ToLower();
            items = items.Where(r => r.name.ToLower().Contains(term)).ToList();
        }
        // "in" keeps rows with a positive availableCount, "out" keeps rows equal to zero, and any
        // other value applies no stock filter.
        if (stockFilter == "in") items = items.Where(r => r.availableCount > 0).ToList();
        else if (stockFilter == "out") items = items.Where(r => r.availableCount == 0).ToList();

        // Deactivated templates last, then by name
        items = items.OrderBy(r => r.isDeactivated).ThenBy(r => r.name).ToList();

        var allResults = new List<object>();
        allResults.AddRange(items);

        // The unassigned row appears only when no builder filter is set or showUnassigned is on,
        // when no category filter is set, when there are items without a template, and when not
        // filtering for "out". Its rows have no template, so they have no claims, and available
        // equals on hand.
        if ((!hasTBFilter || showUnassigned) && parsedCategoryIds.Count == 0 && unassignedCount > 0 && stockFilter != "out")
        {
            // The row also follows the search: a search for "unass" shows it, and "drill" hides
            // it.
            if (string.IsNullOrWhiteSpace(search) || "unassigned items".Contains(search.Trim().ToLower()))
            {
                // The row has a null id and isUnassignedRow set, which the template rows do not
                // have, so the client can tell it apart.
                allResults.Add(new
                {
                    id = (int?)null,
                    name = "Unassigned Items",
                    onHandQty = unassignedCount,
                    localOnOrderQty = 0,
                    restrictedOnOrderQty = 0,
                    unrestrictedOnOrderQty = 0,
                    availableCount = unassignedCount,
                    subUnitName = (string?)null,
                    isDeactivated = false,
                    subUnitDescription = (string?)null,
                    onHandSubUnit = (int?)null,
                    categoryCount = 0,
                    isItemLevel = false,
                    isUnassignedRow = true,
                    categories = Enumerable.Empty<object>(),
                    inventoryCategories = (List<object>?)null
                });
            }
        }

        // Paging runs over the combined list including the unassigned row. For example, 45 results
        // with pageSize 20 give totalPages 3, and page 3 skips 40 and returns 5.
        var totalCount = allResults.Count;
        var totalPages = (int)Math.Ceiling(totalCount / (double)pageSize);
        var paged = allResults
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToList();

        // The response carries the current page of rows plus totalCount, page, pageSize and
        // totalPages for the pager.
        return Json(new { items = paged, totalCount, page, pageSize, totalPages });
    }
}
