/*
 * Rebuilds the stock picker rows for item templates so they show what remains after open job lines
 * and open sales order lines take their reservations, plus how many items of each template are in
 * transit. It loads the organization's open job and sales order lines, then loads the in-transit
 * items for the templates in the rows and counts them two ways per template. Lines that name
 * specific items reserve those item IDs. Other lines reserve a count per template, split between
 * the current job or order and all others, and a location filter can zero that count. A final pass
 * reads each dynamic row and emits a new anonymous row, trimming unique rows by item ID and
 * reducing non-unique rows by count.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace Flex.Controllers
{
    public partial class ItemTemplatesController : Controller
    {
        // Takes the template rows built for the picker and subtracts items reserved by open jobs and sales orders
        private async Task<List<object>> ApplyPreferredAllocationsAsync(
            List<object> results,
            int orgId,
            List<int> locIdList,
            int? currentJobId,
            int? currentSalesOrderId)
        {
            // Empty input returns the same list before any database work is done.
            if (!results.Any())
                return results;

            // Only Planned or Reserved job lines that are not deleted count as open reservations;
            // Job is included so the organization filter can reach it.
            var jobItemRows = await _context.JobItems
                .Include(ji => ji.Job)
                .Where(ji => ji.Job.OrganizationId == orgId
                    && !ji.IsDeleted
                    && (ji.Status == JobItemStatus.Planned || ji.Status == JobItemStatus.Reserved))
                .Select(ji => new
                {
                    ji.Id,
                    ji.JobId,
                    ji.ItemTemplateId,
                    ji.Quantity,
                    ji.DeliveredQuantity,
                    ji.PreferredSourceLocationIds,
                    ji.PreferredItemIds
                })
                .ToListAsync();

            // Sales order lines count while their order is neither Cancelled nor Complete; the
            // quantities are projected as int so the outstanding amount below can feed Take.
            var salesOrderItemRows = await _context.SalesOrderItems
                .Include(soi => soi.SalesOrder)
                .Where(soi => soi.SalesOrder.OrganizationId == orgId
                    && !soi.IsDeleted
                    && soi.SalesOrder.Status != "Cancelled"
                    && soi.SalesOrder.Status != "Complete")
                .Select(soi => new
                {
                    soi.Id,
                    soi.SalesOrderId,
                    soi.ItemTemplateId,
                    QuantityOrdered = (int)soi.QuantityOrdered,
                    QuantityPicked = (int)soi.QuantityPicked,
                    soi.PreferredSourceLocationIds,
                    soi.PreferredItemIds
                })
                .ToListAsync();

            // ==================== PER-TEMPLATE IN TRANSIT ====================
            var templateIds = results.Select(r => ((dynamic)r).id).Cast<int>().Distinct().ToList();

            // An item counts as in transit while it has an active transfer that is not Completed,
            // Received or Cancelled. Deleted items and items without a template are excluded.
            var itemsQuery = _context.Items
                .Include(i => i.Properties)
                .Where(i =>
                    !i.IsDeleted &&
                    i.TemplateId != null &&
                    templateIds.Contains(i.TemplateId.Value) &&
                    i.ActiveTransferId != null &&
                    _context.LocationTransferLogs.Any(lt =>
                        lt.Id == i.ActiveTransferId &&
                        lt.Status != TransferStatus.Completed &&
                        lt.Status != TransferStatus.Received &&
                        lt.Status != TransferStatus.Cancelled))
                .ToListAsync();
            // ToListAsync already started the query on the line above, so this await only collects
            // its result.
            var items = await itemsQuery;

            // The property maps are fetched once for every in-transit template and shared by both
            // classifiers below.
            var transitTemplateProps = await _inventoryStockService
                .GetTemplatePropertyMapsAsync(items.Where(i => i.TemplateId.HasValue).Select(i => i.TemplateId!.Value));

            // Counts per template of in-transit items that IsTransitUnion accepts; non-unique rows
            // read these at the row-building step.
            var transitUnionPerTemplate = items
                .Where(i => IsTransitUnion(i, transitTemplateProps))
                .GroupBy(i => i.TemplateId!.Value)
                .ToDictionary(g => g.Key, g => g.Count());

            // Counts per template of in-transit items that IsTransitSingle accepts; unique rows
            // read these instead.
            var transitSinglePerTemplate = items
                .Where(i => IsTransitSingle(i, transitTemplateProps))
                .GroupBy(i => i.TemplateId!.Value)
                .ToDictionary(g => g.Key, g => g.Count());

            // Pre-expand preferred source location IDs to include descendants
            var hasLocFilter = locIdList.Any();
            // Keyed by the raw preferred-location string, so lines that share the same string are
            // expanded only once.
            var expandedLocCache = new Dictionary<string, List<int>>();
            // Expansion is needed only under a location filter, because without one
            // CalculatePreferredItemCount returns the full outstanding quantity.
            if (hasLocFilter)
            {
                // Job lines that name preferred items are left out because they are handled by
                // item ID and never reach CalculatePreferredItemCount.
                var allPrefSourceLists = jobItemRows
                    .Where(ji => !string.IsNullOrEmpty(ji.PreferredSourceLocationIds) && string.IsNullOrEmpty(ji.PreferredItemIds))
                    .Select(ji => ji.PreferredSourceLocationIds)
                    .Concat(salesOrderItemRows
                        .Where(soi => !string.IsNullOrEmpty(soi.PreferredSourceLocationIds))
                        .Select(soi => soi.PreferredSourceLocationIds))
                    .Distinct()
                    .ToList();
                foreach (var locIdsStr in allPrefSourceLists)
                {
                    // A string that yields null or no IDs gets no cache entry, so the later
                    // TryGetValue fails and that line reserves nothing under the filter.
                    var ids = ParsePreferredLocationIds(locIdsStr);
                    if (ids != null && ids.Any())
                    {
                        // One awaited lookup runs per distinct string, one after another.
                        var expanded = await GetSelfAndDescendantLocationIdsAsync(orgId, ids);
                        expandedLocCache[locIdsStr] = expanded;
                    }
                }
            }

            // The single-warehouse check is queried only when a filter exists, because &&
            // short-circuits.
            var singleWarehouseOrg = hasLocFilter && await IsSingleWarehouseOrgAsync(orgId);

            // How much of a line's outstanding quantity reserves the stock shown. Without a location
            // filter every open line reserves all it still needs. With one, a line reserves only
            // when one of its preferred source locations (descendants included) is among the
            // filtered locations; a line naming no location reserves only in a single-warehouse
            // organization, where the filtered stock is all the stock there is.
            int CalculatePreferredItemCount(int needed, string? preferredSourceLocationIds)
            {
                if (!hasLocFilter) return needed;
                if (string.IsNullOrEmpty(preferredSourceLocationIds)) return singleWarehouseOrg ? needed : 0;
                // For example, if a line's preferred string expands to locations 5 and 8, a filter
                // of 8 makes it reserve all it needs, while a filter of 3 makes it reserve 0.
                return expandedLocCache.TryGetValue(preferredSourceLocationIds, out var preferred)
                    && preferred.Any(locIdList.Contains) ? needed : 0;
            }

            // ========== CALCULATE PREFERRED ITEM COUNTS ==========
            // Job / Order = current job or sales order, AGJob / AGOrder = all other jobs or sales orders
            var preferredCounts = new Dictionary<int, (int Job, int Order, int AGJob, int AGOrder)>();
            // These sets hold the specific item IDs reserved by current-job, other-job,
            // current-order and other-order lines; an item named by several lines of the same
            // group is stored once.
            var jobUniqueIds = new HashSet<int>();
            var agJobUniqueIds = new HashSet<int>();
            var orderUniqueIds = new HashSet<int>();
            var agOrderUniqueIds = new HashSet<int>();

            foreach (var ji in jobItemRows)
            {
                // Over-delivery is clamped to zero. For example, quantity 3 with 5 delivered gives
                // 0, and the line is skipped.
                var needed = Math.Max(0, ji.Quantity - ji.DeliveredQuantity);
                if (needed <= 0) continue;

                // A line is current only when a current job ID was passed and it matches; with no
                // ID, every line counts as another job.
                var isCurrent = currentJobId.HasValue && ji.JobId == currentJobId.Value;

                // A line that names preferred items reserves those exact items and never adds to
                // the per-template counts.
                if (!string.IsNullOrEmpty(ji.PreferredItemIds))
                {
                    try
                    {
                        // The field is read as a JSON array of ints. With [12,15,20] and 2 still
                        // needed, Take keeps only 12 and 15.
                        var prefIds = JsonSerializer.Deserialize<List<int>>(ji.PreferredItemIds);
                        if (prefIds != null)
                        {
                            foreach (var id in prefIds.Take(needed))
                            {
                                if (isCurrent) jobUniqueIds.Add(id);
                                else agJobUniqueIds.Add(id);
                            }
                        }
                    }
                    catch
                    {
                        // Skip malformed
                    }
                    // This continue also runs when the JSON is malformed, so such a line reserves
                    // nothing at all.
                    continue;
                }

                // Only lines without preferred items reach this point, and a location filter can
                // reduce their reservation to 0.
                var prefCount = CalculatePreferredItemCount(needed, ji.PreferredSourceLocationIds);

                if (prefCount > 0)
                {
                    // A template seen for the first time yields the default tuple (0,0,0,0). The
                    // tuple is rebuilt and stored back because it is a value copy. For example,
                    // two other-job lines needing 2 and 3 leave AGJob at 5.
                    var existing = preferredCounts.GetValueOrDefault(ji.ItemTemplateId);
                    if (isCurrent)
                    {
                        preferredCounts[ji.ItemTemplateId] = (existing.Job + prefCount, existing.Order, existing.AGJob, existing.AGOrder);
                    }
                    else
                    {
                        preferredCounts[ji.ItemTemplateId] = (existing.Job, existing.Order, existing.AGJob + prefCount, existing.AGOrder);
                    }
                }
            }

            foreach (var soi in salesOrderItemRows)
            {
                // Sales order lines with no template cannot match a row, so they are skipped.
                if (!soi.ItemTemplateId.HasValue) continue;

                var needed = Math.Max(0, soi.QuantityOrdered - soi.QuantityPicked);
                if (needed <= 0) continue;

                // The same current-versus-other split is applied, this time keyed on the current
                // sales order ID.
                var isCurrent = currentSalesOrderId.HasValue && soi.SalesOrderId == currentSalesOrderId.Value;

                if (!string.IsNullOrEmpty(soi.PreferredItemIds))
                {
                    try
                    {
                        var prefIds = JsonSerializer.Deserialize<List<int>>(soi.PreferredItemIds);
                        if (prefIds != null)
                        {
                            // As with jobs, only as many preferred IDs as are still outstanding
                            // are reserved.
                            foreach (var id in prefIds.Take(needed))
                            {
                                if (isCurrent) orderUniqueIds.Add(id);
                                else agOrderUniqueIds.Add(id);
                            }
                        }
                    }
                    catch
                    {
                        // Skip malformed
                    }
                    // A malformed list also ends here, so the line adds nothing to the
                    // per-template counts either.
                    continue;
                }

                var prefCount = CalculatePreferredItemCount(needed, soi.PreferredSourceLocationIds);

                if (prefCount > 0)
                {
                    var existing = preferredCounts.GetValueOrDefault(soi.ItemTemplateId.Value);
                    if (isCurrent)
                    {
                        preferredCounts[soi.ItemTemplateId.Value] = (existing.Job, existing.Order + prefCount, existing.AGJob, existing.AGOrder);
                    }
                    else
                    {
                        preferredCounts[soi.ItemTemplateId.Value] = (existing.Job, existing.Order, existing.AGJob, existing.AGOrder + prefCount);
                    }
                }
            }

            // The union only serves the quick emptiness test below, which decides whether unique
            // rows need parsing at all.
            var allUniqueIds = new HashSet<int>(jobUniqueIds.Concat(agJobUniqueIds).Concat(orderUniqueIds).Concat(agOrderUniqueIds));

            // ========== BUILD ADJUSTED ROWS ==========
            var adjusted = new List<object>();

            foreach (dynamic r in results)
            {
                int templateId = r.id;
                bool isUnique = r.isUnique;
                // inStock is cast because it comes from a dynamic row; the other fields are read
                // by name the same way.
                int inStock = (int)r.inStock;

                // Unique rows take the single-item transit count and non-unique rows take the
                // union count, so each row uses one of the two tallies, not both.
                var transitCount = isUnique
                    ? transitSinglePerTemplate.GetValueOrDefault(templateId)
                    : transitUnionPerTemplate.GetValueOrDefault(templateId);

                if (isUnique)
                {
                    string uniqueItemIds = r.uniqueItemIds;
                    var currentJobCount = 0;
                    var otherJobCount = 0;
                    var currentOrderCount = 0;
                    var otherOrderCount = 0;

                    // If the row lists no item IDs, or no line reserves specific items, the row
                    // falls through to the unchanged form below.
                    if (!string.IsNullOrEmpty(uniqueItemIds) && allUniqueIds.Any())
                    {
                        // Tokens that do not parse as int are dropped silently rather than failing
                        // the row.
                        var itemIds = uniqueItemIds.Split(',')
                            .Select(s => int.TryParse(s.Trim(), out var parsedId) ? parsedId : (int?)null)
                            .Where(id => id.HasValue)
                            .Select(id => id!.Value)
                            .ToList();

                        var remainingIds = new List<int>();
                        foreach (var itemId in itemIds)
                        {
                            // Checks run in a fixed order: current job, then other jobs, then
                            // current order, then other orders. An item in several sets is counted
                            // once, under the first set that matches.
                            if (jobUniqueIds.Contains(itemId))
                                currentJobCount++;
                            else if (agJobUniqueIds.Contains(itemId))
                                otherJobCount++;
                            else if (orderUniqueIds.Contains(itemId))
                                currentOrderCount++;
                            else if (agOrderUniqueIds.Contains(itemId))
                                otherOrderCount++;
                            else
                                remainingIds.Add(itemId);
                        }

                        // Only rows where at least one listed item is reserved are rebuilt here;
                        // otherwise the row is emitted unchanged at the end of this branch.
                        if (remainingIds.Count < itemIds.Count)
                        {
                            var preferredTotal = currentJobCount + otherJobCount + currentOrderCount + otherOrderCount;
                            // Here preferredTotal is at least 1, so totalQuantity always equals
                            // the original number of parsed IDs.
                            var hasAllocations = preferredTotal > 0 || transitCount > 0;

                            // For example, with IDs 4,7,9 and 7 reserved by another job, the row
                            // has inStock 2, uniqueItemIds "4,9", preferredOtherJobs 1 and
                            // totalQuantity 3. If every ID is reserved, the original list string
                            // is kept.
                            adjusted.Add(new
                            {
                                id = templateId,
                                name = (string)r.name,
                                description = (string)r.description,
                                categoryName = (string)r.categoryName,
                                inStock = remainingIds.Count,
                                available = remainingIds.Count,
                                preferredCount = preferredTotal,
                                defaultCost = (decimal)r.defaultCost,
                                defaultPrice = (decimal)r.defaultPrice,
                                isUnique = true,
                                uniqueItemIds = remainingIds.Any() ? string.Join(",", remainingIds) : (string)r.uniqueItemIds,
                                displayName = (string)r.displayName,
                                originalName = (string)r.originalName,
                                propertyDiffs = (object[])r.propertyDiffs,
                                categoryDiffs = (object[])r.categoryDiffs,
                                actualCost = (decimal?)r.actualCost,
                                actualPrice = (decimal?)r.actualPrice,
                                inTransit = transitCount,
                                preferredCurrent = currentJobCount + currentOrderCount,
                                preferredOtherJobs = otherJobCount,
                                preferredOtherOrders = otherOrderCount,
                                totalQuantity = hasAllocations ? remainingIds.Count + preferredTotal : (int?)null
                            });
                            // The continue skips the unchanged row below, so each input row yields
                            // exactly one output row.
                            continue;
                        }
                    }

                    // This is an unreserved unique row; totalQuantity is filled in only when some
                    // items of the template are in transit.
                    adjusted.Add(new
                    {
                        id = templateId,
                        name = (string)r.name,
                        description = (string)r.description,
                        categoryName = (string)r.categoryName,
                        inStock = inStock,
                        available = inStock,
                        preferredCount = 0,
                        defaultCost = (decimal)r.defaultCost,
                        defaultPrice = (decimal)r.defaultPrice,
                        isUnique = true,
                        uniqueItemIds = (string)r.uniqueItemIds,
                        displayName = (string)r.displayName,
                        originalName = (string)r.originalName,
                        propertyDiffs = (object[])r.propertyDiffs,
                        categoryDiffs = (object[])r.categoryDiffs,
                        actualCost = (decimal?)r.actualCost,
                        actualPrice = (decimal?)r.actualPrice,
                        inTransit = transitCount,
                        preferredCurrent = 0,
                        preferredOtherJobs = 0,
                        preferredOtherOrders = 0,
                        totalQuantity = transitCount > 0 ? inStock : (int?)null
                    });
                }
                else
                {
                    // A template with no open count-based lines gets zeros here.
                    var counts = preferredCounts.GetValueOrDefault(templateId);
                    var preferredTotal = counts.Job + counts.Order + counts.AGJob + counts.AGOrder;
                    // For example, inStock 10 with a current job needing 3 and another order
                    // needing 9 gives a total of 12, available 0, preferredCount 10 through
                    // Math.Min, preferredCurrent 3 and totalQuantity 10.
                    var availableCount = Math.Max(0, inStock - preferredTotal);
                    var hasAllocations = preferredTotal > 0 || transitCount > 0;

                    // Non-unique rows null out the per-item fields so every output row has the
                    // same shape.
                    adjusted.Add(new
                    {
                        id = templateId,
                        name = (string)r.name,
                        description = (string)r.description,
                        categoryName = (string)r.categoryName,
                        inStock = availableCount,
                        available = availableCount,
                        preferredCount = Math.Min(inStock, preferredTotal),
                        defaultCost = (decimal)r.defaultCost,
                        defaultPrice = (decimal)r.defaultPrice,
                        isUnique = false,
                        uniqueItemIds = (string?)null,
                        displayName = (string?)null,
                        originalName = (string?)null,
                        propertyDiffs = (object[]?)null,
                        categoryDiffs = (object[]?)null,
                        actualCost = (decimal?)null,
                        actualPrice = (decimal?)null,
                        inTransit = transitCount,
                        preferredCurrent = counts.Job + counts.Order,
                        preferredOtherJobs = counts.AGJob,
                        preferredOtherOrders = counts.AGOrder,
                        totalQuantity = hasAllocations ? inStock : (int?)null
                    });
                }
            }

            // Output rows keep the order of the input rows.
            return adjusted;
        }
    }
}
