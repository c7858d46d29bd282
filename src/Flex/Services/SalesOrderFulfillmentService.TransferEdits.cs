/*
 * Shrinks a sales order line's allocations on open transfers and builds regeneration notices for
 * an order's transfers. RemoveProductsFromTransferAsync loads the line's transfer items, spends
 * the removal quantity across them starting at the order's priority-1 source location, releases
 * units, and removes or shrinks each item. It then marks any transfer left with no items as
 * cancelled and pending sync, staging every change on the shared _context.
 * ModifySingleVariantTransferAsync reads transfer notes prefixed "[REGENERATION]" and turns them
 * into an info-only or actionable result.
 */
using Flex.Models;
using Flex.Models.V2;
using Flex.ViewModels.SalesOrders;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

public sealed partial class SalesOrderFulfillmentService : ISalesOrderFulfillmentService
{
    public async Task RemoveProductsFromTransferAsync(
        int salesOrderItemId,
        decimal quantityToRemove,
        CancellationToken ct = default)
    {
        // Only transfers not releasing, released or cancelled are touched; Item and its Location
        // are included because the ordering below reads Item.LocationId after the list is in
        // memory.
        var linkedTransferItems = await _context.LocationTransferItems
            .Join(
                _context.LocationTransferLogs,
                ti => ti.LocationTransferLogId,
                tl => tl.Id,
                (ti, tl) => new { ti, tl })
            .Where(x => x.ti.SalesOrderItemId == salesOrderItemId
                        && x.tl.Status != TransferStatus.Releasing
                        && x.tl.Status != TransferStatus.Released
                        && x.tl.Status != TransferStatus.Cancelled)
            .Select(x => x.ti)
            .Include(ti => ti.Item)
            .ThenInclude(i => i!.Location)
            .ToListAsync(ct);

        // If the line does not exist this yields 0, and the source-location lookup then searches
        // with order 0.
        var salesOrderId = await _context.SalesOrderItems
            .Where(soi => soi.Id == salesOrderItemId)
            .Select(soi => soi.SalesOrderId)
            .FirstOrDefaultAsync(ct);

        var primaryLocationId = await _context.SalesOrderSourceLocations
            .Where(sl => sl.SalesOrderId == salesOrderId && sl.Priority == 1)
            .Select(sl => sl.LocationId)
            .FirstOrDefaultAsync(ct);

        // Calculate transfer item counts BEFORE removing items
        var itemsByTransfer = linkedTransferItems.GroupBy(ti => ti.LocationTransferLogId).ToList();
        var transferItemCounts = new Dictionary<int, int>();

        foreach (var group in itemsByTransfer)
        {
            transferItemCounts[group.Key] = await _context.LocationTransferItems
                .CountAsync(ti => ti.LocationTransferLogId == group.Key, ct);
        }

        // Items at the primary location sort first, ties by Id, so that location's allocations are
        // consumed before others.
        var ordered = linkedTransferItems
            .OrderBy(ti => ti.Item!.LocationId == primaryLocationId ? 0 : 1)
            .ThenBy(ti => ti.Id)
            .ToList();

        var remaining = quantityToRemove;
        var itemsToRemove = new List<LocationTransferItem>();

        // Example: items of 3 and 5 and a removal of 4; the first is removed whole leaving 1, the
        // second shrinks to 4 and the loop stops.
        foreach (var ti in ordered)
        {
            if (remaining <= 0) break;

            if (ti.Quantity <= remaining)
            {
                itemsToRemove.Add(ti);
                remaining -= ti.Quantity;
                // A fully consumed item is released down to 0 units before being queued for
                // removal.
                await ReleaseUnitsAsync(ti, 0, ct);
            }
            else
            {
                ti.Quantity -= (int)remaining;
                // The partially consumed item is released down to its new, smaller quantity.
                await ReleaseUnitsAsync(ti, ti.Quantity, ct);
                _context.LocationTransferItems.Update(ti);
                remaining = 0;
            }
        }

        if (itemsToRemove.Any())
            _context.LocationTransferItems.RemoveRange(itemsToRemove);

        foreach (var transferId in linkedTransferItems.Select(ti => ti.LocationTransferLogId).Distinct())
        {
            // The count is read from the database, where the queued removals are not yet
            // reflected, so they are subtracted next; a transfer with 2 items both removed gives 2
            // - 2 = 0 and is cancelled.
            var itemsCountForTransfer = await _context.LocationTransferItems
                .CountAsync(ti => ti.LocationTransferLogId == transferId, ct);
            var removedCountForTransfer = itemsToRemove.Count(ti => ti.LocationTransferLogId == transferId);

            if (itemsCountForTransfer - removedCountForTransfer == 0)
            {
                var transfer = await _context.LocationTransferLogs.FindAsync(new object[] { transferId }, ct);
                if (transfer != null)
                {
                    transfer.Status = TransferStatus.Cancelled;
                    // Flagged so the cancelled status is picked up for syncing.
                    transfer.IsPendingSync = true;
                    transfer.Notes += "\nAutomatically cancelled due to all items being removed.";
                    _context.LocationTransferLogs.Update(transfer);
                }
            }
        }
    }

    public async Task<(int? TransferId, SalesOrderFulfillmentResult Regeneration)> ModifySingleVariantTransferAsync(
        int salesOrderId,
        int organizationId,
        int? transferId,
        Func<TransferStatus, bool> eligible,
        string verb,
        CancellationToken ct = default)
    {
        // Gathers notes from open transfers linked to any of the order's items; a transfer holding
        // several of those items contributes its note once per item.
        var regenNotes = await _context.SalesOrderItems
            .Where(soi => soi.SalesOrderId == salesOrderId)
            .SelectMany(soi => soi.LocationTransferItems)
            .Where(ti => ti.LocationTransferLog!.Status != TransferStatus.Released
                         && ti.LocationTransferLog!.Status != TransferStatus.Cancelled)
            .Select(ti => ti.LocationTransferLog!.Notes)
            .Where(n => n != null && n.StartsWith("[REGENERATION]"))
            .ToListAsync(ct);

        if (transferId == null)
        {
            // With no transfer and no regeneration notes, no result is returned.
            if (regenNotes.Count == 0)
                return (null, null!);

            // Each note has its marker stripped and trimmed, and all are joined with spaces into
            // one info-only message.
            return (null, new SalesOrderFulfillmentResult
            {
                Success = true,
                Message = string.Join(" ", regenNotes.Select(n => n!.Replace("[REGENERATION]", "").Trim())),
                IsInfoOnly = true
            });
        }

        // transferId != null: only emit a soft-success "ready to process" notice
        // when this transfer itself has regeneration notes.
        SalesOrderFulfillmentResult? regeneration = null;
        var thisTransferNotes = await _context.LocationTransferLogs
            .Where(t => t.Id == transferId.Value)
            .Select(t => t.Notes)
            .FirstOrDefaultAsync(ct);
        // Only this transfer's own note decides whether a ready-to-process notice is built;
        // otherwise regeneration stays null.
        if (thisTransferNotes != null && thisTransferNotes.StartsWith("[REGENERATION]"))
        {
            var regenMessage = thisTransferNotes.Replace("[REGENERATION]", "").Trim();
            regeneration = new SalesOrderFulfillmentResult
            {
                Success = true,
                Message = $"The "
                    + $" Transfer {verb} {thisTransferNotes.Replace("[NEWLY PICKING UP]", "Picked up from Sales Order")}.\n\nThis sales order can now be set as READY TO PROCESS."
                    + $"\nYou can check this Sales Order details for more information.\n\n{regenMessage}",
                IsInfoOnly = false
            };
        }

        return (transferId, regeneration);
    }
}
