/*
 * Handles a posted batch-transfer form. It first validates the request, then widens the selected
 * items with related parents or children when asked, and runs the validation service. If all
 * checks pass, it builds one transfer log whose lines group template items by template and current
 * location. After the first save, the approval service decides whether the transfer waits for
 * approval or is set Ready at once, with its items flagged in transit and saved again. Any failed
 * validation falls through to reloading the pick lists and showing the form again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Flex.Extensions;

namespace Flex.Controllers
{
    public partial class LocationTransfersController : Controller
    {
        /// <summary>
        /// Errors are collected in ModelState rather than returned one by one, and ValidateTransfer
        /// later writes into the same ModelState, so all failed checks are reported together on the
        /// redisplayed form.
        /// </summary>
        public async Task<IActionResult> Create(CreateLocationTransferViewModel viewModel)
        {
            var user = await _userManager.GetUserAsync(User);
            // An unresolved user gets a 401 with a JSON error before any validation runs or data
            // is read.
            if (user == null)
                return Unauthorized(new { error = "User not authenticated" });

            // Validate batch transfer
            if (!viewModel.ItemIds.Any())
            {
                ModelState.AddModelError("ItemIds", "At least one item must be selected");
            }

            // A destination of 0 counts as no selection. A source of 0 is not rejected here, and
            // the same-location check below needs both IDs positive, so a zero source is left for
            // ValidateTransfer.
            if (viewModel.DestinationLocationId == 0)
            {
                ModelState.AddModelError("DestinationLocationId", "Please select a destination location");
            }

            // Validate that source and destination locations are different
            if (viewModel.SourceLocationId > 0 && viewModel.DestinationLocationId > 0 &&
                viewModel.SourceLocationId == viewModel.DestinationLocationId)
            {
                ModelState.AddModelError("DestinationLocationId", "Source and destination locations cannot be the same");
            }

            if (ModelState.IsValid)
            {
                // Collect all item IDs to transfer (including related items)
                var allItemIds = new List<int>(viewModel.ItemIds);

                // Without either flag, allItemIds is just the submitted IDs, duplicates included.
                // With a flag, the list is replaced entirely by the service result after Distinct,
                // so the originally selected IDs stay only if the service returns them.
                if (viewModel.IncludeParents || viewModel.IncludeChildren)
                {
                    var relatedItems = await _validationService.GetItemsWithRelated(
                        viewModel.ItemIds, viewModel.IncludeParents, viewModel.IncludeChildren);
                    allItemIds = relatedItems.Select(i => i.Id).Distinct().ToList();

                    _logger.LogInformation($"Batch transferring items: {string.Join(", ", allItemIds)}");
                }

                // Validate the transfer
                await _validationService.ValidateTransfer(
                    viewModel.SourceLocationId,
                    viewModel.DestinationLocationId,
                    allItemIds,
                    user.OrganizationId,
                    ModelState
                );

                // This second check catches errors that ValidateTransfer added, as the earlier
                // check only covered the form-level rules.
                if (ModelState.IsValid)
                {
                    // Create transfer log as a batch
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
                        TransportVehicleId = viewModel.TransportVehicleId // Add transport vehicle
                    };                    // Get all items to be transferred
                    // Only Id, TemplateId and LocationId are read. IDs that match no row are
                    // dropped without error, so items.Count can be smaller than allItemIds.Count.
                    var items = await _context.Items
                        .Where(i => allItemIds.Contains(i.Id))
                        .Select(i => new { i.Id, i.TemplateId, i.LocationId })
                        .ToListAsync();

                    _logger.LogInformation($"=== BATCH TRANSFER CREATION GROUPING DEBUG ===");
                    _logger.LogInformation($"Total items to transfer: {items.Count}");

                    var itemsWithTemplate = items.Where(i => i.TemplateId.HasValue).ToList();
                    var itemsWithoutTemplate = items.Where(i => !i.TemplateId.HasValue).ToList();

                    _logger.LogInformation($"Items with template: {itemsWithTemplate.Count}, Items without template: {itemsWithoutTemplate.Count}");

                    // Group items by template and location
                    var groupedItems = itemsWithTemplate
                        .GroupBy(i => new { i.TemplateId, LocationId = i.LocationId })
                        .ToList();

                    // The grouping key is template plus current location, so items sharing a
                    // template but standing at different locations become separate lines. For
                    // example, items 1 and 2 (template 7, location 3) plus item 4 (template 7,
                    // location 9) give two groups, (7,3) with [1,2] and (7,9) with [4].
                    _logger.LogInformation($"Groups created: {groupedItems.Count}");

                    // Pre-fetch template SyncIds so we can populate ItemTemplateSyncId in one query
                    var groupTemplateIds = groupedItems.Select(g => g.Key.TemplateId!.Value).Distinct().ToList();
                    // TemplateId!.Value cannot be null here, because only items with a TemplateId
                    // were grouped. If a template row is missing, the TryGetValue below leaves
                    // ItemTemplateSyncId null.
                    var templateSyncIds = await _context.ItemTemplates
                        .Where(t => groupTemplateIds.Contains(t.Id))
                        .ToDictionaryAsync(t => t.Id, t => t.SyncId);

                    // Create transfer items, consolidating grouped items
                    foreach (var group in groupedItems)
                    {
                        var groupItemIds = group.Select(i => i.Id).ToList();
                        _logger.LogInformation($"  Group: TemplateId={group.Key.TemplateId}, LocationId={group.Key.LocationId}, Count={groupItemIds.Count}");
                        _logger.LogInformation($"    Item IDs: {string.Join(",", groupItemIds)}");

                        // Each group becomes one line that stands for all its items. The group
                        // (7,3) with [1,2] yields ItemId 1, Quantity 2 and GroupedItemIds "1,2",
                        // and that string is what later lets the member items be found again.
                        transfer.TransferItems.Add(new LocationTransferItem
                        {
                            ItemId = groupItemIds.First(), // Representative item
                            ItemTemplateId = group.Key.TemplateId,
                            ItemTemplateSyncId = templateSyncIds.TryGetValue(group.Key.TemplateId!.Value, out var tSyncId) ? tSyncId : null,
                            Quantity = groupItemIds.Count, // Count of items in group
                            GroupedItemIds = string.Join(",", groupItemIds) // Store actual grouped IDs
                        });
                    }

                    // Add items without template (ungrouped)
                    foreach (var item in itemsWithoutTemplate)
                    {
                        _logger.LogInformation($"  Adding ungrouped item: Id={item.Id} (no template)");
                        // Items without a template are never merged: each one gets its own line
                        // with Quantity 1, and its ItemId alone identifies it.
                        transfer.TransferItems.Add(new LocationTransferItem
                        {
                            ItemId = item.Id,
                            Quantity = 1,
                            GroupedItemIds = null // No grouped IDs for ungrouped items
                        });
                    }

                    // The first save stores the transfer and its lines as Pending and gives
                    // transfer an Id. The approval request and the items' ActiveTransferId below
                    // both need that Id.
                    _context.Add(transfer);
                    await _context.SaveChangesAsync();

                    // Check if approval is required
                    if (await _approvalService.RequiresApproval(transfer))
                    {
                        // Create approval request
                        await _approvalService.RequestApproval(transfer, user.Id);

                        // On this path the transfer stays Pending and no item is flagged in
                        // transit.
                        _logger.LogInformation($"Batch transfer {transfer.Id} created and pending approval");
                        TempData["Message"] = "Batch transfer created and sent for approval.";
                    }
                    else
                    {
                        // Auto-approved: set to Ready and mark items
                        transfer.Status = TransferStatus.Ready;

                        // Mark all items as in transit
                        foreach (var tItem in transfer.TransferItems)
                        {
                            // One query runs per transfer line to load every item it covers, so a
                            // grouped line flags all its member items, not just the representative
                            // one. The Ready status set above is not stored until the save below.
                            var batchItemIds = GetAllItemIdsForTransferItem(tItem);
                            var batchItems = await _context.Items
                                .Where(i => batchItemIds.Contains(i.Id))
                                .ToListAsync();
                            foreach (var item in batchItems)
                            {
                                // The flag and the transfer ID are set together, so each flagged
                                // item points at the transfer that holds it.
                                item.IsInTransit = true;
                                item.ActiveTransferId = transfer.Id;
                            }
                        }

                        // Second save holds the Ready status and item flags; it is separate
                        // from the first, so a failure here leaves a saved Pending transfer
                        // behind.
                        await _context.SaveChangesAsync();

                        _logger.LogInformation($"Batch transfer {transfer.Id} created and ready for transit");
                        TempData["Message"] = "Batch transfer created and ready to begin.";
                    }

                    // Both the approval path and the auto-approved path end on the new transfer's
                    // Details page.
                    return RedirectToAction(nameof(Details), new { id = transfer.Id });
                }
            }

            // This point is reached only after failed validation. The dropdown lists are rebuilt
            // from the active locations of the user's organization, ordered by name.
            viewModel.AvailableLocations = await _context.Locations
                .Where(l => l.OrganizationId == user.OrganizationId && l.Status == LocationStatus.Active)
                .OrderBy(l => l.Name)
                .ToListAsync();

            // Items are limited to the same organization, skip deleted ones and are ordered by
            // name.
            viewModel.AvailableItems = await _context.Items
                .Where(i => i.OrganizationId == user.OrganizationId && !i.IsDeleted)
                .OrderBy(i => i.Name)
                .ToListAsync();

            // The form is returned with the posted values and every ModelState error collected
            // above.
            return View(viewModel);
        }
    }
}
