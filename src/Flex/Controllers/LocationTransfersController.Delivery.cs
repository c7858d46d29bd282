/*
 * Handles the delivery side of location transfers and reads transfer templates into JSON for the
 * client. GetTemplateItems resolves a template's bundle and kit lines into items at the template's
 * source location. The delivery actions record delivery as timestamped text appended to the Notes
 * of transfer items or of the transfer itself. DepartFromStop moves the transfer's status and
 * current waypoint forward along the ordered waypoints. GetTransferJourneyAsync turns a transfer
 * and its ordered waypoints into a view model, and it does not filter by organization itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using Flex.Services;

namespace Flex.Controllers
{
    public partial class LocationTransfersController : Controller
    {
        // Route to get template items as JSON
        [HttpGet]
        [Route("/LocationTransfers/GetTemplateItems/{id}")]
        public async Task<IActionResult> GetTemplateItems(int id)
        {
            try
            {
                // The template id is logged before the user check, so calls that are later
                // rejected are also logged.
                _logger.LogInformation($"GetTemplateItems called for template ID {id}");

                var user = await _userManager.GetUserAsync(User);
                if (user == null)
                {
                    // Unauthenticated calls get a 401 JSON body rather than a redirect, which
                    // suits callers that fetch this route from script.
                    return Unauthorized(new { error = "User not authenticated" });
                }

                // The lookup is scoped to the caller's organization, so a template from another
                // organization gives the same 404 as one that does not exist. The source and
                // destination locations are included because their names go into the response.
                var template = await _context.TransferTemplates
                    .Include(t => t.SourceLocation)
                    .Include(t => t.DestinationLocation)
                    .Include(t => t.BundleTemplate)
                    .Include(t => t.Kit)
                    .FirstOrDefaultAsync(t => t.Id == id && t.OrganizationId == user.OrganizationId);

                if (template == null)
                {
                    _logger.LogWarning($"Template with ID {id} not found");
                    return NotFound(new { error = "Template not found" });
                }

                // Bundle and kit results go into one flat list of anonymous objects, told apart
                // only by the source, sourceId and sourceName fields. A template with both a
                // bundle and a kit gives bundle entries first, then kit entries.
                var result = new List<object>();

                // Handle bundle templates
                if (template.BundleTemplate != null)
                {
                    var bundleTemplate = template.BundleTemplate;
                    _logger.LogInformation($"Processing bundle template {bundleTemplate.Name} items");

                    // Category is included so each result can carry the category name without a
                    // separate query per line.
                    var bundleItems = await _context.BundleTemplateItems
                        .Include(bti => bti.Category)
                        .Where(bti => bti.BundleTemplateId == bundleTemplate.Id)
                        .ToListAsync();

                    foreach (var templateItem in bundleItems)
                    {
                        // A bundle line adds nothing when the template has no source location or
                        // the line has no category, because items are matched by both.
                        if (template.SourceLocationId.HasValue && templateItem.CategoryId.HasValue)
                        {
                            // Items are matched by source location, category membership, not
                            // deleted, and the caller's organization. Each bundle line is capped
                            // at 10 items, so a bundle with three category lines returns at most
                            // 30 entries. There is no ordering before Take, so the database
                            // decides which rows are returned.
                            var matchingItems = await _context.Items
                                .Include(i => i.Location)
                                .Include(i => i.Categories)
                                .Where(i => i.LocationId == template.SourceLocationId.Value &&
                                           i.Categories.Any(c => c.Id == templateItem.CategoryId.Value) &&
                                           !i.IsDeleted &&
                                           i.OrganizationId == user.OrganizationId)
                                .Take(10)
                                .ToListAsync();

                            foreach (var matchingItem in matchingItems)
                            {
                                // Quantity is the bundle line's quantity, repeated on every
                                // matching item rather than taken from the item. The location path
                                // is awaited once per item, so larger result sets mean more helper
                                // calls.
                                result.Add(new
                                {
                                    id = matchingItem.Id,
                                    name = matchingItem.Name,
                                    description = matchingItem.Description,
                                    categoryId = templateItem.CategoryId,
                                    category = templateItem.Category?.Name,
                                    locationId = matchingItem.LocationId,
                                    locationPath = matchingItem.Location != null ? await _locationPathHelper.GetFullPathAsync(matchingItem.Location) : "No location",
                                    quantity = templateItem.Quantity,
                                    source = "BundleTemplate",
                                    sourceId = bundleTemplate.Id,
                                    sourceName = bundleTemplate.Name
                                });
                            }
                        }
                    }
                }

                // Handle kit templates
                if (template.Kit != null)
                {
                    var kit = template.Kit;
                    _logger.LogInformation($"Processing kit {kit.Name} items");

                    // ItemTemplate and its Category are included so the null check below works on
                    // loaded data. Properties are loaded as well, but no field of this response
                    // uses them.
                    var kitItems = await _context.KitItems
                        .Include(ki => ki.ItemTemplate)
                            .ThenInclude(i => i.Category)
                        .Include(ki => ki.Properties)
                        .Where(ki => ki.KitId == kit.Id)
                        .ToListAsync();

                    foreach (var kitItem in kitItems)
                    {
                        // A kit line whose item template is missing is skipped without a log
                        // entry.
                        if (kitItem.ItemTemplate != null)
                        {
                            // Unlike the bundle query, this one has no row limit; items are
                            // matched by organization, template and source location. A null
                            // SourceLocationId compares against a null LocationId here.
                            var matchingItems = await _context.Items
                                .Include(i => i.Location)
                                .Include(i => i.Categories)
                                .Where(i => i.TemplateId == kitItem.ItemTemplateId &&
                                          i.LocationId == template.SourceLocationId &&
                                          !i.IsDeleted &&
                                          i.OrganizationId == user.OrganizationId)
                                .ToListAsync();

                            foreach (var matchingItem in matchingItems)
                            {
                                // Kit items are matched by template, not by category, so the
                                // category reported is the first one in the item's loaded
                                // Categories. If the item has none, both category fields are null.
                                result.Add(new
                                {
                                    id = matchingItem.Id,
                                    name = matchingItem.Name,
                                    description = matchingItem.Description,
                                    categoryId = matchingItem.Categories?.FirstOrDefault()?.Id,
                                    category = matchingItem.Categories?.FirstOrDefault()?.Name,
                                    locationId = matchingItem.LocationId,
                                    locationPath = matchingItem.Location != null ? await _locationPathHelper.GetFullPathAsync(matchingItem.Location) : "No location",
                                    quantity = kitItem.Quantity,
                                    source = "Kit",
                                    sourceId = kit.Id,
                                    sourceName = kit.Name
                                });
                            }
                        }
                    }
                }

                // Besides the items, the response echoes the template's id, its name, and the ids
                // and names of its source and destination locations. It returns an empty items
                // array when nothing matched, so the client can still show the route.
                return Json(new { success = true, items = result, template = new { id = template.Id, name = template.Name, sourceLocationId = template.SourceLocationId, sourceLocationName = template.SourceLocation?.Name, destinationLocationId = template.DestinationLocationId, destinationLocationName = template.DestinationLocation?.Name } });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error in GetTemplateItems for template {id}");
                // Unlike the other actions here, this one returns the exception message to the
                // caller along with a 500 status.
                return StatusCode(500, new { error = "Error getting template items", message = ex.Message });
            }
        }

        // Action methods for delivering items
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> DeliverItem(int transferId, int itemId, string recipientName, string deliveryNotes)
        {
            var user = await _userManager.GetUserAsync(User);
            
            // The item is found through its transfer link, and it must belong to the given
            // transfer and the user's organization. An item that exists under a different transfer
            // counts as not found.
            var transferItem = await _context.LocationTransferItems
                .Include(ti => ti.Transfer)
                .FirstOrDefaultAsync(ti => ti.ItemId == itemId && 
                                          ti.LocationTransferLogId == transferId &&
                                          ti.Transfer.OrganizationId == user.OrganizationId);
                                          
            if (transferItem == null)
            {
                // This returns JSON with success false instead of a 404 status, so script callers
                // branch on the success flag.
                return Json(new { success = false, message = "Item not found" });
            }
            
            try
            {
                // The note starts with the UTC time to the minute. With both optional fields
                // filled in, it reads "Delivered at <time> to <recipient> - <notes>". Blank or
                // whitespace inputs drop their part of the note.
                string deliveryNote = $"Delivered at {DateTime.UtcNow:yyyy-MM-dd HH:mm}";
                if (!string.IsNullOrWhiteSpace(recipientName))
                {
                    deliveryNote += $" to {recipientName}";
                }
                if (!string.IsNullOrWhiteSpace(deliveryNotes))
                {
                    deliveryNote += $" - {deliveryNotes}";
                }
                
                // Delivery is recorded only by appending to Notes, with earlier lines kept and
                // separated by a newline. Delivering twice adds a second line, and no status field
                // is changed.
                transferItem.Notes = string.IsNullOrEmpty(transferItem.Notes) 
                    ? deliveryNote 
                    : $"{transferItem.Notes}\n{deliveryNote}";
                
                await _context.SaveChangesAsync();
                
                return Json(new { success = true, message = "Item marked as delivered" });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error delivering item");
                // The exception goes to the log only, and the client gets a generic message.
                return Json(new { success = false, message = "An error occurred" });
            }
        }
        
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> DeliverAllItemsAtStop(int transferId, int? waypointId)
        {
            var user = await _userManager.GetUserAsync(User);
            
            // TransferItems are loaded with the transfer, so the filtering below runs in memory
            // over that collection.
            var transfer = await _context.LocationTransferLogs
                .Include(t => t.TransferItems)
                .FirstOrDefaultAsync(t => t.Id == transferId && t.OrganizationId == user.OrganizationId);
                
            if (transfer == null)
            {
                return Json(new { success = false, message = "Transfer not found" });
            }
            
            try
            {
                // AsQueryable here wraps the loaded list in memory, and no further database query
                // is issued.
                var itemsQuery = transfer.TransferItems.AsQueryable();
                
                // A waypoint id selects the items dropped at that stop. A null id selects the
                // items with no destination waypoint, meaning the final destination.
                if (waypointId.HasValue)
                {
                    itemsQuery = itemsQuery.Where(ti => ti.DestinationWaypointId == waypointId.Value);
                }
                else
                {
                    // If no waypoint, items going to final destination
                    itemsQuery = itemsQuery.Where(ti => ti.DestinationWaypointId == null);
                }
                
                // One timestamp is built before the loop, so every item delivered in this call
                // gets the same note text.
                var deliveryNote = $"Delivered at {DateTime.UtcNow:yyyy-MM-dd HH:mm}";
                
                // When no items match, the loop does nothing, the save has no changes, and the
                // action still reports success.
                foreach (var item in itemsQuery)
                {
                    item.Notes = string.IsNullOrEmpty(item.Notes) 
                        ? deliveryNote 
                        : $"{item.Notes}\n{deliveryNote}";
                }
                
                await _context.SaveChangesAsync();
                
                return Json(new { success = true, message = "All items marked as delivered" });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error delivering all items");
                return Json(new { success = false, message = "An error occurred" });
            }
        }
        
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> DepartFromStop(int transferId, int? waypointId)
        {
            var user = await _userManager.GetUserAsync(User);
            
            // Waypoints are included because both the departed stop and the next stop are picked
            // from this loaded set.
            var transfer = await _context.LocationTransferLogs
                .Include(t => t.Waypoints)
                .FirstOrDefaultAsync(t => t.Id == transferId && t.OrganizationId == user.OrganizationId);

            if (transfer == null)
            {
                // Unlike the JSON delivery actions, this action and AddDeliveryNote answer a
                // missing transfer with a plain 404.
                return NotFound();
            }

            try
            {
                // Update waypoint status if applicable
                if (waypointId.HasValue)
                {
                    // A waypoint id that is not among this transfer's waypoints changes nothing,
                    // yet the save still runs and the success message is shown. The same happens
                    // when no waypoint id is given.
                    var waypoint = transfer.Waypoints.FirstOrDefault(w => w.Id == waypointId.Value);
                    if (waypoint != null)
                    {
                        waypoint.Status = WaypointStatus.Departed;
                        waypoint.DepartureTime = DateTime.UtcNow;
                        
                        // Set next waypoint as current
                        var nextWaypoint = transfer.Waypoints
                            .Where(w => w.WaypointOrder > waypoint.WaypointOrder)
                            .OrderBy(w => w.WaypointOrder)
                            .FirstOrDefault();
                            
                        if (nextWaypoint != null)
                        {
                            // The transfer stays InTransit while intermediate stops remain, and
                            // CurrentWaypointId moves to the next stop.
                            transfer.Status = TransferStatus.InTransit;
                            transfer.CurrentWaypointId = nextWaypoint.Id;
                        }
                        else
                        {
                            // Departing the last waypoint sets InTransitToDestination and clears the current
                            // waypoint; Completed is not set here.
                            transfer.Status = TransferStatus.InTransitToDestination;
                            transfer.CurrentWaypointId = null;
                        }
                    }
                }

                await _context.SaveChangesAsync();
                // TempData carries the message across the redirect to WaypointDelivery.
                TempData["SuccessMessage"] = "Departed from stop.";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error departing from stop");
                TempData["ErrorMessage"] = "An error occurred while updating departure status.";
            }

            // The redirect happens after both success and failure, and only the TempData key
            // differs between them.
            return RedirectToAction(nameof(WaypointDelivery), new { id = transferId });
        }
        
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> AddDeliveryNote(int transferId, string note, int? waypointId)
        {
            var user = await _userManager.GetUserAsync(User);
            
            var transfer = await _context.LocationTransferLogs
                .FirstOrDefaultAsync(t => t.Id == transferId && t.OrganizationId == user.OrganizationId);

            if (transfer == null)
            {
                return NotFound();
            }

            try
            {
                // A blank or whitespace note is ignored with no message of either kind, and the
                // user is still redirected.
                if (!string.IsNullOrWhiteSpace(note))
                {
                    var timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm");
                    // The label uses the raw waypoint id rather than the location name, and no
                    // waypoint id means the note refers to the destination.
                    var locationInfo = waypointId.HasValue 
                        ? $"Waypoint {waypointId}" 
                        : "Destination";
                    
                    // For example, waypoint 7 with the text "gate locked" gives "[<UTC time>]
                    // Waypoint 7: gate locked". The note is appended on a new line to the
                    // transfer's Notes, not to any item.
                    var formattedNote = $"[{timestamp}] {locationInfo}: {note}";
                    transfer.Notes = string.IsNullOrEmpty(transfer.Notes) 
                        ? formattedNote 
                        : $"{transfer.Notes}\n{formattedNote}";
                    
                    await _context.SaveChangesAsync();
                    TempData["SuccessMessage"] = "Note added successfully.";
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error adding delivery note");
                TempData["ErrorMessage"] = "An error occurred while adding the note.";
            }

            return RedirectToAction(nameof(WaypointDelivery), new { id = transferId });
        }
        
        private async Task<TransferJourneyViewModel> GetTransferJourneyAsync(int transferId)
        {
            // The transfer is looked up by id alone, and the includes cover the source,
            // destination, each waypoint's location and the current waypoint needed by the view
            // model.
            var transfer = await _context.LocationTransferLogs
                .Include(t => t.SourceLocation)
                .Include(t => t.DestinationLocation)
                .Include(t => t.Waypoints)
                    .ThenInclude(w => w.Location)
                .Include(t => t.CurrentWaypoint)
                .FirstOrDefaultAsync(t => t.Id == transferId);
            
            // A null return lets the caller choose how to answer a missing transfer.
            if (transfer == null)
                return null;
            
            // HasReachedDestination is true only for the Completed status. In this file
            // DepartFromStop stops at InTransitToDestination, so it never makes this true.
            var viewModel = new TransferJourneyViewModel
            {
                TransferId = transfer.Id,
                Status = transfer.Status,
                CurrentWaypointId = transfer.CurrentWaypointId,
                SourceLocation = new LocationViewModel
                {
                    Id = transfer.SourceLocationId,
                    Name = transfer.SourceLocation?.Name ?? "Unknown",
                    FullPath = await _locationPathHelper.GetFullPathAsync(transfer.SourceLocation)
                },
                DestinationLocation = new LocationViewModel
                {
                    Id = transfer.DestinationLocationId,
                    Name = transfer.DestinationLocation?.Name ?? "Unknown",
                    FullPath = await _locationPathHelper.GetFullPathAsync(transfer.DestinationLocation)
                },
                HasReachedDestination = transfer.Status == TransferStatus.Completed
            };
            
            // Waypoints are added in WaypointOrder order, whatever order they were loaded in. With
            // none, the view model's Waypoints is left as it was created.
            if (transfer.Waypoints != null && transfer.Waypoints.Any())
            {
                foreach (var waypoint in transfer.Waypoints.OrderBy(w => w.WaypointOrder))
                {
                    viewModel.Waypoints.Add(new TransferWaypointViewModel
                    {
                        Id = waypoint.Id,
                        LocationId = waypoint.LocationId,
                        LocationName = waypoint.Location?.Name ?? "Unknown",
                        WaypointOrder = waypoint.WaypointOrder,
                        EstimatedArrivalTime = waypoint.EstimatedArrivalTime,
                        ActualArrivalTime = waypoint.ActualArrivalTime,
                        DepartureTime = waypoint.DepartureTime,
                        Status = waypoint.Status,
                        Notes = waypoint.Notes
                    });
                }
            }
            
            // Arrival, departure, status and notes are copied per waypoint, so the view can show
            // each stop's progress without another query.
            return viewModel;
        }
    }
}
