/*
 * Handles the picking stage of a location transfer: endpoints raise or lower the picked count on
 * transfer rows, report whether every row is picked, and move a fully picked Pending transfer to
 * In Transit. Every lookup is filtered by the signed-in user's OrganizationId, so a transfer or
 * row belonging to another organization comes back as not found. The pick and unpick endpoints
 * apply the same delta to a linked SalesOrderItem, and each endpoint commits all of its changes
 * with one SaveChangesAsync at the end. MarkAsInTransit refuses while any counted row is short, so
 * the pick endpoints must run before it. Errors are caught and returned as JSON with success false
 * rather than as HTTP error codes.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Microsoft.AspNetCore.Identity;

namespace Flex.Controllers;

public partial class LocationTransfersController : Controller
{
    /// <summary>
    /// Moves a Pending transfer to InTransit once its open rows are fully picked, then flags every
    /// item and bundle reached through those rows as in transit. Nothing is saved when a check
    /// fails, because SaveChangesAsync is only reached after all checks pass.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> MarkAsInTransit(int id)
    {
        try
        {
            var user = await _userManager.GetUserAsync(User);
            
            // Rows and their Item are loaded eagerly because the error message below reads
            // ti.Item.Name; the OrganizationId filter makes another organization's transfer look
            // missing.
            var transfer = await _context.LocationTransferLogs
                .Include(t => t.TransferItems)
                    .ThenInclude(ti => ti.Item)
                .FirstOrDefaultAsync(t => t.Id == id && t.OrganizationId == user.OrganizationId);
            
            if (transfer == null)
            {
                return Json(new { success = false, message = "Transfer not found" });
            }
            
            // Only Pending is accepted, so a second call on the same transfer fails and the
            // message shows the current status, InTransit.
            if (transfer.Status != TransferStatus.Pending)
            {
                return Json(new { success = false, message = $"Transfer must be in Pending status to mark as In Transit. Current status: {transfer.Status}" });
            }
            
            // Check if all items are fully picked
            var unpickedItems = transfer.TransferItems
                .Where(ti => ti.Status != TransferItemStatus.Delivered 
                          && ti.Status != TransferItemStatus.Failed
                          && (!ti.QuantityPicked.HasValue || ti.QuantityPicked.Value < ti.Quantity))
                .ToList();
            
            // Delivered and Failed rows are exempt from the pick check. Any other row counts as
            // picked once QuantityPicked reaches Quantity, so 5 picked of 5 passes and 4 of 5
            // blocks.
            if (unpickedItems.Any())
            {
                // A row without a loaded Item falls back to its id, for example "Item 42".
                var itemNames = string.Join(", ", unpickedItems.Select(ti => ti.Item?.Name ?? $"Item {ti.ItemId}"));
                return Json(new { success = false, message = $"Cannot mark as In Transit. The following items have not been fully picked: {itemNames}" });
            }
            
            // These changes live only in the tracked entities until the single save below, so an
            // exception in the loops leaves the database as it was.
            transfer.Status = TransferStatus.InTransit;
            
            // Mark all non-completed items as part of this transfer
            var bundleIds = new HashSet<int>();
            // This loop skips the same Delivered and Failed rows as the pick check. Those rows
            // keep their status, and their items are not flagged as in transit.
            foreach (var transferItem in transfer.TransferItems)
            {
                if (transferItem.Status != TransferItemStatus.Delivered && transferItem.Status != TransferItemStatus.Failed)
                {
                    // Each open row runs its own Items query below, so round trips grow with the
                    // number of rows.
                    transferItem.Status = TransferItemStatus.InTransit;
                    
                    // Get ALL item IDs for this transfer item (handles both single items and bundles)
                    var allItemIds = GetAllItemIdsForTransferItem(transferItem);
                    
                    // Find all the items (could be a single item or all items in a bundle)
                    var itemsInTransfer = await _context.Items
                        .Where(i => allItemIds.Contains(i.Id))
                        .ToListAsync();
                    
                    // Mark all items as in transit
                    foreach (var item in itemsInTransfer)
                    {
                        // Items are flagged here, but bundles are only collected by id and are
                        // loaded after the loop.
                        item.IsInTransit = true;
                        
                        // Track bundles for marking them in transit too
                        if (item.BundleId.HasValue)
                        {
                            bundleIds.Add(item.BundleId.Value);
                        }
                    }
                }
            }
            
            // Mark bundles as in transit
            foreach (var bundleId in bundleIds)
            {
                // FindAsync returns an already tracked bundle without a query; an id with no
                // matching bundle is skipped.
                var bundle = await _context.Bundles.FindAsync(bundleId);
                if (bundle != null)
                {
                    bundle.IsInTransit = true;
                }
            }
            
            // One save commits the transfer status, row statuses, item flags and bundle flags
            // together.
            await _context.SaveChangesAsync();
            
            _logger.LogInformation($"Transfer {transfer.Id} marked as In Transit by {user.UserName}");
            
            return Json(new { success = true, message = "Transfer marked as In Transit successfully" });
        }
        catch (Exception ex)
        {
            // The exception detail goes only to the log, and the client gets a fixed message.
            _logger.LogError(ex, $"Error marking transfer {id} as In Transit");
            return Json(new { success = false, message = "Error marking transfer as In Transit" });
        }
    }

    /// <summary>
    /// Returns allPicked true when every row has QuantityPicked at least Quantity. No status is
    /// exempt here, so a short Delivered or Failed row makes allPicked false even where
    /// MarkAsInTransit would accept the transfer. A transfer with no rows gives true, since All
    /// over an empty sequence is true.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> CheckIfAllItemsPicked(int transferId)
    {
        try
        {
            var user = await _userManager.GetUserAsync(User);
            
            // Item is not included because only the quantities on each row are read.
            var transfer = await _context.LocationTransferLogs
                .Include(t => t.TransferItems)
                .FirstOrDefaultAsync(t => t.Id == transferId && t.OrganizationId == user.OrganizationId);
            
            if (transfer == null)
            {
                return Json(new { success = false, message = "Transfer not found" });
            }
            
            // Check if ALL items are fully picked (quantity picked = quantity)
            var allPicked = transfer.TransferItems.All(ti => 
                ti.QuantityPicked.HasValue && ti.QuantityPicked.Value >= ti.Quantity);
            
            return Json(new { success = true, allPicked = allPicked });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error checking if all items picked for transfer {transferId}");
            return Json(new { success = false, message = "Error checking picked status" });
        }
    }

    /// <summary>
    /// Adds picks to one transfer row: one unit per call, or, with fill set, whatever remains to
    /// reach Quantity. The row is found by transferItemId when given, otherwise by itemId and the
    /// item's current LocationId. The response carries the new count and the ids used to find the
    /// row.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ManualPickItem(int transferId, int locationId, int itemId, int? transferItemId = null, bool fill = false)
    {
        _logger.LogInformation($"=== ManualPickItem ENTRY: transferId={transferId}, locationId={locationId}, itemId={itemId}, transferItemId={transferItemId}, fill={fill} ===");
        try
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Json(new { success = false, message = "User not authenticated" });
            }

            // Get the transfer item
            LocationTransferItem? transferItem;
            // With transferItemId present, itemId and locationId play no part in the lookup and
            // are only echoed in logs and the response.
            if (transferItemId.HasValue)
            {
                // Primary path: look up the exact transfer item by id
                transferItem = await _context.LocationTransferItems
                    .Include(ti => ti.Item)
                        .ThenInclude(i => i.Template)
                    .FirstOrDefaultAsync(ti => ti.Id == transferItemId.Value &&
                                              ti.LocationTransferLogId == transferId &&
                                              ti.Transfer.OrganizationId == user.OrganizationId);
            }
            else
            {
                // If several rows in the transfer match the same item and location, the unordered
                // FirstOrDefaultAsync may return any of them; passing transferItemId selects a
                // specific row.
                transferItem = await _context.LocationTransferItems
                    .Include(ti => ti.Item)
                        .ThenInclude(i => i.Template)
                    .Where(ti => ti.LocationTransferLogId == transferId && 
                               ti.Transfer.OrganizationId == user.OrganizationId &&
                               ti.ItemId == itemId &&
                               ti.Item.LocationId == locationId)
                    .FirstOrDefaultAsync();
            }

            if (transferItem == null)
            {
                _logger.LogWarning($"No transfer item found for transferId={transferId}, itemId={itemId}, locationId={locationId}, transferItemId={transferItemId}");
                return Json(new { success = false, message = "Item not found in this transfer for the selected location" });
            }

            // Check if already fully picked
            var currentPicked = transferItem.QuantityPicked ?? 0;
            // A full row is refused instead of overpicked, so this endpoint never pushes
            // QuantityPicked above Quantity.
            if (currentPicked >= transferItem.Quantity)
            {
                return Json(new { success = false, message = $"Item '{transferItem.Item?.Name ?? "Misc item"}' is already fully picked ({currentPicked}/{transferItem.Quantity})" });
            }

            // fill=true completes the row in one click; otherwise increment by 1.
            var applied = fill ? (transferItem.Quantity - currentPicked) : 1;
            // Example: Quantity 5 and currentPicked 2; fill gives applied 3 and QuantityPicked 5,
            // while a plain call gives applied 1 and QuantityPicked 3.
            transferItem.QuantityPicked = currentPicked + applied;
            // The scanned fields are overwritten on every pick, so they hold the latest picker and
            // time.
            transferItem.Scanned = true;
            transferItem.ScannedAt = DateTime.UtcNow;
            transferItem.ScannedById = user.Id;

            _logger.LogInformation($"ManualPick: QuantityPicked for transfer item {transferItem.Id}: {currentPicked} -> {transferItem.QuantityPicked}");

            // Sync with SalesOrderItem if this transfer item is linked to a sales order
            if (transferItem.SalesOrderItemId.HasValue)
            {
                var salesOrderItem = await _context.SalesOrderItems
                    .FirstOrDefaultAsync(soi => soi.Id == transferItem.SalesOrderItemId.Value);

                if (salesOrderItem != null)
                {
                    // The sales order line gets the delta, not the row total, so a pick followed
                    // by an unpick of the same amount leaves it where it started.
                    salesOrderItem.QuantityPicked += applied;
                    _logger.LogInformation($"ManualPick: Incrementing SalesOrderItem {salesOrderItem.Id} QuantityPicked by {applied}");
                }
            }
            
            // One save commits the transfer row and the sales order line together.
            await _context.SaveChangesAsync();

            // QuantityPicked was assigned above, so reading Value here cannot throw.
            var newPicked = transferItem.QuantityPicked!.Value;
            var qty = transferItem.Quantity;
            var itemName = transferItem.Item?.Name ?? "Misc item";

            return Json(new {
                success = true,
                message = $"✓ Picked: {itemName} ({newPicked}/{qty})",
                quantityPicked = newPicked,
                quantity = qty,
                itemId = itemId,
                locationId = locationId,
                transferItemId = transferItem.Id
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error in ManualPickItem: {ex.Message}");
            // Unlike MarkAsInTransit, the exception message is passed back to the client.
            return Json(new { success = false, message = $"Error: {ex.Message}" });
        }
    }

    /// <summary>
    /// Reverses picks on one row: one unit per call, or, with reset set, the whole picked count.
    /// The row lookup is the same as in ManualPickItem, and the linked SalesOrderItem is lowered by
    /// the same amount, clamped at zero.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ManualUnpickItem(int transferId, int locationId, int itemId, int? transferItemId = null, bool reset = false)
    {
        _logger.LogInformation($"=== ManualUnpickItem ENTRY: transferId={transferId}, locationId={locationId}, itemId={itemId}, transferItemId={transferItemId}, reset={reset} ===");
        try
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Json(new { success = false, message = "User not authenticated" });
            }

            // Get the transfer item (same resolution logic as ManualPickItem)
            LocationTransferItem? transferItem;
            if (transferItemId.HasValue)
            {
                transferItem = await _context.LocationTransferItems
                    .Include(ti => ti.Item)
                        .ThenInclude(i => i.Template)
                    .FirstOrDefaultAsync(ti => ti.Id == transferItemId.Value &&
                                              ti.LocationTransferLogId == transferId &&
                                              ti.Transfer.OrganizationId == user.OrganizationId);
            }
            else
            {
                transferItem = await _context.LocationTransferItems
                    .Include(ti => ti.Item)
                        .ThenInclude(i => i.Template)
                    .Where(ti => ti.LocationTransferLogId == transferId &&
                               ti.Transfer.OrganizationId == user.OrganizationId &&
                               ti.ItemId == itemId &&
                               ti.Item.LocationId == locationId)
                    .FirstOrDefaultAsync();
            }

            if (transferItem == null)
            {
                _logger.LogWarning($"No transfer item found for transferId={transferId}, itemId={itemId}, locationId={locationId}, transferItemId={transferItemId}");
                return Json(new { success = false, message = "Item not found in this transfer for the selected location" });
            }

            var currentPicked = transferItem.QuantityPicked ?? 0;
            // A row with nothing picked is refused, so this endpoint never takes QuantityPicked
            // below zero.
            if (currentPicked <= 0)
            {
                return Json(new { success = false, message = $"Item '{transferItem.Item?.Name ?? "Misc item"}' has no picked quantity to remove" });
            }

            // reset=true (Clear) zeroes the whole row; otherwise undo a single pick.
            var removed = reset ? currentPicked : 1;
            // Example: currentPicked 3; reset gives removed 3 and QuantityPicked 0, while a plain
            // call gives removed 1 and QuantityPicked 2.
            transferItem.QuantityPicked = currentPicked - removed;

            // Clear scanned status if no items picked
            if (transferItem.QuantityPicked <= 0)
            {
                // Only a row back at zero loses its scanned markers; a partial unpick keeps the
                // previous scanner and time.
                transferItem.Scanned = false;
                transferItem.ScannedAt = null;
                transferItem.ScannedById = null;
            }

            _logger.LogInformation($"ManualUnpick: QuantityPicked for transfer item {transferItem.Id}: {currentPicked} -> {transferItem.QuantityPicked}");

            // Sync with SalesOrderItem if this transfer item is linked to a sales order
            if (transferItem.SalesOrderItemId.HasValue)
            {
                var salesOrderItem = await _context.SalesOrderItems
                    .FirstOrDefaultAsync(soi => soi.Id == transferItem.SalesOrderItemId.Value);

                // Example: removed 3 while the sales order line holds 2; Math.Min lowers it by 2
                // to 0. A line already at 0 is left unchanged.
                if (salesOrderItem != null && salesOrderItem.QuantityPicked > 0)
                {
                    salesOrderItem.QuantityPicked -= Math.Min(removed, salesOrderItem.QuantityPicked);
                    _logger.LogInformation($"ManualUnpick: Decrementing SalesOrderItem {salesOrderItem.Id} QuantityPicked by {removed}");
                }
            }

            // One save commits the row and the sales order line together.
            await _context.SaveChangesAsync();

            var newPicked = transferItem.QuantityPicked ?? 0;
            var qty = transferItem.Quantity;
            var itemName = transferItem.Item?.Name ?? "Item";

            return Json(new {
                success = true,
                message = $"Removed {removed} picked '{itemName}' ({newPicked}/{qty})",
                quantityPicked = newPicked,
                quantity = qty
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error in ManualUnpickItem: {ex.Message}");
            return Json(new { success = false, message = $"Error: {ex.Message}" });
        }
    }

    /// <summary>
    /// Brings every short row in the transfer up to its Quantity in one request and adds each row's
    /// shortfall to its linked SalesOrderItem. Rows that are already full are left alone, so
    /// repeating the call changes nothing.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> PickAllItems(int transferId)
    {
        _logger.LogInformation($"=== PickAllItems ENTRY: transferId={transferId} ===");
        try
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Json(new { success = false, message = "User not authenticated" });
            }

            // Get all items in the transfer
            var transferItems = await _context.LocationTransferItems
                .Include(ti => ti.Item)
                .Where(ti => ti.LocationTransferLogId == transferId && ti.Transfer.OrganizationId == user.OrganizationId)
                .ToListAsync();

            // An empty list also results when the transfer belongs to another organization,
            // because the organization filter is part of the query.
            if (!transferItems.Any())
            {
                return Json(new { success = false, message = "No items found in this transfer" });
            }

            int itemsUpdated = 0;
            int totalQuantityPicked = 0;

            foreach (var ti in transferItems)
            {
                // Only update if not already fully picked
                var currentPicked = ti.QuantityPicked ?? 0;
                if (currentPicked < ti.Quantity)
                {
                    // Example: Quantity 4 and currentPicked 1 give additionalPicked 3, which goes
                    // into both totalQuantityPicked and the sales order line.
                    var additionalPicked = ti.Quantity - currentPicked;
                    
                    // Set quantity picked to the full quantity
                    ti.QuantityPicked = ti.Quantity;
                    ti.Scanned = true;
                    ti.ScannedAt = DateTime.UtcNow;
                    ti.ScannedById = user.Id;
                    
                    itemsUpdated++;
                    totalQuantityPicked += additionalPicked;

                    _logger.LogInformation($"PickAll: Set item {ti.ItemId} QuantityPicked: {currentPicked} -> {ti.Quantity}");

                    // Sync with SalesOrderItem if this transfer item is linked to a sales order
                    if (ti.SalesOrderItemId.HasValue)
                    {
                        // Each linked short row runs its own SalesOrderItems query.
                        var salesOrderItem = await _context.SalesOrderItems
                            .FirstOrDefaultAsync(soi => soi.Id == ti.SalesOrderItemId.Value);
                        
                        if (salesOrderItem != null)
                        {
                            salesOrderItem.QuantityPicked += additionalPicked;
                            _logger.LogInformation($"PickAll: Added {additionalPicked} to SalesOrderItem {salesOrderItem.Id}");
                        }
                    }
                }
            }

            // When no row changed, the method returns before saving, and success is still true.
            if (itemsUpdated == 0)
            {
                return Json(new { success = true, message = "All items were already fully picked" });
            }

            // One save commits every row and sales order line changed in the loop.
            await _context.SaveChangesAsync();

            return Json(new { 
                success = true, 
                message = $"✓ Picked all items ({itemsUpdated} items, {totalQuantityPicked} total quantity)",
                itemsUpdated = itemsUpdated,
                totalQuantityPicked = totalQuantityPicked
            });
        }
        catch (Exception ex)
        {
            // The exception message is returned to the client as well as logged.
            _logger.LogError(ex, $"Error in PickAllItems: {ex.Message}");
            return Json(new { success = false, message = $"Error: {ex.Message}" });
        }
    }
}
