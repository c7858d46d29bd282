/*
 * Matches a kit's items against real inventory for a transfer, lists where an in-progress transfer
 * can be redirected, and adds waypoints to a transfer. GetKitItems loads the kit and, when a
 * source location is given, widens the search to that location and the ids
 * GatherChildLocationIdsForSearch adds. It then fills each kit item's quantity from matching
 * inventory rows, spread across locations. GetAvailableRedirectLocations and AddWaypoint both work
 * from a transfer's Waypoints ordered by WaypointOrder, so the order values AddWaypoint assigns
 * decide what the redirect list offers. Every lookup is limited to the organization of the user or
 * transfer.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Controllers;

public partial class LocationTransfersController : Controller
{
    /// <summary>
    /// The route takes the kit id from the path, and sourceLocationId comes from the query string;
    /// leaving it out switches to the no-inventory branch below.
    /// </summary>
    [HttpGet("/LocationTransfers/GetKitItems/{id}")]
    public async Task<IActionResult> GetKitItems(int id, int? sourceLocationId = null)
    {
        // Any exception becomes a 500 whose body carries ex.Message, so callers see the raw error
        // text.
        try
        {
            _logger.LogInformation("GetKitItems called for kit ID {KitId} with sourceLocationId {SourceLocationId}", id, sourceLocationId);
            
            var user = await _userManager.GetUserAsync(User);
            // With no resolvable user the call stops with a 401 JSON body before any data is read.
            if (user == null)
            {
                return Unauthorized(new { message = "User not authenticated" });
            }
            
            // The organization filter means a kit from another organization returns the same 404
            // as a kit that does not exist.
            var kit = await _context.Kits
                .Include(k => k.Items)
                .ThenInclude(ki => ki.Category)
                .FirstOrDefaultAsync(k => k.Id == id && k.OrganizationId == user.OrganizationId);
                
            if (kit == null)
            {
                _logger.LogWarning("Kit with ID {KitId} not found", id);
                return NotFound(new { message = "Kit not found" });
            }
            
            // Create a list to hold result items
            var result = new List<object>();
            
            // Get the source location path
            var locationPath = "Not specified";
            // locationPath stays "Not specified" when no id is given or the id is not a location
            // in the user's organization; it is only used for logging.
            if (sourceLocationId.HasValue)
            {
                var location = await _context.Locations
                    .FirstOrDefaultAsync(l => l.Id == sourceLocationId.Value && l.OrganizationId == user.OrganizationId);
                    
                if (location != null)
                {
                    locationPath = await _locationPathHelper.GetFullPathAsync(location);
                }
            }
            
            _logger.LogInformation("Finding kit items for source location: {LocationPath}", locationPath);
            
            // Process each kit item
            if (kit.Items != null)
            {
                // Gather all location IDs to include (source and child locations)
                var locationIds = new HashSet<int>();
                // The source id is added first, then the helper adds more ids to the same set; the
                // HashSet keeps a location reached twice from being counted twice.
                if (sourceLocationId.HasValue)
                {
                    _logger.LogInformation("Including child locations for source location {LocationId}", sourceLocationId.Value);
                    locationIds.Add(sourceLocationId.Value);
                    await GatherChildLocationIdsForSearch(sourceLocationId.Value, locationIds);
                }
                
                foreach (var kitItem in kit.Items)
                {
                    _logger.LogInformation("Processing kit item: {ItemName}, Category: {CategoryName}, Quantity: {Quantity}", 
                        kitItem.Name, kitItem.Category?.Name ?? "None", kitItem.Quantity);
                    
                    // Without a source location there is no inventory lookup, and each kit item is
                    // echoed back with id 0 and its full requested quantity.
                    if (sourceLocationId.HasValue)
                    {
                        // Names are lowercased on both sides, so "Drill" matches "drill". Each
                        // matching row counts as one unit, because the quantity available at a
                        // location is its row count, not a stored amount.
                        var query = _context.Items
                            .Include(i => i.Location)
                            .Include(i => i.Categories)
                            .Where(i => !i.IsDeleted && 
                                    i.OrganizationId == user.OrganizationId && 
                                    i.LocationId.HasValue &&
                                    locationIds.Contains(i.LocationId.Value) &&
                                    i.Name.ToLower() == kitItem.Name.ToLower());
                                    
                        // Filter by category ID if specified in kit item
                        if (kitItem.CategoryId.HasValue)
                        {
                            // The category filter applies only when the kit item names a category,
                            // and the item must have that category among its categories.
                            query = query.Where(i => i.Categories.Any(c => c.Id == kitItem.CategoryId.Value));
                        }
                        
                        // The query runs once per kit item, so a kit with ten items makes ten
                        // inventory queries.
                        var matchingItems = await query.ToListAsync();
                        
                        _logger.LogInformation("Found {Count} matching items for kit item '{ItemName}' at location {LocationId}", 
                            matchingItems.Count, kitItem.Name, sourceLocationId.Value);
                        
                        if (matchingItems.Count > 0)
                        {
                            // Group items by location
                            var itemsByLocation = matchingItems.GroupBy(item => item.LocationId)
                                .ToDictionary(g => g.Key, g => g.ToList());
                            
                            // Example: 5 requested, location A has 3 rows and B has 4. A gives 3
                            // and leaves 2, B gives 2 and leaves 0, and a third location would be
                            // skipped by the break.
                            var remainingQuantity = kitItem.Quantity;
                            
                            // Create a transfer item for each location that has matching items
                            foreach (var locationGroup in itemsByLocation)
                            {
                                if (remainingQuantity <= 0)
                                    break;
                                    
                                var locationId = locationGroup.Key;
                                var items = locationGroup.Value;
                                var locationName = items.First().Location != null ? 
                                    await _locationPathHelper.GetFullPathAsync(items.First().Location!) : "No location";
                                    
                                // Take only what we need from this location
                                var availableAtThisLocation = items.Count;
                                // Math.Min stops a location from giving more than its rows or more
                                // than is still needed.
                                var quantityToTakeFromThisLocation = Math.Min(availableAtThisLocation, remainingQuantity);
                                remainingQuantity -= quantityToTakeFromThisLocation;
                                
                                if (quantityToTakeFromThisLocation > 0)
                                {
                                    // Use the first item as the primary one for this transfer item
                                    var primaryItem = items.First();
                                    
                                    // One result row per location; id is only the first matching
                                    // item. matchingItemIds holds every candidate there, quantity
                                    // is how many to take, and availableQuantity is every matching
                                    // row there.
                                    result.Add(new {
                                        id = primaryItem.Id,
                                        name = primaryItem.Name,
                                        description = primaryItem.Description ?? kitItem.Description,
                                        categoryId = primaryItem.Categories?.FirstOrDefault()?.Id,
                                        categoryName = primaryItem.Categories?.FirstOrDefault()?.Name,
                                        locationId = locationId,
                                        locationName = locationName,
                                        quantity = quantityToTakeFromThisLocation,
                                        availableQuantity = items.Count, // Total available at this location
                                        requestedQuantity = kitItem.Quantity, // Original requested quantity
                                        kitItemName = kitItem.Name,
                                        itemType = "Kit",
                                        kitId = kit.Id,
                                        kitName = kit.Name,
                                        matchingItemIds = items.Select(i => i.Id).ToArray() // Track all matching item IDs
                                    });
                                    
                                    _logger.LogInformation("Added {Quantity} of {ItemName} from location {LocationName} (have {Available} available)",
                                        quantityToTakeFromThisLocation, primaryItem.Name, locationName, items.Count);
                                }
                            }
                            
                            // If we couldn't fulfill the requested quantity, log a warning
                            if (remainingQuantity > 0)
                            {
                                // Found is requested minus remaining; for 5 requested and only 3
                                // matched, remaining is 2 and found is 3. The partial rows stay in
                                // the result and no error is returned.
                                _logger.LogWarning("Could not find enough items for kit item '{ItemName}'. " +
                                    "Needed {Requested}, found {Found}", 
                                    kitItem.Name, kitItem.Quantity, kitItem.Quantity - remainingQuantity);
                            }
                        }
                        else
                        {
                            // No result row is added for this kit item, so it is missing from the
                            // response with only this log to show it.
                            _logger.LogWarning("No matching items found for kit item '{ItemName}' at location {LocationId}", 
                                kitItem.Name, sourceLocationId.Value);
                        }
                    }
                    else
                    {
                        // No source location specified
                        result.Add(new {
                            id = 0,
                            name = kitItem.Name,
                            description = kitItem.Description,
                            categoryId = kitItem.CategoryId,
                            categoryName = kitItem.Category?.Name,
                            locationId = (int?)null,
                            locationName = "Not specified",
                            quantity = kitItem.Quantity,
                            itemType = "Kit",
                            kitId = kit.Id,
                            kitName = kit.Name
                        });
                    }
                }
            }
            
            // items is empty when the kit has no items or nothing matched at the source location,
            // and success is still true.
            return Json(new {
                success = true,
                items = result,
                kit = new {
                    id = kit.Id,
                    name = kit.Name,
                    description = kit.Description
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in GetKitItems for kit {KitId}", id);
            return StatusCode(500, new { 
                message = "Error getting kit items", 
                detail = ex.Message 
            });
        }
    }

    /// <summary>
    /// No route template is given, so this action uses the controller's conventional routing.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetAvailableRedirectLocations(int transferId, int currentLocationId)
    {
        try
        {
            var user = await _userManager.GetUserAsync(User);
            
            var transfer = await _context.LocationTransferLogs
                .Include(t => t.Waypoints)
                    .ThenInclude(w => w.Location)
                .Include(t => t.DestinationLocation)
                .Include(t => t.SourceLocation)
                .FirstOrDefaultAsync(t => t.Id == transferId && t.OrganizationId == user.OrganizationId);
                
            if (transfer == null)
            {
                return NotFound();
            }
            
            var options = new List<object>();
            
            // Add remaining waypoints
            if (transfer.Waypoints != null && transfer.Waypoints.Any())
            {
                // If the current location is not a waypoint, for example still at the source,
                // currentOrder is -1 and every non-skipped waypoint is offered.
                var currentWaypoint = transfer.Waypoints.FirstOrDefault(w => w.LocationId == currentLocationId);
                var currentOrder = currentWaypoint?.WaypointOrder ?? -1;
                
                // Example: waypoints with orders 1, 2 and 3 and the current location at order 2
                // offer only order 3. Skipped waypoints are never offered.
                var remainingWaypoints = transfer.Waypoints
                    .Where(w => w.WaypointOrder > currentOrder && w.Status != Models.WaypointStatus.Skipped)
                    .OrderBy(w => w.WaypointOrder);
                    
                foreach (var waypoint in remainingWaypoints)
                {
                    // Each value is a kind prefix and an id, such as "waypoint:12", which the
                    // consumer has to split to know what was picked.
                    options.Add(new {
                        value = $"waypoint:{waypoint.Id}",
                        text = $"Waypoint {waypoint.WaypointOrder}: {waypoint.Location?.Name ?? "Unknown"}",
                        type = "waypoint"
                    });
                }
            }
            
            // Always add final destination
            options.Add(new {
                value = $"destination:{transfer.DestinationLocationId}",
                text = $"Final Destination: {transfer.DestinationLocation?.Name ?? "Unknown"}",
                type = "destination"
            });
            
            // Always add return to source option
            options.Add(new {
                value = $"location:{transfer.SourceLocationId}",
                text = $"Return to Source: {transfer.SourceLocation?.Name ?? "Unknown"}",
                type = "location"
            });
            
            // The list always ends with the destination and then the source, after any remaining
            // waypoints in ascending order.
            return Json(options);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting available redirect locations");
            // Unlike the other 500 responses in this controller part, the body here is a plain
            // string and not an object with a message.
            return StatusCode(500, "An error occurred while fetching locations");
        }
    }

    /// <summary>
    /// Add a waypoint to an existing transfer
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> AddWaypoint(int transferId, int locationId)
    {
        // Failures are logged with the transfer id and reported as a 500 with a general message.
        try
        {
            var user = await _userManager.GetUserAsync(User);
            
            var transfer = await _context.LocationTransferLogs
                .Include(t => t.Waypoints)
                .FirstOrDefaultAsync(t => t.Id == transferId && t.OrganizationId == user.OrganizationId);
                
            if (transfer == null)
            {
                return NotFound(new { message = "Transfer not found" });
            }
            
            // Check if location exists
            var locationExists = await _context.Locations
                .AnyAsync(l => l.Id == locationId && l.OrganizationId == transfer.OrganizationId);
                
            if (!locationExists)
            {
                return NotFound(new { message = "Location not found" });
            }
            
            // Check if this location is already in the waypoints
            var existingWaypoint = transfer.Waypoints.FirstOrDefault(w => w.LocationId == locationId);
            // Adding a location that is already a waypoint writes nothing and returns success with
            // the existing id, so repeating the call is harmless.
            if (existingWaypoint != null)
            {
                return Json(new { success = true, waypointId = existingWaypoint.Id, message = "Location already exists as waypoint" });
            }
            
            // Determine the next waypoint order
            var maxOrder = transfer.Waypoints.Any() 
                ? transfer.Waypoints.Max(w => w.WaypointOrder) 
                : 0;
                
            // Create new waypoint
            var waypoint = new TransferWaypoint
            {
                LocationTransferLogId = transferId,
                LocationId = locationId,
                WaypointOrder = maxOrder + 1,
                Status = WaypointStatus.Pending,
                EstimatedArrivalTime = DateTime.UtcNow.AddHours(2)
            };
            
            // The estimated arrival is set to two hours after the current UTC time, whatever the
            // location.
            _context.TransferWaypoints.Add(waypoint);
            
            // Mark transfer as having waypoints
            transfer.HasWaypoints = true;
            
            // One save writes both the new waypoint and the HasWaypoints flag. waypoint.Id is read
            // only after this call for the log and the response.
            await _context.SaveChangesAsync();
            
            _logger.LogInformation("Added waypoint {WaypointId} to transfer {TransferId}", waypoint.Id, transferId);
            
            return Json(new { success = true, waypointId = waypoint.Id, message = "Waypoint added successfully" });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error adding waypoint to transfer {TransferId}", transferId);
            return StatusCode(500, new { message = "An error occurred while adding the waypoint" });
        }
    }
}
