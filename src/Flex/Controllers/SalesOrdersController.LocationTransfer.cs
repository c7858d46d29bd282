using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Flex.Models;

namespace Flex.Controllers
{
    public partial class SalesOrdersController : Controller
    {
        /// <summary>
        /// Adds stock for the line to the order's open transfer. Nothing here calls SaveChanges, so
        /// the new transfer lines and item reservations are written only when the caller saves the
        /// context.
        /// </summary>
        private async Task CreateLocationTransferAsync(SalesOrderItem salesOrderItem, decimal quantityToAdd)
        {
            // Find or create active location transfer for this sales order
            var activeTransfer = await _context.LocationTransferLogs
                .Include(t => t.TransferItems)
                .FirstOrDefaultAsync(t => t.SalesOrderId == salesOrderItem.SalesOrderId && 
                                         t.Status != (TransferStatus.Completed) && 
                                         t.Status != (TransferStatus.Cancelled) && 
                                         t.Status != (TransferStatus.Failed));

            // When no open transfer exists, the service builds one and quantityToAdd is not used.
            // No items are added in this call.
            if (activeTransfer == null)
            {
                // Auto-create transfer using the service
                var transferService = HttpContext.RequestServices.GetService<Services.ISalesOrderTransferService>();
                // The service is resolved optionally. If it is not registered, nothing is created
                // and the method returns quietly.
                if (transferService != null)
                {
                    // Check if sales order has priority source locations
                    var salesOrder = await _context.SalesOrders
                        .Include(so => so.SourceLocations)
                        .ThenInclude(sl => sl.Location)
                        .FirstOrDefaultAsync(so => so.Id == salesOrderItem.SalesOrderId);

                    // An order with no source locations gets no auto-created transfer.
                    if (salesOrder != null && salesOrder.SourceLocations.Any())
                    {
                        // Create transfer using priority source locations
                        var user = await _userManager.GetUserAsync(User);
                        await transferService.CreateTransferForSalesOrderAsync(salesOrder.Id, user!.Id);
                    }
                }
            }
            else
            {
                // Find available items to add to transfer using ItemTemplateId
                // First, check if sales order has priority source locations
                var sourceLocationIds = await _context.SalesOrderSourceLocations
                    .Where(sl => sl.SalesOrderId == salesOrderItem.SalesOrderId)
                    .OrderBy(sl => sl.Priority)
                    .Select(sl => sl.LocationId)
                    .ToListAsync();

                List<int> allLocationIds = new List<int>();
                // With no source locations, allLocationIds stays empty, so no items match and no
                // transfer lines are added.
                if (sourceLocationIds.Any())
                {
                    // Filter items by priority source locations and their children
                    foreach (var locationId in sourceLocationIds)
                    {
                        // Child lists are appended in source-priority order. Overlapping
                        // hierarchies may add an id twice, which only affects the Contains check
                        // below.
                        var childLocationIds = await GetAllChildLocationIds(locationId);
                        allLocationIds.AddRange(childLocationIds);
                    }
                }

                // Get bundle IDs of items already in the transfer
                var partialBundleIds = await _context.LocationTransferItems
                    .Join(_context.Items,
                        ti => ti.ItemId,
                        i => i.Id,
                        (ti, i) => new { ti, i })
                    .Where(x => x.ti.LocationTransferLogId == activeTransfer.Id && x.i.BundleId != null)
                    .Select(x => x.i.BundleId)
                    .Distinct()
                    .ToListAsync();

                // A null LocationId is compared as 0. Reserved and deleted items are excluded, so
                // an item already in a transfer is never picked again.
                var availableItems = await _context.Items
                    .Where(i => i.TemplateId == salesOrderItem.ItemTemplateId && 
                               (allLocationIds.Contains(i.LocationId ?? 0)) &&
                               i.ActiveTransferId == null &&
                               !i.IsDeleted)
                    .ToListAsync();

                // Update transfer item quantity by grouping available items
                // First, get the primary location (first source location)
                int primaryLocationId = sourceLocationIds.FirstOrDefault();
                // primaryLocationId is 0 when there are no source locations. It then matches no
                // real location and the child list is empty.
                List<int> primaryLocationChildIds = primaryLocationId > 0 
                    ? (await GetAllChildLocationIds(primaryLocationId)) 
                    : new List<int>();
                
                // Select quantity available starting with primary location and then its child locations
                // Prioritize: primary location items first, then child location items, preferring non-bundled items
                var itemsToGroup = availableItems
                    .OrderBy(i => i.LocationId == primaryLocationId ? 0 : (primaryLocationChildIds.Contains(i.LocationId ?? 0) ? 1 : 2)) // Primary location first (0), then child locations (1), then others (2)
                    .ThenBy(i => primaryLocationChildIds.IndexOf(i.LocationId ?? 0)) // Within child locations, order by their index in the child list
                    .ThenBy(i => i.BundleId.HasValue ? 1 : 0) // Prefer non-bundled items within each location
                    .Take((int)Math.Ceiling(quantityToAdd)) // Select up to quantityToAdd items
                    .ToList();
                
                // Each location gets one transfer line. Because GroupBy keeps first-appearance
                // order, lines follow the priority sort above. Fractional quantities round up: 2.5
                // takes up to 3 items.
                var groupedByLocation = itemsToGroup
                    .GroupBy(i => i.LocationId ?? 0)
                    .ToList();

                var itemTemplateSyncId = await _context.ItemTemplates
                    .Where(t => t.Id == salesOrderItem.ItemTemplateId)
                    .Select(t => t.SyncId)
                    .FirstOrDefaultAsync();

                foreach (var group in groupedByLocation)
                {
                    var groupItems = group.ToList();
                    var groupedItemIds = groupItems.Select(i => i.Id).ToList();
                    var groupedItemIdsString = string.Join(",", groupedItemIds);
                    // The group always has at least one item, because GroupBy yields no empty
                    // groups. ItemId holds the first item as the line's representative, and
                    // GroupedItemIds lists every member, e.g. "12,15,18" for Quantity 3.
                    var firstItem = groupItems.First();
                    var groupQuantity = groupItems.Count;

                    var newTransferItem = new LocationTransferItem
                    {
                        LocationTransferLogId = activeTransfer.Id,
                        ItemId = firstItem.Id,
                        ItemTemplateId = firstItem.TemplateId ?? salesOrderItem.ItemTemplateId,
                        ItemTemplateSyncId = itemTemplateSyncId,
                        Quantity = groupQuantity,
                        GroupedItemIds = groupedItemIdsString,
                        SalesOrderItemId = salesOrderItem.Id,
                        DestinationLocationId = activeTransfer.DestinationLocationId,
                        Status = TransferItemStatus.Pending
                    };

                    _context.LocationTransferItems.Add(newTransferItem);

                    // Mark all items in this group as in transfer
                    foreach (var item in groupItems)
                    {
                        // Setting ActiveTransferId reserves the item. The availability filter
                        // skips reserved items, which keeps later calls from double-allocating
                        // them once the context is saved.
                        item.ActiveTransferId = activeTransfer.Id;
                        _context.Items.Update(item);
                    }
                }
            }
        }
    }
}
