/*
 * Handles sales-order fulfillment: it trims transfer items when an ordered quantity drops, cancels
 * transfers left empty, records picks by barcode scan, single click or pick-all, and builds order
 * numbers. RemoveQuantityFromTransferForSalesOrder deletes LocationTransferItems and clears each
 * freed item's ActiveTransferId. CancelEmptyTransfersForSalesOrderAsync then marks open transfers
 * with no items as Cancelled, so it must run after the removal has been saved. The pick endpoints
 * read the OrganizationId claim and scope their queries to it. They raise QuantityPicked, save,
 * and report whether every line of the order is now fully picked. All methods share the _context
 * DbContext, and each saves its own changes.
 */
using System.IO.Compression;
using System.Text.Json;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Flex.ViewModels;

namespace Flex.Controllers
{
    public partial class SalesOrdersController : Controller
    {
        /// <summary>
        /// Removes a specific quantity of a template from transfers associated with a sales order.
        /// Optimized for removal:
        /// 1. Other Locations > 2. Other Bundles > 3. Primary Location > 4. Primary Bundle
        /// </summary>
        private async Task RemoveQuantityFromTransferForSalesOrder(int salesOrderId, int templateId, int quantityToRemove)
        {
            // A zero or negative quantity returns at once, so nothing is queried or saved.
            if (quantityToRemove <= 0) return;

            // Get all active transfers associated with this sales order
            var salesOrderTransfers = await _context.LocationTransferLogs
                .Where(t => t.SalesOrderId == salesOrderId &&
                           t.Status != TransferStatus.Completed &&
                           t.Status != TransferStatus.Cancelled &&
                           t.Status != TransferStatus.Delivered)
                .Include(t => t.TransferItems)
                    .ThenInclude(ti => ti.Item)
                .ToListAsync();

            // Only transfers not Completed, Cancelled or Delivered are open to trimming; with
            // none, the method returns before SaveChangesAsync.
            if (!salesOrderTransfers.Any()) return;

            // This counter is shared across all transfers, so units taken from an earlier transfer
            // reduce what later ones lose. Example: removing 5 where two transfers hold 3 and 4
            // matching items takes 3 from the first and 2 from the second.
            int remainingToRemove = quantityToRemove;

            foreach (var transfer in salesOrderTransfers)
            {
                if (remainingToRemove <= 0) break;

                // Get matching transfer items once
                var transferItemsToRemove = transfer.TransferItems
                    .Where(ti => ti.Item?.TemplateId == templateId)
                    .ToList();

                // A transfer item whose Item is null never matches, because the null-conditional
                // compares null with templateId.
                if (!transferItemsToRemove.Any()) continue;

                // Optimized Logic for Removal:
                // Remove from Other Locations FIRST (priority 1)
                // Remove from Other Bundles SECOND (priority 2)
                // Remove from Primary Location THIRD (priority 3)
                // Remove from Primary Bundle LAST (priority 4)

                // Determine source location priorities
                var sourceLocations = await _context.SalesOrderSourceLocations
                    .Where(sl => sl.SalesOrderId == salesOrderId)
                    .OrderBy(sl => sl.Priority)
                    .Select(sl => sl.LocationId)
                    .ToListAsync();

                // Source locations are ordered by Priority, so the first is the primary. With no
                // source locations FirstOrDefault gives 0, and the child list below stays empty.
                // This query runs once per transfer and returns the same list each time.
                var primaryLocationId = sourceLocations.FirstOrDefault();
                // GetAllChildLocationIds includes the primary itself plus every descendant, so
                // items stored anywhere under the primary location count as primary.
                var primaryLocationChildIds = primaryLocationId > 0 ?
                    await GetAllChildLocationIds(primaryLocationId) :
                    new List<int>();

                // Sort transfer items for removal priority
                var sortedItemsForRemoval = transferItemsToRemove
                    .OrderByDescending(ti => {
                        // A null LocationId becomes 0 for the Contains check, so it matches only
                        // if 0 is in the child list.
                        bool isPrimaryLocation = ti.Item.LocationId == primaryLocationId || 
                                                primaryLocationChildIds.Contains(ti.Item.LocationId ?? 0);
                        bool isBundle = ti.Item.BundleId != null;

                        // OrderByDescending removes higher scores first: a loose item elsewhere
                        // scores 3, a bundled item elsewhere 2, a loose primary item 1 and a
                        // bundled primary item 0. Example: a loose item at a secondary site goes
                        // before a bundled item at the primary site. Ties go to the higher
                        // transfer-item Id.
                        if (!isPrimaryLocation && !isBundle) return 3;  // Remove other locations first
                        if (!isPrimaryLocation && isBundle) return 2;
                        if (isPrimaryLocation && !isBundle) return 1;
                        return 0;  // Keep primary bundles longest
                    })
                    .ThenByDescending(ti => ti.Id) // Deterministic tie-breaker
                    .ToList();

                // The logged quantity is the smaller of what is still to remove and what this
                // transfer holds, which is how many this transfer will lose.
                _logger.LogInformation(
                    "Removing {Quantity} items of template {TemplateId} from transfer {TransferId} (out of {TotalAvailable} available) in reverse smart-selection order",
                    Math.Min(remainingToRemove, sortedItemsForRemoval.Count),
                    templateId,
                    transfer.Id,
                    sortedItemsForRemoval.Count);

                // Remove items until we reach the desired quantity
                foreach (var transferItem in sortedItemsForRemoval)
                {
                    // Once the requested count is reached, the rest of this transfer's matching
                    // items stay in place.
                    if (remainingToRemove <= 0) break;

                    // Reset ActiveTransferId
                    if (transferItem.Item != null)
                    {
                        // Clearing ActiveTransferId frees the item for other transfers. Update
                        // marks it modified so the final SaveChangesAsync writes it along with the
                        // deletion.
                        transferItem.Item.ActiveTransferId = null;
                        _context.Items.Update(transferItem.Item);
                    }

                    // Remove transfer item
                    _context.LocationTransferItems.Remove(transferItem);

                    _logger.LogDebug(
                        "Removed transfer item {TransferItemId} (Item {ItemId}, Template {TemplateId}) from transfer {TransferId}",
                        transferItem.Id,
                        transferItem.ItemId,
                        templateId,
                        transfer.Id);

                    // Each transfer item counts as one unit here.
                    remainingToRemove--;
                }
            }

            // Save all changes across all transfers at once
            await _context.SaveChangesAsync();

            // A nonzero Remaining means the open transfers held fewer matching items than
            // requested. The method reports this only through the log.
            _logger.LogInformation(
                "Completed quantity removal for template {TemplateId} from sales order {SalesOrderId}. Requested: {RequestedQty}, Remaining: {RemainingQty}",
                templateId,
                salesOrderId,
                quantityToRemove,
                remainingToRemove);
        }

        /// <summary>
        /// Recursively gets all child location IDs for a given location
        /// </summary>
        private async Task<List<int>> GetAllChildLocationIds(int locationId)
        {
            // Depth-first walk that starts with the location itself and issues one query per
            // location in the subtree. Example: location 1 with children 2 and 3, where 2 has
            // child 4, yields [1, 2, 4, 3].
            var result = new List<int> { locationId };
            var children = await _context.Locations
                .Where(l => l.ParentLocationId == locationId)
                .Select(l => l.Id)
                .ToListAsync();

            foreach (var childId in children)
            {
                var grandChildren = await GetAllChildLocationIds(childId);
                result.AddRange(grandChildren);
            }

            return result;
        }

        /// <summary>
        /// Cancels transfers associated with a sales order that have no remaining items
        /// after a quantity adjustment.
        /// </summary>
        private async Task CancelEmptyTransfersForSalesOrderAsync(int salesOrderId)
        {
            // Get all active transfers for this sales order
            var transfers = await _context.LocationTransferLogs
                .Where(t => t.SalesOrderId == salesOrderId &&
                           t.Status != TransferStatus.Completed &&
                           t.Status != TransferStatus.Cancelled &&
                           t.Status != TransferStatus.Delivered)
                .Include(t => t.TransferItems)
                .ToListAsync();

            // TransferItems were loaded by the query above, so a transfer looks empty only if its
            // items were deleted and saved before this call.
            foreach (var transfer in transfers)
            {
                // Cancel if transfer has no items remaining
                if (!transfer.TransferItems.Any())
                {
                    _logger.LogInformation(
                        "Cancelling transfer {TransferId} - no items remaining after quantity adjustment",
                        transfer.Id);

                    // Clear ActiveTransferId for any items that might have been set
                    var items = await _context.Items
                        .Where(i => i.ActiveTransferId == transfer.Id)
                        .ToListAsync();

                    // These items are tracked by the context, so setting the link to null is
                    // written by the single save at the end.
                    foreach (var item in items)
                    {
                        item.ActiveTransferId = null;
                    }

                    // Mark transfer as cancelled
                    transfer.Status = TransferStatus.Cancelled;
                    // Status changes and cleared item links are collected for every empty transfer
                    // and then saved together.
                    _context.LocationTransferLogs.Update(transfer);
                }
            }

            // Runs even when no transfer was cancelled; with no changes the save writes nothing.
            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Handles physical scanning to pick items for fulfillment
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> Fulfill(int id)
        {
            // The OrganizationId claim scopes every query below. A missing claim gives 401, and
            // int.Parse throws if the claim is not numeric.
            var organizationIdClaim = User.FindFirst("OrganizationId")?.Value;
            if (string.IsNullOrEmpty(organizationIdClaim))
            {
                return Unauthorized();
            }
            int organizationId = int.Parse(organizationIdClaim);

            // Barcodes are loaded for both the item instance and its template so PrimaryBarcode
            // can fall back from one to the other.
            var salesOrder = await _context.SalesOrders
                .Include(so => so.Customer)
                .Include(so => so.Items)
                    .ThenInclude(soi => soi.Item)
                        .ThenInclude(i => i.Barcodes)
                .Include(so => so.Items)
                    .ThenInclude(soi => soi.ItemTemplate)
                        .ThenInclude(it => it.Barcodes)
                .FirstOrDefaultAsync(so => so.Id == id && so.OrganizationId == organizationId);

            // Because the lookup also filters on OrganizationId, another organization's order id
            // yields 404.
            if (salesOrder == null)
            {
                return NotFound();
            }

            // The (int) casts drop any fractional part of the stored quantities for display.
            var viewModel = new FulfillSalesOrderViewModel
            {
                SalesOrderId = salesOrder.Id,
                OrderNumber = salesOrder.OrderNumber,
                CustomerName = salesOrder.Customer.Name,
                Items = salesOrder.Items.Select(soi => new FulfillmentItemViewModel
                {
                    SalesOrderItemId = soi.Id,
                    ItemId = soi.ItemId,
                    ItemTemplateId = soi.ItemTemplateId,
                            ItemName = soi.Description,
                    PrimaryBarcode = soi.Item?.PrimaryBarcode ?? soi.ItemTemplate?.PrimaryBarcode,
                    QuantityOrdered = (int)soi.QuantityOrdered,
                    QuantityPicked = (int)soi.QuantityPicked,
                    UnitPrice = soi.UnitPrice
                }).ToList()
            };

            return View(viewModel);
        }

        /// <summary>
        /// Scans a barcode to pick an item for fulfillment
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> ScanBarcode(int salesOrderId, string barcode)
        {
            var organizationIdClaim = User.FindFirst("OrganizationId")?.Value;
            if (string.IsNullOrEmpty(organizationIdClaim))
            {
                return Unauthorized();
            }
            int organizationId = int.Parse(organizationIdClaim);

            // Find any item regardless of status - barcodes should be unique per item
            var item = await _barcodeService.FindItemByBarcodeValueAsync(barcode, organizationId);

            string itemName = "";

            SalesOrderItem? orderItem;
            // The line is matched on the exact ItemId, so a scanned instance counts only against a
            // line that names that instance.
            if (item != null)
            {
                // Found an item instance with this barcode (bundled or not)
                orderItem = await _context.SalesOrderItems
                    .FirstOrDefaultAsync(soi => 
                        soi.SalesOrderId == salesOrderId && 
                        soi.ItemId == item.Id &&
                        soi.SalesOrder.OrganizationId == organizationId);
                
                itemName = item.Name;
            }
            else
            {
                // Barcode doesn't match any item instance, try template barcode
                var templateBarcode = await _context.ItemTemplateBarcodes
                    .Where(itb => itb.BarcodeValue == barcode && itb.OrganizationId == organizationId)
                    .Include(itb => itb.ItemTemplate)
                    .FirstOrDefaultAsync();

                // The JSON status values used across these endpoints are error, warning, success
                // and complete.
                if (templateBarcode == null)
                {
                    return Json(new { success = false, message = $"No item or template found with barcode: {barcode}", status = "error" });
                }

                // Lines are matched by template, and FirstOrDefault has no ordering. If several
                // lines share the template, the one the database returns first is picked.
                orderItem = await _context.SalesOrderItems
                    .FirstOrDefaultAsync(soi => 
                        soi.SalesOrderId == salesOrderId && 
                        soi.ItemTemplateId == templateBarcode.ItemTemplateId &&
                        soi.SalesOrder.OrganizationId == organizationId);
                
                itemName = templateBarcode.ItemTemplate.Name;
            }

            if (orderItem == null)
            {
                return Json(new { success = false, message = $"Item '{itemName}' is not part of this sales order", status = "error" });
            }

            // This guard keeps scans from pushing picked above ordered. The message shows the
            // ordered quantity on both sides, since picked has already reached it.
            if (orderItem.QuantityPicked >= orderItem.QuantityOrdered)
            {
                return Json(new { success = false, message = $"Item '{itemName}' is already fully picked ({orderItem.QuantityOrdered}/{orderItem.QuantityOrdered})", status = "warning" });
            }

            // Update picked quantity
            orderItem.QuantityPicked += 1; // Always 1 when scanning a barcode
            // The save happens first so the follow-up query reads the updated quantity.
            await _context.SaveChangesAsync();

            var allItems = await _context.SalesOrderItems
                .Where(soi => soi.SalesOrderId == salesOrderId)
                .ToListAsync();

            // The order is complete only when every line is fully picked. Example: lines at 2/2
            // and 1/3 give false.
            bool orderComplete = allItems.All(soi => soi.QuantityPicked >= soi.QuantityOrdered);

            return Json(new
            {
                success = true,
                itemName = itemName,
                quantityPicked = orderItem.QuantityPicked,
                quantityOrdered = orderItem.QuantityOrdered,
                orderComplete = orderComplete,
                status = orderComplete ? "complete" : "success"
            });
        }

        /// <summary>
        /// Manually picks an item without barcode scan (one-click option)
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> ManualPickItem(int salesOrderId, int salesOrderItemId)
        {
            var organizationIdClaim = User.FindFirst("OrganizationId")?.Value;
            if (string.IsNullOrEmpty(organizationIdClaim))
            {
                return Unauthorized();
            }
            int organizationId = int.Parse(organizationIdClaim);

            // Find order item
            var orderItem = await _context.SalesOrderItems
                .Include(soi => soi.Item)
                .Include(soi => soi.ItemTemplate)
                .FirstOrDefaultAsync(soi => 
                    soi.SalesOrderId == salesOrderId && 
                    soi.Id == salesOrderItemId &&
                    soi.SalesOrder.OrganizationId == organizationId);

            if (orderItem == null)
            {
                return Json(new { success = false, message = "Item not found in this sales order", status = "error" });
            }

            // Same guard as in ScanBarcode: a fully picked line is reported as a warning and left
            // unchanged.
            if (orderItem.QuantityPicked >= orderItem.QuantityOrdered)
            {
                var itemName = orderItem.Item?.Name ?? orderItem.ItemTemplate?.Name ?? "Item";
                return Json(new { success = false, message = $"Item '{itemName}' is already fully picked ({orderItem.QuantityOrdered}/{orderItem.QuantityOrdered})", status = "warning" });
            }

            // Update picked quantity
            orderItem.QuantityPicked += 1;
            await _context.SaveChangesAsync();

            var allItems = await _context.SalesOrderItems
                .Where(soi => soi.SalesOrderId == salesOrderId)
                .ToListAsync();
            // Completion is recomputed from the saved state of every line in the order.
            bool orderComplete = allItems.All(soi => soi.QuantityPicked >= soi.QuantityOrdered);

            var itemDisplayName = orderItem.Item?.Name ?? orderItem.ItemTemplate?.Name ?? "Item";

            return Json(new
            {
                success = true,
                itemName = itemDisplayName,
                quantityPicked = orderItem.QuantityPicked,
                quantityOrdered = orderItem.QuantityOrdered,
                orderComplete = orderComplete,
                status = orderComplete ? "complete" : "success",
                salesOrderItemId = salesOrderItemId
            });
        }

        /// <summary>
        /// Picks all remaining items in the sales order (one-click fulfillment)
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> PickAllItems(int salesOrderId)
        {
            var organizationIdClaim = User.FindFirst("OrganizationId")?.Value;
            if (string.IsNullOrEmpty(organizationIdClaim))
            {
                return Unauthorized();
            }
            int organizationId = int.Parse(organizationIdClaim);

            // Find sales order
            var salesOrder = await _context.SalesOrders
                .FirstOrDefaultAsync(so => so.Id == salesOrderId && so.OrganizationId == organizationId);

            if (salesOrder == null)
            {
                return Json(new { success = false, message = "Sales order not found", status = "error" });
            }

            // Find all order items
            var orderItems = await _context.SalesOrderItems
                .Where(soi => soi.SalesOrderId == salesOrderId)
                .ToListAsync();

            if (!orderItems.Any())
            {
                return Json(new { success = false, message = "No items found in this sales order", status = "error" });
            }

            // Set all items to fully picked
            int itemsUpdated = 0;
            decimal totalQuantityPicked = 0;
            foreach (var item in orderItems)
            {
                // Only lines short of their ordered quantity change; lines already at or above it
                // are left as they are. Example: ordered 5 and picked 2 gives a difference of 3,
                // and picked becomes 5.
                if (item.QuantityPicked < item.QuantityOrdered)
                {
                    decimal difference = item.QuantityOrdered - item.QuantityPicked;
                    item.QuantityPicked = item.QuantityOrdered;
                    itemsUpdated++;
                    totalQuantityPicked += difference;
                }
            }

            // When nothing needed picking, it returns success with a warning status and saves
            // nothing.
            if (itemsUpdated == 0)
            {
                return Json(new { success = true, message = "All items were already fully picked", status = "warning" });
            }

            await _context.SaveChangesAsync();

            // orderComplete is set to true without re-querying, since after the loop every line
            // has picked at least ordered.
            return Json(new
            {
                success = true,
                message = $"✓ Picked all items ({itemsUpdated} items, {totalQuantityPicked} total quantity)",
                itemsUpdated = itemsUpdated,
                totalQuantityPicked = totalQuantityPicked,
                orderComplete = true,
                status = "complete"
            });
        }

        /// <summary>
        /// Builds SO-{local date}-NNNN, numbered per organization per day. It takes the highest
        /// existing number with today's prefix by string order and adds one. Example: a last suffix
        /// of 0007 gives 0008.
        /// </summary>
        private async Task<string> GenerateOrderNumber(int organizationId)
        {
            // DateTime.Now uses the server's local clock, so the day boundary follows server time.
            string prefix = $"SO-{DateTime.Now:yyyyMMdd}-";
            
            var lastOrderNumber = await _context.SalesOrders
                .Where(so => so.OrganizationId == organizationId && so.OrderNumber.StartsWith(prefix))
                .OrderByDescending(so => so.OrderNumber)
                .Select(so => so.OrderNumber)
                .FirstOrDefaultAsync();

            int nextNumber = 1;
            if (lastOrderNumber != null)
            {
                string numberPart = lastOrderNumber[prefix.Length..];
                // If the suffix does not parse as an integer, numbering restarts at 1.
                if (int.TryParse(numberPart, out int lastNum))
                {
                    nextNumber = lastNum + 1;
                }
            }

            // D4 pads to four digits, for example 8 becomes 0008.
            return $"{prefix}{nextNumber:D4}";
        }

        /// <summary>
        /// Checks existence by Id alone with a synchronous query, without an organization filter.
        /// </summary>
        private bool SalesOrderExists(int id)
        {
            return _context.SalesOrders.Any(e => e.Id == id);
        }
    }
}
