using Flex.Data;
using Flex.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers
{
    /// <summary>
    /// Transfers of stock between tracked locations.
    /// </summary>
    [Authorize(Policy = "ManageTransfers")]
    public partial class LocationTransfersController : Controller
    {
    }

    /// <summary>
    /// Read-only view of location type catalogue.
    /// </summary>
    [Authorize(Policy = "ManageLocations")]
    public class LocationTypesController : Controller
    {
        private readonly ApplicationDbContext _context;

        /// <summary>
        /// Wires the controller to the database context.
        /// </summary>
        public LocationTypesController(ApplicationDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Location types are listed on the locations page.
        /// </summary>
        public IActionResult Index()
        {
            // The list of location types has no page of its own, so this action only redirects to
            // the locations page.
            return RedirectToAction("Index", "Locations");
        }

        /// <summary>
        /// Returns location types list.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetSystemTypes()
        {
            // Only system types are returned, ordered by Id so the JSON order stays the same
            // between calls; the anonymous projection limits the payload to these six fields.
            var types = await _context.LocationTypes
                .Where(lt => lt.IsSystemType)
                .OrderBy(lt => lt.Id)
                .Select(lt => new { lt.Id, lt.Name, lt.Description, lt.IsTransportVehicle, lt.IsJobSite, lt.ConsumesInventory })
                .ToListAsync();
            return Json(types);
        }
    }
}
