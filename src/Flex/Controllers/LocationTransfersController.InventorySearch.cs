/*
 * Supports moving inventory between locations: the search action lists items that can be picked
 * for a transfer, and a recursive helper settles nested child items once a transfer reaches its
 * destination. The search scopes items to the user's organization and to the source location plus
 * its active descendant locations. It can narrow them to a job's item templates and a text term,
 * drops items already in pending or in-transit transfers, and returns one page with a total count.
 * The child-item helper only changes tracked entities through the shared database context and
 * issues no save itself.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Flex.Data;
using Flex.Models;
using System.Linq;
using System;
using Microsoft.AspNetCore.Identity;
using System.Collections.Generic;
using System.Threading.Tasks;
using Flex.Services;

namespace Flex.Controllers  
{
    public partial class LocationTransfersController : Controller
    {
        // Updates child item locations recursively
        private async Task UpdateChildItemLocations(int parentItemId, int destinationLocationId, int? currentTransferId = null)
        {
            // Find child items directly associated with this parent
            var childItems = await _context.Items
                .Where(i => i.ParentItemId == parentItemId && !i.IsDeleted)
                .ToListAsync();
            
            // With no transfer id every non-deleted child is moved; with one, each child needs its
            // own transfer row that is neither failed nor returned.
            foreach (var child in childItems)
            {
                // IMPORTANT: Check if this child is part of this specific transfer
                if (currentTransferId.HasValue)
                {
                    // Get the transfer item to check its status
                    var transferChildItem = await _context.LocationTransferItems
                        .FirstOrDefaultAsync(ti => 
                            ti.LocationTransferLogId == currentTransferId.Value && 
                            ti.ItemId == child.Id);
                        
                    // Skip if this child isn't part of the current transfer
                    // or if it's marked as failed
                    if (transferChildItem == null)
                    {
                        _logger.LogInformation($"Skipping child item {child.Id} - not part of transfer {currentTransferId}");
                        // Because the skip happens before the recursive call, the skipped child's
                        // own descendants are not visited either.
                        continue;
                    }
                    
                    // A child still moves if its transfer row has any status other than failed or
                    // returned.
                    if (transferChildItem.Status == TransferItemStatus.Failed || 
                        transferChildItem.Status == TransferItemStatus.Returned)
                    {
                        _logger.LogInformation($"Skipping child item {child.Id} - marked as failed/returned in transfer {currentTransferId}");
                        continue;
                    }
                }
                
                // This child is part of the current transfer and is not failed
                child.LocationId = destinationLocationId;
                // Clearing the in-transit flag and active transfer link marks the child as settled
                // at the destination rather than still moving.
                child.IsInTransit = false;
                child.ActiveTransferId = null;
                
                // Recursion is depth-first, so a grandchild is handled before the next sibling of
                // its parent.
                _logger.LogInformation($"Updated child item {child.Id} location to {destinationLocationId}");
                
                // Recursively handle nested children with the same logic
                await UpdateChildItemLocations(child.Id, destinationLocationId, currentTransferId);
            }
        }

        // Searches inventory items
        [HttpGet]
        [Route("/LocationTransfers/SearchInventoryItems")]
        public async Task<IActionResult> SearchInventoryItems(string searchTerm, int sourceLocationId, int? jobId = null, int skip = 0, int take = 20)
        {
            // Any exception below becomes a 500 response carrying the exception message.
            try
            {
                _logger.LogInformation("SearchInventoryItems called with term '{SearchTerm}' for location {LocationId}", 
                    searchTerm, sourceLocationId);
                
                var user = await _userManager.GetUserAsync(User);
                // A request whose user cannot be resolved gets a 401 before any inventory is read.
                if (user == null)
                {
                    return Unauthorized(new { message = "User not authenticated" });
                }

                // Get the source location
                var sourceLocation = await _context.Locations
                    .FirstOrDefaultAsync(l => l.Id == sourceLocationId && l.OrganizationId == user.OrganizationId);

                // A location of another organization is treated like a missing one and yields the
                // same 400.
                if (sourceLocation == null)
                {
                    return BadRequest(new { message = "Invalid source location" });
                }

                // Get all child locations
                var locationIds = new HashSet<int> { sourceLocationId };
                // Fills the set with active descendant ids; for source 5 with child 7 and
                // grandchild 9 the set becomes {5, 7, 9} and the log below reports 2 child
                // locations.
                await GatherChildLocationIdsForSearch(sourceLocationId, locationIds);
                
                _logger.LogInformation($"Searching in location {sourceLocationId} and {locationIds.Count - 1} child locations");

                // Base query for items
                var query = _context.Items
                    .Include(i => i.Location)
                    .Include(i => i.Categories)
                    .Where(i => locationIds.Contains(i.LocationId.Value) && 
                           !i.IsDeleted && 
                           i.OrganizationId == user.OrganizationId);

                // If job ID is provided, filter by items matching the job requirements
                if (jobId.HasValue && jobId.Value > 0)
                {
                    _logger.LogInformation($"Filtering items for job {jobId.Value}");
                    
                    // Get the job and its items
                    var job = await _context.Jobs
                        .Include(j => j.Items)
                        .FirstOrDefaultAsync(j => j.Id == jobId.Value && j.OrganizationId == user.OrganizationId);
                    
                    // An unknown job, or a job with no items, leaves the query without any
                    // template filter.
                    if (job != null && job.Items.Any())
                    {
                        // Get the required item template IDs for the job
                        var requiredTemplateIds = job.Items.Select(ji => ji.ItemTemplateId).Distinct().ToList();
                        // Once the template filter applies, items without a template are excluded.
                        _logger.LogInformation($"Job requires {requiredTemplateIds.Count} different item templates");
                        
                        // Filter items to only those that match the job's required templates
                        query = query.Where(i => i.TemplateId.HasValue && requiredTemplateIds.Contains(i.TemplateId.Value));
                    }
                }

                // Apply search term if provided
                if (!string.IsNullOrWhiteSpace(searchTerm))
                {
                    // Matching is a case-insensitive substring test on name or description, so "
                    // Drill " matches "Cordless DRILL".
                    var normalizedTerm = searchTerm.Trim().ToLower();
                    query = query.Where(i => 
                        i.Name.ToLower().Contains(normalizedTerm) || 
                        (i.Description != null && i.Description.ToLower().Contains(normalizedTerm)));
                }
                
                // Get items already in an active transfer to exclude them
                var itemsInActiveTransfers = await _context.LocationTransferItems
                    .Include(lti => lti.Transfer)
                    .Where(lti => 
                        (lti.Transfer.Status == TransferStatus.Pending || 
                        lti.Transfer.Status == TransferStatus.InTransit) && 
                        lti.Transfer.OrganizationId == user.OrganizationId)
                    .Select(lti => lti.ItemId)
                    .ToListAsync();
                    
                // The exclusion list spans the whole organization, not only the searched
                // locations, and is sent to the query as an in-memory id list.
                if (itemsInActiveTransfers.Any())
                {
                    _logger.LogInformation($"Excluding {itemsInActiveTransfers.Count} items in active transfers");
                    query = query.Where(i => !itemsInActiveTransfers.Contains(i.Id));
                }

                // Get total count for pagination
                var totalCount = await query.CountAsync();
                
                // Apply pagination
                var items = await query
                    .OrderBy(i => i.Name)
                    .Skip(skip)
                    .Take(take)
                    .ToListAsync();

                // The total is counted before paging; with 45 matches and take 20, skip 20 returns
                // 20 items and skip 40 returns 5, both reporting 45.
                _logger.LogInformation($"Found {items.Count} items matching search criteria (from {totalCount} total)");

                // Process items to create response
                var result = new List<object>();
                // Each item costs an awaited path lookup and a separate child-existence query, run
                // one after another.
                foreach (var item in items)
                {
                    // Items whose location was not loaded report the literal path "Unknown".
                    string locationPath = "Unknown";
                    if (item.Location != null)
                    {
                        locationPath = await _locationPathHelper.GetFullPathAsync(item.Location, null);
                    }

                    // Only the first loaded category is reported, and hasChildren counts any
                    // non-deleted child wherever it sits or whatever transfer it is in.
                    result.Add(new
                    {
                        id = item.Id,
                        name = item.Name,
                        description = item.Description,
                        locationId = item.LocationId,
                        locationPath = locationPath,
                        categoryId = item.Categories?.Any() == true ? item.Categories.First().Id : (int?)null,
                        categoryName = item.Categories?.Any() == true ? item.Categories.First().Name : null,
                        hasChildren = await _context.Items.AnyAsync(c => c.ParentItemId == item.Id && !c.IsDeleted),
                        parentItemId = item.ParentItemId
                    });
                }

                // The client reads items and totalCount together to drive paging.
                return Json(new { success = true, items = result, totalCount = totalCount });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in SearchInventoryItems: " + ex.Message);
                // The raw exception message is included in the error body as well as the log.
                return StatusCode(500, new { message = "Error searching inventory items", error = ex.Message });
            }
        }

        // Helper method to get all child location IDs recursively
        private async Task GatherChildLocationIdsForSearch(int locationId, HashSet<int> locationIds)
        {
            // Only active child locations are returned, so an inactive location hides its whole
            // subtree because recursion never descends through it.
            var childLocations = await _context.Locations
                .Where(l => l.ParentLocationId == locationId && l.Status == LocationStatus.Active)
                .ToListAsync();

            foreach (var location in childLocations)
            {
                // HashSet.Add returns false for an id already present, so a location reached twice
                // is not expanded again and a loop in parent links ends.
                if (locationIds.Add(location.Id)) // Only process new IDs to avoid infinite recursion
                {
                    await GatherChildLocationIdsForSearch(location.Id, locationIds);
                }
            }
        }
    }
} 
