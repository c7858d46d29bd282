using Flex.Models;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

/// <summary>
/// Keeps an order line's open transfer lines in step with its picked quantity when picking progress is
/// saved (SavePickAsync): less picked takes it off here (more picked adds through TriggerTransferForSaleOrderAsync).
/// Changes are only tracked here; the caller saves.
/// </summary>
public sealed partial class SalesOrderFulfillmentService
{
    /// <summary>
    /// Takes quantityToRemove off the line's rows on transfers still open, rows at the order's primary
    /// source location first, releasing the units that leave, and cancels any transfer left with no rows.
    /// </summary>
    private async Task IntelligentlyRemoveTransferItemsAsync(int salesOrderItemId, decimal quantityToRemove, CancellationToken ct)
    {
        var linkedTransferItems = await _context.LocationTransferItems
            .Join(_context.LocationTransferLogs, ti => ti.LocationTransferLogId, tl => tl.Id, (ti, tl) => new { ti, tl })
            .Where(x => x.ti.SalesOrderItemId == salesOrderItemId
                        && x.tl.Status != TransferStatus.Completed
                        && x.tl.Status != TransferStatus.Cancelled
                        && x.tl.Status != TransferStatus.Failed)
            .Select(x => x.ti)
            .Include(ti => ti.Item)
            .ToListAsync(ct);

        var salesOrderId = await _context.SalesOrderItems
            .Where(soi => soi.Id == salesOrderItemId)
            .Select(soi => soi.SalesOrderId)
            .FirstOrDefaultAsync(ct);

        // The primary location is the source with Priority 1; with none, rows are taken by Id alone.
        var primaryLocationId = await _context.SalesOrderSourceLocations
            .Where(sl => sl.SalesOrderId == salesOrderId && sl.Priority == 1)
            .Select(sl => sl.LocationId)
            .FirstOrDefaultAsync(ct);

        var remaining = quantityToRemove;
        var rowsToRemove = new List<LocationTransferItem>();

        foreach (var row in linkedTransferItems
                     .OrderBy(ti => ti.Item?.LocationId == primaryLocationId ? 0 : 1)
                     .ThenBy(ti => ti.Id))
        {
            if (remaining <= 0) break;

            if (row.Quantity <= remaining)
            {
                rowsToRemove.Add(row);
                remaining -= row.Quantity;
                await ReleaseUnitsAsync(row, 0, ct);
            }
            else
            {
                // Partial take: quantity 5 with 2 to remove leaves the row at 3 and keeps its first 3 units.
                row.Quantity -= (int)remaining;
                await ReleaseUnitsAsync(row, row.Quantity, ct);
                remaining = 0;
            }
        }

        if (rowsToRemove.Count > 0)
            _context.LocationTransferItems.RemoveRange(rowsToRemove);

        foreach (var transferId in linkedTransferItems.Select(ti => ti.LocationTransferLogId).Distinct())
        {
            // The database count does not see the queued removals yet, so they are subtracted.
            var left = await _context.LocationTransferItems.CountAsync(ti => ti.LocationTransferLogId == transferId, ct)
                       - rowsToRemove.Count(ti => ti.LocationTransferLogId == transferId);
            if (left > 0) continue;

            var transfer = await _context.LocationTransferLogs.FindAsync(new object[] { transferId }, ct);
            if (transfer == null) continue;
            transfer.Status = TransferStatus.Cancelled;
            transfer.IsPendingSync = true;
            transfer.Notes += "\nAutomatically cancelled due to all items being removed.";
        }
    }
}
