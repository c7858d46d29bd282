using Flex.Data;
using Flex.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Flex.Controllers
{
    public partial class SalesOrdersController : Controller
    {
        /// <summary>
        /// Changes are only staged on the context and nothing is saved here, so the caller must
        /// call SaveChanges for them to take effect.
        /// </summary>
        public async Task RemoveItemsFromMovesBySalesOrderItemId(int salesOrderItemId, decimal quantityToRemove)
        {
            // Get all active transfer items linked to this sales order item
            // Only from transfers that are NOT completed, cancelled, or short
            var activeMoves = await _context.LocationTransferItems
                .Join(_context.LocationTransferLogs,
                    ti => ti.LocationTransferLogId,
                    tl => tl.Id,
                    (ti, tl) => new { ti, tl })
                .Where(x => x.ti.SalesOrderItemId == salesOrderItemId &&
                           x.tl.Status != TransferStatus.Completed &&
                           x.tl.Status != TransferStatus.Cancelled &&
                           x.tl.Status != TransferStatus.Failed)
                .Select(x => x.ti)
                .Include(ti => ti.Item)
                .ThenInclude(i => i.Location)
                .ToListAsync();

            var salesOrderId = await _context.SalesOrderItems
                .Where(soi => soi.Id == salesOrderItemId)
                .Select(soi => soi.SalesOrderId)
                .FirstOrDefaultAsync();

            // Get the source location for this sales order (Priority 1 - Pick List)
            var primaryLocationId = await _context.SalesOrderSourceLocations
                .Where(sl => sl.SalesOrderId == salesOrderId && sl.Priority == 1)
                .Select(sl => sl.LocationId)
                .FirstOrDefaultAsync();

            // Group by transfer to get all items in each transfer
            var itemsByTransfer = activeMoves.GroupBy(ti => ti.LocationTransferLogId).ToList();

            // Calculate total item count per transfer
            var transferItemCounts = new Dictionary<int, int>();
            foreach (var group in itemsByTransfer)
            {
                var count = await _context.LocationTransferItems
                    .CountAsync(ti => ti.LocationTransferLogId == group.Key);
                transferItemCounts[group.Key] = count;
            }

            // Remove quantity from transfers, starting with smallest items
            var remainingToRemove = quantityToRemove;
            var itemsToRemove = new List<LocationTransferItem>();
            var itemsToUpdate = new List<LocationTransferItem>();

            // Smallest lines go first, with Id breaking ties so the order is repeatable. For
            // example, with lines of 2, 5 and 10 and 6 to remove, the 2 line is removed, leaving
            // 4, and the 5 line is reduced to 1.
            foreach (var moveItem in activeMoves.OrderBy(ti => ti.Quantity).ThenBy(ti => ti.Id))
            {
                // A zero or negative quantity to remove changes nothing. The loop also stops as
                // soon as the requested amount is covered.
                if (remainingToRemove <= 0) break;

                // A line that is no larger than the amount still owed is deleted whole rather than
                // left at zero.
                if (moveItem.Quantity <= remainingToRemove)
                {
                    // Remove entire item line
                    itemsToRemove.Add(moveItem);
                    remainingToRemove -= moveItem.Quantity;

                    // Clear ActiveTransferId on the Item
                    if (moveItem.Item != null)
                    {
                        // The item is no longer moving on this transfer, so its link to the
                        // transfer is cleared.
                        moveItem.Item.ActiveTransferId = null;
                        _context.Items.Update(moveItem.Item);
                    }
                }
                else
                {
                    // Reduce quantity on this item line
                    moveItem.Quantity -= (int)remainingToRemove;
                    itemsToUpdate.Add(moveItem);
                    remainingToRemove = 0;
                }
            }

            // Remove items
            if (itemsToRemove.Any())
            {
                _context.LocationTransferItems.RemoveRange(itemsToRemove);
            }

            // Update remaining items
            if (itemsToUpdate.Any())
            {
                _context.LocationTransferItems.UpdateRange(itemsToUpdate);
            }

            // Check which transfers are now empty and cancel them
            var affectedTransferIds = activeMoves.Select(ti => ti.LocationTransferLogId).Distinct();
            foreach (var transferId in affectedTransferIds)
            {
                // CountAsync reads the database, where the staged removals have not been applied
                // yet. Those pending removals are therefore subtracted so the count reflects what
                // will remain after saving.
                var remainingItems = await _context.LocationTransferItems
                    .CountAsync(ti => ti.LocationTransferLogId == transferId)
                    - itemsToRemove.Count(ti => ti.LocationTransferLogId == transferId);

                // Reduced lines still count as items, so only transfers whose every line was
                // removed are cancelled.
                if (remainingItems == 0)
                {
                    // Cancel this transfer as it has no more items
                    var transfer = await _context.LocationTransferLogs.FindAsync(transferId);
                    if (transfer != null)
                    {
                        transfer.Status = TransferStatus.Cancelled;
                        // The transfer is marked for sync so the cancellation gets propagated.
                        transfer.IsPendingSync = true;
                        // The note is appended, so any existing notes are kept.
                        transfer.Notes += $"\nAutomatically cancelled due to all items being removed.";
                        _context.LocationTransferLogs.Update(transfer);
                    }
                }
            }
        }
    }
}
