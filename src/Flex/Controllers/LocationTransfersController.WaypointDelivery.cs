/*
 * Builds the read-only page that shows where a location transfer stands on its route and what is
 * to be unloaded at the current stop. The action loads the transfer, limited to the signed-in
 * user's organization, together with its locations, waypoints and item lines. It then picks one
 * current stop by status: the tracked waypoint, the final destination, the first waypoint by
 * order, or the destination as a fallback. After that it lists every waypoint in order as a route
 * summary and counts items and completed stops, and it hands the view model to the view without
 * writing anything to the database.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Logging;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Identity;

namespace Flex.Controllers
{
public partial class LocationTransfersController : Controller
{
    /// <summary>
    /// A missing id sends the user back to Index with a message kept in TempData, while an id that
    /// matches nothing gives NotFound.
    /// </summary>
    public async Task<IActionResult> WaypointDelivery(int? id)
    {
        if (id == null)
        {
            TempData["ErrorMessage"] = "Please provide a transfer ID to view waypoint delivery.";
            return RedirectToAction(nameof(Index));
        }

        // The organization filter below uses this user, so a transfer that belongs to another
        // organization gives the same NotFound as one that does not exist.
        var user = await _userManager.GetUserAsync(User);
        // TransferItems is included twice so that each line brings in both its Item and its
        // DestinationWaypoint, which the item lists and the per-waypoint counts read.
        var transfer = await _context.LocationTransferLogs
            .Include(t => t.SourceLocation)
            .Include(t => t.DestinationLocation)
            .Include(t => t.Waypoints)
                .ThenInclude(w => w.Location)
            .Include(t => t.TransferItems)
                .ThenInclude(ti => ti.Item)
            .Include(t => t.TransferItems)
                .ThenInclude(ti => ti.DestinationWaypoint)
            .FirstOrDefaultAsync(t => t.Id == id && t.OrganizationId == user.OrganizationId);

        if (transfer == null)
        {
            return NotFound();
        }

        // TotalStops counts the waypoints plus the final destination, so 2 waypoints give 3 stops
        // and none gives 1. TotalItems adds quantities, not lines, so lines of 3 and 5 give 8.
        var viewModel = new WaypointDeliveryViewModel
        {
            TransferId = transfer.Id,
            SourceLocation = transfer.SourceLocation?.Name ?? "Unknown",
            DestinationLocation = transfer.DestinationLocation?.Name ?? "Unknown",
            TotalStops = (transfer.Waypoints?.Count ?? 0) + 1,
            TotalItems = transfer.TransferItems?.Sum(ti => ti.Quantity) ?? 0,
            TotalWaypoints = transfer.Waypoints?.Count ?? 0,
            IsCompleted = transfer.Status == TransferStatus.Completed
        };

        // Determine current stop based on transfer status and waypoint progress
        // Arriving at and departing from a stop keep the transfer InTransit on its current waypoint
        if ((transfer.Status == TransferStatus.AtWaypoint || transfer.Status == TransferStatus.InTransit) && transfer.CurrentWaypointId.HasValue)
        {
            // Courier has started and is tracking a specific waypoint
            var currentWaypoint = transfer.Waypoints.FirstOrDefault(w => w.Id == transfer.CurrentWaypointId.Value);
            // If CurrentWaypointId matches none of the loaded waypoints, this branch sets no
            // current stop, and the other branches are not tried because they are else-if
            // alternatives.
            if (currentWaypoint != null)
            {
                // IsArrived and IsCompleted both come from the one waypoint status, so a Departed
                // waypoint shows as completed but not arrived.
                viewModel.CurrentStop = new CurrentStopInfo
                {
                    WaypointId = currentWaypoint.Id,
                    LocationId = currentWaypoint.LocationId,
                    LocationName = currentWaypoint.Location?.Name ?? "Unknown",
                    Address = currentWaypoint.Location?.Address ?? "",
                    IsWaypoint = true,
                    WaypointOrder = currentWaypoint.WaypointOrder,
                    EstimatedArrival = currentWaypoint.EstimatedArrivalTime,
                    ActualArrival = currentWaypoint.ActualArrivalTime,
                    Notes = currentWaypoint.Notes,
                    IsArrived = currentWaypoint.Status == WaypointStatus.Arrived,
                    IsCompleted = currentWaypoint.Status == WaypointStatus.Departed
                };

                // Get items for this waypoint
                viewModel.CurrentStop.ItemsToDeliver = transfer.TransferItems
                    .Where(ti => ti.DestinationWaypointId == currentWaypoint.Id)
                    .Select(ti => new DeliveryItemInfo
                    {
                        ItemId = ti.ItemId ?? 0,
                        ItemName = ti.Item?.Name ?? "Unknown",
                        ItemDescription = ti.Item?.Description,
                        Quantity = ti.Quantity,
                        IsDelivered = false
                    })
                    .ToList();
            }
        }
        else if (transfer.Status == TransferStatus.Completed || transfer.Status == TransferStatus.InTransitToDestination ||
                 (transfer.Status == TransferStatus.Approved && !transfer.HasWaypoints))
        {
            // Delivered, on the way from the last stop, or approved with no waypoints (direct transfer)
            viewModel.CurrentStop = new CurrentStopInfo
            {
                LocationId = transfer.DestinationLocationId ?? 0,
                LocationName = transfer.DestinationLocation?.Name ?? "Unknown",
                Address = transfer.DestinationLocation?.Address ?? "",
                IsWaypoint = false,
                IsArrived = transfer.Status != TransferStatus.InTransitToDestination,
                Notes = "Final Destination"
            };

            // Get items going to final destination (no waypoint)
            viewModel.CurrentStop.ItemsToDeliver = transfer.TransferItems
                .Where(ti => ti.DestinationWaypointId == null)
                .Select(ti => new DeliveryItemInfo
                {
                    ItemId = ti.ItemId ?? 0,
                    ItemName = ti.Item?.Name ?? "Unknown",
                    ItemDescription = ti.Item?.Description,
                    Quantity = ti.Quantity,
                    IsDelivered = false
                })
                .ToList();
        }
        else if (transfer.Waypoints != null && transfer.Waypoints.Any())
        {
            // Has waypoints - show first waypoint as starting point
            var firstWaypoint = transfer.Waypoints.OrderBy(w => w.WaypointOrder).First();
            
            // This branch covers statuses not handled above while waypoints exist, such as
            // InTransit with no CurrentWaypointId. Ordering by WaypointOrder picks the
            // lowest-ordered stop whatever order the rows load in, and arrival is shown as false
            // whatever the stored status.
            viewModel.CurrentStop = new CurrentStopInfo
            {
                WaypointId = firstWaypoint.Id,
                LocationId = firstWaypoint.LocationId,
                LocationName = firstWaypoint.Location?.Name ?? "Unknown",
                Address = firstWaypoint.Location?.Address ?? "",
                IsWaypoint = true,
                WaypointOrder = firstWaypoint.WaypointOrder,
                EstimatedArrival = firstWaypoint.EstimatedArrivalTime,
                ActualArrival = firstWaypoint.ActualArrivalTime,
                Notes = firstWaypoint.Notes,
                IsArrived = false,
                IsCompleted = false
            };

            // Only lines addressed to that first waypoint are listed, and a line with no ItemId
            // shows item id 0.
            viewModel.CurrentStop.ItemsToDeliver = transfer.TransferItems
                .Where(ti => ti.DestinationWaypointId == firstWaypoint.Id)
                .Select(ti => new DeliveryItemInfo
                {
                    ItemId = ti.ItemId ?? 0,
                    ItemName = ti.Item?.Name ?? "Unknown",
                    ItemDescription = ti.Item?.Description,
                    Quantity = ti.Quantity,
                    IsDelivered = false
                })
                .ToList();
        }
        else
        {
            // Fallback: no waypoints - show final destination
            viewModel.CurrentStop = new CurrentStopInfo
            {
                LocationId = transfer.DestinationLocationId ?? 0,
                LocationName = transfer.DestinationLocation?.Name ?? "Unknown",
                Address = transfer.DestinationLocation?.Address ?? "",
                IsWaypoint = false,
                IsArrived = false,
                Notes = "Final Destination"
            };

            // Unlike the destination branch above, this fallback lists every item line, not only
            // those with no DestinationWaypointId.
            viewModel.CurrentStop.ItemsToDeliver = transfer.TransferItems
                .Select(ti => new DeliveryItemInfo
                {
                    ItemId = ti.ItemId ?? 0,
                    ItemName = ti.Item?.Name ?? "Unknown",
                    ItemDescription = ti.Item?.Description,
                    Quantity = ti.Quantity,
                    IsDelivered = false
                })
                .ToList();
        }

        // Build route stops summary
        if (transfer.Waypoints != null && transfer.Waypoints.Any())
        {
            // The route summary holds waypoints only, in WaypointOrder. The final destination is
            // not added as a row, and its item total is kept in FinalDestinationItemCount instead.
            foreach (var waypoint in transfer.Waypoints.OrderBy(w => w.WaypointOrder))
            {
                // This adds the quantities of lines addressed to this waypoint, giving 0 when none
                // are.
                var itemCount = transfer.TransferItems
                    .Where(ti => ti.DestinationWaypointId == waypoint.Id)
                    .Sum(ti => ti.Quantity);

                // IsCurrent compares against the nullable CurrentWaypointId, so when that is null
                // no row is marked current.
                viewModel.RouteStops.Add(new RouteStopSummary
                {
                    WaypointId = waypoint.Id,
                    LocationName = waypoint.Location?.Name ?? "Unknown",
                    ItemCount = itemCount,
                    IsCompleted = waypoint.Status == WaypointStatus.Departed,
                    IsCurrent = waypoint.Id == transfer.CurrentWaypointId,
                    EstimatedArrival = waypoint.EstimatedArrivalTime,
                    ActualArrival = waypoint.ActualArrivalTime
                });
            }
        }

        // Calculate final destination item count
        viewModel.FinalDestinationItemCount = transfer.TransferItems
            .Where(ti => ti.DestinationWaypointId == null)
            .Sum(ti => ti.Quantity);

        // Completed stops are the departed waypoints, plus one below once the whole transfer is
        // Completed. For example, 2 departed waypoints on a completed transfer give 3, which
        // equals TotalStops.
        viewModel.CompletedStops = viewModel.RouteStops.Count(rs => rs.IsCompleted);
        
        // Add final destination to completed count if transfer is completed
        if (transfer.Status == TransferStatus.Completed)
        {
            viewModel.CompletedStops++; // +1 for final destination
        }
        
        viewModel.DeliveredItems = 0;

        return View(viewModel);
    }
}
}
