/*
 * Records progress along a transfer's ordered stops and reports single failed items.
 * UpdateWaypoint loads a transfer scoped to the signed-in user's organization and checks the
 * requested waypoint transition through StockTransferService. It then changes the transfer's
 * status and current stop, and on arrival moves the vehicle, the items and their bundles to the
 * stop's location. All of this is committed with one SaveChangesAsync call, with results shown
 * through TempData and a redirect to Details. MarkItemFailed flags one in-transit transfer item as
 * failed and answers with JSON instead of redirecting.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Flex.Data;
using Flex.Models;
using Flex.Services;

namespace Flex.Controllers
{
    [Authorize(Policy = "ManageTransfers")]
    public partial class LocationTransfersController : Controller
    {
        // Waypoint Management Methods
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> UpdateWaypoint(int id, int waypointId, WaypointStatus status)
        {
            var user = await _userManager.GetUserAsync(User);
            
            // Waypoints with their locations, items and the vehicle are eager-loaded because the
            // arrival branch reads them all without further queries. The OrganizationId filter
            // makes another organization's transfer give the same NotFound as a missing one.
            var transfer = await _context.LocationTransferLogs
                .Include(t => t.Waypoints)
                    .ThenInclude(w => w.Location)
                .Include(t => t.TransferItems)
                    .ThenInclude(ti => ti.Item)
                .Include(t => t.TransportVehicle)
                .FirstOrDefaultAsync(t => t.Id == id && t.OrganizationId == user.OrganizationId);

            if (transfer == null)
                return NotFound();

            // The waypoint is looked up only among this transfer's waypoints, so an id belonging
            // to a different transfer takes the error redirect below.
            var waypoint = transfer.Waypoints.FirstOrDefault(w => w.Id == waypointId);
            if (waypoint == null)
            {
                TempData["Error"] = "Waypoint not found";
                return RedirectToAction(nameof(Details), new { id });
            }

            // Detailed logging for debugging
            _logger.LogInformation($"Updating waypoint {waypoint.Id} status from {waypoint.Status} to {status}");

            // Validate status transition
            if (!StockTransferService.ValidateWaypointStatusTransition(waypoint.Status, status))
            {
                TempData["Error"] = $"Invalid waypoint status transition from {waypoint.Status} to {status}";
                return RedirectToAction(nameof(Details), new { id });
            }

            // Handle skipping functionality
            if (status == WaypointStatus.Skipped)
            {
                // A skip with deliveries still aimed at this stop is sent to SkipWaypoint before
                // anything is changed or saved. That early return means the Skipped case in the
                // switch only runs when no transfer item targets this waypoint.
                var waypointTransferItems = transfer.TransferItems.Where(ti => ti.DestinationWaypointId == waypointId).ToList();
                
                if (waypointTransferItems.Any())
                {
                    return RedirectToAction(nameof(SkipWaypoint), new { id, waypointId });
                }
            }

            // Update waypoint status
            waypoint.Status = status;

            // A status outside these three cases only changes waypoint.Status and is then saved.
            switch (status)
            {
                case WaypointStatus.Arrived:
                    waypoint.ActualArrivalTime = DateTime.UtcNow;
                    transfer.Status = TransferStatus.AtWaypoint;
                    // Arriving makes this stop the current one and sets the transfer AtWaypoint,
                    // even if it was InTransit.
                    transfer.CurrentWaypointId = waypoint.Id;
                    
                    // Update vehicle location when arriving at waypoint
                    if (transfer.TransportVehicleId.HasValue && transfer.TransportVehicle != null)
                    {
                        // The vehicle is moved only when both the foreign key and the loaded
                        // navigation are present. ParentLocationId is set to the stop's location.
                        transfer.TransportVehicle.ParentLocationId = waypoint.LocationId;
                        _context.Entry(transfer.TransportVehicle).State = EntityState.Modified;
                        _logger.LogInformation($"Transport vehicle {transfer.TransportVehicle.Name} arrived at waypoint {waypoint.Location?.Name}");
                    }
                    
                    // Mark items as delivered (arrived at waypoint) and handle multi-waypoint movement
                    var transferItems = transfer.TransferItems.Where(ti => ti.DestinationWaypointId == waypointId).ToList();
                    // The set is shared across every transfer item at this stop, so a bundle
                    // reached through several items or several transfer items is relocated once.
                    var processedBundleIdsWaypoint = new HashSet<int>(); // Track processed bundle IDs for waypoint updates
                    
                    // Each transfer item is expanded into all its item ids, including the contents
                    // of a bundle, and those items are loaded with their Bundle. For example, a
                    // transfer item covering a bundle of 3 items moves all 3 items and updates the
                    // bundle once.
                    foreach (var transferItem in transferItems)
                    {
                        // Get all items involved in this transfer item (including bundle items)
                        var allItemIds = GetAllItemIdsForTransferItem(transferItem);
                        
                        // Get all items to move (single items + bundle items)
                        var allItems = await _context.Items
                            .Include(i => i.Bundle)
                            .Where(i => allItemIds.Contains(i.Id))
                            .ToListAsync();
                        
                        _logger.LogInformation($"Processing transfer item {transferItem.Id} for waypoint: {allItems.Count} items");
                        
                        foreach (var item in allItems)
                        {
                            // Always update individual item location when moving to waypoint
                            item.LocationId = waypoint.LocationId;
                            // Each item's location is written even when it already matches the
                            // waypoint.
                            _context.Entry(item).State = EntityState.Modified;
                            
                            // PRIORITY: If item belongs to a bundle, move the entire bundle to this location
                            if (item.BundleId.HasValue && !processedBundleIdsWaypoint.Contains(item.BundleId.Value))
                            {
                                processedBundleIdsWaypoint.Add(item.BundleId.Value);
                                // The loaded Bundle navigation is used first, with a query by
                                // BundleId only when it is null.
                                var bundle = item.Bundle ?? await _context.Bundles.FirstOrDefaultAsync(b => b.Id == item.BundleId.Value);
                                
                                // The bundle is marked modified only if its location actually
                                // differs from the stop's location.
                                if (bundle != null && bundle.LocationId != waypoint.LocationId)
                                {
                                    bundle.LocationId = waypoint.LocationId;
                                    _logger.LogInformation($"Updated bundle {bundle.Id} location to waypoint {waypoint.LocationId}");
                                    _context.Entry(bundle).State = EntityState.Modified;
                                }
                            }
                        }
                        
                        // Update transfer item status to indicate items arrived at waypoint
                        var deliveryNote = $"Delivered {allItems.Count} item(s) to waypoint {waypoint.WaypointOrder} ({waypoint.Location?.Name}) at {DateTime.UtcNow:yyyy-MM-dd HH:mm}";
                        // Delivery notes accumulate, one per line. A transfer item that already
                        // has a note gains a newline and the new entry rather than losing the
                        // earlier text.
                        transferItem.Notes = string.IsNullOrEmpty(transferItem.Notes) ? deliveryNote : transferItem.Notes + "\n" + deliveryNote;
                        _context.Entry(transferItem).State = EntityState.Modified;
                    }
                    break;

                // The next stop is the lowest WaypointOrder greater than the current one, so gaps
                // in the numbering are tolerated. With orders 1, 2, 3, departing 2 makes 3 current
                // and the transfer InTransit. Departing 3 finds nothing, so the transfer becomes
                // Completed with no current waypoint.
                case WaypointStatus.Departed:
                    waypoint.DepartureTime = DateTime.UtcNow;
                    // Find next waypoint
                    var nextWaypoint = transfer.Waypoints
                        .Where(w => w.WaypointOrder > waypoint.WaypointOrder)
                        .OrderBy(w => w.WaypointOrder)
                        .FirstOrDefault();
                    
                    if (nextWaypoint != null)
                    {
                        transfer.Status = TransferStatus.InTransit;
                        transfer.CurrentWaypointId = nextWaypoint.Id;
                    }
                    else
                    {
                        // This is the final waypoint
                        transfer.Status = TransferStatus.Completed;
                        transfer.CurrentWaypointId = null;
                    }
                    break;

                case WaypointStatus.Skipped:
                    // A skip reaching this point advances to the next stop exactly as a departure
                    // does, but no DepartureTime is recorded.
                    var skippedWaypointItems = transfer.TransferItems.Where(ti => ti.DestinationWaypointId == waypointId).ToList();
                    if (skippedWaypointItems.Any())
                    {
                        return RedirectToAction(nameof(SkipWaypoint), new { id, waypointId });
                    }

                    // Find next waypoint when skipping due to completed transfers
                    var nextAfterSkip = transfer.Waypoints
                        .Where(w => w.WaypointOrder > waypoint.WaypointOrder)
                        .OrderBy(w => w.WaypointOrder)
                        .FirstOrDefault();
                    
                    if (nextAfterSkip != null)
                    {
                        transfer.Status = TransferStatus.InTransit;
                        transfer.CurrentWaypointId = nextAfterSkip.Id;
                    }
                    else
                    {
                        transfer.Status = TransferStatus.Completed;
                        transfer.CurrentWaypointId = null;
                    }
                    break;
            }

            try
            {
                // The waypoint, transfer, vehicle, items, bundles and notes are all saved in one
                // call. Any exception becomes an error message and a redirect instead of an error
                // page.
                await _context.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving waypoint status update");
                TempData["Error"] = "An error occurred while updating the waypoint status.";
                return RedirectToAction(nameof(Details), new { id });
            }

            if (status == WaypointStatus.Arrived)
            {
                // This counts transfer items aimed at the waypoint, not individual items. One
                // transfer item carrying a 3-item bundle is reported as 1, while its note says 3.
                var deliveredItemsCount = transfer.TransferItems.Count(ti => ti.DestinationWaypointId == waypointId);
                TempData["Message"] = $"Waypoint marked as arrived. {deliveredItemsCount} item(s) delivered to {waypoint.Location?.Name}.";
            }
            else
            {
                TempData["Message"] = $"Waypoint status updated to {status}";
            }
            return RedirectToAction(nameof(Details), new { id });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> MarkItemFailed(int transferItemId, string failureReason)
        {
            var user = await _userManager.GetUserAsync(User);
            // The transfer item is loaded by id alone. Organization ownership is checked
            // afterwards against the included Transfer.
            var transferItem = await _context.LocationTransferItems
                .Include(ti => ti.Transfer)
                .Include(ti => ti.Item)
                .FirstOrDefaultAsync(ti => ti.Id == transferItemId);

            if (transferItem == null)
            {
                return Json(new { success = false, message = "Transfer item not found" });
            }

            // A transfer item from another organization gets a JSON refusal instead of NotFound.
            if (transferItem.Transfer.OrganizationId != user.OrganizationId)
            {
                return Json(new { success = false, message = "Access denied" });
            }

            // Completed is among the accepted transfer statuses, so an item can still be failed
            // after the transfer has finished, as long as the item itself is InTransit.
            if (transferItem.Transfer.Status != TransferStatus.Approved && 
                transferItem.Transfer.Status != TransferStatus.InTransit &&
                transferItem.Transfer.Status != TransferStatus.AtWaypoint &&
                transferItem.Transfer.Status != TransferStatus.Completed)
            {
                return Json(new { success = false, message = "Transfer is not in transit" });
            }

            // Only InTransit items can fail, so repeating the request on an item already marked
            // Failed returns an error instead of overwriting the reason.
            if (transferItem.Status != TransferItemStatus.InTransit)
            {
                return Json(new { success = false, message = "Item is not in transit" });
            }

            // Mark item as failed
            transferItem.Status = TransferItemStatus.Failed;
            // The reason is stored as sent, with no length or emptiness check here.
            transferItem.FailureReason = failureReason;
            transferItem.FailedAt = DateTime.UtcNow;
            // The failure is attributed to the signed-in user's id, and the time is recorded in
            // UTC.
            transferItem.FailedById = user.Id;

            try
            {
                await _context.SaveChangesAsync();
                // The success log entry is written only after the save succeeds.
                _logger.LogInformation($"Item {transferItem.ItemId} marked as failed in transfer {transferItem.LocationTransferLogId} by user {user.UserName}");
                return Json(new { success = true, message = "Item marked as failed" });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error marking item as failed");
                return Json(new { success = false, message = "An error occurred while marking the item as failed" });
            }
        }
    }
}
