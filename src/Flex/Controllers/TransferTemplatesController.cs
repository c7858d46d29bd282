/*
 * Manages transfer templates for the signed-in user's organization. It lists, shows, creates,
 * edits and deletes templates with optional ordered waypoints, and turns a template into a kit,
 * bundle or plain location transfer. Each action first reads the user row named by the
 * NameIdentifier claim, then uses that user's OrganizationId to match templates, kits and
 * locations. ValidateOrganizationReferencesAsync checks posted location, kit, bundle template and
 * waypoint ids against that organization before saving, and BuildLocationDropdownAsync fills the
 * forms with active locations labelled by their full path. Use sends a template to
 * InitiateKitTransfer, InitiateBundleTransfer or the location transfer form, and the kit and
 * bundle pages post on to MatchBundleItems, CompleteBundleTransfer and CompleteKitTransfer, which
 * pass the work to the transfer services.
 */
using System;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using System.Security.Claims;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Logging;
using Flex.Services;
using Microsoft.AspNetCore.Identity;

namespace Flex.Controllers
{
    /// <summary>
    /// The ManageTransfers policy on the class covers every action here, including the JSON
    /// endpoints near the end. The organization checks inside each action are made on top of that
    /// policy, against the user row loaded from the database.
    /// </summary>
    [Authorize(Policy = "ManageTransfers")]
    public class TransferTemplatesController : Controller
    {
        /// <summary>
        /// One context instance serves the whole request, so every query and save in an action goes
        /// through it. An entity it already tracks can clash with a second instance of the same key
        /// that is attached later, which is why Edit POST reads the existing template without
        /// tracking.
        /// </summary>
        private readonly ApplicationDbContext _context;
        /// <summary>
        /// Used twice. FindMatchingItemsAsync builds a BundleTransferViewModel for a bundle
        /// template at a source location. CreateBundleTransferAsync turns a filled model and a user
        /// id into a LocationTransferLog whose Id and TransferItems go into the JSON reply.
        /// </summary>
        private readonly IBundleTransferService _bundleTransferService;
        /// <summary>
        /// The kit counterpart of the bundle service. FindMatchingItemsAsync takes a kit id and a
        /// source location id, and CreateKitTransferAsync takes the posted KitTransferViewModel and
        /// the user id.
        /// </summary>
        private readonly IKitTransferService _kitTransferService;
        /// <summary>
        /// Many log lines below use string interpolation, so their values are baked into the
        /// message text. Others pass named placeholders and arguments, which keeps the values as
        /// separate structured fields.
        /// </summary>
        private readonly ILogger<TransferTemplatesController> _logger;
        /// <summary>
        /// Gives the full path text for a location. Both overloads are used here: one takes a
        /// Location entity and one takes a location id. The result becomes dropdown labels, ViewBag
        /// path entries and model location names.
        /// </summary>
        private readonly ILocationPathHelper _locationPathHelper;

        /// <summary>
        /// Every dependency arrives through dependency injection and is stored unchanged. The
        /// constructor runs no queries.
        /// </summary>
        public TransferTemplatesController(
            ApplicationDbContext context,
            IBundleTransferService bundleTransferService,
            IKitTransferService kitTransferService,
            ILogger<TransferTemplatesController> logger,
            ILocationPathHelper locationPathHelper)
        {
            _context = context;
            _bundleTransferService = bundleTransferService;
            _kitTransferService = kitTransferService;
            _logger = logger;
            _locationPathHelper = locationPathHelper;
        }
        
        /// <summary>
        /// Helper method to build location dropdown with paths
        /// </summary>
        private async Task<SelectList> BuildLocationDropdownAsync(int organizationId, int? selectedLocationId = null)
        {
            // Only active locations of the given organization are listed. If a saved template
            // points at an inactive location, the selected value passed in matches no list item,
            // and the dropdown opens with nothing selected.
            var locations = await _context.Locations
                .Where(l => l.OrganizationId == organizationId && l.Status == LocationStatus.Active)
                .ToListAsync();
            
            var locationsWithPaths = new List<object>();
            // The path helper is awaited once for each location, one after another. A list of N
            // locations therefore costs N helper calls, and Create GET builds two lists while Edit
            // GET builds three.
            foreach (var location in locations)
            {
                var path = await _locationPathHelper.GetFullPathAsync(location);
                // An anonymous object is used so that SelectList can bind to the property names
                // "Id" and "Name". The label is the full path instead of the bare location name.
                locationsWithPaths.Add(new { Id = location.Id, Name = path });
            }
            
            // The list is typed as object, so the sort key is read through dynamic. Sorting uses
            // the whole path text, so locations that share a leading path segment end up next to
            // each other. The optional selectedLocationId marks the preselected entry.
            return new SelectList(locationsWithPaths.OrderBy(l => ((dynamic)l).Name), "Id", "Name", selectedLocationId);
        }

        /// <summary>
        /// Adds model errors for referenced locations, kits, bundle templates and waypoints outside the organization
        /// </summary>
        private async Task ValidateOrganizationReferencesAsync(TransferTemplateViewModel viewModel, int organizationId)
        {
            // A reference is checked only when a value was posted, so an empty choice passes this
            // method untouched. A location id that does not exist and one that belongs to another
            // organization get the same message. The message is keyed to its field, so the form
            // shows it next to that input.
            var sourceLocationId = viewModel.SourceLocationId;
            if (sourceLocationId.HasValue &&
                !await _context.Locations.AnyAsync(l => l.Id == sourceLocationId.Value && l.OrganizationId == organizationId))
            {
                ModelState.AddModelError("SourceLocationId", "The selected source location is not available.");
            }

            var destinationLocationId = viewModel.DestinationLocationId;
            if (destinationLocationId.HasValue &&
                !await _context.Locations.AnyAsync(l => l.Id == destinationLocationId.Value && l.OrganizationId == organizationId))
            {
                ModelState.AddModelError("DestinationLocationId", "The selected destination location is not available.");
            }

            // KitId is compared with null instead of calling HasValue, but the rule is the same as
            // for the other references. When a kit is chosen, a kit with that id and the user's
            // OrganizationId must exist.
            var kitId = viewModel.KitId;
            if (kitId != null &&
                !await _context.Kits.AnyAsync(k => k.Id == kitId && k.OrganizationId == organizationId))
            {
                ModelState.AddModelError("KitId", "The selected kit is not available.");
            }

            var bundleTemplateId = viewModel.BundleTemplateId;
            if (bundleTemplateId.HasValue &&
                !await _context.BundleTemplates.AnyAsync(b => b.Id == bundleTemplateId.Value && b.OrganizationId == organizationId))
            {
                ModelState.AddModelError("BundleTemplateId", "The selected bundle template is not available.");
            }

            // Waypoints are checked only when HasWaypoints is set. This matches Create and Edit,
            // which store posted waypoints only in that case.
            if (viewModel.HasWaypoints && viewModel.Waypoints != null)
            {
                // Rows with a LocationId of zero or less are dropped, just as the save loops skip
                // them. Duplicates are removed so that a location visited twice counts once in the
                // comparison below.
                var waypointLocationIds = viewModel.Waypoints
                    .Where(w => w.LocationId > 0)
                    .Select(w => w.LocationId)
                    .Distinct()
                    .ToList();

                if (waypointLocationIds.Any())
                {
                    // One counting query covers all waypoint locations. Example: posted ids 3, 3,
                    // 7 and 0 reduce to the list {3, 7}, so Count is 2. If only location 3 belongs
                    // to the organization, foundCount is 1, the two numbers differ, and one error
                    // is added for the whole waypoint list.
                    var foundCount = await _context.Locations
                        .CountAsync(l => waypointLocationIds.Contains(l.Id) && l.OrganizationId == organizationId);

                    if (foundCount != waypointLocationIds.Count)
                    {
                        ModelState.AddModelError("Waypoints", "One or more waypoint locations are not available.");
                    }
                }
            }
        }

        // GET: TransferTemplates
        public async Task<IActionResult> Index()
        {
            // Get current user's organization ID
            var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
            // A signed-in principal whose id has no matching user row gets 401 instead of an empty
            // page. Every public action below opens with this same lookup, because the
            // OrganizationId on that row scopes the rest of the work.
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == currentUserId);
            
            if (user == null)
            {
                return Unauthorized();
            }
            
            // The template query loads the navigation properties the list view shows and keeps
            // only templates of the user's organization, sorted by name. The location paths are
            // worked out separately below.
            var templates = await _context.TransferTemplates
                .Include(t => t.Organization)
                .Include(t => t.SourceLocation)
                .Include(t => t.DestinationLocation)
                .Include(t => t.BundleTemplate)
                .Include(t => t.Kit)
                .Where(t => t.OrganizationId == user.OrganizationId)
                .OrderBy(t => t.Name)
                .ToListAsync();
            
            // Pre-calculate paths for all location IDs
            var locationIds = templates
                .Where(t => t.SourceLocationId.HasValue || t.DestinationLocationId.HasValue)
                .SelectMany(t => new[] { t.SourceLocationId, t.DestinationLocationId })
                .Where(id => id.HasValue)
                .Select(id => id.Value)
                .Distinct()
                .ToList();
            
            // Each distinct location id gets one path lookup. Example: templates with source and
            // destination (4, 9) and (9, none) produce the ids 4 and 9, so two helper calls fill
            // the dictionary. The view looks paths up in it by location id.
            var locationPaths = new Dictionary<int, string>();
            foreach (var locationId in locationIds)
            {
                var path = await _locationPathHelper.GetFullPathAsync(locationId);
                locationPaths[locationId] = path;
            }
            
            // The dictionary is keyed by location id, not by template id, so a location used by
            // several templates is resolved once and shared between them.
            ViewBag.LocationPaths = locationPaths;
            
            return View(templates);
        }

        // GET: TransferTemplates/Details/5
        public async Task<IActionResult> Details(int? id)
        {
            // A request without an id returns 404 before any database work is done.
            if (id == null)
            {
                return NotFound();
            }
            
            // Get current user's organization ID
            var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == currentUserId);
            
            if (user == null)
            {
                return Unauthorized();
            }

            // The filtered Include sorts waypoints by WaypointOrder, and ThenInclude loads each
            // waypoint's Location for its path. Both the template id and the OrganizationId must
            // match, so a template of another organization gives the same 404 as a missing one.
            var template = await _context.TransferTemplates
                .Include(t => t.Organization)
                .Include(t => t.SourceLocation)
                .Include(t => t.DestinationLocation)
                .Include(t => t.BundleTemplate)
                .Include(t => t.Kit)
                .Include(t => t.Waypoints.OrderBy(w => w.WaypointOrder))
                    .ThenInclude(w => w.Location)
                .FirstOrDefaultAsync(t => t.Id == id && t.OrganizationId == user.OrganizationId);
                
            if (template == null)
            {
                return NotFound();
            }
            
            // Get paths for source and destination locations
            if (template.SourceLocationId.HasValue)
            {
                // These ViewBag entries are set only when the template has the matching location
                // id, so the view must cope with them being absent.
                ViewBag.SourceLocationPath = await _locationPathHelper.GetFullPathAsync(template.SourceLocationId.Value);
            }

            if (template.DestinationLocationId.HasValue)
            {
                ViewBag.DestinationLocationPath = await _locationPathHelper.GetFullPathAsync(template.DestinationLocationId.Value);
            }
            
            // Get paths for all waypoints
            if (template.HasWaypoints && template.Waypoints != null && template.Waypoints.Any())
            {
                // Waypoint paths are keyed by waypoint Id rather than location id, so a location
                // visited twice gets two entries. A waypoint whose Location did not load is left
                // out of the dictionary.
                var waypointPaths = new Dictionary<int, string>();
                foreach (var waypoint in template.Waypoints)
                {
                    if (waypoint.Location != null)
                    {
                        waypointPaths[waypoint.Id] = await _locationPathHelper.GetFullPathAsync(waypoint.Location);
                    }
                }
                ViewBag.WaypointPaths = waypointPaths;
            }

            return View(template);
        }

        // GET: TransferTemplates/Create
        public async Task<IActionResult> Create()
        {
            // Get current user's organization ID
            var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == currentUserId);
            
            if (user == null)
            {
                return Unauthorized();
            }

            // Get kits with their item counts
            var kits = await _context.Kits
                .Where(k => k.OrganizationId == user.OrganizationId)
                .OrderBy(k => k.Name)
                .ToListAsync();

            // Two separate dropdowns are built, each with its own path lookups. They are stored
            // under the same names as the view model's SourceLocationId, DestinationLocationId and
            // KitId fields.
            ViewBag.SourceLocationId = await BuildLocationDropdownAsync(user.OrganizationId);
            ViewBag.DestinationLocationId = await BuildLocationDropdownAsync(user.OrganizationId);
            // The kit list shows plain kit names, with nothing selected.
            ViewBag.KitId = new SelectList(kits, "Id", "Name");
            
            // Create a new TransferTemplateViewModel with explicit Waypoints initialization
            var viewModel = new TransferTemplateViewModel
            {
                // Explicitly initialize the Waypoints collection
                Waypoints = new List<TransferTemplateWaypointViewModel>()
            };
            
            // Waypoints starts as an empty list, so the view can loop over it on a fresh form
            // without checking for null.
            return View(viewModel);
        }

        // POST: TransferTemplates/Create
        // To protect from overposting attacks, enable the specific properties you want to bind to.
        // For more details, see https://go.microsoft.com/fwlink/?linkid=2123754.
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Create(TransferTemplateViewModel viewModel)
        {
            // Get current user's organization ID
            var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
            // The POST repeats the user lookup instead of trusting form data. The OrganizationId
            // put on the new template comes only from this user row.
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == currentUserId);
            
            if (user == null)
            {
                return Unauthorized();
            }
            
            // Map ViewModel to Model object
            var template = new TransferTemplate
            {
                Name = viewModel.Name,
                Description = viewModel.Description,
                SourceLocationId = viewModel.SourceLocationId,
                DestinationLocationId = viewModel.DestinationLocationId,
                KitId = viewModel.KitId,
                BundleTemplateId = viewModel.BundleTemplateId,
                TemplateType = viewModel.TemplateType,
                ItemFilters = viewModel.ItemFilters,
                HasWaypoints = viewModel.HasWaypoints,
                OrganizationId = user.OrganizationId
            };
            
            // Remove Organization validation error if it exists
            if (ModelState.ContainsKey("Organization"))
            {
                // The organization is taken from the user row, not the form, so any binding error
                // under the "Organization" key is dropped. This happens before
                // ValidateOrganizationReferencesAsync runs, so the reference errors it adds under
                // other keys are kept.
                ModelState.Remove("Organization");
            }
            
            // This must run before ModelState.IsValid is read below. Otherwise foreign or missing
            // references would not block the save.
            await ValidateOrganizationReferencesAsync(viewModel, user.OrganizationId);
            
            _logger.LogInformation($"POST Create template: Name={template.Name}, Description={template.Description}, " +
                      $"SourceLocationId={template.SourceLocationId}, DestinationLocationId={template.DestinationLocationId}, " +
                      $"KitId={template.KitId}, TemplateType={template.TemplateType}, " +
                      $"HasWaypoints={template.HasWaypoints}, OrganizationId={template.OrganizationId}");
            
            _logger.LogInformation($"ModelState.IsValid: {ModelState.IsValid}");
            
            if (!ModelState.IsValid)
            {
                // Each key that has errors is logged with all its messages joined by commas. This
                // only logs; the IsValid test below decides what happens.
                foreach (var entry in ModelState.Where(e => e.Value.Errors.Any()))
                {
                    _logger.LogError($"ModelState error for {entry.Key}: {string.Join(", ", entry.Value.Errors.Select(e => e.ErrorMessage))}");
                }
            }

            // The rule that source and destination must differ is checked only after every other
            // validation has passed. A form with both a foreign location and equal ids therefore
            // shows only the first kind of error.
            if (ModelState.IsValid)
            {
                // Check if source and destination locations are different
                if (template.SourceLocationId.HasValue && 
                    template.DestinationLocationId.HasValue && 
                    template.SourceLocationId == template.DestinationLocationId)
                {
                    // The error is attached to the destination field. The dropdowns are then
                    // rebuilt with plain location names and the posted ids preselected, and the
                    // posted view model is returned so the user's input stays on the form.
                    ModelState.AddModelError("DestinationLocationId", "Source and destination locations must be different.");
                    
                    // Reload data for dropdowns
                    var locations = await _context.Locations
                        .Where(l => l.OrganizationId == user.OrganizationId && l.Status == LocationStatus.Active)
                        .OrderBy(l => l.Name)
                        .ToListAsync();
                    var kits = await _context.Kits
                        .Where(k => k.OrganizationId == user.OrganizationId)
                        .OrderBy(k => k.Name)
                        .ToListAsync();
                    
                    ViewBag.SourceLocationId = new SelectList(locations, "Id", "Name", template.SourceLocationId);
                    ViewBag.DestinationLocationId = new SelectList(locations, "Id", "Name", template.DestinationLocationId);
                    ViewBag.KitId = new SelectList(kits, "Id", "Name", template.KitId);
                    
                    return View(viewModel);
                }

                _logger.LogInformation($"Creating template: {template.Name}, Kit: {template.KitId}, Source: {template.SourceLocationId}, Dest: {template.DestinationLocationId}");
                
                try
                {
                    // Add the template first
                    _context.Add(template);
                    // Saving the template first fills template.Id with its generated key. Each
                    // waypoint row below needs that key as its TransferTemplateId.
                    await _context.SaveChangesAsync();
                    _logger.LogInformation($"Successfully created template with ID: {template.Id}");
                    
                    // Handle waypoints if enabled
                    if (template.HasWaypoints && viewModel.Waypoints != null && viewModel.Waypoints.Any())
                    {
                        _logger.LogInformation($"Adding {viewModel.Waypoints.Count} waypoints to template {template.Id}");
                        
                        // Set waypoint order if not already set
                        int order = 1;
                        // Posted waypoints are sorted by their own WaypointOrder and then
                        // renumbered from 1, skipping rows without a location. Example: orders 5,
                        // 2 and 9, where the row ordered 5 has LocationId 0, are stored as order 1
                        // (the row ordered 2) and order 2 (the row ordered 9).
                        foreach (var waypoint in viewModel.Waypoints.OrderBy(w => w.WaypointOrder))
                        {
                            // Skip waypoints with no location ID
                            if (waypoint.LocationId <= 0)
                                continue;

                            var newWaypoint = new TransferTemplateWaypoint
                            {
                                TransferTemplateId = template.Id,
                                LocationId = waypoint.LocationId,
                                WaypointOrder = order++, // Ensure proper ordering
                                EstimatedTimeMinutes = waypoint.EstimatedTimeMinutes,
                                Notes = waypoint.Notes
                            };
                            
                            _context.Add(newWaypoint);
                        }
                        
                        // One save inserts all the waypoint rows together. If every posted row was
                        // skipped, nothing new is added, but the save still runs.
                        await _context.SaveChangesAsync();
                        _logger.LogInformation($"Successfully added waypoints to template {template.Id}");
                    }
                    
                    // Redirecting after a successful post means that refreshing the list page does
                    // not submit the form again.
                    return RedirectToAction(nameof(Index));
                }
                catch (Exception ex)
                {
                    // The outer and inner exception messages are both logged. Then the bare throw
                    // re-raises the same exception with its stack trace, so the usual error
                    // handling for the request takes over.
                    _logger.LogError($"Error creating template: {ex.Message}");
                    if (ex.InnerException != null)
                    {
                        _logger.LogError($"Inner exception: {ex.InnerException.Message}");
                    }
                    
                    // Let the exception propagate through normal error handling
                    throw;
                }
            }
            
            // Reload data for dropdowns with organization filtering
            var locationList = await _context.Locations
                .Where(l => l.OrganizationId == user.OrganizationId && l.Status == LocationStatus.Active)
                .OrderBy(l => l.Name)
                .ToListAsync();
            var kitList = await _context.Kits
                .Where(k => k.OrganizationId == user.OrganizationId)
                .OrderBy(k => k.Name)
                .ToListAsync();
            
            // Reached only when validation failed. The dropdowns are rebuilt with plain location
            // names and the posted ids preselected, and the posted view model goes back so the
            // form reopens with the user's choices.
            ViewBag.SourceLocationId = new SelectList(locationList, "Id", "Name", template.SourceLocationId);
            ViewBag.DestinationLocationId = new SelectList(locationList, "Id", "Name", template.DestinationLocationId);
            ViewBag.KitId = new SelectList(kitList, "Id", "Name", template.KitId);
            return View(viewModel);
        }

        // GET: TransferTemplates/Edit/5
        public async Task<IActionResult> Edit(int? id)
        {
            // A missing route id returns 404 before the user lookup.
            if (id == null)
            {
                return NotFound();
            }
            
            // Get current user's organization ID
            var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == currentUserId);
            
            if (user == null)
            {
                return Unauthorized();
            }

            // Enhanced template query with all required includes
            var template = await _context.TransferTemplates
                .Include(t => t.Waypoints.OrderBy(w => w.WaypointOrder))
                .Include(t => t.Kit)
                .Include(t => t.BundleTemplate)
                .FirstOrDefaultAsync(t => t.Id == id && t.OrganizationId == user.OrganizationId);
                
            // The query loads waypoints in WaypointOrder plus the kit and bundle template for
            // their display names. A template of another organization is not found. Waypoint
            // locations are not loaded here; their names come from a separate query below.
            if (template == null)
            {
                return NotFound();
            }

            // Map to ViewModel with null-safe properties
            var viewModel = new TransferTemplateViewModel
            {
                Id = template.Id,
                Name = template.Name,
                Description = template.Description,
                SourceLocationId = template.SourceLocationId,
                DestinationLocationId = template.DestinationLocationId,
                KitId = template.KitId,
                KitName = template.Kit?.Name,
                BundleTemplateId = template.BundleTemplateId,
                BundleTemplateName = template.BundleTemplate?.Name,
                TemplateType = template.TemplateType,
                HasWaypoints = template.HasWaypoints,
                ItemFilters = template.ItemFilters,
                CreatedAt = template.CreatedAt,
                UpdatedAt = template.UpdatedAt,
                Waypoints = new List<TransferTemplateWaypointViewModel>() // Initialize empty collection
            };

            // Populate waypoints with location names
            if (template.HasWaypoints && template.Waypoints != null)
            {
                // All waypoint location names come from one query keyed by id. Any id not found
                // falls back to "Unknown Location" instead of failing.
                var locationIds = template.Waypoints.Select(w => w.LocationId).ToList();
                var locationNames = await _context.Locations
                    .Where(l => locationIds.Contains(l.Id))
                    .ToDictionaryAsync(l => l.Id, l => l.Name);

                // Waypoints are sorted again, so the form rows keep the stored order whatever
                // order the collection holds in memory.
                foreach (var waypoint in template.Waypoints.OrderBy(w => w.WaypointOrder))
                {
                    viewModel.Waypoints.Add(new TransferTemplateWaypointViewModel
                    {
                        Id = waypoint.Id,
                        LocationId = waypoint.LocationId,
                        LocationName = locationNames.GetValueOrDefault(waypoint.LocationId, "Unknown Location"),
                        WaypointOrder = waypoint.WaypointOrder,
                        EstimatedTimeMinutes = waypoint.EstimatedTimeMinutes,
                        Notes = waypoint.Notes
                    });
                }
            }

            // Fixed dropdown population - separate queries for each dropdown
            var kits = await _context.Kits
                .Where(k => k.OrganizationId == user.OrganizationId)
                .OrderBy(k => k.Name)
                .ToListAsync();

            // The source and destination dropdowns preselect the template's current values. If a
            // stored location is inactive, it is not in the list and nothing is selected.
            ViewBag.SourceLocationId = await BuildLocationDropdownAsync(user.OrganizationId, template.SourceLocationId);
            ViewBag.DestinationLocationId = await BuildLocationDropdownAsync(user.OrganizationId, template.DestinationLocationId);
            ViewBag.KitId = new SelectList(kits, "Id", "Name", template.KitId);
            
            // Fixed Locations dropdown - needed for waypoints section
            ViewBag.Locations = await BuildLocationDropdownAsync(user.OrganizationId);

            return View(viewModel);
        }

        // POST: TransferTemplates/Edit/5
        // To protect from overposting attacks, enable the specific properties you want to bind to.
        // For more details, see https://go.microsoft.com/fwlink/?linkid=2123754.
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Edit(int id, TransferTemplateViewModel viewModel)
        {
            // Get current user's organization ID
            var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
            // The organization check below uses the route id and this freshly loaded user, not
            // anything in the posted model.
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == currentUserId);
            
            if (user == null)
            {
                return Unauthorized();
            }
            
            // Check if the template exists and belongs to the user's organization
            var templateExists = await _context.TransferTemplates
                .AsNoTracking()
                .Include(t => t.Waypoints)
                .FirstOrDefaultAsync(t => t.Id == id && t.OrganizationId == user.OrganizationId);
                
            // The existing row is read without tracking so that Update(template) later can attach
            // a new instance with the same key. If the first instance were still tracked, the
            // context would reject the second one. This read also supplies CreatedAt for the new
            // entity.
            if (templateExists == null)
            {
                return NotFound();
            }
            
            // Ownership is checked on the route id first. The posted Id must then equal that route
            // id, so the entity saved below can only carry an id already shown to belong to the
            // user's organization.
            if (id != viewModel.Id)
            {
                return NotFound();
            }
            
            // Map ViewModel to Model object
            var template = new TransferTemplate
            {
                Id = viewModel.Id,
                Name = viewModel.Name,
                Description = viewModel.Description,
                SourceLocationId = viewModel.SourceLocationId,
                DestinationLocationId = viewModel.DestinationLocationId,
                KitId = viewModel.KitId,
                BundleTemplateId = viewModel.BundleTemplateId,
                TemplateType = viewModel.TemplateType,
                ItemFilters = viewModel.ItemFilters,
                HasWaypoints = viewModel.HasWaypoints,
                OrganizationId = user.OrganizationId,
                CreatedAt = templateExists.CreatedAt // Preserve the original creation date
            };
            
            // Remove Organization validation error if it exists
            if (ModelState.ContainsKey("Organization"))
            {
                // As in Create, a binding error under "Organization" is dropped because the
                // organization comes from the user row. Errors from the reference checks after
                // this line are kept.
                ModelState.Remove("Organization");
            }
            
            // The reference checks have to finish before ModelState.IsValid is read on the next
            // line.
            await ValidateOrganizationReferencesAsync(viewModel, user.OrganizationId);
            
            if (ModelState.IsValid)
            {
                try
                {
                    // Check if source and destination locations are different
                    if (template.SourceLocationId.HasValue && 
                        template.DestinationLocationId.HasValue && 
                        template.SourceLocationId == template.DestinationLocationId)
                    {
                        // The same-location rule is applied inside the try, after the other checks
                        // pass. The form is rebuilt with plain location names.
                        ModelState.AddModelError("DestinationLocationId", "Source and destination locations must be different.");
                        
                        // Reload data for dropdowns
                        var locations = await _context.Locations
                            .Where(l => l.OrganizationId == user.OrganizationId && l.Status == LocationStatus.Active)
                            .OrderBy(l => l.Name)
                            .ToListAsync();
                        var kits = await _context.Kits
                            .Where(k => k.OrganizationId == user.OrganizationId)
                            .OrderBy(k => k.Name)
                            .ToListAsync();
                        
                        ViewBag.SourceLocationId = new SelectList(locations, "Id", "Name", template.SourceLocationId);
                        ViewBag.DestinationLocationId = new SelectList(locations, "Id", "Name", template.DestinationLocationId);
                        ViewBag.KitId = new SelectList(kits, "Id", "Name", template.KitId);
                        // The waypoint dropdown is rebuilt as well, unselected, matching what Edit
                        // GET puts in ViewBag.Locations.
                        ViewBag.Locations = new SelectList(locations, "Id", "Name");
                        
                        return View(viewModel);
                    }
                    
                    _logger.LogInformation($"Updating template: {template.Id}, {template.Name}, HasWaypoints: {template.HasWaypoints}");

                    // Use a transaction for update + waypoints
                    using (var transaction = await _context.Database.BeginTransactionAsync())
                    {
                        // Every save inside this block shares one database transaction: the
                        // template update, the removal of the old waypoints and the insertion of
                        // the new ones. A failure in any of them rolls all of them back.
                        try
                        {
                            // Update template
                            _context.Update(template);
                            
                            // Save changes to the template first
                            await _context.SaveChangesAsync();
                            
                            // Handle existing waypoints
                            var existingWaypoints = await _context.TransferTemplateWaypoints
                                .Where(w => w.TransferTemplateId == template.Id)
                                .ToListAsync();
                                
                            // Remove all existing waypoints (we'll recreate them)
                            if (existingWaypoints.Any())
                            {
                                // All stored waypoints are deleted whether or not HasWaypoints is
                                // still set. Turning waypoints off, or posting none, therefore
                                // leaves the template without any. Recreated rows get new ids on
                                // every edit.
                                _logger.LogInformation($"Removing {existingWaypoints.Count} existing waypoints");
                                _context.TransferTemplateWaypoints.RemoveRange(existingWaypoints);
                                await _context.SaveChangesAsync();
                            }
                            
                            // Add new waypoints if enabled
                            if (template.HasWaypoints && viewModel.Waypoints != null && viewModel.Waypoints.Any())
                            {
                                _logger.LogInformation($"Adding {viewModel.Waypoints.Count} waypoints to template {template.Id}");
                                
                                // Set waypoint order if not already set
                                int order = 1;
                                // The same renumbering as in Create. The posted WaypointOrder
                                // values only decide the sequence, and the stored orders run from
                                // 1 with skipped rows left out.
                                foreach (var waypoint in viewModel.Waypoints.OrderBy(w => w.WaypointOrder))
                                {
                                    // Skip waypoints with no location ID
                                    if (waypoint.LocationId <= 0)
                                        continue;
                                        
                                    var newWaypoint = new TransferTemplateWaypoint
                                    {
                                        TransferTemplateId = template.Id,
                                        LocationId = waypoint.LocationId,
                                        WaypointOrder = order++, // Ensure proper ordering
                                        EstimatedTimeMinutes = waypoint.EstimatedTimeMinutes,
                                        Notes = waypoint.Notes
                                    };
                                    
                                    _context.Add(newWaypoint);
                                }
                                
                                await _context.SaveChangesAsync();
                                _logger.LogInformation($"Successfully updated waypoints for template {template.Id}");
                            }
                            
                            // The commit happens only after every save has finished. Until then,
                            // other readers do not see the template change or the waypoint
                            // replacement.
                            await transaction.CommitAsync();
                        }
                        catch (Exception ex)
                        {
                            // Rolling back before rethrowing undoes every save made in this
                            // transaction. The exception then reaches the outer catch, which
                            // handles only concurrency conflicts; any other exception leaves the
                            // action.
                            await transaction.RollbackAsync();
                            _logger.LogError($"Transaction failed: {ex.Message}");
                            throw;
                        }
                    }
                }
                catch (DbUpdateConcurrencyException)
                {
                    // On a concurrency conflict, a template that no longer exists gives 404. If it
                    // still exists, the conflict is rethrown unchanged.
                    if (!TransferTemplateExists(template.Id))
                    {
                        return NotFound();
                    }
                    else
                    {
                        throw;
                    }
                }
                // Reached only after the commit or a handled path. The user goes back to the list.
                return RedirectToAction(nameof(Index));
            }
            
            // If we got this far, reload the dropdown and form data
            var kitList = await _context.Kits
                .Where(k => k.OrganizationId == user.OrganizationId)
                .OrderBy(k => k.Name)
                .ToListAsync();
            var locationList = await _context.Locations
                .Where(l => l.OrganizationId == user.OrganizationId && l.Status == LocationStatus.Active)
                .OrderBy(l => l.Name)
                .ToListAsync();
            
            // Reached when validation failed. All four dropdowns are rebuilt with plain location
            // names, and the posted values are preselected where a field has one.
            ViewBag.SourceLocationId = new SelectList(locationList, "Id", "Name", template.SourceLocationId);
            ViewBag.DestinationLocationId = new SelectList(locationList, "Id", "Name", template.DestinationLocationId);
            ViewBag.KitId = new SelectList(kitList, "Id", "Name", template.KitId);
            ViewBag.Locations = new SelectList(locationList, "Id", "Name");
            
            return View(viewModel);
        }

        // GET: TransferTemplates/Delete/5
        public async Task<IActionResult> Delete(int? id)
        {
            if (id == null)
            {
                return NotFound();
            }
            
            // Get current user's organization ID
            var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == currentUserId);
            
            if (user == null)
            {
                return Unauthorized();
            }

            // The same navigation properties as the list are loaded for the confirmation page. A
            // template of another organization returns 404, so the page can only show templates
            // the user's organization owns.
            var transferTemplate = await _context.TransferTemplates
                .Include(t => t.Organization)
                .Include(t => t.SourceLocation)
                .Include(t => t.DestinationLocation)
                .Include(t => t.BundleTemplate)
                .Include(t => t.Kit)
                .FirstOrDefaultAsync(t => t.Id == id && t.OrganizationId == user.OrganizationId);
                
            if (transferTemplate == null)
            {
                return NotFound();
            }

            return View(transferTemplate);
        }

        // POST: TransferTemplates/Delete/5
        [HttpPost, ActionName("Delete")]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> DeleteConfirmed(int id)
        {
            // Get current user's organization ID
            var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
            // The POST checks the user and organization again instead of relying on the
            // confirmation page having done so.
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == currentUserId);
            
            if (user == null)
            {
                return Unauthorized();
            }
            
            // The template is loaded without related data. Only this row is passed to Remove, and
            // the single save that follows deletes it.
            var transferTemplate = await _context.TransferTemplates
                .FirstOrDefaultAsync(t => t.Id == id && t.OrganizationId == user.OrganizationId);
                
            if (transferTemplate == null)
            {
                return NotFound();
            }
            
            // The ActionName attribute on this method lets the POST share the /Delete URL with the
            // GET action even though the C# method name and signature differ.
            _context.TransferTemplates.Remove(transferTemplate);
            await _context.SaveChangesAsync();
            return RedirectToAction(nameof(Index));
        }

        // GET: TransferTemplates/Use/5
        public async Task<IActionResult> Use(int? id)
        {
            if (id == null)
            {
                return NotFound();
            }
            
            // Get current user's organization ID
            var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == currentUserId);
            
            if (user == null)
            {
                return Unauthorized();
            }

            var template = await _context.TransferTemplates
                .Include(t => t.SourceLocation)
                .Include(t => t.DestinationLocation)
                .Include(t => t.BundleTemplate)
                .Include(t => t.Kit)
                .Include(t => t.Waypoints.OrderBy(w => w.WaypointOrder))
                    .ThenInclude(w => w.Location)
                .FirstOrDefaultAsync(t => t.Id == id && t.OrganizationId == user.OrganizationId);
                
            if (template == null)
            {
                return NotFound();
            }
            
            // Redirect to the location transfer creation page with template types handled correctly
            if (template.TemplateType == TransferTemplateType.Kit && template.Kit != null)
            {
                // For kit-based transfers, redirect to the KitTransfer page
                _logger.LogInformation($"Using kit-based transfer template: {template.Id} with kit {template.KitId}");
                // Kit templates are tested first, so a template of type Kit whose kit loaded goes
                // here even if it also has a BundleTemplateId. A Kit-type template whose kit is
                // missing falls through to the bundle and standard checks.
                return RedirectToAction(
                    nameof(InitiateKitTransfer), 
                    new { id = template.Id }
                );
            }
            
            // Any template that reaches this point and has a loaded bundle template uses the
            // bundle flow, whatever its TemplateType is.
            if (template.BundleTemplateId.HasValue && template.BundleTemplate != null)
            {
                // For bundle-based transfers, redirect to the BundleTransfer page
                _logger.LogInformation($"Using bundle-based transfer template: {template.Id} with bundle template {template.BundleTemplateId}");
                return RedirectToAction(
                    nameof(InitiateBundleTransfer), 
                    new { id = template.Id }
                );
            }
            
            // For standard transfers with or without waypoints
            _logger.LogInformation($"Using standard transfer template: {template.Id}, HasWaypoints: {template.HasWaypoints}");
            // Every other template goes to the Create action of LocationTransfers. templateId and
            // hasWaypoints travel as route values, so that page can read the template's settings.
            return RedirectToAction(
                "Create",
                "LocationTransfers", 
                new { templateId = template.Id, hasWaypoints = template.HasWaypoints }
            );
        }

        // GET: TransferTemplates/InitiateBundleTransfer/5
        public async Task<IActionResult> InitiateBundleTransfer(int? id)
        {
            if (id == null)
            {
                return NotFound();
            }
            
            // Get current user's organization ID
            var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == currentUserId);
            
            if (user == null)
            {
                return Unauthorized();
            }

            var template = await _context.TransferTemplates
                .Include(t => t.BundleTemplate)
                .Include(t => t.SourceLocation)
                .Include(t => t.DestinationLocation)
                .FirstOrDefaultAsync(t => t.Id == id && t.OrganizationId == user.OrganizationId);
                
            // This flow needs a bundle template. A template without BundleTemplateId gives 404,
            // the same as an unknown or foreign template.
            if (template == null || !template.BundleTemplateId.HasValue)
            {
                return NotFound();
            }
            
            // The null-forgiving operator assumes the Include above loaded BundleTemplate, since
            // BundleTemplateId was just shown to have a value. A missing source or destination
            // becomes 0, which MatchBundleItems rejects as "required".
            var model = new BundleTransferViewModel
            {
                BundleTemplateId = template.BundleTemplateId.Value,
                BundleTemplateName = template.BundleTemplate!.Name,
                SourceLocationId = template.SourceLocationId.GetValueOrDefault(),
                DestinationLocationId = template.DestinationLocationId.GetValueOrDefault()
            };
            
            // Get locations with proper paths for dropdown
            ViewBag.Locations = await BuildLocationDropdownAsync(user.OrganizationId);
            
            return View(model);
        }

        // POST: TransferTemplates/MatchBundleItems
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> MatchBundleItems(BundleTransferViewModel model)
        {
            // Validate user ownership of bundle template and locations
            var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == currentUserId);
            
            if (user == null)
            {
                return Unauthorized();
            }
            
            // Basic validation
            if (model.SourceLocationId == 0 || model.DestinationLocationId == 0)
            {
                // A value of 0 means no location was chosen. The error uses an empty key, so it
                // shows in the form's summary rather than next to a field. The
                // InitiateBundleTransfer view is rendered again, with plain-name dropdowns.
                ModelState.AddModelError("", "Source and destination locations are required");
                
                // Get locations for dropdown
                var locationsForDropdown = await _context.Locations
                    .Where(l => l.OrganizationId == user.OrganizationId && l.Status == LocationStatus.Active)
                    .OrderBy(l => l.Name)
                    .ToListAsync();
                    
                ViewBag.Locations = new SelectList(locationsForDropdown, "Id", "Name");
                    
                return View("InitiateBundleTransfer", model);
            }
            
            if (model.SourceLocationId == model.DestinationLocationId)
            {
                // The same-location check runs only after both ids are known to be non-zero. It
                // uses the same re-render path.
                ModelState.AddModelError("", "Source and destination locations must be different");
                
                // Get locations for dropdown
                var locationsForDropdown = await _context.Locations
                    .Where(l => l.OrganizationId == user.OrganizationId && l.Status == LocationStatus.Active)
                    .OrderBy(l => l.Name)
                    .ToListAsync();
                    
                ViewBag.Locations = new SelectList(locationsForDropdown, "Id", "Name");
                    
                return View("InitiateBundleTransfer", model);
            }
            
            // Verify the bundle template belongs to the user's organization
            var bundleTemplateInOrg = await _context.BundleTemplates
                .AnyAsync(b => b.Id == model.BundleTemplateId && b.OrganizationId == user.OrganizationId);
                
            // Verify the source location belongs to the user's organization
            var sourceLocationInOrg = await _context.Locations
                .AnyAsync(l => l.Id == model.SourceLocationId && l.OrganizationId == user.OrganizationId);
                
            // Verify the destination location belongs to the user's organization
            var destinationLocationInOrg = await _context.Locations
                .AnyAsync(l => l.Id == model.DestinationLocationId && l.OrganizationId == user.OrganizationId);
                
            // Three separate existence queries each require the user's OrganizationId. If any of
            // them fails, the answer is a bare 404 that does not say which reference was wrong.
            if (!bundleTemplateInOrg || !sourceLocationInOrg || !destinationLocationInOrg)
            {
                return NotFound();
            }
            
            // Errors thrown by the service or the name lookup are caught below and shown on the
            // form, instead of being raised for the request.
            try
            {
                // Find matching items
                var matchedModel = await _bundleTransferService.FindMatchingItemsAsync(
                    model.BundleTemplateId, model.SourceLocationId);
                    
                // Set destination and other data
                matchedModel.DestinationLocationId = model.DestinationLocationId;
                
                // Get location names for display
                var locations = await _context.Locations
                    .Where(l => l.Id == model.SourceLocationId || l.Id == model.DestinationLocationId)
                    .ToDictionaryAsync(l => l.Id, l => l.Name);
                    
                // Both names come from one query for the two ids and fall back to "Unknown" when
                // an id is missing.
                matchedModel.SourceLocationName = locations.GetValueOrDefault(model.SourceLocationId, "Unknown");
                matchedModel.DestinationLocationName = locations.GetValueOrDefault(model.DestinationLocationId, "Unknown");
                
                return View(matchedModel);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error finding matching items for bundle transfer");
                // The exception message is added to the model errors, so the user sees it on the
                // re-rendered InitiateBundleTransfer form. The full exception is logged.
                ModelState.AddModelError("", "Error finding matching items: " + ex.Message);
                
                // Get locations for dropdown
                var locationsForDropdown = await _context.Locations
                    .Where(l => l.OrganizationId == user.OrganizationId && l.Status == LocationStatus.Active)
                    .OrderBy(l => l.Name)
                    .ToListAsync();
                    
                ViewBag.Locations = new SelectList(locationsForDropdown, "Id", "Name");
                    
                return View("InitiateBundleTransfer", model);
            }
        }

        // POST: TransferTemplates/CompleteBundleTransfer
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> CompleteBundleTransfer(BundleTransferViewModel model)
        {
            // Get current user's organization ID
            var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
            // This action always answers with JSON instead of a view, including when validation
            // fails.
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == currentUserId);
            
            if (user == null)
            {
                return Unauthorized();
            }
            
            // Verify the bundle template belongs to the user's organization
            var bundleTemplateInOrg = await _context.BundleTemplates
                .AnyAsync(b => b.Id == model.BundleTemplateId && b.OrganizationId == user.OrganizationId);
                
            // Verify the source location belongs to the user's organization
            var sourceLocationInOrg = await _context.Locations
                .AnyAsync(l => l.Id == model.SourceLocationId && l.OrganizationId == user.OrganizationId);
                
            // Verify the destination location belongs to the user's organization
            var destinationLocationInOrg = await _context.Locations
                .AnyAsync(l => l.Id == model.DestinationLocationId && l.OrganizationId == user.OrganizationId);
                
            // A failed ownership check returns the same JSON shape as the rest of this action,
            // with success false, rather than a 404 page.
            if (!bundleTemplateInOrg || !sourceLocationInOrg || !destinationLocationInOrg)
            {
                return Json(new { success = false, message = "Bundle template or location not found" });
            }
            
            _logger.LogInformation($"CompleteBundleTransfer called with model: BundleTemplateId={model.BundleTemplateId}, " +
                      $"SourceLocationId={model.SourceLocationId}, DestinationLocationId={model.DestinationLocationId}");
            // The total is the number of selected ids across all items. It is not the sum of the
            // required quantities.
            _logger.LogInformation($"Model has {model.Items.Count} items with {model.Items.Sum(i => i.SelectedItemIds.Count)} total selected items");
            
            // Debug each item's selections
            foreach (var item in model.Items)
            {
                _logger.LogInformation($"Item {item.TemplateName}: Selected {item.SelectedItemIds.Count} of {item.Quantity} required items");
                foreach (var selectedId in item.SelectedItemIds)
                {
                    _logger.LogInformation($"  - Selected Item ID: {selectedId}");
                }
            }
            
            // Check if any requested item quantity is met
            if (model.Items.All(i => i.SelectedItemIds.Count == 0))
            {
                // All returns true for an empty Items list, so a post with no items also takes
                // this recovery path.
                _logger.LogWarning("No selected item IDs found in the model. This might be a form binding issue.");
                
                // Check if the form has any values we can use to recover
                var hasFormValues = false;
                // Any form key that contains "SelectedItemIds" counts as evidence that selections
                // were posted, whatever shape the rest of the key has.
                foreach (var key in Request.Form.Keys)
                {
                    if (key.Contains("SelectedItemIds"))
                    {
                        hasFormValues = true;
                        _logger.LogInformation($"Found selection in form data: {key} = {Request.Form[key]}");
                    }
                }
                
                var recovered = false;
                if (hasFormValues)
                {
                    // Try to manually recover the selections from the form data
                    _logger.LogInformation("Found selections in form data, attempting to manually bind them");
                    
                    // Only keys of the exact form "Items[i].SelectedItemIds" are read. Values that
                    // do not parse as integers are skipped. Example: Items[1].SelectedItemIds
                    // posted as "12", "x" and "15" adds 12 and 15 and sets MatchedQuantity to 2.
                    // Keys of any other shape count toward hasFormValues but add nothing here.
                    for (int i = 0; i < model.Items.Count; i++)
                    {
                        var item = model.Items[i];
                        var selectionsKey = $"Items[{i}].SelectedItemIds";
                        
                        if (Request.Form[selectionsKey].Count > 0)
                        {
                            _logger.LogInformation($"Found {Request.Form[selectionsKey].Count} selections for item at index {i}");
                            
                            foreach (var value in Request.Form[selectionsKey])
                            {
                                if (int.TryParse(value, out int selectedId))
                                {
                                    item.SelectedItemIds.Add(selectedId);
                                    _logger.LogInformation($"Added selection ID {selectedId} to item {item.TemplateName}");
                                }
                            }
                            
                            item.MatchedQuantity = item.SelectedItemIds.Count;
                        }
                    }
                    
                    // Check if the selections are now populated
                    if (model.Items.Any(i => i.SelectedItemIds.Count > 0))
                    {
                        _logger.LogInformation("Successfully recovered selections from form data");
                        // Continue with the method using the recovered selections
                        recovered = true;
                    }
                }
                
                // Without recovered selections, the matches are rebuilt from the service and
                // chosen automatically. In that case the transfer is created inside this block and
                // the method returns here.
                if (!recovered)
                {
                    // If no selections could be recovered, reload matching items automatically
                    _logger.LogInformation("Attempting to reload matching items automatically...");

                    try
                    {
                        // Try to get the original matches without form values
                        var reloadedModel = await _bundleTransferService.FindMatchingItemsAsync(
                            model.BundleTemplateId, model.SourceLocationId);
                            
                        // Try to automatically select items, if possible
                        reloadedModel.DestinationLocationId = model.DestinationLocationId;
                        // The reloaded model is built only from the bundle template and the
                        // source, so the destination, names, notes and partial flag are copied
                        // over from the posted model.
                        reloadedModel.SourceLocationName = model.SourceLocationName;
                        reloadedModel.DestinationLocationName = model.DestinationLocationName;
                        reloadedModel.Notes = model.Notes;
                        reloadedModel.AllowPartialTransfer = model.AllowPartialTransfer;
                        
                        // Auto select enough items to meet quantity requirements
                        foreach (var item in reloadedModel.Items)
                        {
                            // For each item, the matches with the highest MatchScore are taken, up
                            // to the item's Quantity. Example: Quantity 3 with scores 0.9, 0.5,
                            // 0.7 and 0.2 selects 0.9, 0.7 and 0.5. With only two matches, Take
                            // returns two.
                            var selectedItems = item.MatchedItems
                                .OrderByDescending(m => m.MatchScore)
                                .Take(item.Quantity);
                                
                            foreach (var match in selectedItems)
                            {
                                item.SelectedItemIds.Add(match.ItemId);
                                match.IsSelected = true;
                            }
                            
                            item.MatchedQuantity = item.SelectedItemIds.Count;
                        }
                        
                        // Only return success message if we have found matching items
                        if (reloadedModel.Items.All(i => i.SelectedItemIds.Count >= i.Quantity) || 
                            model.AllowPartialTransfer)
                        {
                            _logger.LogInformation("Successfully found matching items - attempting to create transfer directly");
                            
                            try 
                            {
                                // Auto-create the transfer instead of redirecting
                                var locationTransfer = await _bundleTransferService.CreateBundleTransferAsync(reloadedModel, user.Id);
                                _logger.LogInformation($"Auto-created transfer with ID {locationTransfer.Id}");
                                
                                // Return success JSON with transfer ID
                                return Json(new { 
                                    success = true, 
                                    transferId = locationTransfer.Id, 
                                    message = "Transfer created successfully with auto-selected items!" 
                                });
                            }
                            catch (Exception submitEx)
                            {
                                // A failure while creating the transfer is reported to the caller
                                // as JSON with the exception message, not raised.
                                _logger.LogError(submitEx, "Error auto-creating bundle transfer");
                                return Json(new { 
                                    success = false, 
                                    message = $"Error creating transfer: {submitEx.Message}" 
                                });
                            }
                        }
                        else
                        {
                            // Reached when at least one item is short and partial transfers are
                            // off. No transfer is created.
                            _logger.LogWarning("Could not find enough matching items - returning JSON error");
                            return Json(new { 
                                success = false, 
                                message = "Could not find enough matching items to meet quantity requirements. Please select items manually or enable partial transfer." 
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catches failures from the reload itself, including any thrown while
                        // auto-selecting, and reports them as JSON.
                        _logger.LogError(ex, "Error finding matching items for bundle transfer");
                        return Json(new { 
                            success = false, 
                            message = $"Error finding matching items: {ex.Message}" 
                        });
                    }
                }
            }
            
            // If all items are fully matched and partial transfer is not allowed, create the transfer
            if (!model.AllowPartialTransfer)
            {
                // Check if all items have enough selected items
                foreach (var item in model.Items)
                {
                    // Each item must have at least its Quantity of selected ids. The loop stops at
                    // the first short item, so only that one is named. Example: Quantity 4 with 3
                    // selected returns "Found 3 of 4 required."
                    if (item.SelectedItemIds.Count < item.Quantity)
                    {
                        var message = $"Not enough items matched for '{item.TemplateName}'. " +
                                    $"Found {item.SelectedItemIds.Count} of {item.Quantity} required.";
                        _logger.LogWarning(message);
                        return Json(new { success = false, message = message });
                    }
                }
            }
            
            // Create the transfer
            LocationTransferLog? transfer = null;
            try
            {
                // Named placeholders keep the two location ids and the selected-id count as
                // separate structured log fields.
                _logger.LogInformation("Creating bundle transfer with {SourceLocationId} -> {DestinationLocationId}, with {Count} items", 
                    model.SourceLocationId, model.DestinationLocationId, model.Items.Sum(i => i.SelectedItemIds.Count));
                
                // The posted model, possibly filled in by the form recovery above, is passed as
                // is. The service decides which transfer items result from it.
                transfer = await _bundleTransferService.CreateBundleTransferAsync(model, user.Id);
                
                _logger.LogInformation("!!!!! TRANSFER CREATED SUCCESSFULLY WITH ID: {TransferId} !!!!!", transfer.Id);
                
                // Return success JSON with transfer ID
                return Json(new { 
                    success = true, 
                    transferId = transfer.Id, 
                    itemCount = transfer.TransferItems.Count,
                    message = $"Transfer #{transfer.Id} created successfully with {transfer.TransferItems.Count} items!",
                    redirectUrl = Url.Action(nameof(LocationTransfersController.Details), "LocationTransfers", new { id = transfer.Id })
                });
            }
            catch (Exception ex)
            {
                // The exception's message and inner message are returned in the JSON. When there
                // is no inner exception, a fixed hint is sent in its place.
                _logger.LogError(ex, "Error creating bundle transfer: {Message}", ex.Message);
                if (ex.InnerException != null)
                {
                    _logger.LogError("Inner exception: {Message}", ex.InnerException.Message);
                }

                // Return error JSON with detailed message
                return Json(new { 
                    success = false, 
                    message = ex.Message,
                    detail = ex.InnerException?.Message ?? "See server logs for details"
                });
            }
        }

        // GET: TransferTemplates/InitiateKitTransfer/5
        public async Task<IActionResult> InitiateKitTransfer(int? id, int? sourceLocationId = null, int? destinationLocationId = null)
        {
            // sourceLocationId and destinationLocationId are optional query values. They can
            // replace the template's stored locations before matching.
            if (id == null)
            {
                return NotFound();
            }
            
            // Get current user's organization ID
            var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == currentUserId);
            
            if (user == null)
            {
                return Unauthorized();
            }

            // Kit and both location navigations are loaded for the checks below. Only templates of
            // the user's organization are found.
            var template = await _context.TransferTemplates
                .Include(t => t.Kit)
                .Include(t => t.SourceLocation)
                .Include(t => t.DestinationLocation)
                .FirstOrDefaultAsync(t => t.Id == id && t.OrganizationId == user.OrganizationId);
                
            if (template == null)
            {
                return NotFound();
            }
            
            // This page serves only Kit-type templates with a loaded kit. Any other template is
            // sent to Details with an error message kept in TempData.
            if (template.TemplateType != TransferTemplateType.Kit || template.Kit == null)
            {
                TempData["ErrorMessage"] = "This template is not linked to a kit.";
                return RedirectToAction(nameof(Details), new { id = template.Id });
            }
            
            // Verify the kit belongs to the user's organization
            if (template.Kit.OrganizationId != user.OrganizationId)
            {
                // A kit of another organization gives 404, even though the template itself belongs
                // to the user's organization.
                return NotFound();
            }
            
            // Verify locations belong to the user's organization
            if (template.SourceLocation != null && template.SourceLocation.OrganizationId != user.OrganizationId ||
                template.DestinationLocation != null && template.DestinationLocation.OrganizationId != user.OrganizationId)
            {
                // The condition above relies on && binding tighter than ||. It reads as (source
                // set and foreign) or (destination set and foreign), so a template with no
                // locations passes.
                return NotFound();
            }
            
            // If source location ID is provided in the request and is valid, use it
            if (sourceLocationId.HasValue && sourceLocationId.Value > 0)
            {
                // A source override counts only when it is positive. Zero or a missing value
                // leaves the template's stored source as it is.
                _logger.LogInformation($"Received source location ID {sourceLocationId.Value} for template {id}");
                
                // Validate that the source location exists and belongs to the user's organization
                var sourceLocation = await _context.Locations
                    .FirstOrDefaultAsync(l => l.Id == sourceLocationId.Value && 
                                              l.OrganizationId == user.OrganizationId &&
                                              l.Status == LocationStatus.Active);
                
                // The override must name an active location of the user's organization. Otherwise
                // the stored source is kept and a TempData message reports the problem.
                if (sourceLocation != null)
                {
                    _logger.LogInformation($"Setting source location to {sourceLocation.Id} ({sourceLocation.Name}) for template {id}");
                    
                    // Update the template with the selected source location
                    template.SourceLocationId = sourceLocation.Id;
                    // The navigation property is set along with the id, so later code that reads
                    // template.SourceLocation sees the new location.
                    template.SourceLocation = sourceLocation;
                    
                    // Also check if destination location is provided
                    if (destinationLocationId.HasValue && destinationLocationId.Value > 0)
                    {
                        var destLocation = await _context.Locations
                            .FirstOrDefaultAsync(l => l.Id == destinationLocationId.Value && 
                                                    l.OrganizationId == user.OrganizationId &&
                                                    l.Status == LocationStatus.Active);
                                                    
                        // The destination override is applied only when the source override
                        // succeeded, the location is active and in the organization, and it
                        // differs from the source. Example: source 5 with destination 5 leaves the
                        // stored destination unchanged.
                        if (destLocation != null && destLocation.Id != sourceLocation.Id)
                        {
                            _logger.LogInformation($"Setting destination location to {destLocation.Id} ({destLocation.Name}) for template {id}");
                            template.DestinationLocationId = destLocation.Id;
                            template.DestinationLocation = destLocation;
                        }
                    }
                    
                    // Save the changes to the template
                    _context.Update(template);
                    // This save writes the chosen locations to the stored template. Every later
                    // use of the template starts from them, not just this request.
                    await _context.SaveChangesAsync();
                    
                    _logger.LogInformation($"Successfully updated template {id} with source/destination locations");
                }
                else
                {
                    _logger.LogWarning($"Source location {sourceLocationId.Value} not found or not accessible");
                    TempData["ErrorMessage"] = "The selected source location is not available.";
                }
            }
            
            // If source location is not set, redirect to select source location page
            if (template.SourceLocationId == null)
            {
                // Get available locations with organization filter
                ViewBag.SourceLocationId = await BuildLocationDropdownAsync(user.OrganizationId);
                // With no source, the user is sent to a selection page instead of running the
                // matching. The destination dropdown preselects the template's current
                // destination.
                ViewBag.DestinationLocationId = await BuildLocationDropdownAsync(user.OrganizationId, template.DestinationLocationId);
                
                return View("SelectSourceLocation", template);
            }
            
            try
            {
                // The kit service matches against the kit and the chosen source. The .Value is
                // reached only after the null check above.
                var model = await _kitTransferService.FindMatchingItemsAsync(
                    template.Kit.Id, 
                    template.SourceLocationId.Value);
                
                // Set destination location
                model.DestinationLocationId = template.DestinationLocationId ?? 0;
                // A destination of 0 stands for "none chosen". The branches below either resolve
                // its path or offer a list to pick from.
                model.KitName = template.Kit.Name;

                // Populate location names and load available destinations if destination is empty
                if (model.DestinationLocationId > 0)
                {
                    // The destination name is the full path, looked up by id.
                    var destinationLocation = await _context.Locations
                        .FirstOrDefaultAsync(l => l.Id == model.DestinationLocationId);
                    if (destinationLocation != null)
                    {
                        model.DestinationLocationName = await _locationPathHelper.GetFullPathAsync(destinationLocation);
                    }
                }
                
                // With no destination, the dropdown lists the organization's active locations
                // except the source. It is built inline rather than with
                // BuildLocationDropdownAsync because of that exclusion, but it uses the same path
                // labels and path ordering.
                if (model.DestinationLocationId <= 0)
                {
                    // Load available destination locations (active, same org, exclude source)
                    var destinationLocations = await _context.Locations
                        .Where(l => l.OrganizationId == user.OrganizationId &&
                                   l.Status == LocationStatus.Active &&
                                   l.Id != model.SourceLocationId)
                        .ToListAsync();
                    
                    var locationsWithPaths = new List<object>();
                    foreach (var location in destinationLocations)
                    {
                        var path = await _locationPathHelper.GetFullPathAsync(location);
                        locationsWithPaths.Add(new { Id = location.Id, Name = path });
                    }
                    
                    ViewBag.DestinationLocationId = new SelectList(locationsWithPaths.OrderBy(l => ((dynamic)l).Name), "Id", "Name");
                }

                // The source path is filled in only when the service left SourceLocationName empty
                // and the template's source location is loaded.
                if (string.IsNullOrEmpty(model.SourceLocationName) && template.SourceLocation != null)
                {
                    model.SourceLocationName = await _locationPathHelper.GetFullPathAsync(template.SourceLocation);
                }
                
                // This second lookup runs only when a destination is set and its name is still
                // empty after the first lookup. It uses FindAsync, which can return an instance
                // the context already tracks.
                if (model.DestinationLocationId > 0 && string.IsNullOrEmpty(model.DestinationLocationName))
                {
                    var destinationLocation = await _context.Locations
                        .FindAsync(model.DestinationLocationId);
                    if (destinationLocation != null)
                    {
                        model.DestinationLocationName = await _locationPathHelper.GetFullPathAsync(destinationLocation);
                    }
                }
                // Add template and kit information for the view
                ViewBag.TemplateId = template.Id;
                // The template id and name go to the KitTransfer view through ViewBag, beside the
                // matching model.
                ViewBag.TemplateName = template.Name;
                
                return View("KitTransfer", model);
            }
            catch (Exception ex)
            {
                // Any error from matching or name lookup is shown on the Details page through
                // TempData, instead of the error being raised for the request.
                TempData["ErrorMessage"] = ex.Message;
                return RedirectToAction(nameof(Details), new { id = template.Id });
            }
        }

        // POST: TransferTemplates/CompleteKitTransfer
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> CompleteKitTransfer(KitTransferViewModel model)
        {
            var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
            // Unauthorized here carries a JSON body, matching the JSON replies sent from the rest
            // of this action.
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == currentUserId);
            
            if (user == null)
                return Unauthorized(new { success = false, message = "User not authenticated" });

            _logger.LogInformation($"CompleteKitTransfer received model with KitId={model.KitId}, SourceLocationId={model.SourceLocationId}");

            // Validate source location
            if (model.SourceLocationId <= 0)
            {
                // Source and destination are each checked in turn: the id must be positive, then
                // the location must exist in the user's organization. Location status is not
                // checked here.
                _logger.LogError($"Invalid source location ID: {model.SourceLocationId}");
                return Json(new { success = false, message = "Source location is required" });
            }

            var sourceLocation = await _context.Locations
                .FirstOrDefaultAsync(l => l.Id == model.SourceLocationId && 
                                         l.OrganizationId == user.OrganizationId);

            if (sourceLocation == null)
            {
                _logger.LogError($"Source location with ID {model.SourceLocationId} not found");
                return Json(new { success = false, message = $"Source location with ID {model.SourceLocationId} not found" });
            }

            // Validate destination location
            if (model.DestinationLocationId <= 0)
            {
                _logger.LogError($"Invalid destination location ID: {model.DestinationLocationId}");
                return Json(new { success = false, message = "Destination location is required" });
            }

            var destinationLocation = await _context.Locations
                .FirstOrDefaultAsync(l => l.Id == model.DestinationLocationId && 
                                         l.OrganizationId == user.OrganizationId);

            if (destinationLocation == null)
            {
                _logger.LogError($"Destination location with ID {model.DestinationLocationId} not found");
                return Json(new { success = false, message = $"Destination location with ID {model.DestinationLocationId} not found" });
            }

            // Equality is checked only after both locations are shown to exist in the
            // organization.
            if (model.SourceLocationId == model.DestinationLocationId)
            {
                return Json(new { success = false, message = "Source and destination locations cannot be the same" });
            }

            // Extract quantity values directly from form keys
            _logger.LogInformation("Processing quantity data from form fields");
            // RawQuantities is replaced rather than added to, so only values from this request's
            // form fields end up in it.
            model.RawQuantities = new Dictionary<string, string>();
            
            // Get all form keys that start with "Quantity_"
            var quantityKeys = Request.Form.Keys.Where(k => k.StartsWith("Quantity_")).ToList();
            _logger.LogInformation($"Found {quantityKeys.Count} quantity fields in the form");
            
            // The part of the key after the "Quantity_" prefix becomes the item key, whether or
            // not it is a number.
            foreach (var key in quantityKeys)
            {
                // Extract the itemId from the key (e.g., "Quantity_3 72" -> "3 72")
                var itemIdString = key.Substring("Quantity_".Length);
                
                // Get the raw value from the form
                string valueString = Request.Form[key];
                
                // Store the raw string value
                model.RawQuantities[itemIdString] = valueString;
                // Assigning the form value to a string joins repeated values with commas. A field
                // posted twice is kept raw as, for example, "2,3", and then fails the integer
                // parse below.
                _logger.LogInformation($"Captured quantity from form: Item {itemIdString} = {valueString}");
                
                // Also update the numeric Quantities dictionary for backward compatibility
                if (int.TryParse(itemIdString, out int itemId) && int.TryParse(valueString, out int quantity))
                {
                    // Make sure we have this item ID in our SelectedItemIds lists
                    foreach (var item in model.Items)
                    {
                        // A parsed pair updates every item whose SelectedItemIds contains that id.
                        // Example: Quantity_42 = "3" sets RawQuantities["42"] to "3",
                        // Quantities[42] to 3 and adds "42:3". A key whose suffix is not an
                        // integer is stored only in RawQuantities.
                        if (item.SelectedItemIds.Contains(itemId))
                        {
                            if (item.Quantities == null)
                                item.Quantities = new Dictionary<int, int>();
                            
                            // A later form key for the same item overwrites an earlier quantity in
                            // the dictionary.
                            item.Quantities[itemId] = quantity;
                            
                            // Also add to the explicit quantities list
                            if (item.ExplicitQuantities == null)
                                item.ExplicitQuantities = new List<string>();
                                
                            // ExplicitQuantities keeps "id:quantity" strings with no duplicates.
                            // The same id with a different quantity still adds a second string,
                            // such as "42:3" and "42:5".
                            string kvp = $"{itemId}:{quantity}";
                            if (!item.ExplicitQuantities.Contains(kvp))
                                item.ExplicitQuantities.Add(kvp);
                        }
                    }

                    // Also check custom items
                    foreach (var customItem in model.CustomItems)
                    {
                        // Custom items are matched by ItemId on their own, so one id can set both
                        // a selected item's quantity and a custom item's quantity.
                        if (customItem.ItemId == itemId)
                        {
                            customItem.Quantity = quantity;
                        }
                    }
                }
            }
            
            // Also check for RawQuantities_ fields (our new approach)
            var rawQuantityKeys = Request.Form.Keys.Where(k => k.StartsWith("RawQuantities_")).ToList();
            // RawQuantities_ fields only fill gaps. Example: Quantity_42 = "3" and
            // RawQuantities_42 = "5" keep the value "3".
            foreach (var key in rawQuantityKeys)
            {
                // Extract the itemId from the key (e.g., "RawQuantities_3 72" -> "3 72")
                var itemIdString = key.Substring("RawQuantities_".Length);
                
                // Get the raw value from the form
                string valueString = Request.Form[key];
                
                // Ensure this value is in our RawQuantities dictionary
                if (!model.RawQuantities.ContainsKey(itemIdString))
                {
                    model.RawQuantities[itemIdString] = valueString;
                    _logger.LogInformation($"Captured raw quantity: Item {itemIdString} = {valueString}");
                }
            }
            
            // Log all quantities from the model before processing
            foreach (var item in model.Items)
            {
                // Every parsed quantity is logged at Critical level before the service call.
                if (item.Quantities != null)
                {
                    foreach (var kvp in item.Quantities)
                    {
                        _logger.LogCritical($"🔴 Model quantity (pre-service): Item {kvp.Key} = {kvp.Value}");
                    }
                }
            }

            _logger.LogInformation($"CompleteKitTransfer called with model: KitId={model.KitId}, " +
                $"SourceLocationId={model.SourceLocationId}, DestinationLocationId={model.DestinationLocationId}");
            _logger.LogInformation($"Model has {model.Items.Count} items with {model.Items.Sum(i => i.SelectedItemIds.Count)} total selected items");
            
            // Debug each item's selections
            foreach (var item in model.Items)
            {
                _logger.LogInformation($"Item {item.TemplateName}: Selected {item.SelectedItemIds.Count} of {item.Quantity} required items");
                foreach (var selectedId in item.SelectedItemIds)
                {
                    // The default of 1 only affects this log line. The service receives Quantities
                    // as they were bound and parsed.
                    int itemQuantity = (item.Quantities != null && item.Quantities.ContainsKey(selectedId)) ? 
                        item.Quantities[selectedId] : 1;
                    _logger.LogInformation($"  - Selected Item ID: {selectedId}, Quantity: {itemQuantity}");
                }
            }
            
            // Important: If AllowPartialTransfer is false, we should not accept undersupplied items
            if (!model.AllowPartialTransfer)
            {
                foreach (var item in model.Items)
                {
                    // The check counts selected ids, not the quantities attached to them. Example:
                    // Quantity 2 with one selected id whose quantity is 5 still fails, because 1
                    // is less than 2.
                    if (item.SelectedItemIds.Count < item.Quantity)
                    {
                        string errorMessage = $"Not enough items selected for '{item.TemplateName}'. " +
                                    $"Found {item.SelectedItemIds.Count} of {item.Quantity} required.";
                        _logger.LogWarning(errorMessage);
                        return Json(new { success = false, message = errorMessage });
                    }
                }
            }
            
            // Create the transfer
            LocationTransferLog? transfer = null;
            try
            {
                _logger.LogInformation("Creating kit transfer with {SourceLocationId} -> {DestinationLocationId}, with {Count} items", 
                    model.SourceLocationId, model.DestinationLocationId, model.Items.Sum(i => i.SelectedItemIds.Count));
                
                // The service gets the model with the parsed quantities, raw strings and custom
                // item quantities filled in above.
                transfer = await _kitTransferService.CreateKitTransferAsync(model, user.Id);
                
                _logger.LogInformation("!!!!! TRANSFER CREATED SUCCESSFULLY WITH ID: {TransferId} !!!!!", transfer.Id);
                
                // Return success JSON with transfer ID
                return Json(new { 
                    success = true, 
                    transferId = transfer.Id, 
                    itemCount = transfer.TransferItems.Count,
                    message = $"Transfer #{transfer.Id} created successfully with {transfer.TransferItems.Count} items!",
                    redirectUrl = Url.Action(nameof(LocationTransfersController.Details), "LocationTransfers", new { id = transfer.Id })
                });
            }
            catch (Exception ex)
            {
                // As in the bundle flow, the message and inner message are returned in the JSON
                // and the full exception is logged.
                _logger.LogError(ex, "Error creating kit transfer: {Message}", ex.Message);
                if (ex.InnerException != null)
                {
                    _logger.LogError("Inner exception: {Message}", ex.InnerException.Message);
                }
                
                // Return error JSON with detailed message
                return Json(new { 
                    success = false, 
                    message = ex.Message,
                    detail = ex.InnerException?.Message ?? "See server logs for details"
                });
            }
        }

        /// <summary>
        /// Used only by the concurrency handler in Edit POST. It runs a synchronous query that
        /// matches on id alone.
        /// </summary>
        private bool TransferTemplateExists(int id)
        {
            return _context.TransferTemplates.Any(e => e.Id == id);
        }
        
        // GET: TransferTemplates/GetAvailableKits
        [HttpGet]
        [Route("/TransferTemplates/GetAvailableKits")]
        public async Task<IActionResult> GetAvailableKits()
        {
            // The absolute Route attribute fixes the URL no matter how conventional routing is set
            // up. The warning is logged on every call before anything else runs.
            _logger.LogWarning("GetAvailableKits endpoint called - this is likely an accidental API call!");
            try
            {
                // Verify authentication first
                var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);

                var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == currentUserId);

                if (user == null)
                {
                    return Unauthorized(new { success = false, message = "User not authenticated" });
                }

                // The projection runs in the database, so itemCount is counted there instead of
                // loading each kit's items. Only kits of the user's organization are returned,
                // sorted by name.
                var kits = await _context.Kits
                    .Where(k => k.OrganizationId == user.OrganizationId)
                    .OrderBy(k => k.Name)
                    .Select(k => new
                    {
                        id = k.Id,
                        name = k.Name,
                        description = k.Description,
                        itemCount = k.Items.Count
                    })
                    .ToListAsync();

                _logger.LogInformation($"GetAvailableKits found {kits.Count} kits for organization {user.OrganizationId}");

                return Json(new { success = true, kits });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting available kits");
                // Failures return status 500 with the exception message in the body, instead of
                // raising the exception.
                return StatusCode(500, new { success = false, message = "Error getting available kits", error = ex.Message });
            }
        }

        /// <summary>
        /// The route parameter binds to kitId. The query below matches it only against kits of the
        /// user's organization.
        /// </summary>
        [HttpGet]
        [Route("/TransferTemplates/GetKitItems/{kitId}")]
        public async Task<IActionResult> GetKitItems(int kitId)
        {
            try
            {
                // Verify authentication first
                var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);

                var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == currentUserId);

                if (user == null)
                {
                    return Unauthorized(new { success = false, message = "User not authenticated" });
                }

                // Verify kit belongs to user's organization and include category information
                var kit = await _context.Kits
                    .Include(k => k.Items)
                        .ThenInclude(i => i.Category)
                    .FirstOrDefaultAsync(k => k.Id == kitId && k.OrganizationId == user.OrganizationId);

                // A kit of another organization gets the same 404 JSON as a missing kit.
                if (kit == null)
                {
                    _logger.LogWarning($"Kit {kitId} not found or does not belong to organization {user.OrganizationId}");
                    return NotFound(new { success = false, message = "Kit not found" });
                }

                _logger.LogInformation($"Found kit {kit.Name} with {kit.Items.Count} items");

                // Get kit items with nesting information
                var items = kit.Items.Select(i => new
                {
                    id = i.Id,
                    name = i.Name,
                    description = i.Description,
                    quantity = i.Quantity,
                    categoryId = i.CategoryId,
                    categoryName = i.Category?.Name, // Category name for context
                    parentKitItemId = i.ParentKitItemId,
                    isChildItem = i.ParentKitItemId != null
                }).ToList();

                // Items come back as one flat list that includes child items. parentKitItemId and
                // isChildItem let a caller rebuild the nesting.
                return Json(new { 
                    success = true,
                    kitName = kit.Name,
                    kitDescription = kit.Description,
                    items = items
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error getting kit items for kit {kitId}");
                // The kit id and the exception are logged, and the reply is status 500 with the
                // error message.
                return StatusCode(500, new { success = false, message = "Error getting kit items", error = ex.Message });
            }
        }
    }
}
