/*
 * Handles the web requests that start a location transfer or attach one to a job, filtering most
 * database lookups by the signed-in user's organization. The GET Create builds a form model from
 * optional query values, a saved template, an item and a kit. The POST Create runs a staged
 * pipeline: it parses the form, checks the sales order, validates the model, validates the
 * transfer context, builds the transfer, saves it and finalizes it. Along the way it records in
 * errorStage how far it got. GetItemLocation and GetItemDetails return JSON with an item's
 * location path and parent and child status, while CreateBatch and CreateReturn only show an error
 * or redirect.
 */
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Flex.Controllers
{
    /// <summary>
    /// Controller for managing bulk location transfers between locations.
    /// This controller handles the creation and management of LocationTransferLog records,
    /// which serve as the primary mechanism for tracking item movements between locations.
    /// </summary>
    public partial class LocationTransfersController : Controller
    {
        /// <summary>
        /// Turns a location's depth into a label for messages. If the actual id equals the primary
        /// id, the result is "primary location" whatever the level. Otherwise level 1 gives "child
        /// location" and any other level n gives "level n sublocation". For example, level 2 with
        /// ids 4 and 9 gives "level 2 sublocation".
        /// </summary>
        private string GetLocationDescription(int level, int primaryLocationId, int actualLocationId)
        {
            if (actualLocationId == primaryLocationId)
                return "primary location";
            return level == 1 ? "child location" : $"level {level} sublocation";
        }

        /// <summary>
        /// Links an existing transfer to a job, but only when both belong to the user's
        /// organization. If either is missing, the result is a bare 404 that does not say which
        /// one. Success and failure both return JSON, and any exception becomes a 500 carrying a
        /// fixed message.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> LinkToJob(int transferId, int jobId)
        {
            try
            {
                var user = await _userManager.GetUserAsync(User);
                if (user == null)
                {
                    return Unauthorized();
                }

                var transfer = await _context.LocationTransferLogs
                    .FirstOrDefaultAsync(t => t.Id == transferId && t.OrganizationId == user.OrganizationId);

                if (transfer == null)
                {
                    return NotFound();
                }

                var job = await _context.Jobs
                    .FirstOrDefaultAsync(j => j.Id == jobId && j.OrganizationId == user.OrganizationId);

                if (job == null)
                {
                    return NotFound();
                }

                // Sets JobId and IsJobTransfer together so the transfer counts as a job transfer;
                // any JobId already on it is replaced without a check.
                transfer.JobId = jobId;
                transfer.IsJobTransfer = true;
                await _context.SaveChangesAsync();

                _logger.LogInformation($"Transfer {transferId} linked to job {jobId}");

                return Json(new { success = true, message = "Transfer linked to job successfully" });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error linking transfer {transferId} to job {jobId}");
                return StatusCode(500, new { message = "Error linking transfer to job" });
            }
        }

        /// <summary>
        /// Reports where an item currently sits, as JSON with locationId, the full location path
        /// and the item's parent and child flags.
        /// </summary>
        [HttpGet]
        [Route("/LocationTransfers/GetItemLocation/{id}")]
        public async Task<IActionResult> GetItemLocation(int id)
        {
            try
            {
                _logger.LogInformation($"GetItemLocation called for item ID {id}");

                // Zero and negative ids are rejected before any user or database lookup happens.
                if (id <= 0)
                {
                    return BadRequest(new { message = "Invalid item ID" });
                }

                var user = await _userManager.GetUserAsync(User);
                if (user == null)
                {
                    return Unauthorized(new { message = "User not authenticated" });
                }

                // Location is included so its path can be built below. Deleted items and items
                // from other organizations are treated the same as missing ones.
                var item = await _context.Items
                    .Include(i => i.Location)
                    .Where(i => i.Id == id && !i.IsDeleted && i.OrganizationId == user.OrganizationId)
                    .FirstOrDefaultAsync();

                if (item == null)
                {
                    _logger.LogWarning($"Item with ID {id} not found");
                    return NotFound(new { message = "Item not found" });
                }

                // Only ParentItemId and IsDeleted decide hasChildren, so any non-deleted item
                // pointing to this id counts as a child.
                var hasChildren = await _context.Items
                    .Where(i => i.ParentItemId == id && !i.IsDeleted)
                    .AnyAsync();

                _logger.LogInformation($"Found item {item.Name} with location ID {item.LocationId}");

                // Returns "Unknown" when the item has no loaded Location; locationId is then
                // passed through as stored, which may be null.
                string fullPath = item.Location != null
                    ? await _locationPathHelper.GetFullPathAsync(item.Location)
                    : "Unknown";

                return Json(new
                {
                    locationId = item.LocationId,
                    locationName = fullPath,
                    isChildItem = item.ParentItemId.HasValue,
                    hasChildren = hasChildren
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting item location");
                return StatusCode(500, new { message = "Error getting item location" });
            }
        }

        /// <summary>
        /// Shows the new-transfer form with any given ids filled in. A value given in the query
        /// always beats the template's value, because the template only fills slots that are still
        /// null.
        /// </summary>
        public async Task<IActionResult> Create(int? itemId = null, int? sourceLocationId = null, int? destinationLocationId = null, int? templateId = null, int? kitId = null, bool? useWaypoints = null, int? jobId = null)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Unauthorized(new { message = "User not authenticated" });
            }

            // A template from "Use" fills the ends and the stops it keeps.
            var template = templateId.HasValue ? await _context.TransferTemplates.Include(t => t.Waypoints)
                .FirstOrDefaultAsync(t => t.Id == templateId && t.OrganizationId == user.OrganizationId) : null;
            // For example, with sourceLocationId=5 and a template source of 9, the source stays 5;
            // with no query value it becomes 9.
            sourceLocationId ??= template?.SourceLocationId;
            destinationLocationId ??= template?.DestinationLocationId;

            string sourceLocationName = string.Empty;
            string destinationLocationName = string.Empty;
            string initialItemName = string.Empty;
            // Holds the source id after the template fill-in, so a template source also gets its
            // display name looked up below.
            int? initialSourceLocationId = sourceLocationId;

            // Only the item's name is used here; the item's own location does not fill in the
            // source. An unknown or deleted item leaves the name empty, but ItemId is still passed
            // to the view model.
            if (itemId.HasValue)
            {
                var item = await _context.Items
                    .Include(i => i.Location)
                    .FirstOrDefaultAsync(i => i.Id == itemId && !i.IsDeleted && i.OrganizationId == user.OrganizationId);

                if (item != null)
                {
                    initialItemName = item.Name;
                }
            }

            // If the location is not found in the user's organization, the name stays empty, yet
            // the id is still put on the view model.
            if (initialSourceLocationId.HasValue)
            {
                var sourceLocation = await _context.Locations
                    .FirstOrDefaultAsync(l => l.Id == initialSourceLocationId && l.OrganizationId == user.OrganizationId);

                if (sourceLocation != null)
                {
                    sourceLocationName = await _locationPathHelper.GetFullPathAsync(sourceLocation);
                }
            }

            // If loading the jobs fails, the error is logged and the form still renders with an
            // empty job list.
            List<Flex.Models.Job> availableJobs = new();
            try
            {
                // Only jobs whose Status is in TransferWorkflowService.TransferableJobStatuses are
                // offered, ordered by JobNumber.
                availableJobs = await _context.Jobs
                    .Where(j => j.OrganizationId == user.OrganizationId && TransferWorkflowService.TransferableJobStatuses.Contains(j.Status))
                    .OrderBy(j => j.JobNumber)
                    .ToListAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting available jobs for CreateTransferViewModel for Organization {OrganizationId}", user.OrganizationId);
            }

            // Create a new CreateTransferViewModel with all the parameters
            var viewModel = new CreateTransferViewModel
            {
                SourceLocationId = sourceLocationId ?? 0,
                DestinationLocationId = destinationLocationId ?? 0,
                ItemId = itemId,
                Quantity = 1,
                TemplateId = templateId,
                KitId = kitId,
                JobId = jobId,  // Add JobId for job return transfers

                // These are for display only
                SourceLocationName = sourceLocationName,
                DestinationLocationName = destinationLocationName,
                ItemName = initialItemName,
                ModelState = new ModelStateDictionary(),

                // Populate available jobs to fix the modal issue
                AvailableJobs = availableJobs
            };

            // If we have a kit ID, get the kit name
            if (kitId.HasValue)
            {
                // KitIds and KitName are filled only when the kit is found in the organization.
                // KitId itself is copied from the query regardless.
                var kit = await _context.Kits
                    .FirstOrDefaultAsync(k => k.Id == kitId.Value && k.OrganizationId == user.OrganizationId);

                if (kit != null)
                {
                    // Store kit name in a separate property that we can use in the view
                    viewModel.KitIds = new List<int> { kitId.Value };
                    viewModel.KitName = kit.Name; // Store the kit name
                }
            }

            // Get a LocationTransferViewModel with MaxWaypointLevel set
            var locationTransferViewModel = viewModel.ToLocationTransferViewModel();
            // Matches only a non-null template whose HasWaypoints is true. That template's stops
            // replace the waypoint list and turn waypoints on.
            if (template is { HasWaypoints: true })
            {
                locationTransferViewModel.UseWaypoints = true;
                // Stops are copied in WaypointOrder order, keeping only location, order and notes.
                locationTransferViewModel.Waypoints = template.Waypoints.OrderBy(w => w.WaypointOrder)
                    .Select(w => new TransferWaypointViewModel { LocationId = w.LocationId, WaypointOrder = w.WaypointOrder, Notes = w.Notes }).ToList();
            }

            // The converted LocationTransferViewModel is what the view gets, not the
            // CreateTransferViewModel built above.
            return View(locationTransferViewModel);
        }

        /// <summary>
        /// Returns the same lookup as GetItemLocation plus id, name, parentItemId and an isValid
        /// flag. Non-positive ids are not rejected early; they just fail to match and give a 404.
        /// </summary>
        [HttpGet]
        [Route("/LocationTransfers/GetItemDetails/{id}")]
        public async Task<IActionResult> GetItemDetails(int id)
        {
            try
            {
                _logger.LogInformation($"GetItemDetails called for item ID {id}");

                var user = await _userManager.GetUserAsync(User);
                if (user == null)
                {
                    return Unauthorized(new { message = "User not authenticated" });
                }

                var item = await _context.Items
                    .Include(i => i.Location)
                    .Where(i => i.Id == id && !i.IsDeleted && i.OrganizationId == user.OrganizationId)
                    .FirstOrDefaultAsync();

                if (item == null)
                {
                    _logger.LogWarning($"Item with ID {id} not found");
                    return NotFound();
                }

                var hasChildren = await _context.Items
                    .Where(i => i.ParentItemId == id && !i.IsDeleted)
                    .AnyAsync();

                _logger.LogInformation($"Found item {item.Name} with location ID {item.LocationId}");

                // A null LocationId becomes 0, and debugInfo below uses that 0 to report that no
                // location is assigned.
                int locationId = item.LocationId ?? 0;
                int itemId = item.Id;
                string itemName = item.Name;

                string locationName;
                if (item.Location != null)
                {
                    var fullPath = await _locationPathHelper.GetFullPathAsync(item.Location);
                    locationName = fullPath;
                }
                else
                {
                    // A missing Location gives this text instead of the "Unknown" that
                    // GetItemLocation returns.
                    locationName = "No location assigned";
                }

                return Json(new
                {
                    id = itemId,
                    name = itemName,
                    locationId = locationId,
                    locationName = locationName,
                    isChildItem = item.ParentItemId.HasValue,
                    parentItemId = item.ParentItemId,
                    hasChildren = hasChildren,
                    isValid = true,
                    debugInfo = locationId > 0 ? "Item location found" : "Item has no location assigned"
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error in GetItemDetails for item {id}");
                // The error body also carries isValid = false, so callers can check the same field
                // on success and on failure.
                return StatusCode(500, new { message = "Error getting item details", isValid = false });
            }
        }

        /// <summary>
        /// Marked obsolete, yet it still loads three lists, each ordered by name: active locations,
        /// non-deleted items, and active locations whose type is a transport vehicle.
        /// </summary>
        [Obsolete("This method is deprecated. Use the Create method instead.")]
        public async Task<IActionResult> CreateBatch()
        {
            var user = await _userManager.GetUserAsync(User);
            var viewModel = new CreateBatchTransferViewModel
            {
                AvailableLocations = await _context.Locations
                    .Where(l => l.OrganizationId == user.OrganizationId && l.Status == LocationStatus.Active)
                    .OrderBy(l => l.Name)
                    .ToListAsync(),
                AvailableItems = await _context.Items
                    .Where(i => i.OrganizationId == user.OrganizationId && !i.IsDeleted)
                    .OrderBy(i => i.Name)
                    .ToListAsync(),
                AvailableTransportVehicles = await _context.Locations
                    .Include(l => l.LocationType)
                    .Where(l => l.OrganizationId == user.OrganizationId &&
                            l.Status == LocationStatus.Active &&
                            l.LocationType.IsTransportVehicle)
                    .OrderBy(l => l.Name)
                    .ToListAsync()
            };

            return View(viewModel);
        }

        /// <summary>
        /// Does no transfer work at all; it adds a model-level error and shows the submitted model
        /// again.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Obsolete("This method is deprecated. Use the Create method instead.")]
        public async Task<IActionResult> CreateBatch(CreateBatchTransferViewModel viewModel)
        {
            var user = await _userManager.GetUserAsync(User);

            // This method is deprecated, return a simple error response
            _logger.LogWarning("CreateBatch is called but is deprecated. Use the Create method instead.");

            ModelState.AddModelError("", "This method is deprecated. Please use the Create method instead.");
            return View(viewModel);
        }

        /// <summary>
        /// Handles legacy return link (redirects to Job details - returns happen from there now).
        /// </summary>
        public IActionResult CreateReturn(int jobId)
        {
            // TempData keeps this notice across the redirect so the Jobs Details page can show it.
            TempData["Info"] = "Item returns are now handled from the Job details page. Use the 'Return Items' button.";
            return RedirectToAction("Details", "Jobs", new { id = jobId });
        }

        /// <summary>
        /// Creates the transfer through fixed steps. errorStage is raised after each step finishes,
        /// so its value names the last step that completed. For example, an exception thrown by
        /// SaveChangesAsync reports stage 6. Validation failures and exceptions both reload the
        /// form through LoadTransferViewModelDataAsync.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        /// <summary>
        /// Creates a new transfer event with one or more transfer items using the multi-item approach.
        /// </summary>
        /// <param name="viewModel">The multi-item transfer view model containing transfer details.</param>
        /// <returns>Redirect to transfer details on success, or back to form with errors on failure.</returns>
        public async Task<IActionResult> Create([Bind(Prefix = "")] MultiItemTransferViewModel viewModel)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Unauthorized(new { message = "User not authenticated" });
            }

            // Starts at 0 so that an exception inside ProcessTransferItemsFromForm reports stage
            // 0.
            int errorStage = 0;
            try
            {
                // Process transfer items from JavaScript form submission
                ProcessTransferItemsFromForm(viewModel);
                // From here on the view model holds the TransferItems parsed from the form, which
                // the validation steps read.
                errorStage = 1;

                // Validate the transfer
                await ValidateSalesOrderIntegrationAsync(viewModel, user.OrganizationId);
                errorStage = 2;

                // Clear ModelState before manual validation to allow TempData error reporting
                ModelState.Clear();

                // Manual validation (now that TransferItems are processed)
                if (!ValidateTransferVm(viewModel))
                {
                    // The ModelState.Clear just before removed the errors from model binding, so
                    // the message built here lists only errors added after it.
                    LogModelStateErrors();
                    errorStage = 3;

                    // All error messages are joined with "; " into one TempData string, which the
                    // reloaded form can show.
                    var errors = ModelState.Values.SelectMany(v => v.Errors).Select(e => e.ErrorMessage).ToList();
                    TempData["ErrorMessage"] = string.Join("; ", errors);

                    return await LoadTransferViewModelDataAsync(viewModel, user);
                }

                // Validate the transfer context
                var validationResult = await ValidateMultiItemTransfer(viewModel, user.OrganizationId);
                errorStage = 4;

                // Item1 is the pass or fail flag. The whole tuple is handed on to
                // CreateTransferWithWaypointsFromIds, so that method relies on what the context validation
                // already worked out.
                if (!validationResult.Item1)
                {
                    // Stage 5 is set before the message is built, so a context failure always
                    // reads "Validation failed at stage 5".
                    errorStage = 5;
                    var errors = ModelState.Values.SelectMany(v => v.Errors).Select(e => e.ErrorMessage).ToList();
                    TempData["ErrorMessage"] = $"Validation failed at stage {errorStage}: " + string.Join("; ", errors);
                    return await LoadTransferViewModelDataAsync(viewModel, user);
                }

                // Create and save transfer
                var transfer = await CreateTransferWithWaypointsFromIds(validationResult, viewModel, user);
                errorStage = 6;

                // The save runs before finalization and the redirect; Entity Framework fills in a
                // store-generated Id on save, so Details can be reached with transfer.Id.
                await _context.SaveChangesAsync();
                errorStage = 7;

                // Handle post-creation steps for the transfer
                await FinalizeNewTransfer(transfer, user);
                errorStage = 8;

                // The success text comes from the saved transfer and is kept in TempData across
                // the redirect.
                TempData["Message"] = GetTransferSuccessMessage(transfer);
                errorStage = 9;

                return RedirectToAction(nameof(Details), new { id = transfer.Id });
            }
            catch (Exception ex)
            {
                // The stage goes into the log as a structured value, so failures can be grouped by
                // step.
                _logger.LogError(ex, "Error processing transfer creation at stage {ErrorStage}", errorStage);
                // Adds the inner exception's message on a new line when there is one. For example:
                // "An error occurred at stage 7: ..." followed by "Inner exception: ...".
                var errorMsg = $"An error occurred at stage {errorStage}: {ex.Message}" +
                               (ex.InnerException != null ? "\nInner exception: " + ex.InnerException.Message : "");
                ModelState.AddModelError("", errorMsg);

                // Set TempData for JavaScript notification
                TempData["ErrorMessage"] = errorMsg;

                // Reloads the form the same way the validation failures do, so the user's input is
                // not lost.
                return await LoadTransferViewModelDataAsync(viewModel, user);
            }
        }

        /// <summary>
        /// Passes the user's organization id to the approval service and shows whatever list it
        /// returns.
        /// </summary>
        public async Task<IActionResult> PendingApprovals()
        {
            var user = await _userManager.GetUserAsync(User);
            var pendingApprovals = await _approvalService.GetPendingApprovals(user.OrganizationId);
            return View(pendingApprovals);
        }
    }
}
