/*
 * Returns a JSON grid of one organization's inventory items, either for a single item template or
 * for items with no template-builder template, filtered by location subtree, category and template
 * property values. Grid builds one filtered item query and loads it. For a template it then works
 * out parent on-hand text and matches open job and sales-order lines to grid items as claims or
 * outstanding quantities. The items are then grouped by location path with per-location on-hand,
 * and the response adds template categories, extra item category counts, selectable locations and
 * reserved and available totals.
 */
using System.Security.Claims;
using System.Text.Json;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers
{
    public partial class InventoryController : Controller
    {
        /// <summary>
        /// Every later query is limited to the signed-in user's organization, so an item template
        /// from another organization returns 404. propertyFilters is a JSON object mapping a
        /// template property name to the values to accept.
        /// </summary>
        [HttpGet]
        [Route("api/inventory/grid")]
        public async Task<IActionResult> Grid(
            int? itemTemplateId,
            string locationIds = null,
            string categoryIds = null,
            string propertyFilters = null)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();
            int orgId = user.OrganizationId;

            var parsedLocationIds = ParseIntList(locationIds);
            var parsedCategoryIds = ParseIntList(categoryIds);
            Dictionary<string, List<string>> parsedPropertyFilters = null;
            if (!string.IsNullOrWhiteSpace(propertyFilters))
            {
                try
                {
                    // Malformed JSON drops property filtering entirely instead of failing the
                    // request. Entries with null or empty value lists are removed, so
                    // {"Color":["Red"],"Size":[]} keeps only Color. If nothing is left, the value
                    // becomes null and the property step is skipped.
                    parsedPropertyFilters = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, List<string>>>(propertyFilters);
                    parsedPropertyFilters = parsedPropertyFilters?.Where(kvp => kvp.Value != null && kvp.Value.Count > 0)
                                                                   .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                    if (parsedPropertyFilters?.Count == 0) parsedPropertyFilters = null;
                }
                catch { parsedPropertyFilters = null; }
            }

            List<int> expandedLocationIds = null;
            if (parsedLocationIds.Count > 0)
            {
                // A location filter also matches items in any descendant of a selected location,
                // not only items in the selected locations themselves.
                expandedLocationIds = await ExpandLocationIdsWithDescendants(orgId, parsedLocationIds);
            }

            ItemTemplate template = null;
            if (itemTemplateId.HasValue)
            {
                // IgnoreQueryFilters keeps global query filters from hiding the template, so the
                // organization check in the predicate is the only scoping. The payload's IsDeleted
                // flag then reports its state.
                template = await _context.ItemTemplates
                    .IgnoreQueryFilters()
                    .Include(t => t.TemplateBuilder)
                    .Include(t => t.Categories)
                    .Include(t => t.Properties)
                    .FirstOrDefaultAsync(t => t.Id == itemTemplateId.Value && t.OrganizationId == orgId);
                if (template == null) return NotFound();
            }

            // The base set is live, unbundled items of this organization that are not at a
            // job-site location. An item with an ActiveTransferId is dropped only while a transfer
            // log with that id is in a status other than Completed, Rejected or Cancelled.
            var query = _context.Items
                .Include(i => i.Location)
                .Include(i => i.SourcePurchaseOrder)
                .Include(i => i.Categories)
                .Include(i => i.Properties)
                .Where(i => !i.IsDeleted && i.OrganizationId == orgId && i.BundleId == null
                    && (i.Location == null || !i.Location.LocationType.IsJobSite)
                    && (i.ActiveTransferId == null
                        || !_context.LocationTransferLogs.Any(lt =>
                            lt.Id == i.ActiveTransferId && lt.Status != TransferStatus.Completed && lt.Status != TransferStatus.Rejected && lt.Status != TransferStatus.Cancelled)));

            // Without a template id, the grid shows untemplated items and items whose template has
            // no TemplateBuilderId.
            if (itemTemplateId.HasValue)
                query = query.Where(i => i.TemplateId == itemTemplateId.Value);
            else
                query = query.Where(i => !i.TemplateId.HasValue || (i.Template != null && i.Template.TemplateBuilderId == null));

            // Once a location filter is given, items with no location can no longer match.
            if (expandedLocationIds != null)
                query = query.Where(i => i.LocationId.HasValue && expandedLocationIds.Contains(i.LocationId.Value));

            if (parsedCategoryIds.Count > 0)
            {
                // The category filter goes through template category assignments, not the item's
                // own categories. Items without a template therefore drop out, and templates
                // flagged IsDeleted never match.
                var categoryFilteredTemplateIds = await _context.ItemTemplateCategoryAssignments
                    .Where(a => parsedCategoryIds.Contains(a.CategoryId)
                             && a.ItemTemplate.OrganizationId == orgId
                             && !a.ItemTemplate.IsDeleted)
                    .Select(a => a.ItemTemplateId)
                    .Distinct()
                    .ToListAsync();
                var validTemplateIds = categoryFilteredTemplateIds.ToHashSet();

                query = query.Where(i => i.TemplateId.HasValue && validTemplateIds.Contains(i.TemplateId.Value));
            }

            if (parsedPropertyFilters != null)
            {
                foreach (var filter in parsedPropertyFilters)
                {
                    var propName = filter.Key;
                    var selectedValues = filter.Value;

                    // Each property name adds another Where, so the filters combine with AND
                    // across names and OR within a name. For example,
                    // {"Color":["Red","Blue"],"Size":["L"]} needs a template with Color Red or
                    // Blue and also Size L.
                    var matchingTemplateIds = await _context.ItemTemplateProperties
                        .Where(p => p.PropertyName == propName
                                 && selectedValues.Contains(p.PropertyValue)
                                 && p.ItemTemplate.OrganizationId == orgId)
                        .Select(p => p.ItemTemplateId)
                        .Distinct()
                        .ToListAsync();

                    query = query.Where(i => i.TemplateId.HasValue && matchingTemplateIds.Contains(i.TemplateId.Value));
                }
            }

            // Every filter above is applied in the database before the items are loaded into
            // memory.
            var items = await query.ToListAsync();

            string parentOnHandText = null;
            bool parentOnHandNegative = false;
            SubUnitInfo parentSubInfo = null;
            if (itemTemplateId.HasValue)
            {
                // On-hand is limited to the expanded location set only when a location filter
                // exists; otherwise null is passed for the locations.
                var parentOnHandDict = await _subUnits.GetParentOnHandAsync(new[] { itemTemplateId.Value }, expandedLocationIds != null && expandedLocationIds.Count > 0 ? expandedLocationIds : null);
                // The text, the negative flag and the sub-unit info are set only when the service
                // returns an entry. A non-null parentOnHandText later turns on the per-location
                // on-hand lookups.
                if (parentOnHandDict.TryGetValue(itemTemplateId.Value, out var poh))
                {
                    parentOnHandText = SubUnitStockService.FormatOnHand(poh);
                    parentOnHandNegative = poh < 0;
                    parentSubInfo = await _subUnits.GetInfoForParentAsync(itemTemplateId.Value);
                }
            }

            // perItemClaims maps a grid item id to the job or sales-order references that claim
            // it. Need that is left over goes to assembliesPending when the line names preferred
            // source locations, and to assembliesNotAssigned when it does not.
            var perItemClaims = new Dictionary<int, List<object>>();
            var assembliesPending = new List<object>();
            var assembliesNotAssigned = new List<object>();
            if (itemTemplateId.HasValue)
            {
                // Open job lines are Planned or Reserved lines for this template whose job is not
                // Cancelled, Completed, Invoiced or Paid.
                var activeJobItems = await _context.JobItems
                    .Include(ji => ji.Job)
                    .Where(ji => ji.Job.OrganizationId == orgId && !ji.IsDeleted && ji.ItemTemplateId == itemTemplateId.Value
                        && (ji.Status == JobItemStatus.Planned || ji.Status == JobItemStatus.Reserved)
                        && !(ji.Job.Status == JobStatus.Cancelled || ji.Job.Status == JobStatus.Completed || ji.Job.Status == JobStatus.Invoiced || ji.Job.Status == JobStatus.Paid))
                    .Select(ji => new { ji.Id, ji.JobId, ji.Quantity, ji.DeliveredQuantity, ji.PreferredSourceLocationIds, ji.PreferredItemIds, JobNumber = ji.Job.JobNumber })
                    .ToListAsync();

                // Sales-order lines count while the order status string is neither "Cancelled" nor
                // "Complete". Ordered and picked quantities are cast to int.
                var activeSOItems = await _context.SalesOrderItems
                    .Include(soi => soi.SalesOrder)
                    .Where(soi => soi.SalesOrder.OrganizationId == orgId && !soi.IsDeleted && soi.ItemTemplateId == itemTemplateId.Value
                        && soi.SalesOrder.Status != "Cancelled" && soi.SalesOrder.Status != "Complete")
                    .Select(soi => new { soi.Id, soi.SalesOrderId, QuantityOrdered = (int)soi.QuantityOrdered, QuantityPicked = (int)soi.QuantityPicked, soi.PreferredSourceLocationIds, soi.PreferredItemIds, OrderNumber = soi.SalesOrder.OrderNumber })
                    .ToListAsync();

                // Preferred-location lists are kept as raw JSON strings and de-duplicated, so each
                // distinct list is resolved to names only once.
                var allLocIds = activeJobItems.Where(j => !string.IsNullOrEmpty(j.PreferredSourceLocationIds))
                    .Select(j => j.PreferredSourceLocationIds)
                    .Concat(activeSOItems.Where(s => !string.IsNullOrEmpty(s.PreferredSourceLocationIds))
                        .Select(s => s.PreferredSourceLocationIds))
                    .Distinct()
                    .ToList();

                var locNamesByIds = new Dictionary<string, string>();
                foreach (var idsStr in allLocIds)
                {
                    try
                    {
                        // A list that fails to parse or is empty gets no entry, and later lookups
                        // for it fall back to "Unknown".
                        var locIds = System.Text.Json.JsonSerializer.Deserialize<List<int>>(idsStr);
                        if (locIds != null && locIds.Any())
                        {
                            var names = await _context.Locations.Where(l => locIds.Contains(l.Id)).Select(l => l.Name).ToListAsync();
                            locNamesByIds[idsStr] = string.Join(", ", names);
                        }
                    }
                    catch { }
                }

                // Only items in the current grid can be claimed. claimedItemIds lets each item be
                // claimed once across all lines, and jobs are processed before sales orders, so
                // jobs get first pick.
                var itemIdsInGrid = items.Select(i => i.Id).ToHashSet();
                var claimedItemIds = new HashSet<int>();

                foreach (var job in activeJobItems)
                {
                    // Need is the quantity not yet delivered, never below zero. For example,
                    // Quantity 5 and Delivered 2 with preferred items [10,11,99], where 99 is not
                    // in the grid, claims 10 and 11 and leaves a need of 1.
                    var needRaw = Math.Max(0, job.Quantity - job.DeliveredQuantity);
                    if (needRaw <= 0) continue;

                    if (!string.IsNullOrEmpty(job.PreferredItemIds))
                    {
                        try
                        {
                            var preferredItems = System.Text.Json.JsonSerializer.Deserialize<List<int>>(job.PreferredItemIds);
                            if (preferredItems != null)
                            {
                                var claimed = 0;
                                foreach (var id in preferredItems)
                                {
                                    // Claiming stops as soon as the need is covered, so any
                                    // further preferred items stay free for later lines.
                                    if (claimed >= needRaw) break;
                                    if (itemIdsInGrid.Contains(id) && !claimedItemIds.Contains(id))
                                    {
                                        if (!perItemClaims.ContainsKey(id))
                                            perItemClaims[id] = new List<object>();
                                        perItemClaims[id].Add(new { type = "Job", referenceId = job.JobNumber });
                                        claimedItemIds.Add(id);
                                        claimed++;
                                    }
                                }
                                // If the preferred-item JSON fails to parse, the catch skips this
                                // step and the full need carries on to the pending or not-assigned
                                // lists.
                                needRaw -= claimed;
                            }
                        }
                        catch { }
                    }

                    if (needRaw > 0)
                    {
                        if (!string.IsNullOrEmpty(job.PreferredSourceLocationIds))
                        {
                            var locName = locNamesByIds.GetValueOrDefault(job.PreferredSourceLocationIds, "Unknown");
                            assembliesPending.Add(new { type = "Job", referenceId = job.JobNumber, quantity = needRaw, locationName = locName });
                        }
                        else
                        {
                            assembliesNotAssigned.Add(new { type = "Job", referenceId = job.JobNumber, quantity = needRaw });
                        }
                    }
                }

                foreach (var so in activeSOItems)
                {
                    // The same claim logic as for jobs, using ordered minus picked quantity.
                    // References are shown as "#" plus the order number.
                    var needRaw = Math.Max(0, so.QuantityOrdered - so.QuantityPicked);
                    if (needRaw <= 0) continue;

                    if (!string.IsNullOrEmpty(so.PreferredItemIds))
                    {
                        try
                        {
                            var preferredItems = System.Text.Json.JsonSerializer.Deserialize<List<int>>(so.PreferredItemIds);
                            if (preferredItems != null)
                            {
                                var claimed = 0;
                                foreach (var id in preferredItems)
                                {
                                    if (claimed >= needRaw) break;
                                    if (itemIdsInGrid.Contains(id) && !claimedItemIds.Contains(id))
                                    {
                                        if (!perItemClaims.ContainsKey(id))
                                            perItemClaims[id] = new List<object>();
                                        perItemClaims[id].Add(new { type = "SO", referenceId = "#" + so.OrderNumber });
                                        claimedItemIds.Add(id);
                                        claimed++;
                                    }
                                }
                                needRaw -= claimed;
                            }
                        }
                        catch { }
                    }

                    if (needRaw > 0)
                    {
                        if (!string.IsNullOrEmpty(so.PreferredSourceLocationIds))
                        {
                            var locName = locNamesByIds.GetValueOrDefault(so.PreferredSourceLocationIds, "Unknown");
                            assembliesPending.Add(new { type = "SO", referenceId = "#" + so.OrderNumber, quantity = needRaw, locationName = locName });
                        }
                        else
                        {
                            assembliesNotAssigned.Add(new { type = "SO", referenceId = "#" + so.OrderNumber, quantity = needRaw });
                        }
                    }
                }
            }

            // Template categories come from the assignment table. A category is marked inherited
            // when the template has a builder and the category id is not in the DirectCategoryIds
            // JSON. For example, builder 4, direct [1] and assignments [1,2] mark category 2 as
            // inherited.
            var templateCategories = new List<object>();
            if (template != null && template.Categories != null)
            {
                var directCatIds = new HashSet<int>();
                // An unparseable DirectCategoryIds leaves the direct set empty, so every assigned
                // category counts as inherited when a builder is present.
                if (!string.IsNullOrEmpty(template.DirectCategoryIds))
                {
                    try
                    {
                        var ids = System.Text.Json.JsonSerializer.Deserialize<List<int>>(template.DirectCategoryIds);
                        if (ids != null) directCatIds = new HashSet<int>(ids);
                    }
                    catch { }
                }
                int? tbId = template.TemplateBuilderId;

                var allSameTemplateAssignments = await _context.ItemTemplateCategoryAssignments
                    .Where(a => a.ItemTemplateId == template.Id)
                    .Include(a => a.Category)
                    .ToListAsync();

                templateCategories = allSameTemplateAssignments.Select(a => new
                {
                    id = a.Category!.Id,
                    name = a.Category!.Name,
                    parentId = a.Category!.ParentCategoryId,
                    inherited = tbId != null && !directCatIds.Contains(a.Category!.Id)
                }).ToList<object>();
            }

            // Item categories whose name matches one of the template's categories are left out of
            // the item category counts below.
            var templateCatNames = template?.Categories?.Select(c => c.Name).ToHashSet() ?? new HashSet<string>();

            var itemCategories = new List<object>();
            // Counts distinct items per remaining category name, ordered by name. The anonymous
            // objects are sorted through dynamic because they are stored as object.
            var itemCategoryCounts = items
                .Where(i => i.Categories != null)
                .SelectMany(i => i.Categories.Select(c => new { ItemId = i.Id, CategoryName = c.Name }))
                .Where(x => !templateCatNames.Contains(x.CategoryName))
                .GroupBy(x => x.CategoryName)
                .Select(g => (object)new { name = g.Key, count = g.Select(x => x.ItemId).Distinct().Count() })
                .OrderBy(x => ((dynamic)x).name)
                .ToList<object>();
            if (itemCategoryCounts.Any())
                itemCategories = itemCategoryCounts;

            var locationIdsInResults = items
                .Where(i => i.LocationId != null)
                .Select(i => i.LocationId!.Value)
                .Distinct()
                .ToList();

            // Only locations that hold grid items are loaded, and one full path is resolved for
            // each of them.
            var locations = await _context.Locations
                .Where(l => locationIdsInResults.Contains(l.Id))
                .ToListAsync();
            var locationPaths = new Dictionary<int, string>();
            foreach (var loc in locations)
            {
                locationPaths[loc.Id] = await _locationPathHelper.GetFullPathAsync(loc);
            }

            // Groups with a location sort ahead of the no-location group because false orders
            // before true. Within them, groups are ordered by full path.
            var locationGroups = items.GroupBy(i => i.LocationId)
                .OrderBy(g => g.Key == null)
                .ThenBy(g => g.Key.HasValue ? locationPaths.GetValueOrDefault(g.Key.Value, "No Location") : "No Location");

            HashSet<int> templateDirectCatIds = new();
            int? templateTbId = null;
            if (template != null && !string.IsNullOrEmpty(template.DirectCategoryIds))
            {
                try
                {
                    var ids = System.Text.Json.JsonSerializer.Deserialize<List<int>>(template.DirectCategoryIds);
                    if (ids != null) templateDirectCatIds = new HashSet<int>(ids);
                }
                catch { }
            }
            // templateTbId decides how each item's categories are split into template and
            // inherited sets below.
            templateTbId = template?.TemplateBuilderId;

            var optionBuilder = new List<object>();
            foreach (var loc in locationGroups)
            {
                Location? matchingLoc = loc.Key != null ? locations.FirstOrDefault(l => l.Id == loc.Key) : null;

                // Per-location parent on-hand, formatted for display.
                string locationAvailableOnHandText = null;
                if (parentOnHandText != null)
                {
                    // The on-hand service is called once per location group and only when parent
                    // on-hand exists. The no-location group passes 0 as its location id.
                    var locDict = await _subUnits.GetParentOnHandAsync(new[] { itemTemplateId!.Value }, new[] { loc.Key.GetValueOrDefault() });
                    if (locDict.TryGetValue(itemTemplateId!.Value, out var locPoh))
                        locationAvailableOnHandText = SubUnitStockService.FormatOnHand(locPoh);
                }

                optionBuilder.Add(new
                {
                    LocationId = loc.Key,
                    LocationName = matchingLoc?.Name ?? "No Location",
                    LocationPath = loc.Key != null && locationPaths.ContainsKey(loc.Key!.Value) ? locationPaths[loc.Key!.Value] : "No Location",
                    Count = loc.Count(),
                    AvailableOnHandText = locationAvailableOnHandText,
                    Items = loc.Select(i =>
                    {
                        // A category counts as a template category only when its TemplateBuilderId
                        // equals the template's builder id. With builder 4, a category with
                        // builder 4 goes to TemplateCats, while one with builder 7 or null goes to
                        // InheritedCats. Without a builder, every category is inherited, so each
                        // category lands in exactly one set.
                        var directCats = i.Categories?.Where(c => c.TemplateBuilderId == templateTbId && templateTbId != null).Select(c => c.Name).ToHashSet() ?? new HashSet<string>();
                        var inheritedCats = i.Categories?.Where(c => c.TemplateBuilderId != templateTbId || templateTbId == null).Select(c => c.Name).ToHashSet() ?? new HashSet<string>();
                        return new
                        {
                            Id = i.Id,
                            UniqueId = i.SyncId,
                            ItemNumber = i.Id,
                            ExternalPoNumber = i.SourcePurchaseOrder?.ExternalOrderNumber,
                            ItemTemplateName = i.Name,
                            TemplateCats = directCats,
                            InheritedCats = inheritedCats,
                            Claims = perItemClaims.GetValueOrDefault(i.Id) ?? new List<object>()
                        };
                    }).ToList<object>()
                });
            }

            // These are the locations a user can pick: not deleted, not job sites, ordered by
            // name.
            var allLocations = await _context.Locations
                .Include(l => l.LocationType)
                .Where(l => l.OrganizationId == orgId && !l.IsDeleted && (l.LocationType == null || !l.LocationType.IsJobSite))
                .OrderBy(l => l.Name)
                .ToListAsync();

            // This lookup covers every organization location, deleted ones included, so a parent
            // name still resolves when the parent itself is not selectable.
            var orgLocationLookup = await _context.Locations
                .Where(l => l.OrganizationId == orgId)
                .Select(l => new { l.Id, l.Name, l.ParentLocationId })
                .ToDictionaryAsync(l => l.Id, l => new { l.Name, l.ParentLocationId });

            // The default is the first active, non-system, top-level location by name, or null if
            // none qualifies.
            var defaultLocationId = allLocations
                .Where(l => !l.ParentLocationId.HasValue && !l.IsSystemLocation && l.Status == LocationStatus.Active)
                .Select(l => (int?)l.Id)
                .FirstOrDefault();

            // Claimed total is pending plus not-assigned quantity plus claimed items. With 8
            // items, 2 claimed items, 3 pending and 1 not assigned, the total is 6, reserved is 6
            // and available is 2. A total of 10 would cap reserved at 8 and floor available at 0.
            var pendingQuantity = assembliesPending.Sum(c => (int)((dynamic)c).quantity);
            var notAssignedQuantity = assembliesNotAssigned.Sum(c => (int)((dynamic)c).quantity);
            var claimedItemCount = perItemClaims.Values.Sum(v => v.Count);
            var claimedTotal = pendingQuantity + notAssignedQuantity + claimedItemCount;
            var totalCount = items.Count;
            var reserved = Math.Min(totalCount, claimedTotal);
            var available = Math.Max(0, totalCount - claimedTotal);

            // UnitName and UnitsPerParent are filled in only when the parent template sells by
            // units; otherwise they stay null.
            var optionsPayload = new
            {
                TemplateId = itemTemplateId,
                TemplateName = template?.Name ?? "Unassigned Items",
                TemplateBuilder = template?.TemplateBuilder?.Name,
                IsDeleted = template?.IsDeleted ?? false,
                TotalCount = totalCount,
                Available = available,
                Reserved = reserved,
                OnHandText = parentOnHandText,
                OnHandNegative = parentOnHandNegative,
                SellByUnits = parentSubInfo?.SellByUnits ?? false,
                UnitName = parentSubInfo != null && parentSubInfo.SellByUnits ? parentSubInfo.UnitName : null,
                UnitsPerParent = parentSubInfo != null && parentSubInfo.SellByUnits ? parentSubInfo.UnitsPerParent : (int?)null,
                Categories = templateCategories,
                ItemCategories = itemCategories,
                LocationGroups = optionBuilder,
                AssembliesPending = assembliesPending,
                AssembliesNotAssigned = assembliesNotAssigned,
                Locations = allLocations.Select(l => new
                {
                    Id = l.Id,
                    Name = l.Name,
                    ParentLocationId = l.ParentLocationId,
                    ParentName = l.ParentLocationId.HasValue && orgLocationLookup.TryGetValue(l.ParentLocationId.Value, out var parent) ? parent.Name : null,
                    IsSystemLocation = l.IsSystemLocation
                }),
                DefaultLocationId = defaultLocationId
            };
            return Json(optionsPayload);
        }
    }
}
