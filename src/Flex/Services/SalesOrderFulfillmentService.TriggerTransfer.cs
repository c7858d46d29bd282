/*
 * Attaches stock to a sales order's open transfer, or asks the transfer service to create one when
 * the order has none. It looks for a transfer on the order that isn't completed, cancelled or
 * rejected. If one exists, it picks unassigned items of the order line's template from the order's
 * source locations and their child locations. It adds one transfer row per location for the picked
 * items and stamps each item with the transfer's Id. Every change stays pending in the context,
 * because this method never calls SaveChanges.
 */
using Flex.Models;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

public sealed partial class SalesOrderFulfillmentService : ISalesOrderFulfillmentService
{
    /// <summary>
    /// Decides whether to create or fill a transfer.
    /// </summary>
    public async Task TriggerTransferForSaleOrderAsync(
        SalesOrderItem salesOrderItem,
        decimal        quantityToAdd,
        ApplicationUser actor,
        CancellationToken ct = default)
    {
        // Only the first open transfer found is used; its TransferItems are loaded with it.
        var activeTransfer = await _context.LocationTransferLogs
            .Include(t => t.TransferItems)
            .FirstOrDefaultAsync(t =>
                t.SalesOrderId == salesOrderItem.SalesOrderId
                && t.Status != TransferStatus.Completed
                && t.Status != TransferStatus.Cancelled
                && t.Status != TransferStatus.Rejected, ct);

        // When no transfer is open, quantityToAdd is not used; creation is left entirely to the
        // transfer service.
        if (activeTransfer == null)
        {
            // First time — look up sales order to get source locations
            var salesOrder = await _context.SalesOrders
                .Include(so => so.SourceLocations)
                    .ThenInclude(sl => sl.Location)
                .FirstOrDefaultAsync(so => so.Id == salesOrderItem.SalesOrderId, ct);

            // A missing order or one without source locations ends the call with no transfer and
            // no error.
            if (salesOrder != null && salesOrder.SourceLocations.Any())
                await _transfers.CreateTransferForSalesOrderAsync(salesOrder.Id, actor.Id);

            // Items are not picked in this branch, so a new transfer receives no rows from this
            // call.
            return;
        }

        // Transfer exists — try to fill it

        // Get source locations in priority order
        var sourceLocationIds = await _context.SalesOrderSourceLocations
            .Where(sl => sl.SalesOrderId == salesOrderItem.SalesOrderId)
            .OrderBy(sl => sl.Priority)
            .Select(sl => sl.LocationId)
            .ToListAsync(ct);

        // Expand to include child locations
        var allLocationIds = new List<int>();
        // Overlapping subtrees can repeat Ids, which is harmless because the list is only used
        // with Contains.
        foreach (var locId in sourceLocationIds)
            allLocationIds.AddRange(await GetAllChildLocationIdsAsync(locId, ct));

        // What's already in this transfer?
        var alreadyIn = await _context.LocationTransferItems
            .Join(_context.Items,
                  ti => ti.ItemId,
                  i  => i.Id,
                  (ti, i) => new { ti, i })
            .Where(x => x.ti.LocationTransferLogId == activeTransfer.Id
                     && x.i.BundleId != null)
            .Select(x => x.i.BundleId)
            .Distinct()
            .ToListAsync(ct);

        // Find available items by template, not yet in a transfer, in source locations
        var available = await _context.Items
            .Where(i =>
                i.TemplateId == salesOrderItem.ItemTemplateId
                && allLocationIds.Contains(i.LocationId ?? 0)
                && i.ActiveTransferId == null
                && !i.IsDeleted)
            .ToListAsync(ct);

        // Prioritise source locations by their position in the priority list
        var primaryLocationId = sourceLocationIds.FirstOrDefault();
        // With no source locations, FirstOrDefault gives 0, the list is empty, and no item ranks
        // as primary.
        var primaryChildIds   = primaryLocationId > 0
            ? await GetAllChildLocationIdsAsync(primaryLocationId, ct)
            : [];

        // Pick items: prefer primary locations, up to the quantity to add
        var picked = available
            .OrderBy(i => primaryChildIds.Contains(i.LocationId ?? 0) ? 0 : 1) // primary locations first
            .ThenBy(i => alreadyIn.Contains(i.BundleId) ? 1 : 0)
            .ThenBy(i => i.BundleId.HasValue ? 1 : 0)
            .Take((int)Math.Ceiling(quantityToAdd))
            .ToList();

        // Group picked items by location
        var itemsByLocation = picked
            .GroupBy(i => i.LocationId ?? 0)
            .ToList();

        // If the template isn't found, the SyncId is the type's default value.
        var templateSyncId = await _context.ItemTemplates
            .Where(t => t.Id == salesOrderItem.ItemTemplateId)
            .Select(t => t.SyncId)
            .FirstOrDefaultAsync(ct);

        // One transfer row per location, stamp items
        foreach (var group in itemsByLocation)
        {
            // Each group holds at least one item, so First cannot throw.
            var locationItems = group.ToList();
            // For three items 12, 15 and 19 at one location, the row's ItemId is 12, its Quantity
            // is 3 and GroupedItemIds is "12,15,19".
            var first         = locationItems.First();

            // Each row is created as InTransit, with the transfer's destination copied onto it.
            _context.LocationTransferItems.Add(new LocationTransferItem
            {
                LocationTransferLogId      = activeTransfer.Id,
                ItemId                     = first.Id,
                ItemTemplateId             = first.TemplateId ?? salesOrderItem.ItemTemplateId,
                ItemTemplateSyncId         = templateSyncId,
                Quantity                   = locationItems.Count,
                GroupedItemIds             = string.Join(",", locationItems.Select(i => i.Id)),
                SalesOrderItemId           = salesOrderItem.Id,
                DestinationLocationId      = activeTransfer.DestinationLocationId,
                Status                     = TransferItemStatus.InTransit
            });

            // Each picked item is stamped, not only the item named on the row.
            foreach (var item in locationItems)
            {
                // Setting ActiveTransferId takes the item out of later picks, because the
                // available query keeps only items where it is null.
                item.ActiveTransferId = activeTransfer.Id;
                // Update only marks the item as modified; it is written when the context is saved.
                _context.Items.Update(item);
            }
        }
    }
}
