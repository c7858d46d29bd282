/*
 * Two JSON endpoints for location transfers. GetLocationTree checks that the requested location
 * belongs to the signed-in user's organization. It then collects the ids of that location's
 * ancestor chain, direct children and grandchildren into one set, and returns id, name and parent
 * id for each in a single final query. GetTransferItemStatuses returns the id, numeric status and
 * picked quantity of every item on a transfer owned by the user's organization. Each endpoint logs
 * exceptions through _logger; the tree endpoint then answers 500, and the status endpoint answers
 * an empty list.
 */
using System;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc.Rendering;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Flex.Models;
using Flex.Data;

namespace Flex.Controllers
{
    public partial class LocationTransfersController : Controller
    {
        /// <summary>
        /// Gets the location tree for a given location.
        /// Returns a list of the locations around it in the hierarchy (parents, children and grandchildren).
        /// </summary>
        [HttpGet]
        [Route("LocationTransfers/GetLocationTree/{locationId}")]
        [Authorize(Policy = "ManageTransfers")]
        public async Task<IActionResult> GetLocationTree(int locationId)
        {
            try
            {
                var user = await _userManager.GetUserAsync(User);
                // If no user resolves from the current principal, the endpoint answers 401 with
                // success false before touching any location data.
                if (user == null)
                {
                    return Unauthorized(new { success = false, message = "User not authenticated" });
                }

                // Get the current location
                var currentLocation = await _context.Locations
                    .FirstOrDefaultAsync(l => l.Id == locationId && l.OrganizationId == user.OrganizationId);

                // A location in another organization gets the same 404 as an id that does not
                // exist.
                if (currentLocation == null)
                {
                    return NotFound(new { success = false, message = "Location not found" });
                }

                // Get all locations in the hierarchy
                var allLocationIds = new HashSet<int>();
                // The HashSet keeps each id once, even when a child or ancestor is reached twice.
                allLocationIds.Add(locationId);

                // Add parent locations
                var currentLoc = currentLocation;
                // Climbs one query per level until a location has no parent or its parent id
                // matches no row. For example, location 7 with parent 3, whose parent is 1 with no
                // parent, adds 3 and 1 in two queries.
                while (currentLoc.ParentLocationId.HasValue)
                {
                    // The parent id is added before its row is looked up, so an id with no
                    // matching row still enters the set and is simply absent from the final query.
                    allLocationIds.Add(currentLoc.ParentLocationId.Value);
                    currentLoc = await _context.Locations
                        .FirstOrDefaultAsync(l => l.Id == currentLoc.ParentLocationId.Value);
                    if (currentLoc == null) break;
                }

                // Add direct child locations
                var directChildren = await _context.Locations
                    .Where(l => l.ParentLocationId == locationId)
                    .Select(l => l.Id)
                    .ToListAsync();

                foreach (var childId in directChildren)
                {
                    allLocationIds.Add(childId);
                }

                // Add grandchild locations (children of the direct children)
                var grandChildren = await _context.Locations
                    .Where(l => directChildren.Contains(l.ParentLocationId.GetValueOrDefault()))
                    .Select(l => l.Id)
                    .ToListAsync();

                // The grandchild query compares null parent ids as 0. An empty child list matches
                // no rows.
                foreach (var grandChildId in grandChildren)
                {
                    allLocationIds.Add(grandChildId);
                }

                // Fetch all locations
                var locations = await _context.Locations
                    .Where(l => allLocationIds.Contains(l.Id))
                    .Select(l => new
                    {
                        id = l.Id,
                        name = l.Name,
                        parentLocationId = l.ParentLocationId
                    })
                    .ToListAsync();

                // Locations come back in no defined order, so the client must rebuild the
                // hierarchy from parentLocationId.
                return Json(new { success = true, locations });
            }
            catch (Exception ex)
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogError(_logger, ex, $"Error getting location tree for location ID {locationId}");
                return StatusCode(500, new { success = false, message = "Error loading location tree" });
            }
        }

        /// <summary>
        /// Gets all transfer items for a given transfer with their current statuses (for auto-complete checking)
        /// </summary>
        [HttpGet]
        [Route("LocationTransfers/GetTransferItemStatuses/{transferId}")]
        [Authorize(Policy = "ManageTransfers")]
        public async Task<IActionResult> GetTransferItemStatuses(int transferId)
        {
            try
            {
                var user = await _userManager.GetUserAsync(User);

                // The organization check goes through the Transfer navigation, so another
                // organization's transfer, or an unknown id, yields an empty array. Status is cast
                // to int, so the JSON carries the numeric enum value.
                var itemStatuses = await _context.LocationTransferItems
                    .Where(ti => ti.LocationTransferLogId == transferId && ti.Transfer.OrganizationId == user.OrganizationId)
                    .Select(ti => new { id = ti.Id, status = (int)ti.Status, quantityPicked = ti.QuantityPicked })
                    .ToListAsync();

                return Json(itemStatuses);
            }
            catch (Exception ex)
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogError(_logger, ex, $"Error getting transfer item statuses for transfer {transferId}");
                // Failures answer 200 with an empty array, so a caller cannot tell an error from a
                // transfer with no items.
                return Json(new List<object>());
            }
        }
    }
}
