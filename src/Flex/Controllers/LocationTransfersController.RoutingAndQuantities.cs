/*
 * Lets a transfer's route and item quantities be changed after creation through four POST actions.
 * Each action is scoped to the caller's organization and works on Entity Framework entities loaded
 * from _context. ReorderWaypoints takes an ordered list of "type:id" tokens, makes the last token
 * the new final destination and renumbers the others as waypoints. Along the way it turns the old
 * destination into a waypoint when that token is not last, and deletes waypoints that drop out of
 * the route unless items still point at them. RedirectItem retargets one transfer item and appends
 * the reason to its notes, while the two quantity actions rewrite transfer item quantities and
 * keep the linked sales order item's picked quantity in step. The routing actions answer errors
 * with HTTP status codes, while the quantity actions always answer JSON with a success flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Flex.Data;
using Flex.Models;

namespace Flex.Controllers
{
    public partial class LocationTransfersController : Controller
    {
        /// <summary>
        /// Expects itemOrder as tokens like "waypoint:12" or "destination:5", in the new route
        /// order; for "destination" tokens the number is parsed but not used, since the token
        /// always stands for the transfer's current destination. Example: old destination location
        /// 40, waypoint 12 at location 30, waypoint 7 at location 50, order
        /// ["destination:5","waypoint:12","waypoint:7"]. The destination becomes 50, a new waypoint
        /// at 40 gets order 1 and waypoint 12 gets order 2. Items bound for 40 move to the new
        /// waypoint, and waypoint 7 is deleted if no item targets it.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> ReorderWaypoints(int transferId, List<string> itemOrder)
        {
            try
            {
                var user = await _userManager.GetUserAsync(User);
                
                // Both collections are loaded because every later step reads waypoints and items
                // from memory; filtering on OrganizationId makes another organization's transfer
                // look the same as a missing one.
                var transfer = await _context.LocationTransferLogs
                    .Include(t => t.Waypoints)
                    .Include(t => t.TransferItems)
                    .FirstOrDefaultAsync(t => t.Id == transferId && t.OrganizationId == user.OrganizationId);

                if (transfer == null)
                    return NotFound(new { error = "Transfer not found" });

                // Store old destination for reference
                var oldDestinationLocationId = transfer.DestinationLocationId;
                
                // Track items going to final destination (not waypoints)
                var itemsGoingToFinalDestination = transfer.TransferItems.Where(ti => !ti.DestinationWaypointId.HasValue && (!ti.DestinationLocationId.HasValue || ti.DestinationLocationId == oldDestinationLocationId)).ToList();
                
                // First, set all waypoints to high temporary order
                foreach (var waypoint in transfer.Waypoints)
                {
                    // Waypoints not named in itemOrder keep 999, so they cannot collide with the
                    // sequential numbers handed out below; those that are neither kept nor deleted
                    // further down stay at 999.
                    waypoint.WaypointOrder = 999;
                }

                // Process the new order and get the last item for the new destination
                var waypointOrder = 1;
                // The last token alone decides the new destination; the loop below skips it with
                // Take(Count - 1), so it is never numbered as a waypoint.
                var lastItemOrder = itemOrder.LastOrDefault();
                // Stays 0 when the last token is missing, not of the form type:id, of an unknown
                // type, or names a waypoint not on this transfer; the transfer's destination is
                // then set to 0.
                var newDestinationLocationId = 0;
                // Ids of waypoints that survive the reorder; any waypoint not added here is a
                // candidate for removal further down.
                var waypointsToKeep = new HashSet<int>(); // Track which waypoints we're keeping
                TransferWaypoint convertedDestinationWaypoint = null;
                
                // Extract the new destination from the last item
                if (lastItemOrder != null)
                {
                    // Split(':') must give exactly two parts, so a token with extra colons is
                    // ignored rather than parsed.
                    var lastParts = lastItemOrder.Split(':');
                    if (lastParts.Length == 2)
                    {
                        var lastType = lastParts[0];
                        // int.Parse throws on a non-numeric id, and the catch at the end turns
                        // that into a 500 response.
                        var lastId = int.Parse(lastParts[1]);
                        
                        // Type names are compared case-sensitively, so only lowercase "waypoint"
                        // and "destination" are recognised.
                        if (lastType == "waypoint")
                        {
                            // New destination will be this waypoint's location
                            var waypoint = transfer.Waypoints.FirstOrDefault(w => w.Id == lastId);
                            if (waypoint != null)
                            {
                                newDestinationLocationId = waypoint.LocationId;
                            }
                        }
                        else if (lastType == "destination")
                        {
                            // Keep the current destination
                            newDestinationLocationId = oldDestinationLocationId.GetValueOrDefault();
                        }
                    }
                }
                
                // Process all items except the last one as waypoints
                foreach (var orderItem in itemOrder.Take(itemOrder.Count - 1))
                {
                    // Each recognised token takes the next order number, so listed waypoints end
                    // up numbered 1..n in list order; malformed tokens and unknown waypoint ids
                    // are skipped without using up a number.
                    var parts = orderItem.Split(':');
                    if (parts.Length == 2)
                    {
                        var type = parts[0];
                        var id = int.Parse(parts[1]);

                        if (type == "waypoint")
                        {
                            // Find the waypoint to reorder
                            var waypoint = transfer.Waypoints.FirstOrDefault(w => w.Id == id);
                            if (waypoint != null)
                            {
                                waypoint.WaypointOrder = waypointOrder++;
                                waypointsToKeep.Add(waypoint.Id);
                            }
                        }
                        else if (type == "destination")
                        {
                            // This is the old destination - convert it to a waypoint
                            // Find if there's already a waypoint at this location
                            var existingWaypoint = transfer.Waypoints.FirstOrDefault(w => w.LocationId == oldDestinationLocationId);
                            
                            // The old destination is matched by location, not by the token's id,
                            // so a waypoint already sitting at that location is reused instead of
                            // adding a second stop there.
                            if (existingWaypoint != null)
                            {
                                // Use existing waypoint
                                existingWaypoint.WaypointOrder = waypointOrder++;
                                waypointsToKeep.Add(existingWaypoint.Id);
                                // Track this as our converted destination waypoint
                                convertedDestinationWaypoint = existingWaypoint;
                            }
                            else
                            {
                                // Create new waypoint for old destination
                                var newWaypoint = new TransferWaypoint
                                {
                                    LocationTransferLogId = transferId,
                                    LocationId = oldDestinationLocationId.GetValueOrDefault(),
                                    WaypointOrder = waypointOrder++,
                                    Status = WaypointStatus.Pending,
                                    EstimatedArrivalTime = DateTime.UtcNow.AddHours(2)
                                };
                                // The new waypoint has no Id until the SaveChangesAsync below
                                // assigns one; that save must come before items are pointed at it
                                // and before its Id goes into waypointsToKeep.
                                _context.TransferWaypoints.Add(newWaypoint);
                                // Track this as our converted destination waypoint
                                convertedDestinationWaypoint = newWaypoint;
                            }
                        }
                    }
                }

                // Update destination to the last item
                transfer.DestinationLocationId = newDestinationLocationId;
                
                // Save waypoint order changes first
                await _context.SaveChangesAsync();
                
                // Mark converted waypoint to be kept (if not already added)
                if (convertedDestinationWaypoint != null && convertedDestinationWaypoint.Id > 0)
                {
                    // Covers the newly created waypoint, whose Id only exists after the save
                    // above; a reused waypoint was already added in the loop, and the HashSet
                    // ignores the repeat.
                    waypointsToKeep.Add(convertedDestinationWaypoint.Id);
                }
                
                // If destination changed, update items that were going to the old final destination
                if (oldDestinationLocationId != newDestinationLocationId && convertedDestinationWaypoint != null)
                {
                    // Items that were going to final destination should now go to the converted waypoint
                    foreach (var item in itemsGoingToFinalDestination)
                    {
                        // itemsGoingToFinalDestination was taken before any change: items with no
                        // waypoint whose location is unset or equal to the old destination. They
                        // follow the old destination into its new waypoint role, so they still
                        // stop at the same place.
                        item.DestinationWaypointId = convertedDestinationWaypoint.Id;
                        item.DestinationLocationId = null;
                    }
                }
                
                // Find the waypoint to move to final destination (in a single iteration)
                var waypointPromotedToDestination = transfer.Waypoints
                    .FirstOrDefault(w => w.LocationId == newDestinationLocationId && !waypointsToKeep.Contains(w.Id));
                
                // The last token's waypoint was never added to waypointsToKeep, so it is found
                // here by matching the new destination location.
                if (waypointPromotedToDestination != null)
                {
                    // Check if this waypoint has any items
                    var hasItems = transfer.TransferItems.Any(ti => ti.DestinationWaypointId == waypointPromotedToDestination.Id);
                    // An item bound to this waypoint would lose its target if it were deleted, so
                    // the waypoint is removed only when no item references it.
                    if (!hasItems)
                    {
                        // Remove empty waypoint that's now the destination
                        _context.TransferWaypoints.Remove(waypointPromotedToDestination);
                    }
                    else
                    {
                        // Keep waypoint with items as final destination
                        waypointsToKeep.Add(waypointPromotedToDestination.Id);
                    }
                }

                // Remove any waypoints that are no longer needed
                var waypointsToRemove = transfer.Waypoints
                    .Where(w => !waypointsToKeep.Contains(w.Id))
                    .ToList();

                // Waypoints dropped from the list but still referenced by items are left in place;
                // they keep order 999 because the renumbering below excludes everything in
                // waypointsToRemove.
                foreach (var waypoint in waypointsToRemove)
                {
                    // Double-check this waypoint has no items before removing
                    var hasItems = transfer.TransferItems.Any(ti => ti.DestinationWaypointId == waypoint.Id);
                    if (!hasItems)
                    {
                        _context.TransferWaypoints.Remove(waypoint);
                    }
                }

                // Final cleanup: remove any waypoint that duplicates the destination
                var duplicateWaypoint = transfer.Waypoints.FirstOrDefault(w => w.LocationId == transfer.DestinationLocationId);
                // Matches any remaining waypoint at the new destination location, including a kept
                // one, so the route does not list the final stop twice.
                if (duplicateWaypoint != null)
                {
                    var hasItems = transfer.TransferItems.Where(ti => ti.DestinationWaypointId == duplicateWaypoint.Id).ToList();
                    if (!hasItems.Any())
                    {
                        _context.TransferWaypoints.Remove(duplicateWaypoint);
                    }
                    else
                    {
                        // Items go to final destination, not waypoint
                        foreach (var item in hasItems)
                        {
                            // Items bound to the duplicate are moved to the final destination
                            // itself, so deleting the waypoint does not leave them pointing at a
                            // removed row.
                            item.DestinationWaypointId = null;
                            item.DestinationLocationId = transfer.DestinationLocationId;
                        }
                        _context.TransferWaypoints.Remove(duplicateWaypoint);
                    }
                }

                // Final step: Reassign waypoint order numbers to be sequential
                var finalWaypoints = transfer.Waypoints
                    .Where(w => !waypointsToRemove.Contains(w) && w.Id != duplicateWaypoint?.Id)
                    .OrderBy(w => w.WaypointOrder)
                    .ToList();

                // Renumbers the remaining waypoints 1, 2, 3 by their current order, closing any
                // gap left by a duplicate removed above.
                var finalOrder = 1;
                foreach (var waypoint in finalWaypoints)
                {
                    waypoint.WaypointOrder = finalOrder++;
                }

                // This second save persists the item retargeting, deletions and renumbering; the
                // first save already committed the new order and destination, so a failure here
                // leaves those in place.
                await _context.SaveChangesAsync();
                _logger.LogInformation($"Reordered waypoints for transfer {transferId}");

                return Json(new { success = true, message = "Waypoints reordered successfully" });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error reordering waypoints for transfer {transferId}");
                // Any exception, including a bad id in itemOrder or a failed save, is logged and
                // reported as a generic 500.
                return StatusCode(500, new { error = "An error occurred while reordering waypoints" });
            }
        }

        /// <summary>
        /// Retargets one transfer item and records the change in its Notes. The waypoint branch
        /// sets only DestinationWaypointId; the other two branches clear it and set only a
        /// location.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> RedirectItem(int itemId, int transferId, string destinationType, int destinationId, string reason = null)
        {
            try
            {
                var user = await _userManager.GetUserAsync(User);
                
                var transfer = await _context.LocationTransferLogs
                    .Include(t => t.TransferItems)
                        .ThenInclude(ti => ti.Item)
                    .Include(t => t.Waypoints)
                    .FirstOrDefaultAsync(t => t.Id == transferId && t.OrganizationId == user.OrganizationId);

                if (transfer == null)
                    return NotFound(new { error = "Transfer not found" });

                // Matches on ItemId, not on the transfer item's own Id, and takes the first match
                // if the item appears more than once in the transfer.
                var transferItem = transfer.TransferItems.FirstOrDefault(ti => ti.ItemId == itemId);
                if (transferItem == null)
                    return NotFound(new { error = "Item not found in transfer" });

                // Update destination
                if (destinationType == "waypoint")
                {
                    // Only waypoints of this transfer are accepted, so an item cannot be sent to
                    // another transfer's stop.
                    var waypoint = transfer.Waypoints.FirstOrDefault(w => w.Id == destinationId);
                    if (waypoint == null)
                        return BadRequest(new { error = "Invalid waypoint" });

                    transferItem.DestinationWaypointId = destinationId;
                    transferItem.DestinationLocationId = null;
                    // The reason is appended on a new line to existing notes rather than replacing
                    // them, with a placeholder when none is given; the note names the waypoint by
                    // its WaypointOrder at the time of the redirect.
                    transferItem.Notes = string.IsNullOrEmpty(transferItem.Notes) 
                        ? $"Redirected to waypoint {waypoint.WaypointOrder} - {reason ?? "No reason provided"}" 
                        : $"{transferItem.Notes}\nRedirected to waypoint {waypoint.WaypointOrder} - {reason ?? "No reason provided"}";
                }
                else if (destinationType == "destination")
                {
                    transferItem.DestinationWaypointId = null;
                    transferItem.DestinationLocationId = transfer.DestinationLocationId;
                    transferItem.Notes = string.IsNullOrEmpty(transferItem.Notes) 
                        ? $"Redirected to final destination - {reason ?? "No reason provided"}" 
                        : $"{transferItem.Notes}\nRedirected to final destination - {reason ?? "No reason provided"}";
                }
                else if (destinationType == "location")
                {
                    // Redirect to a different location
                    var location = await _context.Locations.AnyAsync(l => l.Id == destinationId && l.OrganizationId == transfer.OrganizationId);
                    // The location must exist and belong to the transfer's organization; AnyAsync
                    // checks this without loading the row.
                    if (!location)
                        return BadRequest(new { error = "Invalid location" });

                    transferItem.DestinationWaypointId = null;
                    transferItem.DestinationLocationId = destinationId;
                    transferItem.Notes = string.IsNullOrEmpty(transferItem.Notes) 
                        ? $"Redirected to alternate location - {reason ?? "No reason provided"}" 
                        : $"{transferItem.Notes}\nRedirected to alternate location - {reason ?? "No reason provided"}";
                }
                else
                {
                    // Any other destinationType is rejected before anything is saved.
                    return BadRequest(new { error = "Invalid destination type" });
                }

                await _context.SaveChangesAsync();
                _logger.LogInformation($"Item {itemId} in transfer {transferId} redirected to {destinationType}:{destinationId}");

                return Json(new { success = true, message = "Item redirected successfully" });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error redirecting item {itemId} in transfer {transferId}");
                return StatusCode(500, new { error = "An error occurred while redirecting the item" });
            }
        }

        /// <summary>
        /// Sets one transfer item's quantity and shifts the linked sales order item's picked
        /// quantity by the same difference. Validation failures come back as JSON with success =
        /// false rather than as HTTP error codes.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> UpdateTransferItemQuantity(int transferId, int itemId, int newQuantity)
        {
            var organizationId = User.FindFirst("OrganizationId")?.Value;
            if (string.IsNullOrEmpty(organizationId))
                return Json(new { success = false, message = "Unauthorized" });

            int orgId = int.Parse(organizationId);
            
            if (newQuantity < 0)
                return Json(new { success = false, message = "Quantity cannot be negative" });

            // Looks the item up by transfer id and ItemId, taking the first match; the
            // organization check is made afterwards on the loaded Transfer.
            var transferItem = await _context.LocationTransferItems
                .Include(ti => ti.Transfer)
                    .ThenInclude(t => t.SalesOrder)
                        .ThenInclude(so => so.Items)
                .FirstOrDefaultAsync(ti => ti.LocationTransferLogId == transferId && ti.ItemId == itemId);

            if (transferItem == null)
                return Json(new { success = false, message = "Transfer item not found" });

            if (transferItem.Transfer.OrganizationId != orgId)
                return Json(new { success = false, message = "Unauthorized" });

            // Completed transfers are read-only; zero passes the earlier check, so a quantity can
            // be cleared but not made negative.
            if (transferItem.Transfer.Status == TransferStatus.Completed)
                return Json(new { success = false, message = "Cannot modify completed transfer" });

            try
            {
                var oldQuantity = transferItem.Quantity;
                transferItem.Quantity = newQuantity;

                // Update SalesOrderItem quantities if this is from a sales order
                if (transferItem.SalesOrderItemId.HasValue && transferItem.Transfer.SalesOrderId.HasValue)
                {
                    var salesOrderItem = await _context.SalesOrderItems
                        .FirstOrDefaultAsync(soi => soi.Id == transferItem.SalesOrderItemId.Value);
                    
                    if (salesOrderItem != null)
                    {
                        // Adjust picked quantity based on the change
                        var quantityDifference = newQuantity - oldQuantity;
                        // Picked moves by the change in transfer quantity and is clamped to
                        // 0..QuantityOrdered. Example: old 5, new 3, picked 4 gives 2; old 2, new
                        // 10, picked 6, ordered 10 gives 14, cut to 10.
                        salesOrderItem.QuantityPicked = Math.Max(0, salesOrderItem.QuantityPicked + quantityDifference);
                        
                        // Ensure picked doesn't exceed ordered
                        if (salesOrderItem.QuantityPicked > salesOrderItem.QuantityOrdered)
                        {
                            salesOrderItem.QuantityPicked = salesOrderItem.QuantityOrdered;
                        }
                    }
                }

                await _context.SaveChangesAsync();
                // If no sales order item was found, only the transfer quantity was changed.
                return Json(new { success = true, message = "Quantity updated successfully", newQuantity = newQuantity });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error updating transfer item quantity for transfer {transferId}, item {itemId}");
                return Json(new { success = false, message = "Error updating quantity" });
            }
        }

        /// <summary>
        /// Rewrites the quantities of every transfer item in the transfer whose ItemId is in
        /// itemIds, treating them as one group of single-unit rows. It then sets the sales order's
        /// picked quantity from the new total.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> UpdateGroupedTransferQuantity(int transferId, int[] itemIds, int newTotalQuantity)
        {
            var organizationId = User.FindFirst("OrganizationId")?.Value;
            if (string.IsNullOrEmpty(organizationId))
                return Json(new { success = false, message = "Unauthorized" });

            int orgId = int.Parse(organizationId);
            
            if (newTotalQuantity < 0)
                return Json(new { success = false, message = "Quantity cannot be negative" });

            // Find all transfer items in this group
            var transferItems = await _context.LocationTransferItems
                .Include(ti => ti.Transfer)
                    .ThenInclude(t => t.SalesOrder)
                .Where(ti => ti.LocationTransferLogId == transferId && ti.ItemId.HasValue && itemIds.Contains(ti.ItemId.Value))
                .ToListAsync();

            // An empty or unmatched itemIds array ends here without changes.
            if (!transferItems.Any())
                return Json(new { success = false, message = "Transfer items not found" });

            // All rows share the same transfer id, so checking the first row's Transfer covers the
            // organization and status of the whole group.
            if (transferItems.First().Transfer.OrganizationId != orgId)
                return Json(new { success = false, message = "Unauthorized" });

            if (transferItems.First().Transfer.Status == TransferStatus.Completed)
                return Json(new { success = false, message = "Cannot modify completed transfer" });

            try
            {
                var originalTotalQuantity = transferItems.Sum(ti => ti.Quantity);
                var salesOrderItemId = transferItems.FirstOrDefault()?.SalesOrderItemId;
                
                // Distribute the new quantity among the transfer items, one unit each
                var remainingQuantity = newTotalQuantity;
                // Hands out one unit per row in list order until the total runs out, and the
                // remaining rows get 0. Example: three rows and a total of 2 give 1, 1, 0, while a
                // total of 5 gives 1, 1, 1, so the stored sum never exceeds the number of rows.
                foreach (var transferItem in transferItems)
                {
                    var oldItemQuantity = transferItem.Quantity;
                    
                    // Always set to 1 as requested - each transfer item gets quantity of 1
                    if (remainingQuantity > 0)
                    {
                        transferItem.Quantity = Math.Min(1, remainingQuantity);
                        remainingQuantity -= transferItem.Quantity;
                    }
                    else
                    {
                        transferItem.Quantity = 0;
                    }
                }

                // Update SalesOrderItem quantities
                if (salesOrderItemId.HasValue && transferItems.First().Transfer.SalesOrderId.HasValue)
                {
                    var salesOrderItem = await _context.SalesOrderItems
                        .FirstOrDefaultAsync(soi => soi.Id == salesOrderItemId.Value);
                    
                    if (salesOrderItem != null)
                    {
                        // Picked is set outright rather than adjusted, to the requested total
                        // capped at QuantityOrdered; only the first row's SalesOrderItemId is used
                        // for the whole group.
                        salesOrderItem.QuantityPicked = Math.Min(newTotalQuantity, salesOrderItem.QuantityOrdered);
                    }
                }

                await _context.SaveChangesAsync();
                // The response echoes the requested total, which can be larger than the sum
                // actually stored across the rows.
                return Json(new { success = true, message = "Quantities updated successfully", newTotalQuantity = newTotalQuantity });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error updating grouped transfer quantities for transfer {transferId}");
                return Json(new { success = false, message = "Error updating quantities" });
            }
        }
    }
}
