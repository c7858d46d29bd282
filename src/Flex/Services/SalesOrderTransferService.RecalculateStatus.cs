/*
 * Recomputes a sales order's status from its non-deleted items, linked transfers, shipments and
 * invoices, moving it along Pending, Picking, Packed, Shipped, Delivered and Complete. It relies
 * on the shared _context and saves only when the status changes. It then calls
 * UpdateFulfillmentStatusAsync.
 */
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Flex.Services
{
    public partial class SalesOrderTransferService : ISalesOrderTransferService
    {
        /// <summary>
        /// Returns an empty string when no order has this id; otherwise it returns the computed or
        /// unchanged status.
        /// </summary>
        public async Task<string> RecalculateSalesOrderStatusAsync(int salesOrderId)
        {
            // The filtered Include loads only non-deleted items, so every later item check ignores
            // deleted lines.
            var salesOrder = await _context.SalesOrders
                .Include(so => so.Items.Where(i => !i.IsDeleted))
                .FirstOrDefaultAsync(so => so.Id == salesOrderId);

            if (salesOrder == null)
                return "";

            // Cancelled and Complete are returned as they are, with no save and no
            // UpdateFulfillmentStatusAsync call.
            if (salesOrder.Status == "Cancelled" || salesOrder.Status == "Complete")
                return salesOrder.Status;

            var transfers = await _context.SalesOrderTransfers
                .Where(st => st.SalesOrderId == salesOrderId)
                .Include(st => st.Transfer)
                .ToListAsync();

            // Links whose Transfer is missing, Cancelled or Failed are dropped; if none remain,
            // the order becomes Pending.
            var activeTransfers = transfers
                .Where(st => st.Transfer != null
                    && st.Transfer.Status != TransferStatus.Cancelled
                    && st.Transfer.Status != TransferStatus.Failed)
                .ToList();

            bool allPicked = false;
            if (salesOrder.Items.Any())
            {
                foreach (var item in salesOrder.Items)
                {
                    // Sums transfer-item quantities for this line over logs that are not Cancelled
                    // or Failed, one query per item. For example, 5 ordered against 3 + 1
                    // delivered sets the flag and stops the loop.
                    var delivered = await _context.LocationTransferItems
                        .Join(_context.LocationTransferLogs,
                              ti => ti.LocationTransferLogId,
                              tl => tl.Id,
                              (ti, tl) => new { ti, tl })
                        .Where(x => x.ti.SalesOrderItemId == item.Id
                                 && x.tl.Status != TransferStatus.Cancelled
                                 && x.tl.Status != TransferStatus.Failed)
                        .SumAsync(x => x.ti.Quantity);

                    if (item.QuantityOrdered > delivered)
                    {
                        allPicked = true;
                        break;
                    }
                }
            }

            string newStatus;
            // Pending is chosen when no active transfer exists or any line is delivered short.
            if (!activeTransfers.Any() || allPicked)
            {
                newStatus = "Pending";
            }
            else if (activeTransfers.Any(st => st.Transfer.Status == TransferStatus.Pending) ||
                     !salesOrder.Items.All(i => i.QuantityPicked >= i.QuantityOrdered))
            {
                newStatus = "Picking";
            }
            else
            {
                bool shouldBePacked = true;
                // Each non-completed transfer needs a shipment record or ShippedWithoutTracking;
                // the first one lacking both gives Packed.
                foreach (var st in activeTransfers)
                {
                    if (st.Transfer.Status != TransferStatus.Completed)
                    {
                        var hasShipment = await _context.SalesOrderShipments
                            .AnyAsync(s => s.TransferId == st.TransferId);

                        if (!hasShipment && !st.ShippedWithoutTracking)
                        {
                            shouldBePacked = false;
                            break;
                        }
                    }
                }

                if (!shouldBePacked)
                {
                    newStatus = "Packed";
                }
                else if (activeTransfers.All(st => st.Transfer.Status == TransferStatus.Completed))
                {
                    newStatus = "Delivered";
                }
                else
                {
                     newStatus = "Shipped";
                }
            }

            if (newStatus == "Delivered")
            {
                // Complete needs at least one invoice, every invoice fully paid, and invoice
                // totals at least SubTotal + TaxAmount + ShippingCost. For example, 100 + 8 + 5
                // needs totals of at least 113.
                var invoices = await _context.Invoices
                    .Where(i => i.SalesOrderId == salesOrderId)
                    .ToListAsync();
                if (invoices.Any())
                {
                    var totalInvoiced = invoices.Sum(i => i.Total);
                    if (invoices.All(i => i.AmountPaid >= i.Total) && totalInvoiced >= (salesOrder.SubTotal + salesOrder.TaxAmount + salesOrder.ShippingCost))
                    {
                        newStatus = "Complete";
                        salesOrder.PaymentStatus = "Paid";
                    }
                }
            }

            // Because Complete returned early, reaching Complete always differs from the stored
            // status, so PaymentStatus is saved too.
            if (salesOrder.Status != newStatus)
            {
                salesOrder.Status = newStatus;
                salesOrder.UpdatedDate = DateTime.UtcNow;
                salesOrder.IsPendingSync = true;
                await _context.SaveChangesAsync();
            }

            // Runs whether or not the status changed.
            await UpdateFulfillmentStatusAsync(salesOrderId);

            return newStatus;
        }
    }
}
