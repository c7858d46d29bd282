/*
 * Cancels a location transfer for the caller's organization through a POST that returns JSON with
 * success and message fields. It first checks the organization scope and that the transfer is
 * Draft or Pending. For a sales-order transfer it also requires that no shipment and no
 * shipped-without-tracking record exists. It then marks the transfer Cancelled, releases its items
 * and their bundles, lowers picked quantities on linked sales order items, returns linked job
 * items to Planned, and saves everything in one SaveChangesAsync call. Only after that save is the
 * linked sales order's status recalculated.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Flex.Models;

namespace Flex.Controllers
{
    public partial class LocationTransfersController : Controller
    {
        [HttpPost]
        public async Task<IActionResult> CancelTransfer(int id)
        {
            // The organization comes from the "OrganizationId" claim; without it the caller gets a
            // 401 rather than a JSON failure.
            var organizationId = User.FindFirst("OrganizationId")?.Value;
            if (string.IsNullOrEmpty(organizationId))
            {
                return Unauthorized();
            }

            // int.Parse throws on a non-numeric claim, and it runs before the try block, so that
            // exception is not turned into JSON.
            var orgId = int.Parse(organizationId);
            var currentUser = await _userManager.GetUserAsync(User);
            // Matching on both id and OrganizationId means another organization's transfer reads
            // as "Transfer not found". TransferItems are included because every later step walks
            // them.
            var transfer = await _context.LocationTransferLogs
                .Include(t => t.TransferItems)
                .FirstOrDefaultAsync(t => t.Id == id && t.OrganizationId == orgId);

            if (transfer == null)
            {
                return Json(new { success = false, message = "Transfer not found" });
            }

            // Check if transfer can be cancelled (only Draft or Pending)
            if (transfer.Status != TransferStatus.Draft && transfer.Status != TransferStatus.Pending)
            {
                return Json(new { success = false, message = $"Cannot cancel a {transfer.Status} transfer" });
            }

            // Check if any sales order shipments are linked to this transfer
            if (transfer.SalesOrderId != null)
            {
                // A matching shipment row, or a SalesOrderTransfer flagged ShippedWithoutTracking,
                // blocks the cancel; both checks run only when the transfer has a SalesOrderId.
                var hasShipments = await _context.SalesOrderShipments
                    .AnyAsync(s => s.TransferId == id);

                // Check if any SalesOrderTransfers in this transfer were already shipped without tracking
                var hasShippedWithoutTrackingTransfers = await _context.SalesOrderTransfers
                    .AnyAsync(st => st.TransferId == id && st.ShippedWithoutTracking);

                if (hasShipments || hasShippedWithoutTrackingTransfers)
                {
                    return Json(new { success = false, message = "Cannot cancel a transfer that has shipping information" });
                }
            }

            try
            {
                // Update transfer status
                transfer.Status = TransferStatus.Cancelled;
                transfer.IsPendingSync = true;
                // The cancel line goes after a newline so earlier notes are kept; the "g" format
                // gives a short UTC date and time.
                transfer.Notes = string.IsNullOrEmpty(transfer.Notes)
                    ? $"Cancelled by {currentUser.Email} at {DateTime.UtcNow:g}"
                    : $"{transfer.Notes}\nCancelled by {currentUser.Email} at {DateTime.UtcNow:g}";

                // Restore items and bundles to their original status
                var allItemIds = new List<int>();
                // A set, so a bundle shared by several items is loaded and reset once.
                var bundleIds = new HashSet<int>();

                foreach (var transferItem in transfer.TransferItems)
                {
                    // Gathers the ids returned by GetAllItemIdsForTransferItem for each transfer
                    // item; repeated ids do no harm because the query below matches with Contains.
                    allItemIds.AddRange(GetAllItemIdsForTransferItem(transferItem));
                }

                // Get all items in this transfer
                var items = await _context.Items
                    .Where(i => allItemIds.Contains(i.Id))
                    .ToListAsync();

                foreach (var item in items)
                {
                    // An item is released only while its active transfer is still this one, so an
                    // item already moved to another transfer keeps its state.
                    if (item.ActiveTransferId == id)
                    {
                        item.ActiveTransferId = null;
                        item.ActiveTransferSyncId = null;
                        item.IsInTransit = false;
                        item.IsPendingSync = true;
                    }
                    
                    // The bundle id is recorded for every loaded item, including ones not released
                    // above.
                    if (item.BundleId.HasValue)
                    {
                        bundleIds.Add(item.BundleId.Value);
                    }
                }

                // Restore bundles
                if (bundleIds.Any())
                {
                    var bundles = await _context.Bundles
                        .Where(b => bundleIds.Contains(b.Id))
                        .ToListAsync();

                    // These bundle fields are reset without checking the bundle's current
                    // ActiveTransferId.
                    foreach (var bundle in bundles)
                    {
                        bundle.IsInTransit = false;
                        bundle.ActiveTransferId = null;
                        bundle.IsPendingSync = true;
                    }
                }

                // Adjust QuantityPicked backward for sales order items if this transfer was linked to a sales order
                if (transfer.SalesOrderId != null)
                {
                    // Calculate the quantities to decrement from each sales order item
                    var salesOrderItemsToAdjust = transfer.TransferItems
                        .Where(ti => ti.SalesOrderItemId.HasValue)
                        .GroupBy(ti => ti.SalesOrderItemId!.Value)
                        .Select(g => new { SalesOrderItemId = g.Key, TotalQuantity = g.Sum(ti => ti.Quantity) });

                    // Transfer items for the same sales order item are summed first, so two lines
                    // of 2 and 3 become one decrement of 5.
                    foreach (var group in salesOrderItemsToAdjust)
                    {
                        var salesOrderItem = await _context.SalesOrderItems
                            .FirstOrDefaultAsync(soi => soi.Id == group.SalesOrderItemId);

                        // A sales order item that no longer exists is skipped. The decrement stops
                        // at zero: picked 3 minus a total of 5 leaves 0, not -2.
                        if (salesOrderItem != null)
                        {
                            // Decrement the picked quantity (reverse the increment from transfer creation)
                            salesOrderItem.QuantityPicked = Math.Max(0, salesOrderItem.QuantityPicked - group.TotalQuantity);
                            salesOrderItem.IsPendingSync = true;
                            _context.SalesOrderItems.Update(salesOrderItem);

                            _logger.LogInformation(
                                $"Decremented QuantityPicked for sales order item {salesOrderItem.Id} by {group.TotalQuantity} due to transfer cancellation");
                        }
                    }
                }

                // Reset JobItem back to Planned so it can be selected again for a fresh transfer
                if (transfer.JobId != null)
                {
                    // Distinct, so a job item referenced by several transfer items is loaded and
                    // reset once.
                    var jobItemIds = transfer.TransferItems
                        .Where(ti => ti.JobItemId != null)
                        .Select(ti => ti.JobItemId!.Value)
                        .Distinct()
                        .ToList();

                    if (jobItemIds.Any())
                    {
                        var jobItemsToReset = await _context.JobItems
                            .Where(ji => jobItemIds.Contains(ji.Id))
                            .ToListAsync();

                        foreach (var ji in jobItemsToReset)
                        {
                            ji.Status = JobItemStatus.Planned;
                            ji.ReservedDate = null;
                            ji.IsPendingSync = true;
                            _context.JobItems.Update(ji);
                        }
                    }
                }

                // Find the SalesOrderTransfer linked to this transfer
                var linkedSalesOrderTransfer = await _context.SalesOrderTransfers
                    .FirstOrDefaultAsync(st => st.TransferId == id);

                // The linked SalesOrderTransfer above is looked up whether or not the transfer has
                // a SalesOrderId. This single save writes the transfer, items, bundles, sales
                // order items and job items together; EF Core applies them in one transaction by
                // default.
                await _context.SaveChangesAsync();

                // Recalculate the sales order status so it no longer shows "Transferred"
                if (linkedSalesOrderTransfer != null)
                {
                    // The recalculation runs after the save, so the transfer is already stored as
                    // Cancelled when it runs. Its result is returned as salesOrderStatus. If it
                    // throws, the catch reports failure even though the cancellation is already
                    // saved.
                    var newSalesOrderStatus = await _salesOrderTransferService.RecalculateSalesOrderStatusAsync(
                        linkedSalesOrderTransfer.SalesOrderId);

                    return Json(new
                    {
                        success = true,
                        message = "Transfer cancelled successfully",
                        salesOrderStatus = newSalesOrderStatus
                    });
                }

                return Json(new { success = true, message = "Transfer cancelled successfully" });
            }
            catch (Exception ex)
            {
                // Any exception inside the try, including one from the save, is logged and
                // returned as success false together with the exception message.
                _logger.LogError(ex, $"Error cancelling transfer {id}");
                return Json(new { success = false, message = $"Error cancelling transfer: {ex.Message}" });
            }
        }
    }
}
