/*
 * Serves the location pages and the JSON lookups behind them, scoping queries to the current
 * user's organization except where a SystemAdmin role lifts that filter. Read paths query the
 * database context directly and use the path helper to build the full-path text for each location.
 * Create, update and delete go through the location service, which returns error or not-found
 * results that the actions turn into model-state errors, redirects or TempData messages. Each
 * action fetches the current user again, and the Create and Edit forms rebuild their dropdowns
 * through a shared helper on every render.
 */
using System.Threading.Tasks;
using Flex.Models;
using Flex.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc.Rendering;
using Flex.Services;
using Flex.Data;

namespace Flex.Controllers
{
    /// <summary>
    /// This class-level policy applies to every action, and actions that also carry the
    /// ManageLocations policy require both policies to pass.
    /// </summary>
    [Authorize(Policy = "ViewInventory")]
    public class LocationsController : Controller
    {
        private readonly Flex.Data.ApplicationDbContext _context;
        private readonly UserManager<ApplicationUser> _userManager;
        /// <summary>
        /// Each list or dropdown below calls this helper once per location, one await at a time, so
        /// the number of path lookups grows with the row count.
        /// </summary>
        private readonly ILocationPathHelper _locationPathHelper;
        private readonly ILocationService _locationService;

        public LocationsController(ApplicationDbContext context, UserManager<ApplicationUser> userManager, ILocationPathHelper locationPathHelper, ILocationService locationService)
        {
            _context = context;
            _userManager = userManager;
            _locationPathHelper = locationPathHelper;
            _locationService = locationService;
        }

        // GET: Locations
        public async Task<IActionResult> Index()
        {
            // Membership in the role named SystemAdmin decides whether the queries below skip the
            // organization filter.
            var user = await _userManager.GetUserAsync(User);
            var userRoles = await _userManager.GetRolesAsync(user);
            var isSystemAdmin = userRoles.Contains("SystemAdmin");

            // Check if location types are empty
            bool hasLocationTypes;
            // SystemAdmins see the flag as true if any location type exists in any organization;
            // other users only count types in their own organization.
            if (isSystemAdmin)
            {
                hasLocationTypes = await _context.LocationTypes
                    .AnyAsync();
            }
            else
            {
                hasLocationTypes = await _context.LocationTypes
                    .AnyAsync(lt => lt.OrganizationId == user.OrganizationId);
            }

            ViewBag.HasLocationTypes = hasLocationTypes;

            // Get locations
            List<Models.Location> locations;
            // Job-site locations are left out here and listed by JobSites instead, while locations
            // with no type at all are kept by the null check.
            if (isSystemAdmin)
            {
                locations = await _context.Locations
                    .Include(l => l.Organization)
                    .Include(l => l.Items)
                    .Include(l => l.LocationType)
                    .Include(l => l.ParentLocation)
                    .Where(l => l.LocationType == null
                        || l.LocationType.IsJobSite == false)
                    .ToListAsync();
            }
            else
            {
                locations = await _context.Locations
                    .Include(l => l.Organization)
                    .Include(l => l.Items)
                    .Include(l => l.LocationType)
                    .Include(l => l.ParentLocation)
                    .Where(l => l.OrganizationId == user.OrganizationId
                        && (l.LocationType == null
                            || l.LocationType.IsJobSite == false))
                    .ToListAsync();
            }

            var viewModelList = new List<LocationViewModel>();
            foreach (var l in locations)
            {
                // The Items include has no IsDeleted filter, unlike GetLocationDetails, so
                // ItemCount counts every item row linked to the location.
                viewModelList.Add(new LocationViewModel
                {
                    Id = l.Id,
                    Name = l.Name,
                    LocationTypeId = l.LocationTypeId,
                    LocationTypeName = l.LocationType.Name,  // Use navigation property
                    IsTransportVehicle = l.LocationType.IsTransportVehicle,
                    Address = l.Address,
                    OrganizationId = l.OrganizationId,
                    OrganizationName = l.Organization?.Name,
                    ParentLocationId = l.ParentLocationId,
                    ParentLocationName = l.ParentLocation?.Name,
                    FullPath = await _locationPathHelper.GetFullPathAsync(l),
                    Status = l.Status,
                    ItemCount = l.Items?.Count ?? 0,
                    CreatedAt = l.CreatedAt,
                    UpdatedAt = l.UpdatedAt
                });
            }

            return View(viewModelList);
        }

        // GET: Locations/JobSites
        public async Task<IActionResult> JobSites()
        {
            var user = await _userManager.GetUserAsync(User);
            var userRoles = await _userManager.GetRolesAsync(user);
            var isSystemAdmin = userRoles.Contains("SystemAdmin");

            List<Models.Location> jobSiteLocations;
            // This mirrors the query in Index but keeps only typed locations whose type is a job
            // site, puts the newest first, and loads each job with its customer address to use as
            // a fallback address.
            if (isSystemAdmin)
            {
                jobSiteLocations = await _context.Locations
                    .Include(l => l.Organization)
                    .Include(l => l.Items)
                    .Include(l => l.LocationType)
                    .Include(l => l.Job)
                        .ThenInclude(j => j.CustomerAddress)
                    .Where(l => l.LocationType != null
                        && l.LocationType.IsJobSite)
                    .OrderByDescending(l => l.CreatedAt)
                    .ToListAsync();
            }
            else
            {
                jobSiteLocations = await _context.Locations
                    .Include(l => l.Organization)
                    .Include(l => l.Items)
                    .Include(l => l.LocationType)
                    .Include(l => l.Job)
                        .ThenInclude(j => j.CustomerAddress)
                    .Where(l => l.OrganizationId == user.OrganizationId
                        && l.LocationType != null
                        && l.LocationType.IsJobSite)
                    .OrderByDescending(l => l.CreatedAt)
                    .ToListAsync();
            }

            var viewModelList = new List<LocationViewModel>();
            foreach (var l in jobSiteLocations)
            {
                // The location's own address wins, and the job's customer address is used only
                // when it is null. The view model sets no FullPath here, and it fixes
                // IsTransportVehicle to false and ParentLocationName to null.
                var vm = new LocationViewModel
                {
                    Id = l.Id,
                    Name = l.Name,
                    LocationTypeId = l.LocationTypeId,
                    LocationTypeName = l.LocationType.Name,
                    IsTransportVehicle = false,
                    Address = l.Address ?? l.Job?.CustomerAddress?.Address,
                    OrganizationId = l.OrganizationId,
                    OrganizationName = l.Organization?.Name,
                    ParentLocationId = l.ParentLocationId,
                    ParentLocationName = null,
                    Status = l.Status,
                    ItemCount = l.Items?.Count ?? 0,
                    CreatedAt = l.CreatedAt,
                    UpdatedAt = l.UpdatedAt,
                    JobId = l.JobId,
                    JobNumber = l.Job?.JobNumber
                };
                viewModelList.Add(vm);
            }

            ViewData["Title"] = "Job Site Locations";
            // The view name is passed explicitly, so this view is used even if the action is
            // reached under another name.
            return View("JobSites", viewModelList);
        }

        // GET: Locations/GetLocationDetails/5
        [HttpGet]
        public async Task<IActionResult> GetLocationDetails(int id)
        {
            var user = await _userManager.GetUserAsync(User);
            // This endpoint reports failures as JSON with success false rather than as HTTP error
            // status codes, so callers must check the flag.
            if (user == null)
            {
                return Json(new { success = false, message = "User not found" });
            }

            // The filtered include loads only items that are not deleted, so itemsCount leaves
            // deleted items out.
            var location = await _context.Locations
                .Include(l => l.Items.Where(i => !i.IsDeleted))
                .FirstOrDefaultAsync(l => l.Id == id);

            // There is no SystemAdmin bypass here: a location in another organization gets the
            // same "not found" reply as a missing id, so the two cases look the same to the
            // caller.
            if (location == null || location.OrganizationId != user.OrganizationId)
            {
                return Json(new { success = false, message = "Location not found" });
            }

            return Json(new
            {
                success = true,
                location = new { id = location.Id, name = location.Name, address = location.Address },
                itemsCount = location.Items?.Count ?? 0
            });
        }

        // GET: Locations/Details/5
        public async Task<IActionResult> Details(int? id)
        {
            // A missing route id yields 404 before any query runs.
            if (id == null)
            {
                return NotFound();
            }

            // ChildLocations is included twice because each ThenInclude chain can load only one
            // navigation per child, here its type and its items.
            var location = await _context.Locations
                .Include(l => l.Organization)
                .Include(l => l.Items)
                .Include(l => l.ParentLocation)
                .Include(l => l.LocationType)
                .Include(l => l.ChildLocations)
                    .ThenInclude(cl => cl.LocationType)
                .Include(l => l.ChildLocations)
                    .ThenInclude(cl => cl.Items)
                .FirstOrDefaultAsync(l => l.Id == id);

            if (location == null)
            {
                return NotFound();
            }

            // Manual access check
            var hasAccess = await HasAccessToLocation(location);
            // An existing location in another organization yields 403 here, whereas
            // GetLocationDetails answers the same case with "not found".
            if (!hasAccess)
            {
                return Forbid();
            }

            var viewModel = new LocationViewModel
            {
                Id = location.Id,
                Name = location.Name,
                LocationTypeId = location.LocationTypeId,
                LocationTypeName = location.LocationType.Name,  // Use navigation property
                Address = location.Address,
                OrganizationId = location.OrganizationId,
                OrganizationName = location.Organization?.Name,
                ParentLocationId = location.ParentLocationId,
                ParentLocationName = location.ParentLocation?.Name,
                FullPath = await _locationPathHelper.GetFullPathAsync(location),
                Status = location.Status,
                ItemCount = location.Items?.Count ?? 0,
                CreatedAt = location.CreatedAt,
                UpdatedAt = location.UpdatedAt,
                ChildLocations = new List<LocationBasicViewModel>()
            };

            // Add child locations
            if (location.ChildLocations != null)
            {
                // Each child gets its own full-path lookup, and a child without a type is shown as
                // "Unknown".
                foreach (var child in location.ChildLocations)
                {
                    viewModel.ChildLocations.Add(new LocationBasicViewModel
                    {
                        Id = child.Id,
                        Name = child.Name,
                        LocationTypeName = child.LocationType?.Name ?? "Unknown",
                        FullPath = await _locationPathHelper.GetFullPathAsync(child),
                        ItemCount = child.Items?.Count ?? 0
                    });
                }
            }

            // The view receives the raw item entities, which also come from the unfiltered Items
            // include.
            ViewBag.Items = location.Items;

            return View(viewModel);
        }

        // GET: Locations/Create
        [Authorize(Policy = "ManageLocations")]
        public async Task<IActionResult> Create()
        {
            var user = await _userManager.GetUserAsync(User);

            // ViewBag does not survive between requests, so the dropdown data has to be built on
            // every render, including after a failed POST.
            await PrepareViewBagForLocation();

            // A new form starts with Active status preselected.
            return View(new LocationViewModel
            {
                Status = LocationStatus.Active
            });
        }

        // POST: Locations/Create
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageLocations")]
        public async Task<IActionResult> Create(LocationViewModel viewModel)
        {
            // When validation fails, the service is not called and the form is shown again with
            // the submitted values.
            if (ModelState.IsValid)
            {
                var user = await _userManager.GetUserAsync(User);
                // SelfId is the posted Id, or 0 when none was posted. The request's abort token
                // lets the service stop its work if the client disconnects.
                var result = await _locationService.CreateAsync(new SaveLocationRequest
                {
                    Name = viewModel.Name,
                    LocationTypeId = viewModel.LocationTypeId,
                    Address = viewModel.Address,
                    ParentLocationId = viewModel.ParentLocationId,
                    Status = viewModel.Status,
                    SelfId = viewModel.Id.GetValueOrDefault()
                }, user, HttpContext.RequestAborted);

                if (result.Success)
                {
                    return RedirectToAction("Index");
                }

                // The service returns errors as (field, message) pairs, and adding them under
                // those keys makes each one appear next to the matching form field.
                foreach (var (field, error) in result.Errors)
                {
                    ModelState.AddModelError(field, error);
                }
            }

            // This is reached after a validation failure or a service rejection, and both
            // re-render with the dropdowns rebuilt.
            await PrepareViewBagForLocation();
            return View(viewModel);
        }

        // GET: Locations/Edit/5
        [Authorize(Policy = "ManageLocations")]
        public async Task<IActionResult> Edit(int? id)
        {
            if (id == null)
            {
                return NotFound();
            }

            var location = await _context.Locations
                .Include(l => l.LocationType)
                .FirstOrDefaultAsync(l => l.Id == id);
            if (location == null)
            {
                return NotFound();
            }

            // Manual access check
            var hasAccess = await HasAccessToLocation(location);
            if (!hasAccess)
            {
                return Forbid();
            }

            // OrganizationId is kept on the model so the form knows which organization the
            // location belongs to.
            var viewModel = new LocationViewModel
            {
                Id = location.Id,
                Name = location.Name,
                LocationTypeId = location.LocationTypeId,
                Address = location.Address,
                ParentLocationId = location.ParentLocationId,
                Status = location.Status,
                OrganizationId = location.OrganizationId
            };

            await PrepareViewBagForLocation();

            return View(viewModel);
        }

        // POST: Locations/Edit/5
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageLocations")]
        public async Task<IActionResult> Edit(int id, LocationViewModel viewModel)
        {
            // A mismatch between the route id and the posted Id yields 404 before validation, so
            // the form cannot be posted against a different location.
            if (id != viewModel.Id)
            {
                return NotFound();
            }

            if (ModelState.IsValid)
            {
                var user = await _userManager.GetUserAsync(User);
                var roles = await _userManager.GetRolesAsync(user);
                // Unlike Create, the update passes the admin flag to the service, so the service
                // decides whether a cross-organization edit is allowed.
                var isSystemAdmin = roles.Contains("SystemAdmin");
                var result = await _locationService.UpdateAsync(id, new SaveLocationRequest
                {
                    Name = viewModel.Name,
                    LocationTypeId = viewModel.LocationTypeId,
                    Address = viewModel.Address,
                    ParentLocationId = viewModel.ParentLocationId,
                    Status = viewModel.Status
                }, user, isSystemAdmin, HttpContext.RequestAborted);

                // NotFound is checked before Success, so a missing location yields a 404 rather
                // than a form redisplay.
                if (result.NotFound)
                {
                    return NotFound();
                }

                if (result.Success)
                {
                    return RedirectToAction("Index");
                }

                foreach (var (field, error) in result.Errors)
                {
                    ModelState.AddModelError(field, error);
                }
            }

            await PrepareViewBagForLocation();
            return View(viewModel);
        }

        /// <summary>
        /// Looks up the user and roles again on each call. It grants any location to a SystemAdmin,
        /// and for everyone else it grants only locations whose organization matches the user's.
        /// </summary>
        private async Task<bool> HasAccessToLocation(Models.Location location)
        {
            var user = await _userManager.GetUserAsync(User);
            var roles = await _userManager.GetRolesAsync(user);

            if (roles.Contains("SystemAdmin"))
                return true;

            return location.OrganizationId == user.OrganizationId;
        }

        /// <summary>
        /// Fills the form dropdowns from the user's own organization only, even for a SystemAdmin.
        /// Location types are limited to system types and kept in Id order, and parent candidates
        /// skip transport vehicles and job sites but keep untyped locations.
        /// </summary>
        private async Task PrepareViewBagForLocation()
        {
            var user = await _userManager.GetUserAsync(User);

            ViewBag.LocationTypes = await _context.LocationTypes
                .Where(lt => lt.IsSystemType && lt.OrganizationId == user.OrganizationId)
                .OrderBy(lt => lt.Id)
                .Select(lt => new
                {
                    Id = lt.Id,
                    Name = lt.Name,
                    Description = lt.Description,
                    IsTransportVehicle = lt.IsTransportVehicle,
                    IsJobSite = lt.IsJobSite
                })
                .ToListAsync();

            // Build the parent location list with full paths, excluding transport vehicles and job sites
            var candidateLocations = await _context.Locations
                .Include(l => l.LocationType)
                .Where(l => l.OrganizationId == user.OrganizationId
                    && (l.LocationType == null
                        || (!l.LocationType.IsTransportVehicle && !l.LocationType.IsJobSite)))
                .ToListAsync();

            // The entries are anonymous objects whose Name holds the full path rather than the
            // bare name, so the list shows each candidate with its ancestry.
            var parentLocations = new List<object>();
            foreach (var location in candidateLocations)
            {
                string fullPath = await _locationPathHelper.GetFullPathAsync(location);

                parentLocations.Add(new
                {
                    Id = location.Id,
                    Name = fullPath
                });
            }

            // Anonymous types cannot be named in a cast, so dynamic is used to read Name. The list
            // is sorted by full path, and the status options that follow are built from every
            // LocationStatus value with its integer as Id.
            ViewBag.ParentLocations = parentLocations.OrderBy(l => ((dynamic)l).Name).ToList();

            // Add status options
            ViewBag.LocationStatuses = Enum.GetValues(typeof(LocationStatus))
                .Cast<LocationStatus>()
                .Select(s => new { Id = (int)s, Name = s.ToString() })
                .ToList();
        }

        // GET: Locations/Delete/5
        [Authorize(Policy = "ManageLocations")]
        public async Task<IActionResult> Delete(int? id)
        {
            // The delete confirmation page only gathers facts for the view, and the actual checks
            // on delete are done by the service in DeleteConfirmed.
            if (id == null)
            {
                return NotFound();
            }

            var user = await _userManager.GetUserAsync(User);

            // The organization filter in this query has no SystemAdmin bypass, so a location from
            // another organization yields 404 for every user.
            var location = await _context.Locations
                .Include(l => l.LocationType)
                .Include(l => l.ParentLocation)
                .FirstOrDefaultAsync(l => l.Id == id && l.OrganizationId == user.OrganizationId);

            if (location == null)
            {
                return NotFound();
            }

            // Check if this is the "No Location" virtual location - system locations cannot be deleted
            if (location.IsSystemLocation)
            {
                // TempData keeps the message across the redirect so the Index page can show it.
                TempData["ErrorMessage"] = "System locations cannot be deleted.";
                return RedirectToAction(nameof(Index));
            }

            // Include descendant locations and their items in the checks
            var allLocationIds = await ExpandLocationIdsWithDescendants(user.OrganizationId, new List<int> { id.Value });
            // The item check covers the whole subtree and counts only non-deleted items that have
            // a location.
            var hasItems = await _context.Items.AnyAsync(i =>
                i.LocationId.HasValue && allLocationIds.Contains(i.LocationId.Value) && !i.IsDeleted);
            // Only direct children are checked here, with no organization filter.
            var hasChildLocations = await _context.Locations
                .AnyAsync(l => l.ParentLocationId == id);
            // A transfer into or out of this location blocks deletion unless it is Received,
            // Rejected or Cancelled; transfers on descendant locations are not checked.
            var hasTransfers = await _context.LocationTransferLogs
                .AnyAsync(t => (t.SourceLocationId == id || t.DestinationLocationId == id) &&
                               t.Status != TransferStatus.Received &&
                               t.Status != TransferStatus.Rejected &&
                               t.Status != TransferStatus.Cancelled);

            ViewBag.HasItems = hasItems;
            ViewBag.HasChildLocations = hasChildLocations;
            ViewBag.HasTransfers = hasTransfers;
            // All three checks must be false. Any descendant implies a direct child, so a subtree
            // with locations already blocks deletion through HasChildLocations, and the wider item
            // check changes only the HasItems flag.
            ViewBag.CanDelete = !hasItems && !hasChildLocations && !hasTransfers;

            return View(location);
        }

        // POST: Locations/Delete/5
        [HttpPost, ActionName("Delete")]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageLocations")]
        public async Task<IActionResult> DeleteConfirmed(int id)
        {
            var user = await _userManager.GetUserAsync(User);
            // The GET-side checks are not repeated here; the service result alone decides between
            // 404, an error message and success.
            var result = await _locationService.DeleteAsync(id, user, HttpContext.RequestAborted);

            if (result.NotFound)
            {
                return NotFound();
            }

            if (!result.Success)
            {
                // On failure, the service's message goes to Index through TempData rather than
                // back to the confirmation page.
                TempData["ErrorMessage"] = result.Error;
                return RedirectToAction(nameof(Index));
            }

            TempData["SuccessMessage"] = $"Location '{result.LocationName}' has been deleted.";
            return RedirectToAction(nameof(Index));
        }

        // Expands a list of location IDs to include all descendant location IDs
        private async Task<List<int>> ExpandLocationIdsWithDescendants(int orgId, List<int> locationIds)
        {
            // Loads only id and parent pairs for the organization in a single query, and then
            // walks the tree in memory.
            var allLocations = await _context.Locations
                .Where(l => l.OrganizationId == orgId)
                .Select(l => new { l.Id, l.ParentLocationId })
                .ToListAsync();

            // Maps each parent id to its direct child ids, and root locations have no entry.
            var childrenMap = allLocations
                .Where(l => l.ParentLocationId.HasValue)
                .GroupBy(l => l.ParentLocationId.Value)
                .ToDictionary(g => g.Key, g => g.Select(l => l.Id).ToList());

            // This is a breadth-first walk that includes the seeds. HashSet.Add returns false for
            // ids already seen, so a repeated or cyclic parent link cannot loop. For example, seed
            // {5} with 5→[7,8] and 7→[9] gives {5,7,8,9}, and the returned order is not defined.
            var allIds = new HashSet<int>(locationIds);
            var toProcess = new Queue<int>(locationIds);

            while (toProcess.Count > 0)
            {
                var parentId = toProcess.Dequeue();
                if (childrenMap.TryGetValue(parentId, out var children))
                {
                    foreach (var childId in children)
                    {
                        if (allIds.Add(childId))
                        {
                            toProcess.Enqueue(childId);
                        }
                    }
                }
            }

            return allIds.ToList();
        }

        /// <summary>
        /// This endpoint needs only the class-level policy, and AsNoTracking keeps the loaded
        /// entities out of the change tracker because they are only read.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetAllLocationsJson(int? excludeLocationId = null)
        {
            var user = await _userManager.GetUserAsync(User);

            var allLocations = await _context.Locations
                .Include(l => l.LocationType)
                .Include(l => l.ChildLocations)
                .Where(l => l.OrganizationId == user.OrganizationId
                         && (l.LocationType == null
                             || (!l.LocationType.IsTransportVehicle   // Exclude transport vehicles
                                 && !l.LocationType.IsJobSite)))      // Exclude job sites
                .OrderBy(l => l.Name)
                .AsNoTracking()
                .ToListAsync();

            // Ids in this set are dropped from the output, and it stays empty when nothing is
            // excluded.
            var excludedIds = new HashSet<int>();

            // If excluding a location, also exclude its descendants to prevent circular references
            if (excludeLocationId.HasValue)
            {
                // The excluded location and everything below it are removed together, so a picker
                // for a new parent cannot offer the location itself or one of its descendants.
                excludedIds.Add(excludeLocationId.Value);
                GetAllDescendants(excludeLocationId.Value, allLocations, excludedIds);
            }

            var result = new List<object>();

            foreach (var location in allLocations)
            {
                if (!excludedIds.Contains(location.Id))
                {
                    // This uses the helper overload that takes an id, whereas the other lists pass
                    // the entity.
                    string fullPath = await _locationPathHelper.GetFullPathAsync(location.Id);

                    result.Add(new
                    {
                        id = location.Id,
                        name = location.Name,
                        fullPath = fullPath,
                        parentLocationId = location.ParentLocationId
                    });
                }
            }

            return Json(result);
        }

        // Helper method to get all descendant location IDs recursively
        private void GetAllDescendants(int locationId, List<Location> allLocations, HashSet<int> descendants)
        {
            // Find all children of the current location
            var children = allLocations.Where(l => l.ParentLocationId == locationId).ToList();

            // Each call scans the whole list for children, so the cost grows with list size times
            // subtree size. Add returning false stops the recursion on an id already in the set;
            // for example, starting at 5 with children 7 and 8, and 9 under 7, adds 7, 9 and 8.
            foreach (var child in children)
            {
                if (descendants.Add(child.Id))  // Add returns false if already present
                {
                    // Recursively get descendants of this child
                    GetAllDescendants(child.Id, allLocations, descendants);
                }
            }
        }

        // GET: Locations/GetFixedCompanyLocations
        [HttpGet]
        public async Task<IActionResult> GetFixedCompanyLocations()
        {
            var user = await _userManager.GetUserAsync(User);

            // Unlike GetAllLocationsJson, this query drops untyped locations, so only typed
            // locations that are neither transport vehicles nor job sites are returned.
            var allLocations = await _context.Locations
                .Include(l => l.LocationType)
                .Where(l => l.OrganizationId == user.OrganizationId
                         && l.LocationType != null
                         && !l.LocationType.IsTransportVehicle
                         && !l.LocationType.IsJobSite)
                .OrderBy(l => l.Name)
                .ToListAsync();

            var result = new List<object>();
            foreach (var location in allLocations)
            {
                string fullPath = await _locationPathHelper.GetFullPathAsync(location);

                // The query orders by name, but the final JSON is re-sorted by full path through
                // dynamic, which lists children right after their ancestors.
                result.Add(new
                {
                    id = location.Id,
                    name = location.Name,
                    fullPath = fullPath
                });
            }

            // Return sorted by fullPath
            return Json(result.OrderBy(l => ((dynamic)l).fullPath).ToList());
        }

        /// <summary>
        /// Returns top-level Warehouse locations for hand selection.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetTopLevelWarehouseLocations()
        {
            var user = await _userManager.GetUserAsync(User);

            // Only root locations with a type are kept, and the type must not be a transport
            // vehicle, a job site or one that consumes inventory. A system location is allowed
            // only if it is named "No Location". The projection runs in the query, so only id and
            // name are fetched.
            var locations = await _context.Locations
                .Include(l => l.LocationType)
                .Where(l => l.OrganizationId == user.OrganizationId
                    && l.ParentLocationId == null
                    && l.LocationType != null
                    && !l.LocationType.IsTransportVehicle
                    && !l.LocationType.IsJobSite
                    && !l.LocationType.ConsumesInventory
                    && (l.IsSystemLocation == false || l.Name == "No Location"))
                .OrderBy(l => l.Name)
                .Select(l => new
                {
                    id = l.Id,
                    name = l.Name
                })
                .ToListAsync();

            return Json(locations);
        }

        // GET: Locations/GetLocationTypes
        [HttpGet]
        public async Task<IActionResult> GetLocationTypes()
        {
            var user = await _userManager.GetUserAsync(User);

            // These are the same filter and order used for the form dropdown, but the JSON keys
            // are camelCase for script callers.
            var types = await _context.LocationTypes
                .Where(lt => lt.IsSystemType && lt.OrganizationId == user.OrganizationId)
                .OrderBy(lt => lt.Id)
                .Select(lt => new
                {
                    id = lt.Id,
                    name = lt.Name,
                    description = lt.Description,
                    isTransportVehicle = lt.IsTransportVehicle,
                    isJobSite = lt.IsJobSite
                })
                .ToListAsync();

            return Json(types);
        }

        /// <summary>
        /// Creates a location with the specified name, type, and parent location.
        /// </summary>
        /// <param name="request">JSON object describing the location to create</param>
        /// <returns>JSON with success status, locationId, name, fullPath, typeName, isTransportVehicle, and isJobSite</returns>
        [HttpPost]
        [Authorize(Policy = "ManageLocations")]
        public async Task<IActionResult> CreateQuick([FromBody] CreateLocationQuickRequest request)
        {
            // Any exception, including one thrown after the location was saved, becomes a generic
            // JSON failure with no HTTP error status.
            try
            {
                var user = await _userManager.GetUserAsync(User);
                var result = await _locationService.CreateQuickAsync(request, user, HttpContext.RequestAborted);
                // Only the first service error message is returned, and its field name is dropped.
                if (!result.Success)
                {
                    return Json(new
                    {
                        success = false,
                        message = result.Errors.First().Item2
                    });
                }

                // The type is read after success to add its name and flags to the reply, and the
                // reply's name echoes the requested name rather than a value read back from
                // storage.
                var locationType = await _context.LocationTypes.FindAsync(request.LocationTypeId);
                return Json(new
                {
                    success = true,
                    locationId = result.LocationId,
                    name = request.Name,
                    fullPath = result.FullPath,
                    typeName = locationType.Name,
                    isTransportVehicle = locationType.IsTransportVehicle,
                    isJobSite = locationType.IsJobSite
                });
            }
            catch (Exception)
            {
                return Json(new
                {
                    success = false,
                    message = "An error occurred while creating the location."
                });
            }
        }
    }
}
