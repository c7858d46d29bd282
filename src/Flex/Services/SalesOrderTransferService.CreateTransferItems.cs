/*
 * Builds the line items of a location transfer for a sales order and reserves the inventory behind
 * them. For each order item it takes the quantity ordered, minus the quantity picked, minus what
 * is already on transfers that are neither completed nor cancelled. It then asks
 * FindMatchingInventoryItemsAsync for stock in the source locations. Found items that have a
 * template are grouped into one transfer row per template and source location. Items without a
 * template get one row each. Every chosen item gets the transfer's Id in ActiveTransferId. New
 * rows and item changes are only added to the context and are not saved in this method.
 */
using Flex.Models;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services
{
    public partial class SalesOrderTransferService : ISalesOrderTransferService
    {
        /// <summary>
        /// transfer.Id is copied as a plain value into every new row and into each item's
        /// ActiveTransferId, so the log must already hold its key when this runs. sourceLocations
        /// is passed unchanged to the finder for every order item.
        /// </summary>
        private async Task CreateTransferItemsAsync(LocationTransferLog transfer, SalesOrder salesOrder, List<Location> sourceLocations)
        {
            var itemsAdded = 0;
            var reservedItemIds = new HashSet<int>(); // Track item IDs that have been reserved by previous order items
            Console.WriteLine($"CreateTransferItemsAsync - Source locations: {string.Join(", ", sourceLocations.Select(l => $"{l.Id}:{l.Name}"))}");
            Console.WriteLine($"Sales Order {salesOrder.Id} has {salesOrder.Items.Count} items");
            foreach (var orderItem in salesOrder.Items)
            {
                Console.WriteLine($"Processing order item {orderItem.Id}: {orderItem.Description}");
                Console.WriteLine($"  ItemId: {orderItem.ItemId}, ItemTemplateId: {orderItem.ItemTemplateId}");
                Console.WriteLine($"  QuantityOrdered: {orderItem.QuantityOrdered}, QuantityPicked: {orderItem.QuantityPicked}");
                
                
                // An order item with neither an ItemId nor a template has nothing to match
                // against, so it adds no rows.
                if (!orderItem.ItemTemplateId.HasValue && !orderItem.ItemId.HasValue)
                {
                    Console.WriteLine($"  WARNING: Order item has no ItemTemplateId or ItemId - skipping");
                    continue;
                }
                
                // Sum quantities already on transfers for this specific order item
                // Only exclude completed and cancelled transfers
                var existingTransferItems = await _context.LocationTransferItems
                    .Join(_context.LocationTransferLogs, 
                        ti => ti.LocationTransferLogId, 
                        tl => tl.Id, 
                        (ti, tl) => new { ti, tl })
                    .Where(x => x.ti.SalesOrderItemId == orderItem.Id && 
                               x.tl.Status != TransferStatus.Completed &&
                               x.tl.Status != TransferStatus.Cancelled)
                    .SumAsync(x => x.ti.Quantity);
                Console.WriteLine($"  Existing transfer quantity: {existingTransferItems}");
                
                // Calculate quantity for this specific location - consider picked items
                var quantityOrdered = orderItem.QuantityOrdered;
                var quantityPicked = orderItem.QuantityPicked;
                // For example, 10 ordered, 3 picked and 4 on open transfers: 7 are still needed
                // and 3 go on this transfer. If open transfers already cover the need, the result
                // is zero or negative and the order item is skipped below.
                var quantityNeeded = quantityOrdered - quantityPicked;
                
                Console.WriteLine($"  Quantity still needed: {quantityNeeded} (ordered: {orderItem.QuantityOrdered}, picked: {orderItem.QuantityPicked})");
                
                // Transfer what is still needed and not already on an open transfer
                var quantityForThisTransfer = quantityNeeded - existingTransferItems;
                Console.WriteLine($"  Existing transfer quantity: {existingTransferItems}");
                Console.WriteLine($"  Quantity to transfer in this new transfer: {quantityForThisTransfer}");
                
                // Skip if nothing remaining to transfer
                if (quantityForThisTransfer <= 0)
                {
                    Console.WriteLine($"  Item already fully transferred, skipping");
                    continue;
                }

                
                // The reserved set is passed in before this order item's finds are added to it. It
                // therefore holds only ids taken by earlier order items in this same call.
                List<(int itemId, int quantity, int locationId)> itemsForLocation = await FindMatchingInventoryItemsAsync(orderItem, sourceLocations, reservedItemIds, (double)quantityForThisTransfer);
                Console.WriteLine($"  Found {itemsForLocation.Count} inventory items");
                
                // Track all item IDs in this transfer to prevent double-booking
                foreach (var item in itemsForLocation)
                {
                    // Adding the ids after the lookup means the next order item in the loop sees
                    // these items as already taken.
                    reservedItemIds.Add(item.itemId);
                }
                // A shortfall against quantityForThisTransfer is only logged. The transfer goes
                // ahead with whatever was found.
                var totalQuantityFound = itemsForLocation.Sum(i => i.quantity);
                Console.WriteLine($"  Total quantity found: {totalQuantityFound}");
                
                if (totalQuantityFound > 0)
                {
                    Console.WriteLine($"  Created transfer for {totalQuantityFound} items (QuantityPicked will be updated during scanning)");
                    
                    // If we found less than requested, log a warning
                    if (totalQuantityFound < quantityForThisTransfer)
                    {
                        Console.WriteLine($"  Warning: Only found {totalQuantityFound} items out of {quantityForThisTransfer} requested");
                    }
                }
                else if (totalQuantityFound == 0)
                {
                    Console.WriteLine($"  Warning: No items found for this order item");
                }
                
                
                var itemIds = itemsForLocation.Select(ii => ii.itemId).ToList();
                // Reloads the template and location of each found item from the database. An id
                // the finder returned that no longer exists in Items drops out here and gets no
                // transfer row.
                var itemsForLocationWithDetails = await _context.Items
                    .Where(i => itemIds.Contains(i.Id))
                    .Select(i => new { i.Id, i.TemplateId, i.LocationId })
                    .ToListAsync();
                // ToDictionary throws if the finder returned the same item id twice.
                var quantityByItemId = itemsForLocation.ToDictionary(ii => ii.itemId, ii => ii.quantity);
                
                // Location is part of the key, so items of one template drawn from two source
                // locations become two separate transfer rows.
                var groupedItems = itemsForLocationWithDetails
                    .Where(i => i.TemplateId != null)
                    .GroupBy(i => new { i.TemplateId, i.LocationId })
                    .ToList();

                Console.WriteLine($"  Grouped into {groupedItems.Count} groups");
                // The null-forgiving Value is non-null here because the Where above drops items
                // without a template.
                var templateIds = groupedItems.Select(g => g.Key.TemplateId!.Value).Distinct().ToList();
                var templateSyncIdMap = await _context.ItemTemplates
                    .Where(t => templateIds.Contains(t.Id))
                    .ToDictionaryAsync(t => t.Id, t => t.SyncId);

                foreach (var group in groupedItems)
                {
                    var groupItemIds = group.Select(i => i.Id).ToList();
                    // Sums the found quantities of the group's items. For example, items found
                    // with 2 and 3 give a row quantity of 5. An id missing from the map would
                    // count as 1.
                    var totalQuantity = groupItemIds.Sum(id => quantityByItemId.GetValueOrDefault(id, 1));
                    var groupedItemIds = string.Join(",", groupItemIds);
                    
                    Console.WriteLine($"    Group: TemplateId={group.Key.TemplateId}, LocationId={group.Key.LocationId}, Count={groupItemIds.Count}, TotalQty={totalQuantity}");
                    Console.WriteLine($"      ItemIds in group: [{groupedItemIds}]");
                    
                    // The row names only the first item in ItemId. The full membership is kept as
                    // the comma-separated GroupedItemIds. A template with no entry in
                    // templateSyncIdMap leaves ItemTemplateSyncId null.
                    var transferItem = new LocationTransferItem
                    {
                        LocationTransferLogId = transfer.Id,
                        ItemId = groupItemIds.First(),
                        ItemTemplateId = group.Key.TemplateId,
                        ItemTemplateSyncId = templateSyncIdMap.TryGetValue(group.Key.TemplateId!.Value, out var syncId) ? syncId : null,
                        Quantity = totalQuantity,
                        GroupedItemIds = groupedItemIds,
                        SalesOrderItemId = orderItem.Id, // Link to the sales order item
                        Notes = $"For order item: {orderItem.Description} (from location ID: {group.Key.LocationId})",
                        DestinationLocationId = transfer.DestinationLocationId, // Mark as destination location item
                        Status = TransferItemStatus.Pending
                    };

                    _context.LocationTransferItems.Add(transferItem);
                    itemsAdded++;
                    
                    // Update each individual item to link to this transfer
                    foreach (var itemId in groupItemIds)
                    {
                        // FindAsync returns the tracked entity, so setting ActiveTransferId marks
                        // it modified for the next save. This costs one lookup per item.
                        var item = await _context.Items.FindAsync(itemId);
                        if (item != null)
                        {
                            item.ActiveTransferId = transfer.Id;
                        }
                    }
                }
                
                // Handle items without templates - one transfer item per item
                var itemsWithoutTemplates = itemsForLocationWithDetails
                    .Where(i => i.TemplateId == null)
                    .ToList();

                // These rows carry no template, template sync id or GroupedItemIds. Quantity falls
                // back to 1 only if the id is missing from the found-quantity map.
                foreach (var item in itemsWithoutTemplates)
                {
                    Console.WriteLine($"    Adding ungrouped item: Id={item.Id} (no template)");
                    var transferItem = new LocationTransferItem
                    {
                        LocationTransferLogId = transfer.Id,
                        ItemId = item.Id,
                        Quantity = quantityByItemId.GetValueOrDefault(item.Id, 1),
                        GroupedItemIds = null,
                        SalesOrderItemId = orderItem.Id,
                        Notes = $"For order item: {orderItem.Description} (from location ID: {item.LocationId})",
                        DestinationLocationId = transfer.DestinationLocationId,
                        Status = TransferItemStatus.Pending
                    };

                    _context.LocationTransferItems.Add(transferItem);
                    itemsAdded++;

                    // Mark the item as active in this transfer
                    var dbItem = await _context.Items.FindAsync(item.Id);
                    if (dbItem != null)
                    {
                        dbItem.ActiveTransferId = transfer.Id;
                    }
                }
            }

            // itemsAdded counts rows across all order items. Stock for a single order item is
            // therefore enough to avoid this exception, while shortfalls on the others are only
            // logged.
            if (itemsAdded == 0)
            {
                throw new SalesOrderTransferException("No items available for transfer. Please verify item availability and picked quantities.");
            }
        }
    }
}
