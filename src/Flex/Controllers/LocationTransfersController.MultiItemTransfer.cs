/*
 * Builds the view model for the multi-item transfer form, using only the signed-in user's
 * organization and read queries. The method runs in a fixed order. It loads the dropdown lists
 * (locations with full paths, items, templates, kits and transport vehicles), then applies
 * whichever of the optional job, template, kit and item parameters are present. Each step fills
 * only what earlier steps left at its default, so a job's destination survives a template, and a
 * template's source is what kit rows are drawn from. Job data goes to the view partly through
 * ViewBag. Any exception is logged and shown as the Error view.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.EntityFrameworkCore;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;

namespace Flex.Controllers
{
    public partial class LocationTransfersController : Controller
    {
        
        /// <summary>
        /// GET action for the form. Every parameter is optional. A missing source or destination
        /// becomes 0 in the view model, and later steps treat 0 as "not chosen yet".
        /// </summary>
        [HttpGet]
        [AutoValidateAntiforgeryToken]
        public async Task<IActionResult> MultiItemTransfer(
            int? sourceLocationId,
            int? destinationLocationId,
            int? jobId = null,
            int? templateId = null,
            int? kitId = null,
            int? itemId = null)
        {
            try
            {
                // Every query below is scoped by this user's OrganizationId, so a user without an
                // account record cannot build the form at all.
                var user = await _userManager.GetUserAsync(User);
                if (user == null)
                    return RedirectToAction("Login", "Account");

                _logger.LogInformation("Creating multi-item transfer view for user {UserId} in organization {OrgId}",
                    user.Id, user.OrganizationId);

                // Base filter shared by both branches: same organization and Active status. The
                // branches only narrow it further.
                var locationsQuery = _context.Locations
                    .Include(l => l.LocationType)
                    .Where(l => l.OrganizationId == user.OrganizationId && l.Status == LocationStatus.Active);

                // This job is loaded only to learn its site location ID for filtering. It is
                // loaded again further down with its items and invoices.
                if (jobId.HasValue)
                {
                    // This is a job transfer - filter based on job site location
                    var job = await _context.Jobs
                        .Include(j => j.JobSiteLocation)
                            .ThenInclude(jsl => jsl.LocationType)
                        .FirstOrDefaultAsync(j => j.Id == jobId.Value && j.OrganizationId == user.OrganizationId);

                    // If the job does not exist or belongs to another organization, this is null.
                    // The top-level-only filter below still applies in that case.
                    var jobSiteLocationId = job?.JobSiteLocationId;
                    
                    _logger.LogInformation("Job transfer filtering: JobId={JobId}, JobSiteLocationId={JobSiteLocationId}", 
                        jobId.Value, jobSiteLocationId);

                    // Only top-level inventory locations: no job sites and no transport vehicles
                    locationsQuery = locationsQuery.Where(l => 
                        !l.LocationType.IsJobSite && 
                        l.ParentLocationId == null && 
                        !l.LocationType.IsTransportVehicle);
                    
                    // The job site is added separately further below
                    if (jobSiteLocationId.HasValue)
                    {
                        // Redundant with the IsJobSite test whenever the site's type is flagged as
                        // a job site. It also covers a site whose type is not flagged.
                        locationsQuery = locationsQuery.Where(l => l.Id != jobSiteLocationId.Value);
                    }
                }
                else
                {
                    // Regular transfer - exclude job sites and transport vehicles
                    locationsQuery = locationsQuery.Where(l => 
                        !l.LocationType.IsJobSite && !l.LocationType.IsTransportVehicle);
                }

                // Ordered by the short name here. The list is re-sorted by full path once the
                // paths are built.
                var availableLocations = await locationsQuery
                    .OrderBy(l => l.Name)
                    .ToListAsync();

                // Build path info for locations
                var availableLocationsWithPaths = new List<Location>();
                // One path lookup is awaited per location, so the number of calls grows with the
                // number of active locations.
                foreach (var location in availableLocations)
                {
                    // A detached copy carries the full path in Name so the dropdown shows it.
                    // LocationType and other navigation properties are not copied onto it.
                    var locationWithPath = new Location
                    {
                        Id = location.Id,
                        OrganizationId = location.OrganizationId,
                        Name = await _locationPathHelper.GetFullPathAsync(location), // Full path for transfer forms
                        ParentLocationId = location.ParentLocationId,
                        LocationTypeId = location.LocationTypeId,
                        Status = location.Status
                    };
                    // The copies, not the tracked entities, are what the view receives as
                    // AvailableLocations.
                    availableLocationsWithPaths.Add(locationWithPath);
                }

                // Sorting by full path groups children under their parents. A child's path starts
                // with its parent's path, so it sorts next to the parent rather than by its own
                // short name.
                availableLocationsWithPaths = availableLocationsWithPaths.OrderBy(l => l.Name).ToList();

                _logger.LogInformation("Found {Count} available locations", availableLocationsWithPaths.Count);

                // Items from every location in the organization, not only the chosen source. A
                // template with a source location narrows this list later.
                var availableItems = await _context.Items
                    .Include(i => i.Location)
                    .Include(i => i.ParentItem)
                    .Include(i => i.Categories)
                    .Where(i => i.OrganizationId == user.OrganizationId && !i.IsDeleted)
                    .OrderBy(i => i.Name)
                    .ToListAsync();
                
                _logger.LogInformation("Found {Count} available items", availableItems.Count);

                // All of the organization's templates, with source and destination loaded so the
                // dropdown can show them.
                var availableTemplates = await _context.TransferTemplates
                    .Include(t => t.SourceLocation)
                    .Include(t => t.DestinationLocation)
                    .Where(t => t.OrganizationId == user.OrganizationId)
                    .OrderBy(t => t.Name)
                    .ToListAsync();
                
                _logger.LogInformation("Found {Count} available templates", availableTemplates.Count);

                var availableKits = await _context.Kits
                    .Where(k => k.OrganizationId == user.OrganizationId)
                    .OrderBy(k => k.Name)
                    .ToListAsync();
                
                _logger.LogInformation("Found {Count} available kits", availableKits.Count);
                
                // Vehicles are kept out of AvailableLocations above and offered here as a separate
                // list.
                var availableTransportVehicles = await _context.Locations
                    .Include(l => l.LocationType)
                    .Where(l => l.OrganizationId == user.OrganizationId 
                           && l.Status == LocationStatus.Active
                           && l.LocationType.IsTransportVehicle)
                    .OrderBy(l => l.Name)
                    .ToListAsync();
                
                _logger.LogInformation("Found {Count} available transport vehicles", availableTransportVehicles.Count);

                // Defaults before the optional steps. SourceLocationId and DestinationLocationId
                // fall back to 0, which the template, kit and item steps test for.
                var viewModel = new MultiItemTransferViewModel
                {
                    AvailableLocations = availableLocationsWithPaths ?? new List<Location>(),
                    AvailableItems = availableItems ?? new List<Item>(),
                    AvailableTemplates = availableTemplates ?? new List<TransferTemplate>(),
                    AvailableKits = availableKits ?? new List<Kit>(),
                    AvailableTransportVehicles = availableTransportVehicles ?? new List<Location>(),
                    SourceLocationId = sourceLocationId ?? 0,
                    DestinationLocationId = destinationLocationId ?? 0,
                    TemplateId = templateId,
                    KitId = kitId,
                    UseWaypoints = false
                };

                // Handle job transfers
                if (jobId != null)
                {
                    // Second load of the same job, now with job items (and their templates) and
                    // invoices, needed for the ViewBag values and the remaining-quantity list.
                    var job = await _context.Jobs
                        .Include(j => j.JobSiteLocation)
                        .Include(j => j.Items)
                            .ThenInclude(ji => ji.ItemTemplate)
                        .Include(j => j.Invoices)
                        .FirstOrDefaultAsync(j => j.Id == jobId && j.OrganizationId == user.OrganizationId);

                    // A missing job and a job without a site both end in the warning below. In
                    // either case the destination is not forced.
                    if (job != null && job.JobSiteLocationId.HasValue)
                    {
                        // Automatically set destination to job site location
                        viewModel.DestinationLocationId = job.JobSiteLocationId.Value;
                        // The job's site replaces any destinationLocationId passed in the query
                        // string.
                        viewModel.JobId = jobId.Value;

                        // Pass job metadata to view
                        ViewBag.JobNumber = job.JobNumber;
                        ViewBag.IsJobTransfer = true;
                        ViewBag.JobId = jobId.Value;
                        ViewBag.JobStatus = job.Status;
                        // Relies on Invoices being included in the query above.
                        ViewBag.JobHasInvoice = job.Invoices.Any();
                        ViewBag.JobSiteLocationId = job.JobSiteLocationId.Value;
                        
                        // Calculate what's already in transit to this job
                        var itemsInTransit = await _context.LocationTransferLogs
                            .Include(lt => lt.TransferItems)
                                .ThenInclude(ti => ti.Item)
                            .Where(lt => lt.JobId == jobId.Value 
                                && lt.OrganizationId == user.OrganizationId
                                && (lt.Status == TransferStatus.Pending || lt.Status == TransferStatus.AtWaypoint || lt.Status == TransferStatus.InTransit))
                            .ToListAsync();
                        
                        // Sum up what's in transit by template ID
                        var itemsInTransitByTemplate = new Dictionary<int, int>();
                        // Only transfers that are Pending, AtWaypoint or InTransit for this job
                        // count as in flight. Completed or other statuses are ignored.
                        foreach (var transfer in itemsInTransit)
                        {
                            if (transfer.TransferItems != null)
                            {
                                foreach (var item in transfer.TransferItems)
                                {
                                    // An item with no loaded Item or no template ID maps to 0 and
                                    // is skipped by the next check.
                                    var itemTemplateId = item.Item?.TemplateId ?? 0;
                                    if (itemTemplateId > 0)
                                    {
                                        // Totals are kept per template. Two pending transfers
                                        // carrying 2 and 3 units of template 7 give {7: 5}.
                                        if (!itemsInTransitByTemplate.ContainsKey(itemTemplateId))
                                            itemsInTransitByTemplate[itemTemplateId] = 0;
                                        // These totals feed the list built next. A job line
                                        // needing 10 with 4 delivered and 5 in transit gives a
                                        // remaining 1 and is sent to the view. With 6 in transit
                                        // it gives -1 and is dropped. Job lines sharing a template
                                        // each subtract the full total for that template.
                                        itemsInTransitByTemplate[itemTemplateId] += item.Quantity;
                                    }
                                }
                            }
                        }
                        
                        // Pass template IDs and quantities as JSON for JavaScript checking
                        ViewBag.JobItemTemplateIds = job.Items
                            .Where(ji => ji.ItemTemplateId > 0 && ji.Status != JobItemStatus.Used && ji.Status != JobItemStatus.Cancelled)
                            .Select(ji => new {
                                TemplateId = ji.ItemTemplateId,
                                NeededQuantity = ji.Quantity,
                                ReceivedQuantity = ji.DeliveredQuantity,
                                InTransitQuantity = itemsInTransitByTemplate.GetValueOrDefault(ji.ItemTemplateId, 0),
                                Quantity = ji.Quantity - ji.DeliveredQuantity - itemsInTransitByTemplate.GetValueOrDefault(ji.ItemTemplateId, 0), // Remaining quantity still needed
                                Name = ji.ItemTemplate.Name
                            })
                            .Where(x => x.Quantity > 0) // Only include items still needed
                            .ToList();
                        
                        // Add job site location to available locations if not already there
                        if (job.JobSiteLocation != null)
                        {
                            // The site gets the same detached, full-path form as the other
                            // location entries. It is added whatever its status or type.
                            var jobSiteLocation = new Location
                            {
                                Id = job.JobSiteLocation.Id,
                                Name = await _locationPathHelper.GetFullPathAsync(job.JobSiteLocation), // Full path for transfer forms
                                OrganizationId = job.JobSiteLocation.OrganizationId,
                                ParentLocationId = job.JobSiteLocation.ParentLocationId,
                                LocationTypeId = job.JobSiteLocation.LocationTypeId,
                                Status = job.JobSiteLocation.Status
                            };
                            
                            // Check if job site is already in available locations
                            if (!availableLocationsWithPaths.Any(l => l.Id == job.JobSiteLocationId))
                            {
                                // Appended after the path sort, so the job site appears at the end
                                // of the dropdown.
                                availableLocationsWithPaths.Add(jobSiteLocation);
                            }
                            
                            // Update the view model with the job site location
                            viewModel.AvailableLocations = availableLocationsWithPaths;
                        }
                        
                        _logger.LogInformation("Setting up transfer to job {JobNumber} (Location ID: {LocationId}, Location Name: {LocationName})", 
                            job.JobNumber, job.JobSiteLocationId, job.JobSiteLocation?.Name);
                    }
                    else
                    {
                        _logger.LogWarning("Job {JobId} does not have a job site location assigned", jobId);
                    }
                }

                // Handle template
                if (templateId != null)
                {
                    // Loaded again, this time with waypoints and their locations, which the
                    // earlier template list did not include.
                    var template = await _context.TransferTemplates
                        .Include(t => t.SourceLocation)
                        .Include(t => t.DestinationLocation)
                        .Include(t => t.Waypoints).ThenInclude(w => w.Location)
                        .FirstOrDefaultAsync(t => t.Id == templateId && t.OrganizationId == user.OrganizationId);

                    // An unknown ID or another organization's template is ignored silently, and
                    // the form keeps the values set so far.
                    if (template != null)
                    {
                        _logger.LogInformation("Using template: {TemplateName} (ID: {TemplateId})", template.Name, template.Id);
                        
                        // Pre-select the template in the dropdown
                        viewModel.SelectedTemplate = template;
                        
                        // A source or destination given in the query string wins over the
                        // template's. A job's destination, set before this check, is kept as well.
                        if (template.SourceLocationId.HasValue && sourceLocationId == null)
                        {
                            // Reached only when no source came in the query string. The name shown
                            // is the location's short name, not its full path.
                            viewModel.SourceLocationId = template.SourceLocationId.Value;
                            viewModel.SourceLocationName = template.SourceLocation?.Name ?? "Unknown";
                            _logger.LogInformation("Setting source location to {SourceLocationId} from template", template.SourceLocationId.Value);
                        }

                        // Three conditions must all hold: the template has a destination, none
                        // came in the query string, and no job has already set one.
                        if (template.DestinationLocationId.HasValue && destinationLocationId == null && viewModel.DestinationLocationId == 0)
                        {
                            viewModel.DestinationLocationId = template.DestinationLocationId.Value;
                            viewModel.DestinationLocationName = template.DestinationLocation?.Name ?? "Unknown";
                            _logger.LogInformation("Setting destination location to {DestinationLocationId} from template", template.DestinationLocationId.Value);
                        }

                        // A multi-stop template's stops become the form's route, numbered from 1,
                        // so the item distribution can send items to them.
                        if (template.HasWaypoints)
                        {
                            // Stops are added in WaypointOrder and renumbered by the list's
                            // current count. Template orders 5, 2 and 9 become stops 1, 2 and 3,
                            // holding the locations ordered 2, 5 and 9.
                            foreach (var stop in template.Waypoints.OrderBy(w => w.WaypointOrder))
                            {
                                viewModel.Waypoints.Add(new TransferWaypointViewModel { LocationId = stop.LocationId, LocationName = stop.Location?.Name, WaypointOrder = viewModel.Waypoints.Count + 1 });
                            }
                        }

                        // Filter available items to those at the source location
                        if (template.SourceLocationId.HasValue)
                        {
                            // Replaces the full item list. The filter uses the template's source
                            // even when a query-string source overrode it, so the two can differ.
                            viewModel.AvailableItems = availableItems.Where(i => i.LocationId == template.SourceLocationId.Value).ToList();
                            _logger.LogInformation("Filtered available items to {Count} at source location {SourceLocationId}", viewModel.AvailableItems.Count(), template.SourceLocationId.Value);
                        }
                    }
                }

                // Handle kit
                if (kitId != null)
                {
                    // Loads kit lines with their item templates, categories and properties, scoped
                    // to the organization.
                    var kit = await _context.Kits
                        .Include(k => k.Items)
                            .ThenInclude(ki => ki.ItemTemplate)
                                .ThenInclude(i => i.Category)
                        .Include(k => k.Items)
                            .ThenInclude(ki => ki.Properties)
                        .FirstOrDefaultAsync(k => k.Id == kitId && k.OrganizationId == user.OrganizationId);

                    if (kit != null)
                    {
                        // Runs after the template step, so a source chosen by the template is
                        // already in place for the row lookups below.
                        _logger.LogInformation("Using kit: {KitName} (ID: {KitId})", kit.Name, kit.Id);
                        
                        // Store kit information
                        viewModel.KitId = kit.Id;
                        viewModel.KitName = kit.Name;
                        
                        // Pre-populate matching items at the source location for each kit item
                        foreach (var kitItem in kit.Items)
                        {
                            // Kit rows need a source. Lines without a loaded template are skipped,
                            // and so is every line when no source was set by the query or the
                            // template. An itemId source is set later and does not count here.
                            if (kitItem.ItemTemplate == null || viewModel.SourceLocationId <= 0)
                                continue;

                            // Takes up to the kit's quantity of separate inventory rows. Each row
                            // is given a quantity of 1, so a kit line of 3 yields three rows of
                            // quantity 1 each. If there is less stock, fewer rows
                            // are added, with no warning.
                            var kitInventoryItems = await _context.Items
                                .Include(i => i.Categories)
                                .Where(i => i.TemplateId == kitItem.ItemTemplateId
                                    && i.LocationId == viewModel.SourceLocationId
                                    && !i.IsDeleted)
                                .Take(kitItem.Quantity)
                                .ToListAsync();

                            // Each matching inventory row becomes a separate form row tagged with
                            // the kit as its source.
                            foreach (var kitInventoryItem in kitInventoryItems)
                            {
                                viewModel.Items.Add(new TransferItemViewModel
                                {
                                    ItemId = kitInventoryItem.Id,
                                    ItemName = kitInventoryItem.Name,
                                    Description = kitInventoryItem.Description,
                                    CategoryId = kitInventoryItem.Categories?.FirstOrDefault()?.Id,
                                    CategoryName = kitInventoryItem.Categories?.FirstOrDefault()?.Name,
                                    LocationId = kitInventoryItem.LocationId ?? 0,
                                    LocationPath = kitInventoryItem.Location != null ? await _locationPathHelper.GetFullPathAsync(kitInventoryItem.Location) : "No location assigned", // Full path for transfer forms
                                    Quantity = 1,
                                    HasParent = kitInventoryItem.ParentItemId != null,
                                    ParentItemId = kitInventoryItem.ParentItemId,
                                    Source = ItemSource.Kit,
                                    SourceId = kit.Id
                                });

                                // The row is also marked selected, so the form opens with it
                                // checked.
                                viewModel.SelectedItemIds.Add(kitInventoryItem.Id);

                                // The raw quantity key has the form item_{id}, so item 42 uses
                                // "item_42". The item preselection below uses the same format.
                                var kitQuantityKey = $"item_{kitInventoryItem.Id}";
                                viewModel.RawQuantities[kitQuantityKey] = "1";
                            }
                        }
                    }
                }

                // Handle item preselection
                if (itemId != null)
                {
                    // Loaded without an organization check on its location. That is verified
                    // separately below only when the location becomes the source.
                    var item = await _context.Items
                        .Include(i => i.Location)
                        .Include(i => i.Categories)
                        .FirstOrDefaultAsync(i => i.Id == itemId && !i.IsDeleted && i.OrganizationId == user.OrganizationId);

                    // Logs whether the item was found and whether it has a location, before acting
                    // on either.
                    _logger.LogInformation("Pre-selecting item: {ItemId}, found: {ItemFound}, has location: {HasLocation}", 
                        itemId, item != null, item?.LocationId.HasValue);

                    // A missing, deleted or foreign item leaves the form unchanged apart from the
                    // log entry above.
                    if (item != null)
                    {
                        // Pre-populate the items list with this item
                        viewModel.Items.Add(new TransferItemViewModel
                        {
                            ItemId = item.Id,
                            ItemName = item.Name,
                            CategoryId = item.Categories?.FirstOrDefault()?.Id,
                            CategoryName = item.Categories?.FirstOrDefault()?.Name,
                            Description = item.Description,
                            LocationId = item.LocationId ?? 0,
                            LocationPath = item.Location != null ? await _locationPathHelper.GetFullPathAsync(item.Location) : "No location assigned", // Full path for transfer forms
                            Quantity = 1, // Default quantity
                            HasParent = item.ParentItemId != null,
                            ParentItemId = item.ParentItemId,
                            Source = ItemSource.Inventory
                        });
                        
                        // Also select it in the SelectedItemIds list
                        viewModel.SelectedItemIds.Add(item.Id);
                        
                        // Initialize the raw quantity for this item
                        var rawQuantityKey = $"item_{item.Id}";
                        // Quantity starts at 1 both in the row and in the raw quantities, keeping
                        // the two in step.
                        viewModel.RawQuantities[rawQuantityKey] = "1";

                        // Pre-set source location to the item's location
                        if (viewModel.SourceLocationId == 0 && item.LocationId != null)
                        {
                            // Reached only when neither the query string nor a template supplied a
                            // source. Unlike the template step, the name stored here is the full
                            // path.
                            viewModel.SourceLocationId = item.LocationId.Value;
                            if (item.Location != null)
                            {
                                // SourceLocationName stays unset if the item's location was not
                                // loaded, even though the ID was set.
                                viewModel.SourceLocationName = await _locationPathHelper.GetFullPathAsync(item.Location); // Full path for transfer forms
                            }
                            // Logged before the ownership check, so this entry appears even when
                            // that check fails.
                            _logger.LogInformation("Pre-setting source location to {LocationId}", item.LocationId.Value);

                            // Ensure the item's location belongs to the organization
                            var locationExists = await _context.Locations
                                .AnyAsync(l => l.Id == item.LocationId.Value && l.OrganizationId == user.OrganizationId);
                            // A failed check only logs a warning. The source ID set above is kept.
                            if (!locationExists)
                            {
                                _logger.LogWarning("Items location {LocationId} not found in available locations", item.LocationId.Value);
                            }
                        }
                    }
                }

                // Returns the default view for this action with the assembled model, including any
                // ViewBag values set for a job.
                return View(viewModel);
            }
            catch (Exception ex)
            {
                // Any failure in the steps above, including a database error, is logged with its
                // message.
                _logger.LogError(ex, "Error preparing multi-item transfer view: {Message}", ex.Message);
                // Renders the shared Error view, without the partly built model.
                return View("Error");
            }
        }
    }
}
