using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Flex.Data;
using Flex.Models;
using Flex.Attributes;
using Flex.Services;
using Flex.Extensions;

namespace Flex.Controllers
{
    [Authorize(Policy = "ManageTransfers")]
    public partial class LocationTransfersController : Controller
    {
        /// <summary>
        /// Changes a transfer's status and applies its effects. Cancelled or Failed frees items and
        /// bundles and reverses sales order picks and job item reservations. Completed returns
        /// failed items, moves goods, credits job lines and may auto-start the job. All changes are
        /// saved in the single SaveChangesAsync call at the end, so nothing is written if an
        /// earlier step throws.
        /// </summary>
        [HttpPost]
        [MultipleActionRoute(
            new string[] { "UpdateTransferStatus", "UpdateTransferStrip" },
            Attributes.RouteOptionsAttribute.Ajax
        )]
        [ValidateAntiForgeryToken]
        [AllowParallelPost]
        public async Task<IActionResult> UpdateStatus(int id, TransferStatus newStatus)
        {
            // The user's OrganizationId scopes the transfer lookup below. A transfer from another
            // organization is treated as not found.
            var user = await _userManager.GetUserAsync(User);

            // Load all items with their associated bundle items for bundle processing
            var transfer = await _context.LocationTransferLogs
                .Include(t => t.TransferItems)
                    .ThenInclude(ti => ti.Item)
                        .ThenInclude(i => i.Bundle)
                .Include(t => t.Waypoints)
                .FirstOrDefaultAsync(t => t.Id == id && t.OrganizationId == user.OrganizationId);

            // Returns NotFound both when the id does not exist and when it belongs to another
            // organization.
            if (transfer == null) return NotFound();

            // Validate status transition
            if (!_validationService.ValidateStatusTransition(transfer.Status, newStatus, ModelState))
            {
                // Reads the "Status" entry that the validation service is expected to add on
                // failure. If it failed without adding that key, this indexer returns null and the
                // Errors access throws.
                TempData["Error"] = $"Invalid status change: {string.Join(", ", ModelState["Status"].Errors.Select(e => e.ErrorMessage))}";
                return RedirectToAction(nameof(Details), new { id = transfer.Id });
            }

            // If transfer has waypoints, handle multi-stop logic
            if (transfer.HasWaypoints && transfer.Waypoints.Any())
            {
                // Only the transition out of Pending or Draft into InTransit is rewritten. A
                // request for InTransit is then stored as InTransitToWaypoint, and CurrentWaypointId points at
                // the lowest WaypointOrder.
                switch (newStatus)
                {
                    // From any other prior status, this case sets no status at all, so the
                    // transfer keeps its old status.
                    case TransferStatus.InTransit:
                        // Moving to "Ready for Delivery" - set current waypoint to first waypoint
                        if (transfer.Status == TransferStatus.Pending || transfer.Status == TransferStatus.Draft)
                        {
                            // Location is not included in the query, so the Name in the log line
                            // below can be null unless it is already tracked.
                            var firstWaypoint = transfer.Waypoints.OrderBy(w => w.WaypointOrder).First();
                            transfer.CurrentWaypointId = firstWaypoint.Id;
                            transfer.Status = TransferStatus.InTransitToWaypoint; // actively delivering
                            _logger.LogInformation($"Transfer {transfer.Id} moving to first waypoint {firstWaypoint.Id} ({firstWaypoint.Location?.Name})");
                        }
                        break;

                    case TransferStatus.Completed:
                        // For multi-stop: mark all waypoints that haven't been marked as failed as completed
                        // This handles the case where the user clicks "Mark Delivered" from the transfer list
                        // rather than clicking individual waypoint buttons
                        var uncompletedWaypoints = transfer.Waypoints
                            .Where(w => w.Status != WaypointStatus.Departed && w.Status != WaypointStatus.Failed);

                        // Waypoints already Departed keep their original DepartureTime, and
                        // Failed waypoints stay Failed. Only the open ones get the current time.
                        foreach (var wp in uncompletedWaypoints)
                        {
                            wp.Status = WaypointStatus.Departed;
                            wp.DepartureTime = DateTime.UtcNow;
                        }

                        transfer.Status = newStatus;
                        break;

                    default:
                        transfer.Status = newStatus;
                        break;
                }
            }
            else
            {
                // Simple transfer without waypoints
                transfer.Status = newStatus;
            }

            // If the transfer is being cancelled or failed, clear ActiveTransferId from all items and bundles
            if (newStatus == TransferStatus.Cancelled || newStatus == TransferStatus.Failed)
            {
                // A HashSet ensures each bundle is reset once, even when several of its items are
                // on this transfer.
                var bundleIds = new HashSet<int>();

                // Only items whose ActiveTransferId still equals this transfer are reset. This
                // leaves alone items that have since been claimed by another transfer.
                foreach (var transferItem in transfer.TransferItems)
                {
                    // Get all item IDs for this transfer item (including grouped items)
                    var allItemIds = GetAllItemIdsForTransferItem(transferItem);

                    // Find all items associated with this transfer (including grouped items)
                    var items = await _context.Items
                        .Where(i => allItemIds.Contains(i.Id) && i.ActiveTransferId == transfer.Id)
                        .ToListAsync();

                    foreach (var item in items)
                    {
                        item.ActiveTransferId = null;
                        item.ActiveTransferSyncId = null;
                        item.IsInTransit = false;
                        _context.Items.Update(item);
                        _logger.LogInformation($"Cleared ActiveTransferId and IsInTransit for item {item.Id} due to transfer {newStatus}");

                        // Collect bundle IDs to clear
                        if (item.BundleId.HasValue)
                        {
                            bundleIds.Add(item.BundleId.Value);
                        }
                    }
                }

                // Clear IsInTransit on bundles
                if (bundleIds.Any())
                {
                    var bundles = await _context.Bundles
                        .Where(b => bundleIds.Contains(b.Id))
                        .ToListAsync();

                    foreach (var bundle in bundles)
                    {
                        bundle.IsInTransit = false;
                        bundle.ActiveTransferId = null;
                        _logger.LogInformation($"Cleared IsInTransit for bundle {bundle.Id} due to transfer {newStatus}");
                    }
                }

                // If cancelled, reverse QuantityPicked on sales order items
                if (transfer.SalesOrderId.HasValue)
                {
                    // Quantities are summed per sales order line first. Two transfer items on the
                    // same line then cost one lookup, and the pick count is lowered by their
                    // total.
                    var salesOrderItemQuantities = transfer.TransferItems
                        .Where(ti => ti.SalesOrderItemId.HasValue)
                        .GroupBy(ti => ti.SalesOrderItemId.Value)
                        .Select(g => new { SalesOrderItemId = g.Key, TotalQuantity = g.Sum(ti => ti.Quantity) });

                    foreach (var group in salesOrderItemQuantities)
                    {
                        var soItem = await _context.SalesOrderItems
                            .FirstOrDefaultAsync(soi => soi.Id == group.SalesOrderItemId);

                        if (soItem != null)
                        {
                            // The result is clamped at zero so that repeated cancellation cannot
                            // drive the pick count negative. For example, 3 picked minus 5 gives
                            // 0, not -2.
                            soItem.QuantityPicked = Math.Max(0m, soItem.QuantityPicked - group.TotalQuantity);
                            soItem.IsPendingSync = true;
                            _context.SalesOrderItems.Update(soItem);
                            _logger.LogInformation($"Decremented QuantityPicked for sales order item {soItem.Id} by {group.TotalQuantity} due to transfer cancellation");
                        }
                    }
                }

                // If cancelled and this is a job transfer, reset JobItems to Planned
                if (transfer.JobId.HasValue)
                {
                    // Get all job item IDs that were part of this transfer
                    var jobItemIds = transfer.TransferItems
                        .Where(ti => ti.JobItemId.HasValue)
                        .Select(ti => ti.JobItemId.Value)
                        .Distinct()
                        .ToList();

                    // Job items are reset to Planned no matter what status they have reached.
                    if (jobItemIds.Any())
                    {
                        // Load all job items that need their status reset
                        var jobItems = await _context.JobItems
                            .Where(ji => jobItemIds.Contains(ji.Id))
                            .ToListAsync();

                        foreach (var jobItem in jobItems)
                        {
                            // Reset to Planned status (clear ReservedDate if it was set)
                            jobItem.Status = JobItemStatus.Planned;
                            jobItem.ReservedDate = null;
                            jobItem.IsPendingSync = true;
                            _context.Entry(jobItem).State = EntityState.Modified;
                            _logger.LogInformation($"Reset JobItem {jobItem.Id} to Planned due to transfer {newStatus}");
                        }
                    }
                }
            }

            if (newStatus == TransferStatus.Completed)
            {
                // Set only on delivery. A cancel or failure leaves CompletedById unchanged.
                transfer.CompletedById = user.Id;

                // CRITICAL: Handle failed items FIRST before processing successful deliveries
                // This ensures failed items stay at their current location and don't get quantities delivered
                var failedItems = transfer.TransferItems.Where(ti => ti.Status == TransferItemStatus.Failed).ToList();

                // Failed items are handled before the delivery loop and switched to Returned. The
                // loop below then skips them, so they are not moved or credited to the job. They
                // also have Delivered status, so the job crediting later never counts them.
                foreach (var failedItem in failedItems)
                {
                    if (failedItem.Item != null)
                    {
                        _logger.LogInformation($"Keeping failed item {failedItem.ItemId} at current location (not moved)");

                        // Return items to source location (they stay where they were)
                        failedItem.Item.IsInTransit = false;
                        // Unlike the cancel path, ActiveTransferSyncId is left as is here.
                        failedItem.Item.ActiveTransferId = null;

                        // Mark as returned to source (electronic clearing)
                        failedItem.Status = TransferItemStatus.Returned;

                        // Log the failure reason in the item's description for traceability
                        var failureNote = $"[RETURNED] Item failed during transfer and returned to source on {DateTime.UtcNow:yyyy-MM-dd HH:mm}. Reason: {failedItem.FailureReason}";
                        // The return note is appended to any existing description, separated by a
                        // space, so earlier notes are kept.
                        failedItem.Item.Description = string.IsNullOrEmpty(failedItem.Item.Description)
                            ? failureNote
                            : $"{failedItem.Item.Description} {failureNote}";

                        _context.Entry(failedItem.Item).State = EntityState.Modified;
                        _context.Entry(failedItem).State = EntityState.Modified;
                    }
                }

                // Handle waypoint deliveries if this is a multi-stop transfer
                foreach (var transferItem in transfer.TransferItems)
                {
                    // Skip items that were already processed as failed
                    if (transferItem.Status == TransferItemStatus.Failed || transferItem.Status == TransferItemStatus.Returned)
                    {
                        // The Failed check in this condition cannot match here, because the loop
                        // above has already turned every Failed item with an Item into Returned. A
                        // Failed item without an Item is still skipped by it.
                        _logger.LogInformation($"Skipping transfer item {transferItem.Id} - already processed as failed/returned");
                        continue;
                    }

                    // Skip items that were already delivered to a waypoint
                    if (transferItem.DestinationWaypointId != null && transferItem.Notes != null && transferItem.Notes.Contains("Delivered to waypoint"))
                    {
                        // Partial waypoint deliveries are recognised by the note text. If that
                        // wording changes, such items would be moved and credited again on final
                        // delivery.
                        _logger.LogInformation($"Skipping transfer item {transferItem.Id} - already delivered to waypoint");
                        continue;
                    }

                    // Update transfer item status to delivered if not already
                    if (transferItem.Status == TransferItemStatus.InTransit || transferItem.Status == TransferItemStatus.Pending)
                    {
                        transferItem.Status = TransferItemStatus.Delivered;
                        // QuantityPicked takes priority when set, so a short pick is recorded as a
                        // short delivery.
                        transferItem.QuantityDelivered = transferItem.QuantityPicked ?? transferItem.Quantity;
                        _context.Entry(transferItem).State = EntityState.Modified;
                        _logger.LogInformation($"Marked transfer item {transferItem.Id} as delivered");
                    }

                    // This is called with the whole transfer once per transfer item, so it runs as
                    // many times as there are items still being delivered.
                    await _subUnits.FulfillSubUnitLinesAsync(transfer,
                        $"[CONSUMED on {DateTime.UtcNow:yyyy-MM-dd HH:mm} by {user?.UserName ?? "System"} - Sub-units delivered by transfer]");

                    // A quantity of zero or less is treated as 1, so there is always at least the
                    // original item to move.
                    var quantity = transferItem.Quantity > 0 ? transferItem.Quantity : 1;
                    _logger.LogInformation($"Processing transfer item {transferItem.Id} for item {transferItem.ItemId} with quantity {quantity}");

                    // When ItemId is null, nothing matches and the item is skipped with a warning.
                    var originalItem = await _context.Items
                        .FirstOrDefaultAsync(i => i.Id == transferItem.ItemId);

                    if (originalItem == null)
                    {
                        _logger.LogWarning($"Original item {transferItem.ItemId} not found, skipping transfer");
                        // This skip happens even when GroupedItemIds is set. A grouped line
                        // therefore still needs its original item to exist.
                        continue;
                    }

                    // Get all items to transfer (grouped IDs, or original + additional items based on quantity)
                    var itemsToTransfer = new List<Flex.Models.Item>();

                    // If GroupedItemIds is set, fetch those items instead of querying based on quantity
                    if (!string.IsNullOrEmpty(transferItem.GroupedItemIds))
                    {
                        // GroupedItemIds is a comma-separated list of ids, for example "12,
                        // 15,18". Empty entries are dropped, but any token that is not a number
                        // makes int.Parse throw and aborts the whole request before anything is
                        // saved.
                        var groupedIds = transferItem.GroupedItemIds
                            .Split(',', StringSplitOptions.RemoveEmptyEntries)
                            .Select(id => int.Parse(id.Trim()))
                            .ToList();

                        _logger.LogInformation($"Transfer item {transferItem.Id} has GroupedItemIds: {transferItem.GroupedItemIds} ({groupedIds.Count} items)");
                        var groupedItems = await _context.Items
                            .Where(i => groupedIds.Contains(i.Id) && !i.IsDeleted)
                            .ToListAsync();
                        // Deleted items are filtered out, so fewer items than listed may be moved.
                        itemsToTransfer.AddRange(groupedItems);
                        _logger.LogInformation($"Loaded {groupedItems.Count} items from GroupedItemIds");
                    }
                    else
                    {
                        // Add the original item
                        itemsToTransfer.Add(originalItem);

                        // If quantity > 1, find additional items with same name/location
                        if (quantity > 1)
                        {
                            // When there are no grouped ids, extra units are chosen by matching
                            // name and current location. No particular order is requested, so
                            // which items get picked is not fixed.
                            var additionalItems = await _context.Items
                                .Where(i => i.Id != transferItem.ItemId &&
                                           i.Name == originalItem.Name &&
                                           i.LocationId == originalItem.LocationId &&
                                           !i.IsDeleted)
                                .Take(quantity - 1)
                                .ToListAsync();

                            itemsToTransfer.AddRange(additionalItems);
                        }
                    }

                    _logger.LogInformation($"Found {itemsToTransfer.Count} items to transfer for transfer item {transferItem.Id}");
                    // A shortfall is only logged. Delivery goes ahead with the items that were
                    // found.
                    if (itemsToTransfer.Count < quantity)
                    {
                        _logger.LogWarning($"Could only find {itemsToTransfer.Count} of {quantity} requested items for transfer item {transferItem.Id}");
                    }

                    // Check if any item belongs to a bundle and if all bundle items are being transferred
                    var bundlesToBreak = new HashSet<int>();
                    // The bundle check and the move happen inside the same loop. An item is moved
                    // right after its bundle is evaluated, not after all items have been
                    // evaluated.
                    foreach (var item in itemsToTransfer)
                    {
                        // Each bundle is evaluated only once per transfer item, on the first of
                        // its items met in this loop.
                        if (item.BundleId.HasValue && !bundlesToBreak.Contains(item.BundleId.Value))
                        {
                            _logger.LogInformation($"Item {item.Id} ({item.Name}) belongs to bundle {item.BundleId}");

                            // Find the bundle to check if all items are being transferred
                            var bundle = await _context.Bundles
                                .Include(b => b.Items)
                                .FirstOrDefaultAsync(b => b.Id == item.BundleId.Value &&
                                                         b.OrganizationId == transfer.OrganizationId &&
                                                         b.IsActive && !b.IsDeleted);

                            // An inactive or deleted bundle, or one from another organization, is
                            // not checked for breaking. The move step further down still relocates
                            // it, because that lookup has no such filters.
                            if (bundle != null)
                            {
                                bundlesToBreak.Add(bundle.Id);

                                // Check if all items in the bundle are being transferred
                                var allBundleItemIds = bundle.Items.Select(i => i.Id).ToHashSet();
                                var transferItemIds = itemsToTransfer.Select(i => i.Id).ToHashSet();

                                // The bundle stays intact only if all of its items are in this
                                // transfer item's set. Items from other transfer lines on the same
                                // transfer do not count.
                                bool allItemsTransferred = allBundleItemIds.IsSubsetOf(transferItemIds);

                                if (allItemsTransferred)
                                {
                                    // All items are being transferred - keep bundle intact
                                    _logger.LogInformation($"All items from bundle {bundle.Id} are being transferred - keeping bundle intact");
                                }
                                else
                                {
                                    // Check if any items are tied to a job or sales order
                                    bool hasJobLink = transfer.JobId.HasValue || transfer.IsJobTransfer;
                                    // A partial bundle is broken only for job or sales order
                                    // transfers. Otherwise it is left as is, even though only some
                                    // of its items move.
                                    bool hasSalesOrderLink = transfer.SalesOrderId.HasValue || transfer.IsSalesOrderTransfer;

                                    if (hasJobLink || hasSalesOrderLink)
                                    {
                                        // Break the bundle - remove BundleId from all items
                                        foreach (var bundleItem in bundle.Items)
                                        {
                                            // These items are tracked, because the bundle was
                                            // loaded with Include. Clearing BundleId here also
                                            // clears it on any such item still to come in this
                                            // loop, so that item will not pull the bundle along.
                                            bundleItem.BundleId = null;
                                        }

                                        // Mark bundle as broken/inactive
                                        bundle.IsActive = false;
                                        bundle.Description = string.IsNullOrEmpty(bundle.Description)
                                            ? $"Bundle broken on {DateTime.UtcNow:yyyy-MM-dd HH:mm} due to partial transfer"
                                            : $"{bundle.Description}\n[BROKEN on {DateTime.UtcNow:yyyy-MM-dd HH:mm} due to partial transfer]";

                                        // The broken bundle is made inactive and kept rather than
                                        // deleted. The note records when and why it was broken.
                                        _context.Entry(bundle).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
                                    }
                                }
                            }
                        }

                        // Transfer the item - to waypoint destination if applicable, otherwise to transfer destination
                        Flex.Models.TransferWaypoint? destinationWaypoint = null;
                        // A waypoint assignment takes priority, then the item's own destination,
                        // then the transfer's destination.
                        int? destinationLocationId;

                        // Determine the destination for this transfer item
                        if (transferItem.DestinationWaypointId != null)
                        {
                            // This item is assigned to a specific waypoint
                            destinationWaypoint = transfer.Waypoints.FirstOrDefault(w => w.Id == transferItem.DestinationWaypointId);
                            if (destinationWaypoint != null)
                            {
                                // If the waypoint id points to a waypoint not on this transfer,
                                // the item silently falls back to the transfer destination, with
                                // only a warning logged.
                                destinationLocationId = destinationWaypoint.LocationId;
                                _logger.LogInformation($"Item {item.Id} is assigned to waypoint {destinationWaypoint.Id} at location {destinationWaypoint.LocationId}");
                            }
                            else
                            {
                                // Waypoint not found, fall back to transfer destination
                                destinationLocationId = transfer.DestinationLocationId;
                                _logger.LogWarning($"Waypoint {transferItem.DestinationWaypointId} not found, using transfer destination");
                            }
                        }
                        else if (transferItem.DestinationLocationId != null)
                        {
                            // Item has its own specific destination location (from job return or multi-drop)
                            destinationLocationId = transferItem.DestinationLocationId.Value;
                        }
                        else
                        {
                            // Use transfer's overall destination
                            destinationLocationId = transfer.DestinationLocationId;
                        }

                        // Update location
                        item.LocationId = destinationLocationId;

                        // Clear transfer-in-progress flags so item is available at new location
                        item.IsInTransit = false;
                        // The item is tracked, so these changes are saved by the final
                        // SaveChangesAsync without an explicit Update.
                        item.ActiveTransferId = null;

                        _logger.LogInformation($"Updated location for item {item.Id} ({item.Name}) to destination {destinationLocationId}");

                        // Recursively update any child items contained within this item
                        await UpdateChildItemLocations(item.Id, destinationLocationId.GetValueOrDefault(), transfer.Id);

                        // Move the item's bundle along with it
                        if (item.BundleId != null)
                        {
                            // The bundle moves to wherever the first item processed with this
                            // BundleId goes. If its items have different destinations, the last
                            // one processed decides the bundle's location.
                            var bundle = await _context.Bundles.FirstOrDefaultAsync(b => b.Id == item.BundleId.Value);
                            if (bundle != null)
                            {
                                // A null destination becomes location 0 for the bundle.
                                bundle.LocationId = destinationLocationId.GetValueOrDefault();
                                bundle.IsInTransit = false;
                                bundle.ActiveTransferId = null;
                                _logger.LogInformation($"Updated bundle {bundle.Id} location to {destinationLocationId} and cleared IsInTransit (following item {item.Id})");
                            }
                        }
                    }
                }

                // If this is a job transfer, update job item delivered quantities to match what was actually transferred
                if (transfer.JobId.HasValue)
                {
                    // Job crediting runs after all moves, using the Delivered statuses set above.
                    _logger.LogInformation($"[UpdateStatus] Processing job transfer completion for Job {transfer.JobId}");
                    // Load the full job with items to ensure we have all data
                    var job = await _context.Jobs
                        .Include(j => j.Items)
                        .FirstOrDefaultAsync(j => j.Id == transfer.JobId.Value);

                    if (job != null)
                    {
                        _logger.LogInformation($"[UpdateStatus] Found job {job.Id} with {job.Items.Count} job items");
                        // Source and destination locations of the completed transfer, used to
                        // decide whether the job should auto-start
                        var completedSourceLocation = await _context.Locations
                            .Include(l => l.LocationType)
                            .FirstOrDefaultAsync(l => l.Id == transfer.SourceLocationId);

                        // The locations are loaded only to classify the transfer as a return. The
                        // result depends on LocationType.IsJobSite.
                        var completedDestinationLocation = await _context.Locations
                            .Include(l => l.LocationType)
                            .FirstOrDefaultAsync(l => l.Id == transfer.DestinationLocationId);

                        // Auto start the job unless the completed transfer is a return
                        // (job site -> stock). A return does NOT start the job.
                        bool isReturn = completedSourceLocation?.LocationType?.IsJobSite == true
                            && completedDestinationLocation?.LocationType?.IsJobSite != true;
                        // A transfer is a return only when it goes from a job site to somewhere
                        // that is not a job site. Missing locations or types count as "not a
                        // return", so the job is auto-started.
                        if (!isReturn)
                        {
                            // Uses Email with a null-forgiving operator. The user account is
                            // expected to have an email.
                            await _jobLifecycleService.AutoStartJobAsync(
                                job,
                                user.Email!,
                                $"{user.FirstName} {user.LastName}".Trim(),
                                "items delivered by transfer");
                        }
                        else
                        {
                            _logger.LogInformation($"[UpdateStatus] Transfer {transfer.Id} is a return (job site -> stock); job {job.Id} not auto-started");
                        }

                        // Sum up quantities being delivered per item template
                        var deliveredByTemplate = new Dictionary<int, int>();
                        // Skipped and waypoint-delivered items that are already Delivered are
                        // counted here again.
                        foreach (var ti in transfer.TransferItems.Where(ti => ti.Status == TransferItemStatus.Delivered))
                        {
                            // A zero or negative quantity counts as 1 when the line points to an
                            // item, and as 0 otherwise.
                            var qty = ti.Quantity > 0 ? ti.Quantity : (ti.ItemId.HasValue ? 1 : 0);
                            if (qty <= 0) continue;

                            // Exact line on the job — credit that line first.
                            if (ti.JobItemId != null)
                            {
                                var exactLine = job.Items.FirstOrDefault(x => x.Id == ti.JobItemId.Value && !x.IsDeleted);
                                if (exactLine != null)
                                {
                                    // The credit is capped at what the line still needs. For
                                    // example, 5 ordered, 3 delivered and 4 arriving gives credit
                                    // 2, and the 2 left over go to template matching.
                                    var credit = Math.Min(qty, Math.Max(0, exactLine.Quantity - exactLine.DeliveredQuantity));
                                    if (credit > 0)
                                    {
                                        exactLine.DeliveredQuantity += credit;
                                        if (exactLine.DeliveredQuantity >= exactLine.Quantity)
                                            exactLine.Status = JobItemStatus.Used;
                                        _context.Entry(exactLine).State = EntityState.Modified;
                                        _logger.LogInformation($"[UpdateStatus] Credited JobItem {exactLine.Id} (line match): DeliveredQuantity +{credit} -> {exactLine.DeliveredQuantity}, Status: {exactLine.Status}");
                                    }
                                    // Only the leftover beyond the exact line's need is passed on
                                    // to template matching.
                                    qty -= credit;
                                    if (qty <= 0) continue;
                                }
                            }

                            // The line's own template takes priority over the item's template.
                            // Without either one, the leftover is dropped.
                            var tid = ti.ItemTemplateId ?? ti.Item?.TemplateId ?? 0;
                            if (tid > 0)
                                deliveredByTemplate[tid] = deliveredByTemplate.GetValueOrDefault(tid) + qty;
                        }

                        // Match JobItems by their requested Template ID to track progress accurately
                        // This ensures we don't accidentally link an item to the wrong job line just because of its Name
                        foreach (var req in job.Items)
                        {
                            // Deleted job lines never receive credit.
                            if (req.IsDeleted) continue;

                            // Leftover quantity fills the job lines that share the template, in
                            // the order of job.Items. Each line takes what it still needs, until
                            // the leftover runs out.
                            if (deliveredByTemplate.TryGetValue(req.ItemTemplateId, out int deliveredQty) && deliveredQty > 0)
                            {
                                // How much is left to fulfill for this requirement line
                                var needed = Math.Min(deliveredQty, Math.Max(0, req.Quantity - req.DeliveredQuantity));
                                if (needed > 0)
                                {
                                    var oldDelivered = req.DeliveredQuantity;
                                    req.DeliveredQuantity += needed;
                                    // The remaining pool is reduced, so two lines with the same
                                    // template are not both credited from the same units.
                                    deliveredByTemplate[req.ItemTemplateId] = deliveredQty - needed;

                                    if (req.DeliveredQuantity >= req.Quantity)
                                        req.Status = JobItemStatus.Used;

                                    _logger.LogInformation($"[UpdateStatus] Updated JobItem {req.Id} (Template {req.ItemTemplateId}): DeliveredQuantity {oldDelivered} -> {req.DeliveredQuantity} (added {needed}), Status: {req.Status}");
                                    _context.Entry(req).State = EntityState.Modified;
                                }
                            }
                        }
                    }
                    else
                    {
                        _logger.LogWarning($"[UpdateStatus] Job {transfer.JobId} not found for transfer {transfer.Id}");
                    }
                }
            }

            // The single save point. A database error here leaves none of the changes above in
            // place.
            await _context.SaveChangesAsync();

            _logger.LogInformation($"Transfer {transfer.Id} status updated to {newStatus} by {user.UserName}");
            TempData["Message"] = $"Transfer status updated to {newStatus}";
            return RedirectToAction(nameof(Details), new { id = transfer.Id });
        }
    }
}
