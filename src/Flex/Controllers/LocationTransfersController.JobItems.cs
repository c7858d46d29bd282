/*
 * Builds a packing list of physical items that can be sent from a source location, and optionally
 * its child locations, to fill a job's reserved items. The handler loads the job, collects the
 * searched location ids with their depth, loads the free items stored there and counts transfer
 * lines already heading to the job site per template. It then walks the reserved job items,
 * working out how many units each still needs and picking concrete items: first any preferred
 * items, otherwise by template through SelectOptimalItems. A shared set of chosen item ids keeps
 * one physical item from being offered to two job items, and each pick becomes one JSON row.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Microsoft.AspNetCore.Identity;
using System.Text.Json;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using System.Text.Json.Nodes;

namespace Flex.Controllers
{
    public partial class LocationTransfersController : Controller
    {
        // Packing list of job items available at a source location
        public async Task<IActionResult> GetJobItemsForLocation(int jobId, int locationId, bool includeChildLocations = true)
        {
            // Any failure that escapes the inner handlers ends up in the outer catch and returns a
            // 500 with a generic error. Bad JSON in a job item's preference fields is caught
            // separately, so the rest of the list is still built.
            try
            {
                // Every query below is limited to this user's organization, so there must be a
                // signed-in user.
                var user = await _userManager.GetUserAsync(User);
                if (user == null) return Unauthorized();

                // The job and its items are only read here, so tracking is turned off. The
                // organization check makes another organization's job look like a missing one.
                var job = await _context.Jobs
                    .AsNoTracking()
                    .Include(j => j.Items)
                        .ThenInclude(ji => ji.ItemTemplate)
                    .FirstOrDefaultAsync(j => j.Id == jobId && j.OrganizationId == user.OrganizationId);
                if (job == null) return NotFound();

                // Debug: Log all job items
                _logger.LogInformation($"[GetJobItemsForLocation] Loaded Job {jobId} with {job.Items.Count} items:");
                foreach (var item in job.Items)
                {
                    _logger.LogInformation($"[GetJobItemsForLocation] JobItem {item.Id}: Template={item.ItemTemplateId}, " +
                        $"Quantity={item.Quantity}, DeliveredQuantity={item.DeliveredQuantity}, " +
                        $"Status={item.Status}");
                }

                // Get all location IDs to search (including child locations)
                var locationIds = new Dictionary<int, int>(); // locationId -> level
                // The requested location is level 0. The levels are read back later as each row's
                // sourceLevel.
                locationIds[locationId] = 0;

                if (includeChildLocations)
                {
                    // Only active locations of the user's organization are handed to the hierarchy
                    // builder, so no other location can end up in the search set.
                    var allLocations = await _context.Locations
                        .Where(l => l.OrganizationId == user.OrganizationId && l.Status == LocationStatus.Active)
                        .ToListAsync();

                    // The dictionary is passed in so that more location ids can be added to it,
                    // with 1 given as the starting level. The item query searches whatever keys it
                    // holds afterwards.
                    BuildLocationHierarchy(locationId, allLocations, locationIds, 1);
                }

                // The keys are copied into a list so that Contains in the item query can be turned
                // into a SQL IN clause.
                var searchLocationIds = locationIds.Keys.ToList();

                // Get all available items
                var availableItems = await _context.Items
                    .Include(i => i.Properties)
                    .Include(i => i.Location)
                    .Include(i => i.Bundle)
                    .Include(i => i.Categories)
                    .Where(i => i.LocationId != null && searchLocationIds.Contains(i.LocationId.Value) && 
                               !i.IsDeleted && i.OrganizationId == user.OrganizationId && !i.IsInTransit)
                    .ToListAsync();

                // Calculate a mapping of which items in transit are going to this location's job site
                // by scanning all in-transit location transfers going to this job site location
                var itemsInTransitToJobSite = new Dictionary<int, int>(); // template ID -> count of items in transit to job site

                // Units already on the way are only counted when the job has a job site location.
                // Without one, inTransit stays 0 for every job item.
                if (job.JobSiteLocationId != null)
                {
                    // A transfer counts as active in any of the five listed statuses. It must be
                    // for this job and go to the job site itself.
                    var activeTransfersToJobSite = await _context.LocationTransferLogs
                        .Include(lt => lt.TransferItems)
                            .ThenInclude(ti => ti.Item)
                        .Where(lt => lt.DestinationLocationId == job.JobSiteLocationId.Value && 
                               lt.JobId == jobId && 
                               (lt.Status == TransferStatus.Pending ||
                                lt.Status == TransferStatus.Approved ||
                                lt.Status == TransferStatus.AtWaypoint ||
                                lt.Status == TransferStatus.InTransit ||
                                lt.Status == TransferStatus.PartiallyReceived) &&
                               lt.OrganizationId == user.OrganizationId)
                        .ToListAsync();

                    // Get the items in transit by template ID
                    foreach (var transfer in activeTransfersToJobSite)
                    {
                        foreach (var transferItem in transfer.TransferItems.Where(ti => ti.Item != null && ti.Item.TemplateId != null))
                        {
                            // Each transfer line counts as one unit of its template, whatever the
                            // item's own quantity. Items with no TemplateId are not counted.
                            var templateId = transferItem.Item!.TemplateId!.Value;
                            if (itemsInTransitToJobSite.ContainsKey(templateId))
                                itemsInTransitToJobSite[templateId]++;
                            else
                                itemsInTransitToJobSite[templateId] = 1;
                        }
                    }

                    // The summary is only logged when at least one template has units in transit.
                    if (itemsInTransitToJobSite.Any())
                    {
                        _logger.LogInformation("Found items in active transfers to job site: " + 
                            string.Join(", ", itemsInTransitToJobSite.Select(kvp => $"Template {kvp.Key}: {kvp.Value} items")));
                    }
                }

                // itemsToTransfer holds the response rows. selectedItemIds is shared by all job
                // items, so an item picked for one job item is excluded from every later one.
                var itemsToTransfer = new List<object>();
                var selectedItemIds = new HashSet<int>();

                // Get all pending job items (include items with any PreferredItemIds)
                var pendingItems = job.Items
                    .Where(ji => ji.Status == JobItemStatus.Reserved && ji.ItemTemplateId != 0)
                    .ToList();
                
                // Process pending items with preferred items first
                var sortedItems = pendingItems
                    .OrderByDescending(ji => !string.IsNullOrEmpty(ji.PreferredItemIds))
                    .ToList();

                // Job items with PreferredItemIds are sorted first, so they claim their specific
                // items before template-based selection for other job items can take them.
                foreach (var jobItem in sortedItems)
                {
                    _logger.LogInformation($"[GetJobItemsForLocation] Processing JobItem {jobItem.Id}: Template={jobItem.ItemTemplateId}, Quantity={jobItem.Quantity}, DeliveredQuantity={jobItem.DeliveredQuantity}, Status={jobItem.Status}, HasPreferredItems={!string.IsNullOrEmpty(jobItem.PreferredItemIds)}");
                    // Get count of this template already in transit to job site (if applicable)
                    int inTransit = itemsInTransitToJobSite.ContainsKey(jobItem.ItemTemplateId)
                        ? itemsInTransitToJobSite[jobItem.ItemTemplateId]
                        : 0;

                    // The remaining needed items is total needed minus already delivered and in transit
                    int remainingNeeded = jobItem.Quantity - jobItem.DeliveredQuantity - inTransit;

                    _logger.LogInformation($"[GetJobItemsForLocation] JobItem {jobItem.Id} calculation: Quantity={jobItem.Quantity}, DeliveredQuantity={jobItem.DeliveredQuantity}, InTransit={inTransit}, RemainingNeeded={remainingNeeded}");

                    // Example: Quantity 3, DeliveredQuantity 2 and one unit in transit gives 0, so
                    // this job item gets no rows.
                    if (remainingNeeded <= 0)
                    {
                        _logger.LogInformation($"[GetJobItemsForLocation] JobItem {jobItem.Id} already fully delivered or in transit (Delivered: {jobItem.DeliveredQuantity}, In Transit: {inTransit}, Total Needed: {jobItem.Quantity})");
                        continue;
                    }

                    // Handle preferred item IDs (unique item tracking)
                    List<ItemSelection> selection;

                    // There are two selection paths: explicit item ids when PreferredItemIds is
                    // set, otherwise matching by template.
                    if (!string.IsNullOrEmpty(jobItem.PreferredItemIds))
                    {
                        // Parse preferred item IDs and select those specific items
                        selection = new List<ItemSelection>();
                        try
                        {
                            // PreferredItemIds is read as a JSON array of item ids, such as
                            // [12,15].
                            var preferredIds = System.Text.Json.JsonSerializer.Deserialize<List<int>>(jobItem.PreferredItemIds);
                            if (preferredIds != null)
                            {
                                foreach (var prefId in preferredIds)
                                {
                                    // Skip if already selected
                                    if (selectedItemIds.Contains(prefId))
                                        continue;
                                    
                                    var preferredItem = availableItems.FirstOrDefault(i => i.Id == prefId);
                                    // Each preferred item counts as one unit. Example:
                                    // remainingNeeded 2 with three preferred items available means
                                    // only the first two in list order are taken. An item found
                                    // after the cap is reached is skipped without a warning.
                                    if (preferredItem != null && selection.Count < remainingNeeded)
                                    {
                                        selection.Add(new ItemSelection
                                        {
                                            Item = preferredItem,
                                            QuantityToUse = 1,
                                            Reason = "Preferred unique item",
                                            IsBreakingBundle = false
                                        });
                                    }
                                    else if (preferredItem == null)
                                    {
                                        // A preferred item can be missing from availableItems when
                                        // it is outside the searched locations, deleted or in
                                        // transit.
                                        _logger.LogWarning($"[GetJobItemsForLocation] Preferred item {prefId} for JobItem {jobItem.Id} not available at this location");
                                    }
                                }
                            }
                        }
                        catch (System.Exception ex)
                        {
                            // Only the deserialization can throw here, so selection is still
                            // empty. The fallback below then fills the whole remaining quantity by
                            // template.
                            _logger.LogWarning(ex, $"[GetJobItemsForLocation] Failed to parse PreferredItemIds for JobItem {jobItem.Id}");
                        }

                        // If we don't have enough preferred items available at this source,
                        // fall back to regular item selection to fill the remaining quantity
                        int itemsSelectedFromPreferred = selection.Count;
                        // Example: remainingNeeded 3 with one preferred item found means
                        // SelectOptimalItems is asked for 2 more.
                        if (itemsSelectedFromPreferred < remainingNeeded)
                        {
                            // The preferred picks are not in selectedItemIds yet, because that set
                            // is only updated when rows are built. So they are excluded here by
                            // their own ids.
                            var preferredSelectedIds = selection.Select(s => s.Item.Id).ToHashSet();

                            // Find items matching template that haven't been selected yet
                            var fallbackItems = availableItems
                                .Where(i => i.TemplateId == jobItem.ItemTemplateId &&
                                            !preferredSelectedIds.Contains(i.Id) &&
                                            !selectedItemIds.Contains(i.Id))
                                .ToList();
                            
                            // With no fallback candidates, the job item keeps only its preferred
                            // picks, which can be none.
                            if (fallbackItems.Any())
                            {
                                // Select optimal items to fill remaining quantity
                                var additionalSelection = SelectOptimalItems(fallbackItems, remainingNeeded - itemsSelectedFromPreferred, locationIds, locationId);
                                selection.AddRange(additionalSelection);
                            }
                        }
                    }
                    else
                    {
                        // Template-based selection
                        var allMatchingItems = availableItems.Where(i => i.TemplateId == jobItem.ItemTemplateId && !selectedItemIds.Contains(i.Id)).ToList();
                        
                        // Filter to preferred source locations if any are specified
                        var matchingItems = allMatchingItems;

                        // PreferredSourceLocationIds is a JSON array of location ids. If it cannot
                        // be parsed, the error is swallowed and all matching items stay
                        // candidates.
                        if (!string.IsNullOrEmpty(jobItem.PreferredSourceLocationIds))
                        {
                            try
                            {
                                var preferredLocationIds = System.Text.Json.JsonSerializer.Deserialize<List<int>>(jobItem.PreferredSourceLocationIds);
                                if (preferredLocationIds != null && preferredLocationIds.Any())
                                {
                                    var preferredItems = matchingItems.Where(i => i.LocationId.HasValue && preferredLocationIds.Contains(i.LocationId.Value)).ToList();
                                    // The candidates are narrowed to preferred locations only when
                                    // at least one candidate sits there. Otherwise every matching
                                    // item is kept.
                                    if (preferredItems.Any())
                                    {
                                        matchingItems = preferredItems;
                                    }
                                }
                            }
                            catch { /* Ignore deserialization errors */ }
                        }

                        // A job item with no matching item in the searched locations is left out
                        // of the response entirely.
                        if (!matchingItems.Any())
                            continue;

                        // Select optimal items for this job item from this source
                        selection = SelectOptimalItems(matchingItems, remainingNeeded, locationIds, locationId);
                    }

                    // The selection can be empty when preferred ids matched nothing and no
                    // fallback item existed.
                    if (selection.Any())
                    {
                        foreach (var itemSelection in selection)
                        {
                            var item = itemSelection.Item;
                            // The id is recorded so that job items later in the loop cannot pick
                            // this item again.
                            selectedItemIds.Add(item.Id);

                            // Get the full path for the item's location
                            string locationPath = item.Location != null 
                                ? await _locationPathHelper.GetFullPathAsync(item.Location)
                                : "Unknown Location";

                            // Build display name with bundle information
                            string displayName = item.Name;
                            // Breaking a bundle and being a plain bundle member are mutually
                            // exclusive labels. Breaking takes priority.
                            if (itemSelection.IsBreakingBundle)
                            {
                                displayName += " (Breaking Bundle)";
                            }
                            else if (item.BundleId != null && !itemSelection.IsBreakingBundle)
                            {
                                displayName += " (Bundle Item)";
                            }
                            
                            // Only the first category is reported. With none, the row shows "No
                            // Category" and a null categoryId.
                            var firstCategory = item.Categories?.FirstOrDefault();
                            string categoryName = firstCategory?.Name ?? "No Category";
                            int? categoryId = firstCategory?.Id;
                            
                            object? bundleInfo = null;
                            // Extra bundle details are attached only to bundled items or
                            // bundle-breaking picks. Every other row has a null bundleInfo.
                            if (item.BundleId != null || itemSelection.IsBreakingBundle)
                            {
                                bundleInfo = new {
                                    bundleId = item.BundleId,
                                    hasBundle = item.Bundle != null,
                                    bundleIsActive = item.Bundle?.IsActive,
                                    bundleIsDeleted = item.Bundle?.IsDeleted,
                                    bundleName = item.Bundle?.Name,
                                    bundleLocationId = item.Bundle?.LocationId,
                                    bundleLocationName = item.Bundle?.Location?.Name,
                                    bundleCurrentQuantity = item.Bundle?.Items?.Count,
                                    bundleCreatedDate = item.Bundle?.CreatedDate,
                                    bundleCreatedBy = item.Bundle?.CreatedBy,
                                    itemLastMovedAt = item.LastMovedAt,
                                    itemLastMovedBy = item.LastMovedBy,
                                    itemActiveTransferId = item.ActiveTransferId,
                                    itemIsInTransit = item.IsInTransit,
                                    reason = itemSelection.Reason,
                                    isBreakingBundle = itemSelection.IsBreakingBundle
                                };
                            }

                            // One row is built per physical item. The job item's totals, inTransit
                            // and remainingNeeded are repeated on every row built from the same
                            // job item, while plannedQuantity comes from the individual selection.
                            itemsToTransfer.Add(new
                            {
                                id = item.Id,
                                name = displayName,
                                description = item.Description,
                                categoryId,
                                categoryName,
                                templateId = jobItem.ItemTemplateId,
                                templateName = jobItem.ItemTemplate?.Name,
                                jobItemQuantity = jobItem.Quantity,
                                jobItemDelivered = jobItem.DeliveredQuantity,
                                inTransit = inTransit,
                                remainingNeeded = remainingNeeded,
                                plannedQuantity = itemSelection.QuantityToUse,
                                bundleId = item.BundleId,
                                bundleName = item.Bundle?.Name,
                                hasBundle = item.BundleId != null,
                                isBreakingBundle = itemSelection.IsBreakingBundle,
                                reason = itemSelection.Reason,
                                jobItemId = jobItem.Id,
                                unitCost = jobItem.UnitCost,
                                unitPrice = jobItem.UnitPrice,
                                locationId = item.LocationId,
                                locationName = item.Location?.Name,
                                locationPath = locationPath,
                                sourceLevel = item.LocationId.HasValue ? locationIds[item.LocationId.Value] : 0,
                    isDifferentLocation = item.LocationId.HasValue && item.LocationId.Value != locationId,
                                bundleInfo
                            });
                        }
                    }
                }

                // pendingItemsCount counts every reserved job item, including those with template
                // 0 and those skipped as already covered. So it can exceed the number of job items
                // that have rows.
                return Json(new
                {
                    success = true,
                    items = itemsToTransfer,
                    jobNumber = job.JobNumber,
                    pendingItemsCount = job.Items.Count(ji => ji.Status == JobItemStatus.Reserved),
                    searchedLocationsCount = locationIds.Count,
                    includeChildLocations
                });
            }
            catch (Exception ex)
            {
                // The exception is logged with the job and location ids, while the client only
                // receives a generic message.
                _logger.LogError(ex, $"Error getting job items for job {jobId} at location {locationId}");
                return StatusCode(500, new { success = false, error = "Error loading job items" });
            }
        }
    }
}
