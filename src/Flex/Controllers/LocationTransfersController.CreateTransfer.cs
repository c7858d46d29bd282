/*
 * Handles the posted form that creates a location transfer. It validates the input, fills in a
 * missing source from the item's current location, and can widen the selection to parent and child
 * items. It then saves a transfer log whose lines group items by template and current location.
 * After saving, it can apply waypoints from a chosen template, and then it either requests
 * approval or marks the transfer Ready and flags its items as in transit. Errors collect in
 * ModelState, and any failure redisplays the form with its dropdown lists reloaded.
 */
using Flex.Core;
using Flex.Data;
using Flex.Helpers;
using Flex.Models;
using Flex.Services;
using Flex.Services.ExportDomain;
using Flex.Services.ImportDomain;
using Flex.Services.ImportExport;
using Flex.ViewModels;
using Flex.ViewModels.Exports;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace Flex.Controllers
{
    [Authorize(Policy = "ManageTransfers")]
    public partial class LocationTransfersController : Controller
    {
        public async Task<IActionResult> Create(CreateTransferViewModel viewModel)
        {
            // The user's OrganizationId scopes the item lookup, the validation call and the
            // dropdown queries, so a missing user ends the request before any of them runs.
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
                return Unauthorized(new { error = "User not authenticated" });

            // Basic parameter validation
            if (viewModel.ItemId == 0)
            {
                // Errors are added instead of returned at once, so every problem is shown together
                // when the form is redisplayed.
                ModelState.AddModelError("ItemId", "Please select an item to transfer");
            }
            if (viewModel.DestinationLocationId == 0)
            {
                ModelState.AddModelError("DestinationLocationId", "Please select a destination location");
            }

            // If source location wasn't provided, try to auto-fill it from the item's current location
            if (viewModel.SourceLocationId == 0)
            {
                // Look up the item directly from database since the relationship might not be loaded
                // Include both active and inactive items; deleted items are excluded
                var item = await _context.Items
                    .Where(i => i.Id == viewModel.ItemId && i.OrganizationId == user.OrganizationId && !i.IsDeleted)  // Allow both active and inactive items
                    .Include(i => i.Location)
                    .FirstOrDefaultAsync();

                // The lookup is scoped to the user's organization and skips deleted items, so an
                // item from another organization counts as not found.
                _logger.LogInformation($"Auto-fill lookup: Item ID {viewModel.ItemId}, found: {item != null}, has location: {item?.LocationId.HasValue}");

                // A missing item and an item with no LocationId both end here. With ItemId 0, no
                // item is found, so the form shows both the item error and this source error.
                if (item != null && item.LocationId.HasValue)
                {
                    // Writing the value back into the view model means a redisplayed form shows
                    // the auto-filled source.
                    viewModel.SourceLocationId = item.LocationId.Value;
                    _logger.LogInformation($"Auto-filling source location to {item.LocationId.Value} for item {viewModel.ItemId}");
                }
                else
                {
                    // Only add error if we really couldn't determine the source location
                    ModelState.AddModelError("SourceLocationId", "Please select a source location");
                }
            }

            // Validate that source and destination are different
            if (viewModel.SourceLocationId > 0 && viewModel.DestinationLocationId > 0 && viewModel.SourceLocationId == viewModel.DestinationLocationId)
            {
                // Both ids must be positive, so an empty field gets only its own "please select"
                // error and not this one as well.
                ModelState.AddModelError("DestinationLocationId", "Source and destination locations cannot be the same");
            }

            if (ModelState.IsValid)
            {
                // By default the transfer covers only the selected item.
                var allItemIds = new List<int> { viewModel.ItemId };

                // Include related items if requested
                if (viewModel.IncludeParent || viewModel.IncludeChildren)
                {
                    // When either option is set, the service's result replaces the list entirely.
                    // Distinct ensures that an item returned more than once is transferred only
                    // once.
                    var relatedItems = await _validationService.GetItemsWithRelated(
                        new List<int> { viewModel.ItemId },
                        viewModel.IncludeParent,
                        viewModel.IncludeChildren
                    );

                    allItemIds = relatedItems.Select(i => i.Id).Distinct().ToList();
                    _logger.LogInformation($"Transferring items: {string.Join(", ", allItemIds)}");
                }

                // Validate the transfer
                var validationResult = await _validationService.ValidateTransfer(
                    viewModel.SourceLocationId,
                    viewModel.DestinationLocationId,
                    allItemIds,
                    user.OrganizationId,
                    ModelState
                );

                // ModelState is checked again because ValidateTransfer receives ModelState and can
                // add its own errors to it.
                if (ModelState.IsValid)
                {
                    // The transfer starts as Pending. Its status is changed later, once the
                    // approval check has run.
                    var transfer = new LocationTransferLog
                    {
                        SourceLocationId = viewModel.SourceLocationId,
                        DestinationLocationId = viewModel.DestinationLocationId,
                        Notes = viewModel.Notes,
                        OrganizationId = user.OrganizationId,
                        InitiatedById = user.Id,

                        TransferDate = DateTime.UtcNow,
                        Status = TransferStatus.Pending,
                        TransferItems = new List<LocationTransferItem>(),
                        TransportVehicleId = viewModel.TransportVehicleId
                    };

                    // Get all items to transfer
                    var itemsToTransfer = await _context.Items
                        .Where(i => allItemIds.Contains(i.Id))
                        .Select(i => new { i.Id, i.TemplateId, i.LocationId })
                        .ToListAsync();

                    // Debug logging
                    _logger.LogInformation("=== TRANSFER CREATION GROUPING DEBUG ===");
                    _logger.LogInformation($"Total items to transfer: {itemsToTransfer.Count}");
                    foreach (var item in itemsToTransfer)
                    {
                        _logger.LogInformation($"  Item {item.Id}: TemplateId={item.TemplateId}, LocationId={item.LocationId}");
                    }

                    // Group by TemplateId and current Location
                    var itemsWithTemplate = itemsToTransfer.Where(i => i.TemplateId.HasValue).ToList();
                    var itemsWithoutTemplate = itemsToTransfer.Where(i => !i.TemplateId.HasValue).ToList();

                    _logger.LogInformation($"Items with template: {itemsWithTemplate.Count}, Items without template: {itemsWithoutTemplate.Count}");

                    // The key includes the current location, so items sharing a template but
                    // sitting in different places become separate lines. For example, items 5 and
                    // 6 (template 3, location 10) and item 7 (template 3, location 11) give two
                    // groups: {5,6} with quantity 2 and {7} with quantity 1.
                    var groups = itemsWithTemplate
                        .GroupBy(i => new { i.TemplateId, i.LocationId })
                        .ToList();

                    _logger.LogInformation($"Groups created: {groups.Count}");

                    // The null-forgiving operator holds here because only items with a TemplateId
                    // were grouped.
                    var groupTemplateIds = groups.Select(g => g.Key.TemplateId!.Value).Distinct().ToList();
                    // Sync ids for all groups are loaded in one query. A template not found gives
                    // the line a null ItemTemplateSyncId.
                    var templateSyncIds = await _context.ItemTemplates
                        .Where(t => groupTemplateIds.Contains(t.Id))
                        .ToDictionaryAsync(t => t.Id, t => t.SyncId);

                    foreach (var group in groups)
                    {
                        var itemIdsInGroup = group.Select(i => i.Id).ToList();

                        _logger.LogInformation($"  Group: TemplateId={group.Key.TemplateId}, LocationId={group.Key.LocationId}, Count={itemIdsInGroup.Count}");
                        _logger.LogInformation($"    Item IDs: {string.Join(",", itemIdsInGroup)}");

                        // One line stands for the whole group. ItemId points at the first member,
                        // Quantity is the member count, and GroupedItemIds keeps every member id,
                        // such as "5,6".
                        transfer.TransferItems.Add(new LocationTransferItem
                        {
                            ItemId = itemIdsInGroup.First(), // Reference to first item
                            ItemTemplateId = group.Key.TemplateId,
                            ItemTemplateSyncId = templateSyncIds.TryGetValue(group.Key.TemplateId!.Value, out var templateSyncId) ? templateSyncId : null,
                            Quantity = itemIdsInGroup.Count,
                            GroupedItemIds = string.Join(",", itemIdsInGroup) // Store all IDs
                        });
                    }

                    // Add items without template individually
                    foreach (var item in itemsWithoutTemplate)
                    {
                        _logger.LogInformation($"  Adding ungrouped item: Id={item.Id} (no template)");
                        // Items without a template are never merged. Each one becomes its own line
                        // with quantity 1.
                        transfer.TransferItems.Add(new LocationTransferItem
                        {
                            ItemId = item.Id,
                            Quantity = 1,
                            GroupedItemIds = null
                        });
                    }

                    _context.Add(transfer);
                    // Saving here assigns transfer.Id, which the waypoint, approval and
                    // item-marking steps below all use.
                    await _context.SaveChangesAsync();

                    // Apply waypoints from template if specified
                    if (viewModel.TemplateId.HasValue)
                    {
                        // The waypoint service is resolved from the request's service provider
                        // rather than through an injected field.
                        var waypointService = HttpContext.RequestServices.GetRequiredService<IWaypointService>();
                        await waypointService.ApplyWaypointsFromTemplateAsync(viewModel.TemplateId.Value, transfer);
                        _logger.LogInformation($"Applied waypoints from template {viewModel.TemplateId.Value} to transfer {transfer.Id}");
                    }

                    // If template has approval requirements, set pending approval
                    if (await _approvalService.RequiresApproval(transfer))
                    {
                        // On this branch the status stays Pending and the items are not flagged as
                        // in transit.
                        await _approvalService.RequestApproval(transfer, user.Id);
                        _logger.LogInformation($"Transfer {transfer.Id} created and pending approval");
                        TempData["Message"] = "Transfer created and sent for approval.";
                    }
                    else
                    {
                        // Otherwise, move directly to Ready status
                        transfer.Status = TransferStatus.Ready;

                        // Mark all items as in transit
                        foreach (var transferItem in transfer.TransferItems)
                        {
                            // Get all item IDs (handles grouped items)
                            var itemIdsToMark = GetAllItemIdsForTransferItem(transferItem);

                            // Fetch all items that need to be marked as in transit
                            var itemsToMark = await _context.Items
                                .Where(i => itemIdsToMark.Contains(i.Id))
                                .ToListAsync();

                            // One query runs per transfer line. GetAllItemIdsForTransferItem gives
                            // the ids of every item the line covers, and each of those items is
                            // linked to this transfer through ActiveTransferId.
                            foreach (var item in itemsToMark)
                            {
                                item.IsInTransit = true;
                                item.ActiveTransferId = transfer.Id;
                            }
                        }

                        // This second save persists the Ready status together with the in-transit
                        // flags.
                        await _context.SaveChangesAsync();
                        _logger.LogInformation($"Transfer {transfer.Id} created and ready for transit");
                        TempData["Message"] = "Transfer created and ready to begin.";
                    }

                    // Redirecting after a successful post sends the user to the new transfer's
                    // details page, and the TempData message set above goes with them.
                    return RedirectToAction(nameof(Details), new { id = transfer.Id });
                }
            }

            // If we get here, something failed - log the validation errors
            _logger.LogWarning("Transfer creation validation failed: {Errors}",
                string.Join(", ", ModelState.Values.SelectMany(v => v.Errors).Select(e => e.ErrorMessage)));

            // Repopulate required dropdown data before returning to view
            viewModel.AvailableLocations = await _context.Locations
                .Where(l => l.OrganizationId == user.OrganizationId && l.Status == LocationStatus.Active)
                .OrderBy(l => l.Name)
                .ToListAsync();

            // Like the auto-fill lookup, this list includes inactive items and excludes deleted
            // ones, while the location list above offers only active locations.
            viewModel.AvailableItems = await _context.Items
                .Where(i => i.OrganizationId == user.OrganizationId && !i.IsDeleted)
                .OrderBy(i => i.Name)
                .ToListAsync();

            // The same view model is returned, so the user's entries, including any auto-filled
            // source, stay in the form next to the errors.
            return View(viewModel);
        }
    }
}
