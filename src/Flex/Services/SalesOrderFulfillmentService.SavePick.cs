/*
 * Saves a manual pick quantity for one sales-order line while its order is in Picking status, and
 * turns the change in picked quantity into transfer work. A rise creates transfer items through
 * TriggerTransferForSaleOrderAsync. A fall removes them through
 * IntelligentlyRemoveTransferItemsAsync. Any nonzero change also queues an audit note through
 * SalesOrderPickAudit.RecordAsync, and one SaveChangesAsync then commits the line, the transfers
 * and the note together. The result returns the saved quantity and a line count for each transfer
 * on the order.
 */
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using Flex.ViewModels.SalesOrders;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services
{
    /// <summary>
    /// Sales-order fulfillment business rules.
    /// </summary>
    public sealed partial class SalesOrderFulfillmentService : ISalesOrderFulfillmentService
    {
        public async Task<SalesOrderLinePickResult> SavePickAsync(
            int salesOrderItemId, int organizationId, int? salesOrderId,
            decimal quantityPicked, ApplicationUser actor,
            CancellationToken ct = default)
        {
            // The organization filter keeps the line within the caller's organization. A null
            // salesOrderId skips the order check, so the line is matched by id and organization
            // only.
            var item = await _context.SalesOrderItems
                .Include(soi => soi.SalesOrder)
                .FirstOrDefaultAsync(soi => soi.Id == salesOrderItemId
                    && soi.SalesOrder.OrganizationId == organizationId
                    && (salesOrderId == null || soi.SalesOrderId == salesOrderId.Value), ct);
            if (item is null)
                return SalesOrderLinePickResult.Fail(SalesOrderFulfillmentOutcome.NotFound,
                    "Sales order item not found");
            if (item.SalesOrder.Status != "Picking")
                return SalesOrderLinePickResult.Fail(SalesOrderFulfillmentOutcome.Rejected,
                    "Can only save picking progress when order is in Picking status");
            // Zero is accepted and clears the pick.
            if (quantityPicked < 0)
                return SalesOrderLinePickResult.Invalid("quantityPicked", "Picked quantity cannot be negative");

            var previousPicked = item.QuantityPicked;
            // For example, if the previous pick is 5 and the new one is 3, the delta is -2 and 2
            // units of transfer items are removed. If the new pick is 8, the delta is +3 and a
            // transfer for 3 units is triggered.
            var pickDelta = quantityPicked - previousPicked;
            item.QuantityPicked = quantityPicked;
            if (pickDelta < 0)
                await IntelligentlyRemoveTransferItemsAsync(item.Id, Math.Abs(pickDelta), ct);
            else if (pickDelta > 0)
            {
                try
                {
                    await TriggerTransferForSaleOrderAsync(item, pickDelta, actor, ct);
                }
                catch (Exception ex) when (ex is SalesOrderTransferException or ArgumentException)
                {
                    _logger.LogWarning(ex, "Saving picking progress for sales order item {SalesOrderItemId} could not create a transfer", salesOrderItemId);
                    // Clearing the tracker drops every pending change in the context, including
                    // the QuantityPicked assignment above, so nothing from this call is saved.
                    _context.ChangeTracker.Clear();
                    return SalesOrderLinePickResult.Fail(SalesOrderFulfillmentOutcome.Rejected,
                        $"Error creating transfer: {ex.Message}");
                }
            }

            // A save with an unchanged quantity writes no audit note.
            if (pickDelta != 0)
                await SalesOrderPickAudit.RecordAsync(_context, item.SalesOrderId, actor, ct);
            await _context.SaveChangesAsync(ct);

            var salesOrder = item.SalesOrder;
            var transfers = await _context.SalesOrderTransfers
                .Where(sot => sot.SalesOrderId == salesOrder.Id)
                .Select(sot => new SalesOrderTransferLineCount
                {
                    TransferId = sot.TransferId,
                    ItemCount = _context.LocationTransferItems
                        .Count(lti => lti.LocationTransferLogId == sot.TransferId)
                })
                .ToListAsync();
            return new SalesOrderLinePickResult
            {
                Outcome = SalesOrderFulfillmentOutcome.Success,
                Message = "Picking progress saved",
                SalesOrderId = salesOrder.Id,
                SalesOrderItemId = item.Id,
                ItemName = item.Description,
                QuantityPicked = quantityPicked,
                QuantityOrdered = item.QuantityOrdered,
                Transfers = transfers
            };
        }
    }
}
