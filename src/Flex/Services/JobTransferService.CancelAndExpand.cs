/*
 * Cancels location transfers and grows a job's newest pending transfer when job items are added.
 * Cancelling a transfer releases the stock items linked to it and puts its job items back to
 * Planned. Expanding a transfer finds how much of each new job item is still needed after
 * deliveries and transfers already under way. It adds lines for that amount and marks the chosen
 * items as belonging to the transfer. The location helpers walk the location tree to return an
 * active location and all of its active descendants.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using System.Text.RegularExpressions;

namespace Flex.Services;

public partial class JobTransferService : IJobTransferService
{
    /// <summary>
    /// Matches a bracketed marker that starts with "[CONSUMED" and runs to the first closing
    /// bracket, for example "[CONSUMED 3]".
    /// </summary>
    private static readonly Regex ConsumedNotePattern = new(@"\[CONSUMED[^\]]*\]", RegexOptions.Compiled);

    /// <summary>
    /// Returns a success flag and a message instead of throwing for a missing, completed or already
    /// cancelled transfer. Every change is written by the single save at the end, so nothing is
    /// stored when a rejection returns early.
    /// </summary>
    public async Task<(bool Success, string Message)> CancelJobTransferAsync(int transferId, string cancelledById)
    {
        var transfer = await _context.LocationTransferLogs
            .Include(t => t.TransferItems)
            .FirstOrDefaultAsync(t => t.Id == transferId);

        if (transfer == null) return (false, "Transfer not found.");
        if (transfer.Status == TransferStatus.Completed) return (false, "Cannot cancel a completed transfer.");
        if (transfer.Status == TransferStatus.Cancelled) return (false, "Transfer is already cancelled.");

        transfer.Status = TransferStatus.Cancelled;
        transfer.UpdatedAt = DateTime.UtcNow;
        transfer.IsPendingSync = true;

        if (transfer.TransferItems != null)
        {
            var allItemIds = new List<int>();
            var jobItemIds = new HashSet<int>();
            
            foreach (var ti in transfer.TransferItems)
            {
                // GroupedItemIds holds comma-separated ids: " 4, 7,,9" gives 4, 7 and 9 after
                // trimming and dropping empty entries. A non-numeric entry makes int.Parse throw
                // before anything is saved.
                if (!string.IsNullOrEmpty(ti.GroupedItemIds))
                {
                    var ids = ti.GroupedItemIds.Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(id => int.Parse(id.Trim())).ToList();
                    allItemIds.AddRange(ids);
                }
                else if (ti.ItemId.HasValue)
                    allItemIds.Add(ti.ItemId.Value);

                if (ti.JobItemId.HasValue)
                    jobItemIds.Add(ti.JobItemId.Value);

                // Clears picking progress so each line reads as unpicked and is flagged for sync.
                ti.QuantityPicked = 0;
                ti.Scanned = false;
                ti.IsPendingSync = true;
            }

            // Finds stock items to release by their ActiveTransferId link to this transfer, and
            // clears their transit state so other transfers can take them.
            var items = await _context.Items.Where(i => i.ActiveTransferId == transfer.Id).ToListAsync();
            foreach (var item in items)
            {
                item.ActiveTransferId = null;
                item.ActiveTransferSyncId = null;
                item.IsInTransit = false;
                item.IsPendingSync = true;
            }

            // Job items named by any line return to Planned with no reservation date.
            if (jobItemIds.Any())
            {
                var jobItems = await _context.JobItems.Where(ji => jobItemIds.Contains(ji.Id)).ToListAsync();
                foreach (var ji in jobItems)
                {
                    ji.Status = JobItemStatus.Planned;
                    ji.ReservedDate = null;
                    ji.IsPendingSync = true;
                }
            }
        }

        await _context.SaveChangesAsync();
        return (true, "Transfer cancelled. Items are now available again.");
    }

    /// <summary>
    /// Returns (false, "") whenever nothing is added, including empty input, an unknown job or a
    /// job with no pending transfer. When several transfers are pending, only the one with the
    /// latest TransferDate grows.
    /// </summary>
    public async Task<(bool Updated, string Message)> AutoExpandPendingTransferAsync(int jobId, List<int> newJobItemIds)
    {
        if (newJobItemIds == null || !newJobItemIds.Any())
            return (false, "");

        var job = await _context.Jobs
            .Include(j => j.Items.Where(ji => !ji.IsDeleted))
                .ThenInclude(ji => ji.ItemTemplate)
            .Include(j => j.JobSiteLocation)
            .Include(j => j.Transfers)
                .ThenInclude(t => t.TransferItems)
            .FirstOrDefaultAsync(j => j.Id == jobId);

        if (job == null) return (false, "");

        var pendingTransfer = job.Transfers?
            .Where(t => t.Status == TransferStatus.Pending)
            .OrderByDescending(t => t.TransferDate)
            .FirstOrDefault();

        if (pendingTransfer == null) return (false, "");

        // When the organization has no settings row, FirstOrDefaultAsync yields false, so negative
        // inventory is treated as disallowed.
        var allowNegativeInventory = await _context.OrganizationSettings
            .Where(s => s.OrganizationId == job.OrganizationId)
            .Select(s => s.AllowNegativeInventory)
            .FirstOrDefaultAsync();

        // Items in this set are never chosen again. The set also grows as items are assigned
        // further down, so one item is not given to two job items in the same call.
        var excludedItemIds = await GetItemsAtAuthorizedLocationsAsync(job);

        // Totals line quantities per job item over the pending transfer and every other transfer
        // that is not cancelled, failed or completed. The second loop skips the pending transfer
        // by id, so it is counted once.
        var inTransitByJobItem = new Dictionary<int, int>();
        if (pendingTransfer.TransferItems != null)
        {
            foreach (var ti in pendingTransfer.TransferItems)
            {
                if (ti.JobItemId.HasValue)
                {
                    if (!inTransitByJobItem.ContainsKey(ti.JobItemId.Value))
                        inTransitByJobItem[ti.JobItemId.Value] = 0;
                    inTransitByJobItem[ti.JobItemId.Value] += ti.Quantity;
                }
            }
        }
        if (job.Transfers != null)
        {
            foreach (var otherTransfer in job.Transfers
                .Where(t => t.Id != pendingTransfer.Id && t.Status != TransferStatus.Cancelled && t.Status != TransferStatus.Failed && t.Status != TransferStatus.Completed))
            {
                if (otherTransfer.TransferItems != null)
                {
                    foreach (var ti in otherTransfer.TransferItems)
                    {
                        if (ti.JobItemId.HasValue)
                        {
                            if (!inTransitByJobItem.ContainsKey(ti.JobItemId.Value))
                                inTransitByJobItem[ti.JobItemId.Value] = 0;
                            inTransitByJobItem[ti.JobItemId.Value] += ti.Quantity;
                        }
                    }
                }
            }
        }

        int totalItemsAdded = 0;

        foreach (var jobItemId in newJobItemIds)
        {
            var jobItem = job.Items.FirstOrDefault(ji => ji.Id == jobItemId);
            if (jobItem == null || jobItem.IsDeleted)
                continue;

            var alreadyInTransit = inTransitByJobItem.GetValueOrDefault(jobItem.Id, 0);
            // Example: quantity 10, delivered 3 and 4 in transit leaves 3 to add; zero or less
            // skips the job item.
            var remaining = jobItem.Quantity - jobItem.DeliveredQuantity - alreadyInTransit;
            if (remaining <= 0) continue;

            var isSubUnitLine = jobItem.ItemTemplate != null && jobItem.ItemTemplate.IsSubUnit;

            // Misc and sub-unit lines name no concrete item, so they get a single line by template
            // with ItemId null.
            if (jobItem.ItemTemplate != null && (jobItem.ItemTemplate.IsMiscItem || isSubUnitLine))
            {
                var addQty = remaining;

                // Without negative inventory, the quantity is capped by available units, with a
                // negative count treated as 0. Remaining 5 with 2 available adds 2, and 0
                // available skips the item.
                if (isSubUnitLine && !allowNegativeInventory)
                {
                    var availableUnits = await _subUnits.GetAvailableUnitsAsync(jobItem.ItemTemplateId, null);
                    addQty = Math.Min(remaining, Math.Max(0, availableUnits));
                }

                if (addQty <= 0) continue;

                var transferItem = new LocationTransferItem
                {
                    LocationTransferLogId = pendingTransfer.Id,
                    ItemId = null,
                    ItemTemplateId = jobItem.ItemTemplateId,
                    ItemTemplateSyncId = jobItem.ItemTemplate?.SyncId,
                    Quantity = addQty,
                    JobItemId = jobItem.Id,
                    DestinationLocationId = pendingTransfer.DestinationLocationId,
                    Status = TransferItemStatus.Pending,
                    Notes = isSubUnitLine
                        ? "Sub-units: " + jobItem.ItemTemplate!.Name
                        : "Misc item: " + jobItem.ItemTemplate!.Name
                };
                _context.LocationTransferItems.Add(transferItem);
                totalItemsAdded += addQty;

                if (jobItem.Status == JobItemStatus.Planned)
                {
                    jobItem.Status = JobItemStatus.Reserved;
                    jobItem.ReservedDate = DateTime.UtcNow;
                }
                continue;
            }

            // Shortfall is what the search could not cover: remaining 5 with 3 items found gives
            // 2. That gap becomes its own placeholder line only when negative inventory is
            // allowed.
            var selectedItems = await FindItemsForJobItemAsync(jobItem, remaining, excludedItemIds, job.OrganizationId);
            var shortfall = remaining - selectedItems.Count;

            if (allowNegativeInventory && shortfall > 0)
            {
                var transferItem = new LocationTransferItem
                {
                    LocationTransferLogId = pendingTransfer.Id,
                    ItemId = null,
                    ItemTemplateId = jobItem.ItemTemplateId,
                    ItemTemplateSyncId = jobItem.ItemTemplate?.SyncId,
                    Quantity = shortfall,
                    JobItemId = jobItem.Id,
                    DestinationLocationId = pendingTransfer.DestinationLocationId,
                    Status = TransferItemStatus.Pending,
                    Notes = "Shortfall (negative stock): " + (jobItem.ItemTemplate?.Name ?? "Item")
                };
                _context.LocationTransferItems.Add(transferItem);
                totalItemsAdded += shortfall;

                if (jobItem.Status == JobItemStatus.Planned)
                {
                    jobItem.Status = JobItemStatus.Reserved;
                    jobItem.ReservedDate = DateTime.UtcNow;
                }
            }

            // A shortfall line may already have been added above, even when no real items were
            // found.
            if (!selectedItems.Any()) continue;

            // Each template and location pair among the found items becomes one line, and that
            // line carries all of the pair's item ids.
            var groupedItems = selectedItems.GroupBy(s => new { s.TemplateId, s.LocationId }).ToList();
            
            foreach (var group in groupedItems)
            {
                var itemIdsInGroup = group.Select(g => g.ItemId).ToList();
                var qtyForGroup = itemIdsInGroup.Count;
                var groupedItemIdsString = string.Join(",", itemIdsInGroup);
                
                // Matches an existing line by job item and by the location of the line's Item. A
                // line whose Item is null matches only a group whose LocationId is also null.
                var existingTransferItem = pendingTransfer.TransferItems?
                    .FirstOrDefault(ti => ti.JobItemId == jobItem.Id && ti.Item?.LocationId == group.Key.LocationId);

                if (existingTransferItem != null)
                {
                    // Merging adds to the quantity and appends ids, while the existing ItemId
                    // stays the same.
                    existingTransferItem.Quantity += qtyForGroup;
                    if (!string.IsNullOrEmpty(existingTransferItem.GroupedItemIds))
                        existingTransferItem.GroupedItemIds += "," + groupedItemIdsString;
                    else
                        existingTransferItem.GroupedItemIds = groupedItemIdsString;
                }
                else
                {
                    // A new line needs its template's SyncId, which is read once for each new
                    // line.
                    var syncId = await _context.ItemTemplates
                        .Where(t => t.Id == group.Key.TemplateId)
                        .Select(t => t.SyncId)
                        .FirstOrDefaultAsync();

                    var transferItem = new LocationTransferItem
                    {
                        LocationTransferLogId = pendingTransfer.Id,
                        ItemId = itemIdsInGroup.First(),
                        ItemTemplateId = group.Key.TemplateId,
                        ItemTemplateSyncId = syncId,
                        Quantity = qtyForGroup,
                        GroupedItemIds = groupedItemIdsString,
                        JobItemId = jobItem.Id,
                        DestinationLocationId = pendingTransfer.DestinationLocationId,
                        Status = TransferItemStatus.Pending,
                        Notes = "For job item: " + (jobItem.ItemTemplate?.Name ?? "Unknown")
                    };
                    _context.LocationTransferItems.Add(transferItem);
                }

                totalItemsAdded += qtyForGroup;

                // Links each found item to the pending transfer and excludes it from later
                // searches in this call.
                foreach (var itemId in itemIdsInGroup)
                {
                    var item = await _context.Items.FindAsync(itemId);
                    if (item != null)
                    {
                        item.ActiveTransferId = pendingTransfer.Id;
                        excludedItemIds.Add(itemId);
                    }
                }
            }

            if (selectedItems.Any() && jobItem.Status == JobItemStatus.Planned)
            {
                jobItem.Status = JobItemStatus.Reserved;
                jobItem.ReservedDate = DateTime.UtcNow;
                jobItem.IsPendingSync = true;
            }

            // Only real items found are added to the in-transit count, and the shortfall line is
            // left out. A job item id listed twice in newJobItemIds is therefore sized against
            // what its first pass added.
            inTransitByJobItem[jobItem.Id] = alreadyInTransit + selectedItems.Count;
        }

        // Saves only when at least one unit was added; the message reports that unit count.
        if (totalItemsAdded > 0)
        {
            await _context.SaveChangesAsync();
            return (true, $"Added {totalItemsAdded} item(s) to existing transfer");
        }

        return (false, "");
    }

    private partial record SelectedItem(int ItemId, int? TemplateId, int? LocationId);

    /// <summary>
    /// Builds the list depth-first: the given location, then each active child's subtree in turn,
    /// with one query per node. With parent 1, children 2 and 3, and 5 under 2, the result is [1,
    /// 2, 5, 3]. An inactive child drops its whole subtree, but the starting location is included
    /// whatever its status.
    /// </summary>
    private async Task<List<int>> GetLocationHierarchyAsync(int parentLocationId)
    {
        var locations = new List<int> { parentLocationId };

        var children = await _context.Locations
            .Where(l => l.ParentLocationId == parentLocationId && l.Status == LocationStatus.Active)
            .Select(l => l.Id)
            .ToListAsync();

        foreach (var childId in children)
        {
            locations.AddRange(await GetLocationHierarchyAsync(childId));
        }

        return locations;
    }

    /// <summary>
    /// Warehouse roots are the organization's active top-level locations whose type is absent or
    /// not a job site. Their descendants are added through the hierarchy walk, which filters only
    /// by active status.
    /// </summary>
    private async Task<List<int>> GetWarehouseLocationIdsAsync(int organizationId)
    {
        var warehouseLocations = await _context.Locations
            .Include(l => l.LocationType)
            .Where(l => 
                l.OrganizationId == organizationId && 
                l.Status == LocationStatus.Active &&
                l.ParentLocationId == null &&
                (l.LocationType == null || !l.LocationType.IsJobSite))
            .Select(l => l.Id)
            .ToListAsync();

        var allLocationIds = new List<int>();
        foreach (var locationId in warehouseLocations)
        {
            allLocationIds.AddRange(await GetLocationHierarchyAsync(locationId));
        }

        return allLocationIds;
    }
}
