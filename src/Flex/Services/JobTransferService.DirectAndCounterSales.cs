/*
 * Sells job lines to the job site without moving stock, in two ways. A direct sale settles every
 * unfulfilled line of a job under one new completed transfer log. A counter sale settles one line
 * under completed logs that are reused for each source location, matched by a note prefix. Both
 * take what is still unfulfilled (reservations count as in transit) and skip items at authorized
 * locations. They soft-delete the chosen physical items with a consumption stamp, record one
 * transfer item per template and location group, and raise delivered quantity and material cost,
 * without calling SaveChanges in these method bodies. CountCounterSaleRestorableAsync reads back
 * the counter-sale lines to count how many units could be restocked.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Serilog;
using System.Data;

namespace Flex.Services;

public partial class JobTransferService : IJobTransferService
{
    // ==================== DIRECT SALE ====================

    public async Task<(LocationTransferLog? Transfer, int SoldCount, string Message)> CreateDirectSaleAsync(
        int jobId,
        string userId,
        string? userName = null)
    {
        // 1. Load job with pending items
        var job = await _context.Jobs
            .Include(j => j.Items.Where(ji => !ji.IsDeleted))
            .ThenInclude(ji => ji.ItemTemplate)
            .Include(j => j.Transfers)
            .ThenInclude(t => t.TransferItems)
            .FirstOrDefaultAsync(j => j.Id == jobId);

        // An unknown job returns a null transfer and zero count before anything is added to the
        // context.
        if (job == null)
            return (null, 0, "Job not found.");

        // Eligibility is simply the presence of a job item's ID as a key in this map. Counting
        // reservations as in transit keeps reserved stock from being sold a second time.
        var remainingByJobItem = ComputeUnfulfilledByJobItem(job, countReservationsAsInTransit: true);
        var eligibleItems = job.Items.Where(ji => remainingByJobItem.ContainsKey(ji.Id)).ToList();

        // Nothing is unfulfilled, so no log is created.
        if (!eligibleItems.Any())
            return (null, 0, "All items are already delivered or in transit.");

        // 2. Item IDs that must not be picked again
        var excludedItemIds = await GetItemsAtAuthorizedLocationsAsync(job);

        // One timestamp is shared by the log, every consumption stamp and UsedDate, so they all
        // agree to the minute.
        var now = DateTime.UtcNow;

        // 3. Create a LocationTransferLog marked as direct sale
        var transfer = new LocationTransferLog
        {
            DestinationLocationId = job.JobSiteLocationId,
            DestinationLocationSyncId = job.JobSiteLocationSyncId,
            TransferDate = now,
            UpdatedAt = now,
            Status = TransferStatus.Completed,
            OrganizationId = job.OrganizationId,
            InitiatedById = userId,
            CompletedById = userId,
            Notes = $"{DirectSaleNotePrefix}{job.JobNumber} — items sold without a physical transfer",
            JobId = jobId,
            IsJobTransfer = true,
            RequiresApproval = false
        };

        // totalSold sums each line's remaining quantity, not only what was taken from physical
        // stock.
        int totalSold = 0;
        // The single direct-sale log can name only one source, so the first location that supplies
        // stock wins. Later locations appear only on the transfer items.
        int? primarySourceLocationId = null;

        foreach (var jobItem in eligibleItems)
        {
            var remaining = remainingByJobItem[jobItem.Id];
            int consumed = 0;

            var isMisc = jobItem.ItemTemplate?.IsMiscItem ?? false;

            // Sub-unit lines are delegated to AddSubUnitSaleLinesAsync. The counter-sale path
            // passes its negative-inventory setting in this argument position, but here it is
            // fixed to true. The factory ignores the location and returns the one shared log, so
            // every unit line lands on it.
            if (jobItem.ItemTemplate?.IsSubUnit ?? false)
            {
                // Sub-unit line: consume as units
                var consumedBy = $"[CONSUMED on {now:yyyy-MM-dd HH:mm} by {userName ?? userId} - Direct sale (units), Job #{job.JobNumber}]";
                var (subUnitsUsed, subLocationId) = await AddSubUnitSaleLinesAsync(
                    jobItem, remaining, consumedBy, true,
                    _ => Task.FromResult(transfer), "Direct sale (units)");
                consumed += subUnitsUsed;
                primarySourceLocationId ??= subLocationId;
            }
            else if (!isMisc)
            {
                // Serialised item: fulfil from actual stock
                var availableItems = await FindItemsForJobItemAsync(jobItem, remaining, excludedItemIds, job.OrganizationId);

                // Group by source location for separate transfer items
                var groups = availableItems.GroupBy(s => new { s.TemplateId, s.LocationId });

                // Grouping by template and location splits the picked stock into transfer items.
                // For example, three items at location A and two at B give two transfer items,
                // with quantities 3 and 2.
                foreach (var group in groups)
                {
                    var itemIdsInGroup = group.Select(g => g.ItemId).ToList();

                    // Mark physical items as deleted
                    var itemsToRemove = await _context.Items
                        .Where(i => itemIdsInGroup.Contains(i.Id))
                        .ToListAsync();
                    // The items are soft-deleted rather than removed, and their transit fields are
                    // cleared so no active transfer still points at them.
                    foreach (var item in itemsToRemove)
                    {
                        item.IsDeleted = true;
                        item.IsInTransit = false;
                        item.ActiveTransferId = null;
                        item.ActiveTransferSyncId = null;

                        var consumedBy = $"[CONSUMED on {now:yyyy-MM-dd HH:mm} by {userName ?? userId} - Direct sale, Job #{job.JobNumber}]";
                        item.Description = string.IsNullOrEmpty(item.Description)
                            ? consumedBy
                            : $"{item.Description} {consumedBy}";
                        // Adding to the excluded set stops a later job item of the same template
                        // from picking this item within the same call.
                        excludedItemIds.Add(item.Id);
                    }

                    var templateSyncId = await _context.ItemTemplates
                        .Where(t => t.Id == group.Key.TemplateId)
                        .Select(t => t.SyncId)
                        .FirstOrDefaultAsync();

                    // ItemId holds only the first item of the group. GroupedItemIds keeps every
                    // ID, comma-joined, which CountCounterSaleRestorableAsync later splits and
                    // counts.
                    transfer.TransferItems.Add(new LocationTransferItem
                    {
                        ItemId = itemIdsInGroup.First(),
                        ItemTemplateId = group.Key.TemplateId,
                        ItemTemplateSyncId = templateSyncId,
                        Quantity = itemIdsInGroup.Count,
                        QuantityDelivered = itemIdsInGroup.Count,
                        GroupedItemIds = string.Join(",", itemIdsInGroup),
                        JobItemId = jobItem.Id,
                        DestinationLocationId = transfer.DestinationLocationId,
                        Status = TransferItemStatus.Delivered,
                        Notes = $"Direct sale: {jobItem.ItemTemplate?.Name ?? "Item"}"
                    });

                    primarySourceLocationId ??= group.Key.LocationId;
                    // ActualItemId is set only once, from the first group, and an existing value
                    // is never overwritten.
                    if (jobItem.ActualItemId == null)
                    {
                        var firstId = itemIdsInGroup.First();
                        jobItem.ActualItemId = firstId;
                    }

                    consumed += itemIdsInGroup.Count;
                }
            }

            // Record any remaining shortfall as a line without physical stock
            var shortfall = remaining - consumed;
            // Whatever stock did not cover becomes a line with no physical item, and this happens
            // unconditionally in a direct sale. For example, 4 remaining with 1 consumed gives a
            // shortfall line of 3. Misc lines consume nothing here, so their whole remaining
            // becomes the shortfall.
            if (shortfall > 0)
            {
                transfer.TransferItems.Add(new LocationTransferItem
                {
                    ItemId = null,
                    ItemTemplateId = jobItem.ItemTemplateId,
                    ItemTemplateSyncId = jobItem.ItemTemplate?.SyncId,
                    Quantity = shortfall,
                    QuantityDelivered = shortfall,
                    JobItemId = jobItem.Id,
                    DestinationLocationId = transfer.DestinationLocationId,
                    Status = TransferItemStatus.Delivered,
                    Notes = (isMisc
                        ? $"Misc item (direct sale): {jobItem.ItemTemplate?.Name ?? "Item"}"
                        : $"Sold without stock (direct sale): {jobItem.ItemTemplate?.Name ?? "Item"}")
                });
            }

            // Mark the job item as delivered
            jobItem.DeliveredQuantity += remaining;
            // The line is marked Used once cumulative delivery reaches the ordered quantity.
            // Over-delivery also counts.
            if (jobItem.DeliveredQuantity >= jobItem.Quantity)
            {
                jobItem.Status = JobItemStatus.Used;
                jobItem.UsedDate = now;
            }

            // Cost is charged on the full remaining quantity, so shortfall and misc units are
            // priced as well.
            job.ActualMaterialCost += jobItem.UnitCost * remaining;
            totalSold += remaining;
        }

        // This can only happen when every eligible line had a remaining quantity of zero.
        if (totalSold == 0)
            return (null, 0, "No items needed fulfillment.");

        // The source stays null when nothing came from located stock, for example when every line
        // was misc or a shortfall.
        transfer.SourceLocationId = primarySourceLocationId;
        if (primarySourceLocationId.HasValue)
        {
            transfer.SourceLocationSyncId = await _context.Locations
                .Where(l => l.Id == primarySourceLocationId.Value)
                .Select(l => l.SyncId)
                .FirstOrDefaultAsync();
        }

        // The log is attached only here, so the earlier returns leave no transfer log in the
        // context.
        _context.LocationTransferLogs.Add(transfer);
        return (transfer, totalSold, $"{totalSold} item(s) marked as sold (direct sale).");
    }

    // ==================== COUNTER SALE ====================

    public async Task<(int Consumed, string Message)> ConsumeForCounterSaleAsync(
        int jobId,
        int jobItemId,
        string? userId,
        string? userName = null)
    {
        var job = await _context.Jobs
            .Include(j => j.Items.Where(ji => !ji.IsDeleted))
            .ThenInclude(ji => ji.ItemTemplate)
            .Include(j => j.Transfers)
            .ThenInclude(t => t.TransferItems)
            .FirstOrDefaultAsync(j => j.Id == jobId);

        if (job == null)
            return (0, "Job not found.");

        var jobItem = job.Items.FirstOrDefault(ji => ji.Id == jobItemId);
        if (jobItem == null)
            return (0, "Job line not found.");

        // A line missing from the map defaults to 0 and is treated as already fulfilled or in
        // transit.
        var remaining = ComputeUnfulfilledByJobItem(job, countReservationsAsInTransit: true).GetValueOrDefault(jobItemId);
        if (remaining <= 0)
            return (0, "Line is already fully consumed or in transit.");

        // When the organization has no settings row, FirstOrDefaultAsync yields false, so negative
        // inventory is off.
        var allowNegativeInventory = await _context.OrganizationSettings
            .Where(s => s.OrganizationId == job.OrganizationId)
            .Select(s => s.AllowNegativeInventory)
            .FirstOrDefaultAsync();

        var excludedItemIds = await GetItemsAtAuthorizedLocationsAsync(job);
        var now = DateTime.UtcNow;
        var isMisc = jobItem.ItemTemplate?.IsMiscItem ?? false;
        var isSubUnit = jobItem.ItemTemplate?.IsSubUnit ?? false;
        int consumed = 0;

        if (isSubUnit)
        {
            // Sub-unit line: consume as units
            var consumedBy = $"[CONSUMED on {now:yyyy-MM-dd HH:mm} by {userName ?? userId} - Counter sale (units), Job #{job.JobNumber}]";
            // Unlike a direct sale, each location the helper draws from gets its own reusable
            // counter-sale log.
            var (subUnitsUsed, _) = await AddSubUnitSaleLinesAsync(
                jobItem, remaining, consumedBy, allowNegativeInventory,
                loc => GetOrCreateCounterSaleTransferAsync(job, loc, userId, now),
                "Counter sale (units)");
            consumed += subUnitsUsed;
        }
        else if (!isMisc)
        {
            // Serialised line: fulfil from actual stock
            var selected = await FindItemsForJobItemAsync(jobItem, remaining, excludedItemIds, job.OrganizationId);

            // Group by physical location for separate transfer items
            var groups = selected.GroupBy(s => new { s.TemplateId, s.LocationId });
            foreach (var group in groups)
            {
                var itemIdsInGroup = group.Select(g => g.ItemId).ToList();

                // Mark physical items as deleted
                var itemsToRemove = await _context.Items
                    .Where(i => itemIdsInGroup.Contains(i.Id))
                    .ToListAsync();
                foreach (var item in itemsToRemove)
                {
                    item.IsDeleted = true;
                    item.IsInTransit = false;
                    item.ActiveTransferId = null;
                    item.ActiveTransferSyncId = null;

                    var consumedBy = $"[CONSUMED on {now:yyyy-MM-dd HH:mm} by {userName ?? userId} - Counter sale, Job #{job.JobNumber}]";
                    item.Description = string.IsNullOrEmpty(item.Description)
                        ? consumedBy
                        : $"{item.Description} {consumedBy}";
                    excludedItemIds.Add(item.Id);
                }

                var groupTemplateSyncId = await _context.ItemTemplates
                    .Where(t => t.Id == group.Key.TemplateId)
                    .Select(t => t.SyncId)
                    .FirstOrDefaultAsync();

                // Each source location's group goes onto that location's counter-sale log, which
                // is created on first use and reused afterwards.
                var transfer = await GetOrCreateCounterSaleTransferAsync(job, group.Key.LocationId, userId, now);
                transfer.TransferItems.Add(new LocationTransferItem
                {
                    ItemId = itemIdsInGroup.First(),
                    ItemTemplateId = group.Key.TemplateId,
                    ItemTemplateSyncId = groupTemplateSyncId,
                    Quantity = itemIdsInGroup.Count,
                    QuantityDelivered = itemIdsInGroup.Count,
                    GroupedItemIds = string.Join(",", itemIdsInGroup),
                    JobItemId = jobItem.Id,
                    DestinationLocationId = transfer.DestinationLocationId,
                    Status = TransferItemStatus.Delivered,
                    Notes = $"Counter sale: {jobItem.ItemTemplate?.Name ?? "Item"}"
                });

                if (jobItem.ActualItemId == null)
                {
                    jobItem.ActualItemId = itemIdsInGroup.First();
                }

                consumed += itemIdsInGroup.Count;
            }
        }

        // Handle the remaining shortfall: misc items, and any shortfall on
        // non-sub-unit lines when negative inventory allowance is enabled.
        var shortfall = remaining - consumed;
        // A shortfall line is written only for misc lines, or for serialised lines when negative
        // inventory is allowed. Sub-unit lines never get one here. For example, 5 remaining with 2
        // consumed and the setting off delivers 2, and 3 stay planned.
        if (shortfall > 0 && !isSubUnit && (isMisc || allowNegativeInventory))
        {
            var transfer = await GetOrCreateCounterSaleTransferAsync(job, null, userId, now);
            transfer.TransferItems.Add(new LocationTransferItem
            {
                ItemId = null,
                ItemTemplateId = jobItem.ItemTemplateId,
                ItemTemplateSyncId = jobItem.ItemTemplate?.SyncId,
                Quantity = shortfall,
                QuantityDelivered = shortfall,
                JobItemId = jobItem.Id,
                DestinationLocationId = transfer.DestinationLocationId,
                Status = TransferItemStatus.Delivered,
                Notes = (isMisc
                    ? $"Misc item (counter sale): {jobItem.ItemTemplate?.Name ?? "Item"}"
                    : $"Sold without stock (counter sale): {jobItem.ItemTemplate?.Name ?? "Item"}")
            });
            // The shortfall counts as consumed, so a misc line is fully delivered in one call.
            consumed += shortfall;
        }

        // Nothing was consumed, so the job line's quantities and cost are left untouched.
        if (consumed <= 0)
            return (0, "No stock available to consume — line stays planned for the completion-time safety net.");

        // Unlike a direct sale, delivery and cost advance by what was actually consumed, not by
        // the full remaining quantity.
        jobItem.DeliveredQuantity += consumed;
        if (jobItem.DeliveredQuantity >= jobItem.Quantity)
        {
            jobItem.Status = JobItemStatus.Used;
            jobItem.UsedDate = now;
        }

        job.ActualMaterialCost += jobItem.UnitCost * consumed;

        return (consumed, $"{consumed} item(s) consumed (counter sale).");
    }

    /// <summary>
    /// Get or create the job's completed counter-sale transfer for a source location.
    /// </summary>
    private async Task<LocationTransferLog> GetOrCreateCounterSaleTransferAsync(
        Job job,
        int? sourceLocationId,
        string? userId,
        DateTime now)
    {
        // The lookup runs in memory over the transfers loaded with the job. A null source matches
        // an existing log whose source is also null, and that log then collects the shortfall
        // lines.
        var existing = (job.Transfers ?? Enumerable.Empty<LocationTransferLog>())
            .FirstOrDefault(t =>
                t.Status == TransferStatus.Completed &&
                t.SourceLocationId == sourceLocationId &&
                t.Notes != null &&
                t.Notes.StartsWith(CounterSaleNotePrefix));
        if (existing != null)
        {
            // A reused log only gets its UpdatedAt refreshed. Its notes, dates and users stay as
            // first written.
            existing.UpdatedAt = now;
            return existing;
        }

        var transfer = new LocationTransferLog
        {
            SourceLocationId = sourceLocationId,
            SourceLocationSyncId = sourceLocationId != null
                ? await _context.Locations.Where(l => l.Id == sourceLocationId).Select(l => l.SyncId).FirstOrDefaultAsync()
                : null,
            DestinationLocationId = job.JobSiteLocationId,
            DestinationLocationSyncId = job.JobSiteLocationSyncId,
            TransferDate = now,
            UpdatedAt = now,
            Status = TransferStatus.Completed,
            OrganizationId = job.OrganizationId,
            InitiatedById = userId,
            CompletedById = userId,
            Notes = $"{CounterSaleNotePrefix}{job.JobNumber} — sold at the counter without a physical transfer",
            JobId = job.Id,
            IsJobTransfer = true,
            RequiresApproval = false
        };

        // The new log is added both to the context and to job.Transfers. The second addition lets
        // later calls within the same request find and reuse it instead of creating a duplicate.
        _context.LocationTransferLogs.Add(transfer);
        (job.Transfers ??= new List<LocationTransferLog>()).Add(transfer);
        return transfer;
    }

    // ==================== RESTOCK ON REMOVAL ====================

    public async Task<int> CountCounterSaleRestorableAsync(int jobId, int jobItemId)
    {
        // Counter-sale lines of this job line that have not been returned
        var lines = await _context.LocationTransferItems
            .Where(ti => ti.JobItemId == jobItemId
                      && ti.Status != TransferItemStatus.Returned
                      && ti.Transfer.JobId == jobId
                      && ti.Transfer.Status == TransferStatus.Completed
                      && ti.Transfer.Notes != null
                      && ti.Transfer.Notes.StartsWith(CounterSaleNotePrefix))
            .ToListAsync();

        // Each line counts in one of three ways. A shortfall line with Quantity 4,
        // QuantityDelivered null and QuantityReturned 1 counts 3. A line with GroupedItemIds
        // "12,15,19" counts 3 regardless of QuantityReturned. A line with only an ItemId counts 1.
        int count = 0;
        foreach (var ti in lines)
        {
            // Clamping at zero keeps a line with more returned than delivered from lowering the
            // total.
            if (ti.ItemId == null && string.IsNullOrEmpty(ti.GroupedItemIds))
                // Shortfall lines have no physical items; count the shortfall
                count += Math.Max(0, (ti.QuantityDelivered ?? ti.Quantity) - ti.QuantityReturned);
            else if (!string.IsNullOrEmpty(ti.GroupedItemIds))
                count += ti.GroupedItemIds.Split(',', StringSplitOptions.RemoveEmptyEntries).Length;
            else
                count++;
        }

        // The total is the number of units still attributable to counter sales on this job line,
        // across every matching completed log.
        return count;
    }
}
