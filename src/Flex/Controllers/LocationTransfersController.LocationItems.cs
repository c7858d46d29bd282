/*
 * Serves a JSON list of the items and bundles that can be picked for a transfer from one location,
 * optionally widened to child locations and narrowed to the templates a job needs. It first
 * resolves the caller and their organization, then builds a set of location IDs and collects the
 * IDs of items already referenced by open transfers. Items and bundles are queried against that
 * set and that exclusion list, always scoped to the user's organization. The two kinds come back
 * as separate arrays, each entry carrying a resolved location path.
 */
using System.Security.Claims;
using Flex.Data;
using Flex.Extensions;
using Flex.Helpers;
using Flex.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers;

[Authorize(Policy = "ManageTransfers")]
public partial class LocationTransfersController : Controller
{
    /// <summary>
    /// Get items by location for SimpleTreeModal
    /// </summary>
    [HttpGet]
    [Route("LocationTransfers/GetLocationItems")]
    public async Task<IActionResult> GetLocationItems(int locationId, int? jobId = null, bool includeChildLocations = false, bool includeAllDescendants = false)
    {
        _logger.LogInformation("GetLocationItems called: locationId={LocationId}, includeChildLocations={IncludeChildLocations}, includeAllDescendants={IncludeAllDescendants}", 
            locationId, includeChildLocations, includeAllDescendants);
            
        // The user is resolved outside the try block, so a failure here does not become the 500
        // response below. A missing user yields 401 before any data is read.
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            _logger.LogWarning("GetLocationItems: User not authenticated");
            // Every failure response has the same shape, with success false, so the client can
            // test one field.
            return Unauthorized(new { success = false, error = "User not authenticated" });
        }

        try
        {
            // Handle both null location (locationId = 0) and specific locations
            var isNullLocation = locationId == 0;
            // A locationId of 0 means "no location": no lookup is done and location stays null.
            // The item and bundle filters below then match unassigned records instead of the ID
            // set.
            Location? location = null;
            
            if (!isNullLocation)
            {
                // Verify the location belongs to the user's organization
                location = await _context.Locations
                    .FirstOrDefaultAsync(l => l.Id == locationId && l.OrganizationId == user.OrganizationId);

                // The organization check is part of the query, so a location belonging to another
                // organization is reported as not found, not as forbidden.
                if (location == null)
                {
                    _logger.LogWarning("GetLocationItems: Location {LocationId} not found for organization {OrgId}", 
                        locationId, user.OrganizationId);
                    return NotFound(new { success = false, error = "Location not found" });
                }
                
                _logger.LogInformation("GetLocationItems: Found location '{LocationName}' (ID: {LocationId})", 
                    location.Name, location.Id);
            }
            else
            {
                _logger.LogInformation("GetLocationItems: Getting items with null location");
            }

            // Get all location IDs to include if needed
            var locationIds = !isNullLocation ? new HashSet<int> { locationId } : new HashSet<int>();
            
            // If includeChildLocations is true, get all descendants
            if (includeChildLocations || includeAllDescendants)
            {
                // includeAllDescendants takes precedence, so when both flags are true only the
                // recursive helper runs. It adds into the same HashSet instance passed to it.
                if (includeAllDescendants)
                {
                    _logger.LogInformation("GetLocationItems: Getting ALL descendants for location {LocationId}", locationId);
                    // Recursively get all descendants
                    await GetAllDescendantLocations(locationId, user.OrganizationId, locationIds);
                    _logger.LogInformation("GetLocationItems: Found {Count} total locations (including descendants)", locationIds.Count);
                }
                else
                {
                    // Direct children and their children
                    var directChildren = await _context.Locations
                        .Where(l => l.ParentLocationId == locationId && l.OrganizationId == user.OrganizationId)
                        .Select(l => l.Id)
                        .ToListAsync();
                    
                    // The HashSet ignores IDs already present, so repeats cannot inflate
                    // locationCount.
                    foreach (var child in directChildren)
                    {
                        locationIds.Add(child);
                    }

                    // This is a fixed two-level expansion. For example, location 5 with children 7
                    // and 8, where 7 has child 12, gives {5, 7, 8, 12}, and deeper levels are left
                    // out. A null parent is mapped to 0 so it can be compared with the list.
                    var grandChildren = await _context.Locations
                        .Where(l => directChildren.Contains(l.ParentLocationId ?? 0) && l.OrganizationId == user.OrganizationId)
                        .Select(l => l.Id)
                        .ToListAsync();

                    foreach (var grandChild in grandChildren)
                    {
                        locationIds.Add(grandChild);
                    }
                }
            }
            
            // In null-location mode the set starts empty and only affects the logged and returned
            // counts, because the item and bundle filters do not consult it.
            _logger.LogInformation("GetLocationItems: Getting items from {LocationIdCount} location IDs: {LocationIds}", 
                locationIds.Count, string.Join(", ", locationIds));

            // Fetch location names for all location IDs
            var locationsQuery = _context.Locations
                .Where(l => locationIds.Contains(l.Id));
            
            var locationNames = await locationsQuery
                .Select(l => new { l.Id, l.Name, l.ParentLocationId })
                .ToListAsync();
            var locationDict = locationNames.ToDictionary(l => l.Id, l => l.Name);

            // Get items currently in active transfers to exclude them
            var itemsInTransit = await _context.LocationTransferItems
                .Include(lti => lti.Transfer)
                .Where(lti => (lti.Transfer.Status == TransferStatus.InTransit ||
                               lti.Transfer.Status == TransferStatus.Rejected ||
                               lti.Transfer.Status == TransferStatus.Pending ||
                               lti.Transfer.Status == TransferStatus.Approved ||
                               lti.Transfer.Status == TransferStatus.PartiallyReceived) && 
                              lti.Transfer.OrganizationId == user.OrganizationId)
                .Select(lti => lti.ItemId)
                .Distinct()
                .ToListAsync();

            // The exclusion list covers transfers in any of five statuses, Rejected among them. An
            // item referenced by such a transfer stays hidden until that transfer reaches another
            // status. Distinct keeps one ID per item even when several transfer lines reference
            // it.
            _logger.LogInformation("GetLocationItems: Excluding {ItemCount} items in active transfers: {ItemIds}", 
                itemsInTransit.Count, string.Join(", ", itemsInTransit));

            // An item is included only if it is not deleted, belongs to the user's organization,
            // is absent from the exclusion list and is not inside a bundle. Bundled items are
            // offered through the bundle list instead. A null LocationId is compared as 0 when
            // matching the set.
            var itemsQuery = _context.Items
                .Include(i => i.Categories)
                .Include(i => i.Components)
                .Include(i => i.Location)
                .Include(i => i.Bundle)
                .Include(i => i.Template)
                .Where(i => (isNullLocation ? (i.LocationId == null || i.LocationId == 0) : locationIds.Contains(i.LocationId ?? 0))
                           && !i.IsDeleted
                           && i.OrganizationId == user.OrganizationId
                           && !itemsInTransit.Contains(i.Id))
                // Exclude items that are part of a bundle
                .Where(i => i.BundleId == null);

            // Apply inclusion logic based on template requirements
            if (jobId.HasValue && jobId.Value > 0)
            {
                _logger.LogInformation("GetLocationItems: Filtering items for job {JobId}", jobId.Value);
                
                // First, get the job with its items to understand requirements
                var job = await _context.Jobs
                    .Include(j => j.Items)
                    .FirstOrDefaultAsync(j => j.Id == jobId.Value && j.OrganizationId == user.OrganizationId);

                // The template filter applies only when the job exists in the user's organization
                // and has lines. A missing job, or one with no lines, leaves the item list
                // unfiltered rather than empty.
                if (job != null && job.Items.Any())
                {
                    // Get unique template IDs required by this job
                    var requiredTemplateIds = job.Items.Select(ji => ji.ItemTemplateId).Distinct().ToList();
                    // Once the filter is applied, items with no TemplateId are dropped. For
                    // example, job lines on templates 3, 3 and 9 give the required set {3, 9}.
                    _logger.LogInformation("GetLocationItems: Job requires {TemplateCount} different item templates", requiredTemplateIds.Count);
                    
                    // Filter location items to only those that match required templates
                    // Don't filter bundles since we've already excluded bundled items above
                    itemsQuery = itemsQuery.Where(i => i.TemplateId.HasValue && requiredTemplateIds.Contains(i.TemplateId.Value));
                }
            }
            // If no job specified, return all raw and composite items (already filtered above)

            var items = await itemsQuery.ToListAsync();
            
            var result = new List<object>();
            // Location paths are awaited one item at a time, so this loop makes one helper call
            // per item that has a loaded location.
            foreach (var item in items)
            {
                string locationPath = "Unknown Location";
                if (item.Location != null)
                {
                    locationPath = await _locationPathHelper.GetFullPathAsync(item.Location, null);
                }

                // Only the first category is reported, and its Name goes into the imageUrl field.
                // An item with no categories gets null for both imageUrl and categoryId.
                var category = item.Categories?.FirstOrDefault();
                // quantity counts the item's components that are not deleted, and is 0 when the
                // collection is null. templateName falls back to "No Template".
                result.Add(new
                {
                    id = item.Id,
                    name = item.Name,
                    description = item.Description,
                    imageUrl = category?.Name,
                    categoryId = category?.Id,
                    locationId = item.LocationId,
                    locationPath = locationPath,
                    locationName = item.Location?.Name ?? "Unknown Location",
                    quantity = item.Components?.Count(c => !c.IsDeleted) ?? 0, // Add quantity field
                    templateId = item.TemplateId,
                    templateName = item.Template?.Name ?? "No Template"
                });
            }

            // Get bundles available for transfer (excluding inactive bundles and deleted bundles)
            var bundles = await _context.Bundles
                .Include(b => b.Location)
                .Include(b => b.BundleTemplate)
                .Include(b => b.Items)
                .Where(b => (isNullLocation ? b.LocationId == 0 : locationIds.Contains(b.LocationId))
                           && !b.IsDeleted
                           && b.IsActive
                           && b.OrganizationId == user.OrganizationId)
                .ToListAsync();

            var bundleResult = new List<object>();
            // Bundles are matched by their own LocationId against the same set. In null-location
            // mode only bundles with LocationId 0 match, and a bundle must also be active and not
            // deleted.
            foreach (var bundle in bundles)
            {
                string locationPath = "Unknown Location";
                if (bundle.Location != null)
                {
                    locationPath = await _locationPathHelper.GetFullPathAsync(bundle.Location, null);
                }
                
                // id and bundleId both carry the bundle's ID, and isBundle lets the client tell
                // these entries from items. itemCount is 0 when Items is null.
                bundleResult.Add(new
                {
                    id = bundle.Id,
                    name = bundle.Name,
                    description = bundle.Description,
                    isBundle = true,
                    bundleId = bundle.Id,
                    bundleTemplateName = bundle.BundleTemplate?.Name,
                    itemCount = bundle.Items?.Count ?? 0,
                    locationId = bundle.LocationId,
                    locationPath = locationPath,
                    locationName = bundle.Location?.Name ?? "Unknown Location"
                });
            }

            _logger.LogInformation("GetLocationItems: Returning {ItemCount} items and {BundleCount} bundles from {LocationCount} locations", 
                result.Count, bundleResult.Count, locationIds.Count);
                
            // includeChildLocations echoes only that flag. A request using includeAllDescendants
            // alone therefore reports false here, while locationCount still reflects the expanded
            // set.
            return Json(new
            {
                success = true,
                items = result,
                bundles = bundleResult,
                includeChildLocations = includeChildLocations,
                locationCount = locationIds.Count
            });
        }
        catch (Exception ex)
        {
            // Any exception in the body, including database failures, is logged with the requested
            // location ID and returned as a generic 500 with success false.
            _logger.LogError(ex, "Error getting items for location ID {LocationId}", locationId);
            return StatusCode(500, new { success = false, error = "Error loading items" });
        }
    }
}
