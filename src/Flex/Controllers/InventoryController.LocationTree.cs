/*
 * Returns the signed-in user's organization locations as a flat JSON list for a tree view, each
 * row carrying its parent id for the client to nest. Locations without a type are kept; typed ones
 * are dropped if jobsite or inventory-consuming, and system locations are dropped except one named
 * "No Location", which is flagged.
 */
using Flex.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers
{
    public partial class InventoryController : Controller
    {
        /// <summary>
        /// GET: Inventory/GetLocationTreeData - Returns location hierarchy for tree view
        /// </summary>
        public async Task<IActionResult> GetLocationTreeData()
        {
            var user = await _userManager.GetUserAsync(User);
            // A missing user ends with 401 before querying, since the organization filter needs
            // the user's organization id.
            if (user == null) return Unauthorized();

            // Get all non-jobsite locations that don't consume inventory, plus the "No Location" system location
            var data = await _context.Locations
                .Include(l => l.LocationType)
                .Where(l => l.OrganizationId == user.OrganizationId &&
                           (l.LocationType == null || (!l.LocationType.IsJobSite &&
                            !l.LocationType.ConsumesInventory)) &&
                           (!l.IsSystemLocation || l.Name == "No Location"))
                .OrderBy(l => l.Name)
                .Select(l => new
                {
                    id = l.Id,
                    name = l.Name,
                    parentId = l.ParentLocationId,
                    isTransportVehicle = l.LocationType != null && l.LocationType.IsTransportVehicle,
                    isNoLocation = l.IsSystemLocation && l.Name == "No Location"
                })
                .ToListAsync();

            // Rows are ordered by name only, not by depth, so a child may precede its parent.
            return Json(data);
        }
    }
}
