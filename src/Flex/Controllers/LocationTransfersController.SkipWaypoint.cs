using Flex.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers;

public partial class LocationTransfersController : Controller
{
    /// <summary>
    /// The page a skip of a stop lands on while lines are still bound for it: each line can be
    /// redirected (<see cref="RedirectItem"/>) to a later stop, the final destination or another
    /// location; once none are left the stop can be skipped.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> SkipWaypoint(int id, int waypointId)
    {
        var user = await _userManager.GetUserAsync(User);
        var transfer = await _context.LocationTransferLogs
            .Include(t => t.DestinationLocation)
            .Include(t => t.Waypoints).ThenInclude(w => w.Location)
            .Include(t => t.TransferItems).ThenInclude(ti => ti.Item)
            .FirstOrDefaultAsync(t => t.Id == id && t.OrganizationId == user!.OrganizationId);
        var waypoint = transfer?.Waypoints.FirstOrDefault(w => w.Id == waypointId);
        if (transfer == null || waypoint == null)
        {
            return NotFound();
        }

        ViewBag.Waypoint = waypoint;
        ViewBag.Lines = transfer.TransferItems.Where(ti => ti.DestinationWaypointId == waypointId).ToList();
        ViewBag.LaterWaypoints = transfer.Waypoints
            .Where(w => w.WaypointOrder > waypoint.WaypointOrder && w.Status == WaypointStatus.Pending)
            .OrderBy(w => w.WaypointOrder)
            .ToList();
        ViewBag.Locations = await _context.Locations
            .Where(l => l.OrganizationId == user!.OrganizationId && l.Status == LocationStatus.Active)
            .OrderBy(l => l.Name)
            .ToListAsync();
        return View(transfer);
    }
}
