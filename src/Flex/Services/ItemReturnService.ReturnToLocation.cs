using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

public partial class ItemReturnService : IItemReturnService
{
    /// <summary>
    /// Returns items of a transfer back to stock: each item goes to the
    /// transfer's source location (or the override location when the source
    /// is deleted), loses its active transfer and in-transit state, and has
    /// the consumed marker stripped from its description. Lines whose
    /// tracked items all came back are marked returned; others are trimmed.
    /// </summary>
    public async Task<int> ReturnItemsToLocationAsync(List<int> itemIdsToReturn, int? overrideLocationId, LocationTransferLog transfer, List<Item> items)
    {
        // Only return ids that still belong to a line of this transfer that
        // has not been returned yet.
        var ownedItemIds = transfer.TransferItems
            .Where(ti => ti.Status != TransferItemStatus.Returned)
            .SelectMany(ti => GetItemIdsFromTransferItem(ti))
            .ToHashSet();

        var returnedCount = 0;

        foreach (var item in items.Where(i => itemIdsToReturn.Contains(i.Id) && ownedItemIds.Contains(i.Id)))
        {
            int? returnLocationId;
            Guid? returnLocationSyncId;
            // The live source location wins over the override. The override is consulted only when
            // the source is missing or deleted.
            if (transfer.SourceLocation != null && !transfer.SourceLocation.IsDeleted)
            {
                returnLocationId = transfer.SourceLocationId;
                returnLocationSyncId = transfer.SourceLocationSyncId;
            }
            else if (overrideLocationId.HasValue)
            {
                // The override must belong to the transfer's organization. If no such location is
                // found, the source ids are used again, even when that source is deleted.
                var loc = await _context.Locations
                    .FirstOrDefaultAsync(l => l.Id == overrideLocationId.Value && l.OrganizationId == transfer.OrganizationId);
                returnLocationId = loc?.Id ?? transfer.SourceLocationId;
                returnLocationSyncId = loc?.SyncId ?? transfer.SourceLocationSyncId;
            }
            else
            {
                returnLocationId = transfer.SourceLocationId;
                returnLocationSyncId = transfer.SourceLocationSyncId;
            }

            // Returning an item also undeletes it.
            item.IsDeleted = false;
            item.LocationId = returnLocationId;
            item.LocationSyncId = returnLocationSyncId;
            item.ActiveTransferId = null;
            item.ActiveTransferSyncId = null;
            item.IsInTransit = false;
            // Strip the consumed marker from the description; drop the whole
            // description if that leaves it empty.
            if (!string.IsNullOrEmpty(item.Description))
            {
                // Trim removes whitespace left around the marker, so an emptied description
                // becomes null instead of blank.
                item.Description = ConsumedPattern.Replace(item.Description, "").Trim();
                if (string.IsNullOrWhiteSpace(item.Description))
                    item.Description = null;
            }
            _context.Entry(item).State = EntityState.Modified;
            returnedCount++;
            _logger.LogInformation("Returned item {ItemId} ({ItemName}) to location {LocationId}", item.Id, item.Name, returnLocationId);
        }

        // Update each line that holds any of the returned ids.
        foreach (var transferItem in transfer.TransferItems)
        {
            if (transferItem.Status == TransferItemStatus.Returned) continue;
            var itemIds = GetItemIdsFromTransferItem(transferItem);
            // This uses the requested ids, not the items actually returned above. A line can
            // therefore be marked or trimmed for ids that were missing from items.
            var affected = itemIds.Where(id => itemIdsToReturn.Contains(id)).ToList();
            if (affected.Any())
            {
                // The counts can only match when every tracked id was requested.
                if (affected.Count == itemIds.Count)
                {
                    // All of this line's tracked units are back.
                    transferItem.Status = TransferItemStatus.Returned;
                }
                else
                {
                    TrimGroupedIds(transferItem, affected);
                }
                _context.Entry(transferItem).State = EntityState.Modified;
            }
        }

        return returnedCount;
    }

    /// <summary>
    /// Applies undelivered returns: for each eligible job item, releases the
    /// excess reservation quantity and tracked units from its reservation
    /// lines, records the deducted quantity per job item and returns the
    /// total number of units deducted.
    /// </summary>
    private async Task<int> ProcessUndeliveredReturnsAsync(UndeliveredReturnContext ctx, List<UndeliveredReturnEntry> entries, Dictionary<int, int> undeliveredDeductions, Dictionary<int, LocationTransferLog> affectedTransfers)
    {
        var deducted = 0;
        var now = DateTime.UtcNow;

        foreach (var group in entries.GroupBy(e => e.JobItemId))
        {
            var jobItem = ctx.Job.Items.FirstOrDefault(j => j.Id == group.Key);
            if (jobItem == null || !IsUndeliveredCandidate(ctx, jobItem))
            {
                _logger.LogWarning(
                    "Undelivered return skipped JobItem {JobItemId} on job {JobId}: not eligible",
                    group.Key, ctx.Job.Id);
                continue;
            }

            // The entries are summed as long so that many large quantities cannot overflow int
            // before the cap. After Math.Min the result fits in int again.
            var requested = (int)Math.Min(group.Sum(e => (long)e.Quantity), UndeliveredAvailable(ctx.Job, jobItem));
            // Nothing is deducted or logged for a group that asks for zero or for which nothing is
            // available.
            if (requested <= 0) continue;

            // Units accounted for without the reservation: the pre-move
            // quantity minus delivered units and units still moving.
            var preMove = jobItem.Quantity - requested;
            var lines = ReservationLinesFor(ctx.Job, jobItem.Id);
            var reservation = lines.Sum(l => l.Line.Quantity);
            // Clamped at zero, so a reservation that exceeds what the job still needs is released
            // in full. For example, with Quantity 10 and requested 3, preMove is 7. With 2
            // delivered and 1 moving, accounted is 4, so a reservation of 6 gives releaseTarget 2.
            var accounted = Math.Max(0, preMove - jobItem.DeliveredQuantity - MovingQuantityFor(ctx.Job, jobItem.Id));
            var releaseTarget = Math.Max(0, reservation - accounted);
            var remaining = releaseTarget;

            // First pass: only quantity on Pending (held) lines is reduced, in line order, until the
            // release target is used up.
            foreach (var (transfer, tli) in lines.Where(l => l.Line.Status == TransferItemStatus.Pending))
            {
                if (remaining <= 0) break;
                var reduce = Math.Min(remaining, tli.Quantity);
                if (reduce <= 0) continue;

                tli.Quantity -= reduce;
                if (tli.Quantity <= 0)
                {
                    MarkReservationLineEmptied(tli);
                }
                else if (tli.QuantityPicked > tli.Quantity)
                {
                    tli.QuantityPicked = tli.Quantity;
                }
                _context.Entry(tli).State = EntityState.Modified;
                remaining -= reduce;

                transfer.UpdatedAt = now;
                affectedTransfers[transfer.Id] = transfer;
            }

            // Release what is still left from the other lines' tracked ids, last ids
            // first, and clear the transfer link on those items.
            foreach (var (transfer, tli) in lines
                .Where(l => l.Line.Status != TransferItemStatus.Pending))
            {
                if (remaining <= 0) break;

                var ownedIds = GetItemIdsFromTransferItem(tli);
                // Tracked ids are released from the end of the list, and no more than the units
                // still owed. For example, with ids [4, 7, 9] and remaining = 2, ids 9 and 7 are
                // released.
                var releaseIds = ownedIds.AsEnumerable().Reverse().Take(remaining).ToList();
                if (releaseIds.Count == 0) continue;

                // Query filters are ignored so that soft-deleted items are found too. The results
                // are still restricted to the job's organization.
                var released = await _context.Items
                    .IgnoreQueryFilters()
                    .Where(i => releaseIds.Contains(i.Id) && i.OrganizationId == ctx.Job.OrganizationId)
                    .ToListAsync();
                foreach (var item in released)
                {
                    // Only items whose active transfer is this line's transfer lose their transit
                    // state. An item already linked elsewhere keeps its link, although its id is
                    // still trimmed from the line.
                    if (item.ActiveTransferId == transfer.Id)
                    {
                        item.ActiveTransferId = null;
                        item.ActiveTransferSyncId = null;
                        item.IsInTransit = false;
                        _context.Entry(item).State = EntityState.Modified;
                    }
                }

                // If trimming leaves no tracked ids, the line is emptied outright rather than left
                // with a stale quantity.
                if (TrimGroupedIds(tli, releaseIds) == 0)
                {
                    // Every tracked unit released: mark the line emptied.
                    MarkReservationLineEmptied(tli);
                }
                else if (tli.QuantityPicked > tli.Quantity)
                {
                    tli.QuantityPicked = tli.Quantity;
                }
                _context.Entry(tli).State = EntityState.Modified;
                // This counts every selected id, including ids the query did not find or items
                // linked to another transfer, so remaining can drop by more than was actually
                // unlinked.
                remaining -= releaseIds.Count;

                transfer.UpdatedAt = now;
                affectedTransfers[transfer.Id] = transfer;
            }

            // Deductions accumulate per job item across calls that share the same dictionary. The
            // full requested amount is recorded even when less reservation could be released.
            undeliveredDeductions[jobItem.Id] = undeliveredDeductions.GetValueOrDefault(jobItem.Id) + requested;
            deducted += requested;

            _logger.LogInformation(
                "Undelivered return: {Qty} unit(s) of JobItem {JobItemId} on job {JobId} refunded for value only (reservation released: {Released} of {ReleaseTarget} excess)",
                requested, jobItem.Id, ctx.Job.Id, releaseTarget - remaining, releaseTarget);
        }
        return deducted;
    }
}
