/*
 * Records a transport arrival for a location transfer, either at one intermediate waypoint or at
 * the final destination. With a waypoint id, it marks that waypoint arrived, moves the vehicle
 * there, and relocates the items and bundles assigned to that stop. Without one, it completes the
 * transfer: failed items go back to the source, and every remaining non-waypoint item group is
 * consumed at a job destination, restored to inventory on a return, or simply moved, while bundles
 * are kept whole or broken and job item quantities and material cost are adjusted. All changes are
 * staged on the tracked context and committed by one SaveChangesAsync, and the action always
 * redirects to WaypointDelivery with the outcome carried in TempData.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using Flex.Models;
using Flex.Data;
using Flex.Helpers;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Flex.Services;
using Task = System.Threading.Tasks.Task;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers
{
    public partial class LocationTransfersController : Controller
    {
        // POST: LocationTransfers/MarkStopArrived
        [HttpPost("LocationTransfers/MarkStopArrived")]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> MarkStopArrived(int transferId, int? waypointId)
        {
            // The raw inputs are logged before any lookup, so a request for an unknown transfer
            // still leaves its ids in the log.
            _logger.LogInformation($"=== MARK STOP ARRIVED V2 === TransferId: {transferId}, WaypointId: {waypointId}");
            // The user supplies the organization scope for the lookup and, later, the email, name
            // and user name written into job start calls and item notes.
            var user = await _userManager.GetUserAsync(User);
            // The lookup is scoped to the caller's organization, so a transfer id from another
            // organization gets NotFound instead of being updated.
            var transfer = await _context.LocationTransferLogs
                .Include(t => t.Waypoints)
                    .ThenInclude(w => w.Location)
                .Include(t => t.TransferItems)
                    .ThenInclude(ti => ti.Item)
                        .ThenInclude(i => i.Bundle)
                .Include(t => t.DestinationLocation)
                .Include(t => t.TransportVehicle)
                .FirstOrDefaultAsync(t => t.Id == transferId && t.OrganizationId == user!.OrganizationId);

            // This return happens before the try block, so nothing has been staged on the context
            // at this point.
            if (transfer == null)
            {
                _logger.LogWarning($"Transfer {transferId} not found");
                return NotFound();
            }

            // Everything after the lookup runs inside one try; any exception is logged, turned
            // into an ErrorMessage in TempData, and the method still falls through to the
            // redirect.
            try
            {
                // A waypoint id selects the intermediate-stop path; a null id selects completion
                // of the whole transfer at its destination.
                if (waypointId.HasValue)
                {
                    // Mark a specific waypoint as arrived and move items to that waypoint
                    var waypoint = transfer.Waypoints.FirstOrDefault(w => w.Id == waypointId.Value);
                    // A waypoint id that is not among this transfer's waypoints only logs a
                    // warning; SaveChangesAsync still runs and no success message is set.
                    if (waypoint != null)
                    {
                        // The old status is logged before it is overwritten, so the log shows the
                        // transition.
                        _logger.LogInformation($"Updating waypoint {waypointId} status from {waypoint.Status} to Arrived");
                        waypoint.Status = WaypointStatus.Arrived;
                        waypoint.ActualArrivalTime = DateTime.UtcNow;

                        // Update transfer's current waypoint
                        transfer.Status = TransferStatus.InTransit;
                        // The transfer stays InTransit after a waypoint arrival; only the
                        // null-waypoint path sets Completed.
                        transfer.CurrentWaypointId = waypointId.Value;

                        // Update transport vehicle location if it exists (for vehicle transfers)
                        if (transfer.TransportVehicleId.HasValue && transfer.TransportVehicle != null)
                        {
                            // Both TransportVehicleId and the loaded TransportVehicle navigation
                            // must be present; the vehicle's ParentLocationId then follows the
                            // waypoint's location.
                            transfer.TransportVehicle.ParentLocationId = waypoint.LocationId;
                            _context.Entry(transfer.TransportVehicle).State = EntityState.Modified;
                            _logger.LogInformation($"Transport vehicle {transfer.TransportVehicle.Name} arrived at waypoint {waypoint.Location?.Name}");
                        }

                        // Find and move items designated for this waypoint
                        var itemsForWaypoint = transfer.TransferItems
                            .Where(ti => ti.DestinationWaypointId == waypointId.Value)
                            .ToList();

                        // The count covers transfer items assigned to this waypoint, whatever
                        // their current status.
                        _logger.LogInformation($"Found {itemsForWaypoint.Count} items designated for waypoint {waypointId}");

                        // Track bundle IDs that have already been moved to prevent duplicate processing
                        // when multiple TransferItems reference items from the same bundle
                        var processedBundleIdsForWaypoint = new HashSet<int>();

                        // Each transfer item assigned to this waypoint is processed on its own,
                        // with its own item query.
                        foreach (var transferItem in itemsForWaypoint)
                        {
                            // Use the GroupedItemIds-aware method to get all items
                            // This ensures all identical grouped items are moved, not just the primary item
                            var allItemIds = GetAllItemIdsForTransferItem(transferItem);
                            // The ids from GetAllItemIdsForTransferItem are resolved to Item rows
                            // in one query per transfer item, with Bundle included for the bundle
                            // update below.
                            var allItems = await _context.Items
                                .Include(i => i.Bundle)
                                .Where(i => allItemIds.Contains(i.Id))
                                .ToListAsync();

                            // A transfer item whose ids match no rows is skipped entirely, so its
                            // notes and status stay unchanged.
                            if (!allItems.Any())
                            {
                                _logger.LogWarning($"TransferItem {transferItem.Id} has no items found (GroupedItemIds: {transferItem.GroupedItemIds ?? "null"})");
                                continue;
                            }

                            // The log shows how many rows were found, which can exceed one when
                            // the transfer item groups several items.
                            _logger.LogInformation($"Moving {allItems.Count} item(s) for transfer item {transferItem.Id} to waypoint location {waypoint.LocationId}");

                            // Move all items for this transfer item
                            foreach (var item in allItems)
                            {
                                // oldLocationId is kept only for the log message.
                                var oldLocationId = item.LocationId;
                                // On the waypoint path items are only relocated and cleared of
                                // IsInTransit; consumption and clearing of ActiveTransferId happen
                                // only on the final-destination path.
                                item.LocationId = waypoint.LocationId;
                                item.IsInTransit = false;
                                _context.Entry(item).State = EntityState.Modified;
                                _logger.LogInformation($"Moved item {item.Id} ({item.Name}) from {oldLocationId} to waypoint {waypoint.LocationId}");

                                // Update bundle location if item belongs to a bundle
                                // Check the set to prevent processing the same bundle multiple times
                                if (item.BundleId.HasValue && !processedBundleIdsForWaypoint.Contains(item.BundleId.Value))
                                {
                                    // The id is added before the lookup, so a bundle that is
                                    // missing or already in place is not looked up again for later
                                    // items.
                                    processedBundleIdsForWaypoint.Add(item.BundleId.Value);
                                    // The Bundle loaded by the Include is used first, with a query
                                    // by id as the fallback.
                                    var bundle = item.Bundle
                                        ?? await _context.Bundles.FirstOrDefaultAsync(b => b.Id == item.BundleId.Value);
                                    // Example: two grouped items of bundle 7 arrive here; the
                                    // first sets bundle 7 to the waypoint location, the second is
                                    // skipped by the set, and a bundle already at that location is
                                    // left unmodified.
                                    if (bundle != null && bundle.LocationId != waypoint.LocationId)
                                    {
                                        bundle.LocationId = waypoint.LocationId;
                                        _logger.LogInformation($"Updated bundle {bundle.Id} location to waypoint {waypoint.LocationId}");
                                        _context.Entry(bundle).State = EntityState.Modified;
                                    }
                                }
                            }

                            // Update transfer item notes to show partial delivery
                            var notes = $"Delivered {allItems.Count} item(s) to waypoint {waypoint.WaypointOrder} ({waypoint.Location?.Name}) at {DateTime.UtcNow:yyyy-MM-dd HH:mm}";
                            // Notes are appended with a newline, so several arrivals build up a
                            // history on the same transfer item.
                            transferItem.Notes = string.IsNullOrEmpty(transferItem.Notes)
                                ? notes
                                : $"{transferItem.Notes}\n{notes}";
                            // Only Pending and InTransit items are promoted; QuantityDelivered
                            // takes QuantityPicked when set, otherwise Quantity, so Quantity 10
                            // with 8 picked records 8.
                            if (transferItem.Status == TransferItemStatus.InTransit || transferItem.Status == TransferItemStatus.Pending)
                            {
                                transferItem.Status = TransferItemStatus.Delivered;
                                transferItem.QuantityDelivered = transferItem.QuantityPicked ?? transferItem.Quantity;
                            }
                            // The transfer item is marked modified even when its status is
                            // unchanged, so the appended notes are saved.
                            _context.Entry(transferItem).State = EntityState.Modified;
                        }

                        // The count is the number of assigned transfer items, including any
                        // skipped above because no rows were found.
                        TempData["SuccessMessage"] = $"Arrival confirmed at {waypoint.Location?.Name}. {itemsForWaypoint.Count} item(s) delivered.";
                    }
                    else
                    {
                        // No TempData message is set here, so the redirect shows no confirmation
                        // for an unknown waypoint.
                        _logger.LogWarning($"Waypoint {waypointId} not found in transfer {transferId}");
                    }
                }
                else
                {
                    // Mark entire transfer as completed (arrived at final destination)
                    _logger.LogInformation($"Marking transfer {transferId} as completed (arrived at destination)");
                    // The status change is staged first and is only written by the single
                    // SaveChangesAsync after this branch.
                    transfer.Status = TransferStatus.Completed;

                    // Determine transfer type for consumption logic - MUST CHECK BEFORE MOVING ITEMS
                    var destinationLocation = await _context.Locations
                        .Include(l => l.LocationType)
                        .FirstOrDefaultAsync(l => l.Id == transfer.DestinationLocationId);

                    // Both locations are loaded with LocationType because the return and
                    // consumption flags depend on IsJobSite and ConsumesInventory; a missing
                    // location makes its checks false.
                    var sourceLocation = await _context.Locations
                        .Include(l => l.LocationType)
                        .FirstOrDefaultAsync(l => l.Id == transfer.SourceLocationId);

                    // Determine if this is a return transfer (job site going back to non-job location)
                    // A return transfer is: Job Site → Warehouse/Truck
                    // But a Job Site → Job Site transfer is NOT a return
                    var isReturnTransfer = sourceLocation?.LocationType?.IsJobSite == true
                                          && destinationLocation?.LocationType?.IsJobSite != true;

                    // Consume items at destination only when the transfer is not a return and:
                    // 1. The transfer belongs to a job
                    // 2. OR destination is a job site
                    // 3. OR destination consumes inventory
                    var isJobSiteDestination = !isReturnTransfer &&
                                            (transfer.JobId.HasValue ||
                                            destinationLocation?.LocationType?.IsJobSite == true ||
                                            destinationLocation?.LocationType?.ConsumesInventory == true);

                    // relatedJob stays null unless a JobId resolves, and every job item and cost
                    // update below checks it. Example flags: job site to warehouse is a return, so
                    // nothing is consumed even with a JobId; warehouse to job site consumes;
                    // warehouse to warehouse with a JobId also consumes, because the JobId alone
                    // is enough.
                    Job? relatedJob = null;

                    // Update job items and dates if this is a job transfer
                    if (transfer.JobId.HasValue)
                    {
                        // The job's Items are loaded and tracked; these same JobItem entities are
                        // allocated to or reverted below.
                        relatedJob = await _context.Jobs
                            .Include(j => j.Items)
                            .FirstOrDefaultAsync(j => j.Id == transfer.JobId.Value);

                        if (relatedJob != null)
                        {
                            // Reload JobItems to ensure we have the latest DeliveredQuantity values
                            foreach (var jobItem in relatedJob.Items)
                            {
                                // ReloadAsync overwrites each tracked JobItem with its stored
                                // values, so allocation starts from the database's
                                // DeliveredQuantity rather than values cached in this context.
                                await _context.Entry(jobItem).ReloadAsync();
                                _logger.LogInformation($"[MarkStopArrived] Reloaded JobItem {jobItem.Id}: Template={jobItem.ItemTemplateId}, " +
                                    $"Quantity={jobItem.Quantity}, DeliveredQuantity={jobItem.DeliveredQuantity}, " +
                                    $"Status={jobItem.Status}");
                            }

                            // Auto-start if arriving at a job site destination
                            if (isJobSiteDestination)
                            {
                                // The job is auto-started only when it resolves and the arrival
                                // counts as job-site consumption, so a return transfer never
                                // starts it; the call comes before any items are consumed.
                                await _jobLifecycleService.AutoStartJobAsync(
                                    relatedJob,
                                    user!.Email!,
                                    $"{user.FirstName} {user.LastName}".Trim(),
                                    "items delivered by transfer");
                            }
                        }
                    }

                    // Update transport vehicle location if it exists (for vehicle transfers reaching final destination)
                    if (transfer.TransportVehicleId.HasValue && transfer.TransportVehicle != null)
                    {
                        // On completion the vehicle moves to the transfer's final
                        // DestinationLocationId instead of a waypoint location.
                        transfer.TransportVehicle.ParentLocationId = transfer.DestinationLocationId;
                        _context.Entry(transfer.TransportVehicle).State = EntityState.Modified;
                        _logger.LogInformation($"Transport vehicle {transfer.TransportVehicle.Name} arrived at final destination {transfer.DestinationLocation?.Name}");
                    }

                    // Handle failed items first - return them to source location
                    var failedItems = transfer.TransferItems
                        .Where(ti => ti.Status == TransferItemStatus.Failed)
                        .ToList();

                    // Failed items are handled before delivery, and the delivery list below
                    // excludes both Failed and Returned statuses, so they are never delivered or
                    // consumed.
                    foreach (var transferItem in failedItems)
                    {
                        // Use the GroupedItemIds-aware method to get all failed items
                        var failedItemIds = GetAllItemIdsForTransferItem(transferItem);
                        // Bundle is not included here, and the failed path does not touch bundles.
                        var itemsToReturn = await _context.Items
                            .Where(i => failedItemIds.Contains(i.Id))
                            .ToListAsync();

                        foreach (var item in itemsToReturn)
                        {
                            // Return failed item to source location
                            _logger.LogInformation($"Returning failed item {item.Id} to source location {transfer.SourceLocationId}");
                            // Failed items go back to SourceLocationId and lose their
                            // ActiveTransferId.
                            item.LocationId = transfer.SourceLocationId;
                            item.ActiveTransferId = null;

                            // Add note about return
                            var returnNote = $"[RETURNED] Item failed during transfer and returned to source on {DateTime.UtcNow:yyyy-MM-dd HH:mm}. Reason: {transferItem.FailureReason}";
                            // The return note carries the transfer item's FailureReason and is
                            // appended to the description after a space.
                            item.Description = string.IsNullOrEmpty(item.Description)
                                ? returnNote
                                : $"{item.Description} {returnNote}";

                            _context.Entry(item).State = EntityState.Modified;
                        }

                        // Mark transfer item as returned
                        transferItem.Status = TransferItemStatus.Returned;
                        // Status Returned replaces Failed, which still keeps the item out of the
                        // delivery filter that follows.
                        _context.Entry(transferItem).State = EntityState.Modified;
                    }

                    // Move non-failed items to destination (excluding items already delivered at waypoints)
                    var itemsForWaypoint = transfer.TransferItems
                        .Where(ti => !ti.DestinationWaypointId.HasValue &&
                                     ti.Status != TransferItemStatus.Failed &&
                                     ti.Status != TransferItemStatus.Returned)
                        .ToList();

                    // Mark transfer items as delivered if they're still pending or in transit
                    decimal totalMaterialCost = 0;
                    // This list holds the final-destination items: no waypoint assignment, not
                    // Failed and not Returned; items assigned to a waypoint are excluded here
                    // whatever their status.
                    foreach (var transferItem in itemsForWaypoint)
                    {
                        // Only Pending and InTransit items are promoted to Delivered. Items already
                        // in other states keep their status but still move or are consumed below. If
                        // QuantityPicked is null, the ordered Quantity is used.
                        if (transferItem.Status == TransferItemStatus.Pending || transferItem.Status == TransferItemStatus.InTransit)
                        {
                            // The same promotion rule as on the waypoint path is used, so a later
                            // re-run leaves already Delivered items unchanged.
                            transferItem.Status = TransferItemStatus.Delivered;
                            transferItem.QuantityDelivered = transferItem.QuantityPicked ?? transferItem.Quantity;
                            _context.Entry(transferItem).State = EntityState.Modified;
                        }
                    }

                    // Fulfill sub-unit lines BEFORE the item-level consume/move loop,
                    // while the source parent records are still at the source location.
                    await _subUnits.FulfillSubUnitLinesAsync(
                        transfer,
                        $"[CONSUMED on {DateTime.UtcNow:yyyy-MM-dd HH:mm} by {user?.UserName ?? "System"} - Sub-units delivered by transfer]");

                    // Decide per bundle whether it arrives intact or is broken apart.
                    // Bundles may only be broken on job or sales order transfers.
                    var isJobTransfer = transfer.JobId.HasValue || isJobSiteDestination;
                    // Example: no JobId, a warehouse destination and no SalesOrderId make
                    // allowBundleBreaking false, so every bundle arrives intact.
                    var isSalesOrderTransfer = transfer.SalesOrderId.HasValue;
                    var allowBundleBreaking = isJobTransfer || isSalesOrderTransfer;
                    // arrivedBundleIds makes each bundle's keep-or-break decision happen once,
                    // however many of its items are in the transfer.
                    var arrivedBundleIds = new HashSet<int>();

                    // Bundle membership here is read from each transfer item's Item navigation
                    // only; transfer items without a loaded Item are skipped.
                    foreach (var transferItem in itemsForWaypoint.Where(ti => ti.Item != null).ToList())
                    {
                        var item = transferItem.Item!;
                        if (item.BundleId.HasValue && !arrivedBundleIds.Contains(item.BundleId.Value))
                        {
                            _logger.LogInformation($"Item {item.Id} arriving at destination belongs to bundle {item.BundleId}. " +
                                $"Transfer type: Job={isJobTransfer}, SalesOrder={isSalesOrderTransfer}");

                            // The bundle must belong to the transfer's organization, be active and
                            // not deleted; otherwise nothing changes and its id is not recorded,
                            // so a later transfer item may query it again.
                            var bundle = await _context.Bundles
                                .Include(b => b.Items)
                                .FirstOrDefaultAsync(b => b.Id == item.BundleId.Value
                                    && b.OrganizationId == transfer.OrganizationId
                                    && b.IsActive
                                    && !b.IsDeleted);

                            if (bundle != null)
                            {
                                arrivedBundleIds.Add(bundle.Id);

                                // bundleItemIds holds every member of the bundle, including
                                // members that are not part of this transfer.
                                var bundleItemIds = bundle.Items.Select(i => i.Id).ToHashSet();
                                var bundleTransferItems = transfer.TransferItems
                                    .Where(ti => ti.ItemId.HasValue && bundleItemIds.Contains(ti.ItemId.Value))
                                    .ToList();
                                // The arriving subset applies the same filter as the delivery
                                // list: no waypoint assignment, not Failed, not Returned.
                                var arrivingBundleTransferItems = bundleTransferItems
                                    .Where(ti => !ti.DestinationWaypointId.HasValue &&
                                                 ti.Status != TransferItemStatus.Failed &&
                                                 ti.Status != TransferItemStatus.Returned)
                                    .ToList();

                                // Without permission to break, the bundle is always kept intact
                                // and moved whole.
                                var shouldBreakBundle = false;
                                if (allowBundleBreaking)
                                {
                                    // Break the bundle if not all of its items are in this transfer or not all of them arrive here
                                    var wholeBundleInTransfer = bundleItemIds.Count == bundleTransferItems.Count;
                                    // Example: a 4-item bundle with 3 items in the transfer is
                                    // broken because it is not wholly in the transfer; with all 4
                                    // in the transfer but one assigned to a waypoint, 3 arriving
                                    // differs from 4, so it is broken too.
                                    var wholeBundleArriving = bundleTransferItems.Count == arrivingBundleTransferItems.Count;
                                    shouldBreakBundle = !wholeBundleInTransfer || !wholeBundleArriving;
                                }

                                if (shouldBreakBundle)
                                {
                                    foreach (var bundleItem in bundle.Items)
                                    {
                                        // Clearing BundleId detaches the tracked members loaded by
                                        // the Include, so they are no longer bundle members once
                                        // saved.
                                        bundleItem.BundleId = null;
                                    }
                                    // The bundle record is kept but deactivated, with a dated note
                                    // added to its description.
                                    bundle.IsActive = false;
                                    bundle.Description = string.IsNullOrEmpty(bundle.Description)
                                        ? $"Bundle broken on {DateTime.UtcNow:yyyy-MM-dd HH:mm} at destination arrival"
                                        : $"{bundle.Description}\n[BROKEN on {DateTime.UtcNow:yyyy-MM-dd HH:mm} at destination arrival]";
                                    _context.Entry(bundle).State = EntityState.Modified;
                                }
                                else
                                {
                                    // GetValueOrDefault yields 0 when DestinationLocationId is
                                    // null.
                                    bundle.LocationId = transfer.DestinationLocationId.GetValueOrDefault();
                                    bundle.IsInTransit = false;
                                    bundle.ActiveTransferId = null;
                                    // An intact bundle is reactivated and cleared of its transit
                                    // fields at the destination.
                                    bundle.IsActive = true;
                                    _context.Entry(bundle).State = EntityState.Modified;
                                }
                            }
                        }
                    }

                    // Track bundle IDs that have already been moved to prevent duplicate processing
                    // when multiple transfer items reference items from the same bundle
                    var processedBundleIds = new HashSet<int>();

                    // Each final-destination transfer item goes through exactly one of three
                    // branches, consume, return or move, chosen by the flags computed above.
                    foreach (var transferItem in itemsForWaypoint)
                    {
                        // Get all items for this transfer item (handles grouped items)
                        var allItemIds = GetAllItemIdsForTransferItem(transferItem);

                        // The count logged is the number of ids to look for, which can differ from
                        // the number of rows found.
                        _logger.LogInformation($"Processing transfer item {transferItem.Id}: {allItemIds.Count} items to process (GroupedItemIds: {transferItem.GroupedItemIds ?? "null"})");

                        // Since the context tracks entities, items detached from a broken bundle
                        // above come back here with BundleId already null and skip the bundle
                        // update at the end.
                        var items = await _context.Items
                            .Include(i => i.Bundle)
                            .Where(i => allItemIds.Contains(i.Id))
                            .ToListAsync();

                        // A transfer item with no rows keeps its notes, adds no cost and changes
                        // no job item, but is still counted in the success message.
                        if (!items.Any())
                        {
                            _logger.LogWarning($"No items found for transfer item {transferItem.Id}");
                            continue;
                        }

                        // Get templateId from first item for JobItem matching
                        var templateId = items.First().TemplateId;

                        // Consumption soft-deletes each item at the destination rather than moving
                        // it as live stock.
                        if (isJobSiteDestination)
                        {
                            // CONSUME ITEMS at job site - they are physically used for installation
                            _logger.LogInformation($"Consuming {items.Count} item(s) at job site {transfer.DestinationLocationId}");

                            // The note names the destination and the user, falling back to
                            // "System" when no user name is available.
                            var consumptionNote = $"[CONSUMED at {destinationLocation?.Name} on {DateTime.UtcNow:yyyy-MM-dd HH:mm} by {user?.UserName ?? "System"}]";

                            foreach (var item in items)
                            {
                                // Mark as deleted (consumed) instead of moving
                                // Ensure item is at the destination location before marking as deleted
                                item.IsDeleted = true;
                                item.LocationId = transfer.DestinationLocationId; // Ensure it's at destination for audit trail
                                item.ActiveTransferId = null; // Clear transfer references
                                // The consumption note is appended after a space; the return
                                // branch later strips notes of this bracketed form.
                                item.Description = string.IsNullOrEmpty(item.Description)
                                    ? consumptionNote
                                    : $"{item.Description} {consumptionNote}";
                                _context.Entry(item).State = EntityState.Modified;
                                _logger.LogInformation($"Consumed item {item.Id} ({item.Name}) at job site");
                            }

                            // Update JobItem DeliveredQuantity and material cost
                            if (relatedJob != null && templateId.HasValue)
                            {
                                // Only Reserved or Used job items for the same template can receive
                                // quantity. Returned job items never do.
                                var jobItemsToUpdate = relatedJob.Items
                                    .Where(ji => ji.ItemTemplateId == templateId.Value
                                        && (ji.Status == JobItemStatus.Reserved || ji.Status == JobItemStatus.Used))
                                    .ToList();

                                // Allocate consumed items to JobItems in order of DeliveredQuantity (FIFO - first need, first allocated)
                                var remainingToAllocate = items.Count;

                                // Example: job items A (Quantity 5, Delivered 3) and B (Quantity
                                // 4, Delivered 0) with 4 consumed items; B comes first and takes
                                // min(4, 4) = 4, the remainder reaches 0, and A is unchanged.
                                // Items beyond all remaining needs are neither allocated nor
                                // costed.
                                foreach (var jobItem in jobItemsToUpdate.OrderBy(ji => ji.DeliveredQuantity))
                                {
                                    if (remainingToAllocate <= 0)
                                        break;

                                    // A job item already at or above its Quantity has no remaining
                                    // need and is skipped.
                                    var remainingNeeded = jobItem.Quantity - jobItem.DeliveredQuantity;

                                    if (remainingNeeded > 0)
                                    {
                                        // toApply caps the allocation at both the job item's need
                                        // and what is left of this group.
                                        var toApply = Math.Min(remainingNeeded, remainingToAllocate);
                                        var previousDelivered = jobItem.DeliveredQuantity;

                                        // Update DeliveredQuantity instead of Quantity
                                        jobItem.DeliveredQuantity += toApply;
                                        remainingToAllocate -= toApply;

                                        _logger.LogInformation($"Updating JobItem {jobItem.Id} DeliveredQuantity: {previousDelivered} -> {jobItem.DeliveredQuantity} " +
                                            $"(Applied: {toApply}, Template: {jobItem.ItemTemplateId}, Total Needed: {jobItem.Quantity})");

                                        // Check if fully delivered
                                        if (jobItem.DeliveredQuantity >= jobItem.Quantity)
                                        {
                                            // A job item becomes Used with a UsedDate only once
                                            // DeliveredQuantity reaches Quantity; a partial
                                            // delivery keeps its current status.
                                            jobItem.Status = JobItemStatus.Used;
                                            jobItem.UsedDate = DateTime.UtcNow;
                                            _logger.LogInformation($"JobItem {jobItem.Id} fully delivered, marking as Used");
                                        }

                                        // Every job item updated from this group points
                                        // ActualItemId at the group's first item.
                                        jobItem.ActualItemId = items.First().Id;
                                        // Mark JobItem as modified to ensure changes are persisted
                                        _context.Entry(jobItem).State = EntityState.Modified;

                                        // Track costs
                                        totalMaterialCost += jobItem.UnitCost * toApply;
                                    }
                                }
                            }

                            // Update transfer item notes
                            var consumptionNotes = $"[CONSUMED] {items.Count} item(s) consumed at job site {destinationLocation?.Name} at {DateTime.UtcNow:yyyy-MM-dd HH:mm}";
                            // The consumption note is added to the transfer item's notes with a
                            // newline separator.
                            transferItem.Notes = string.IsNullOrEmpty(transferItem.Notes) ? consumptionNotes : $"{transferItem.Notes}\n{consumptionNotes}";
                        }
                        else if (isReturnTransfer)
                        {
                            // RETURN ITEMS to inventory at destination (e.g., returning from job site)
                            _logger.LogInformation($"Returning {items.Count} item(s) from job site {transfer.SourceLocationId} to {transfer.DestinationLocationId}");

                            // The return branch restores soft-deleted items as live stock at the
                            // destination.
                            var returnNote = $"[RETURNED from {sourceLocation?.Name} on {DateTime.UtcNow:yyyy-MM-dd HH:mm} by {user?.UserName ?? "System"}]";

                            foreach (var item in items)
                            {
                                // Restore item to destination location and mark as active
                                item.IsDeleted = false;
                                // Restored items get the destination location and no active
                                // transfer.
                                item.LocationId = transfer.DestinationLocationId;
                                item.ActiveTransferId = null;

                                // Clear consumption notes and add return note
                                if (!string.IsNullOrEmpty(item.Description))
                                {
                                    // Remove consumption notes
                                    var regex = new System.Text.RegularExpressions.Regex(@"\[CONSUMED[^\]]*\]");
                                    // Every bracketed consumption tag is removed and the result
                                    // trimmed; for example "Pump [CONSUMED at Site A on ... by x]"
                                    // becomes "Pump" before the return note is added.
                                    item.Description = regex.Replace(item.Description, "").Trim();
                                }
                                item.Description = string.IsNullOrEmpty(item.Description)
                                    ? returnNote
                                    : $"{item.Description} {returnNote}";

                                _context.Entry(item).State = EntityState.Modified;
                                _logger.LogInformation($"Returned item {item.Id} ({item.Name}) to inventory");
                            }

                            // Update JobItem status to Returned and restore costs
                            if (relatedJob != null && templateId.HasValue)
                            {
                                // Only Used job items for this template are reverted; Reserved
                                // ones keep their state.
                                var jobItemsToReturn = relatedJob.Items
                                    .Where(ji => ji.ItemTemplateId == templateId.Value && ji.Status == JobItemStatus.Used)
                                    .ToList();

                                // itemsToReturn counts down by each reverted job item's full
                                // Quantity; for example 3 returned items with Used job items of
                                // Quantity 2 and 5 revert both (3, then 1, then -4) and then stop.
                                var itemsToReturn = items.Count;

                                foreach (var jobItem in jobItemsToReturn)
                                {
                                    if (itemsToReturn <= 0)
                                        break;

                                    jobItem.Status = JobItemStatus.Returned;
                                    jobItem.UsedDate = null;
                                    _context.Entry(jobItem).State = EntityState.Modified;

                                    // Restore costs - subtract from ActualMaterialCost
                                    var costToRestore = jobItem.UnitCost * jobItem.DeliveredQuantity;
                                    // The amount subtracted is UnitCost times DeliveredQuantity,
                                    // applied only while ActualMaterialCost is positive;
                                    // DeliveredQuantity itself is left unchanged.
                                    if (costToRestore > 0 && relatedJob.ActualMaterialCost > 0)
                                    {
                                        relatedJob.ActualMaterialCost -= costToRestore;
                                        _context.Entry(relatedJob).State = EntityState.Modified;
                                    }

                                    _logger.LogInformation($"Updated JobItem {jobItem.Id} status to Returned");
                                    itemsToReturn -= jobItem.Quantity;
                                }
                            }

                            // This log follows every return, including when no job item was
                            // reverted.
                            _logger.LogInformation($"{items.Count} item(s) successfully returned to inventory");
                        }
                        else
                        {
                            // NORMAL TRANSFER - Move items to destination location
                            _logger.LogInformation($"Moving {items.Count} item(s) to final destination {transfer.DestinationLocationId}");

                            // Move transfer items to destination
                            foreach (var item in items)
                            {
                                // oldLocationId is kept only for the log message.
                                var oldLocationId = item.LocationId;
                                // A plain transfer moves items live to the destination and clears
                                // both transit fields.
                                item.LocationId = transfer.DestinationLocationId;
                                item.IsInTransit = false;
                                item.ActiveTransferId = null; // Clear transfer reference from item
                                _context.Entry(item).State = EntityState.Modified;
                                _logger.LogInformation($"Moved item {item.Id} ({item.Name}) from {oldLocationId} to {transfer.DestinationLocationId}");
                            }

                            // Update transfer item notes
                            var notes = $"Delivered {items.Count} item(s) to final destination at {DateTime.UtcNow:yyyy-MM-dd HH:mm}";
                            // The delivery note is added to the transfer item's notes with a
                            // newline separator.
                            transferItem.Notes = string.IsNullOrEmpty(transferItem.Notes)
                                ? notes
                                : $"{transferItem.Notes}\n{notes}";
                        }

                        // Track bundle IDs that have already been processed to prevent duplicate updates
                        foreach (var item in items)
                        {
                            // This pass runs after all three branches; processedBundleIds is
                            // separate from arrivedBundleIds, so an intact bundle already moved
                            // above is seen again here but skipped by the location check.
                            if (item.BundleId.HasValue && !processedBundleIds.Contains(item.BundleId.Value))
                            {
                                processedBundleIds.Add(item.BundleId.Value);

                                // Update bundle location if item belongs to a bundle (for both delivery and return)
                                _logger.LogInformation($"Item {item.Id} belongs to bundle {item.BundleId}. Updating bundle location...");
                                // The Bundle loaded by the Include is used first, with a query by
                                // id as the fallback.
                                var bundle = item.Bundle
                                    ?? await _context.Bundles.FirstOrDefaultAsync(b => b.Id == item.BundleId.Value);
                                // A bundle already at the destination is left unmodified.
                                if (bundle != null && bundle.LocationId != transfer.DestinationLocationId)
                                {
                                    var oldBundleLocation = bundle.LocationId;
                                    // GetValueOrDefault stores 0 when DestinationLocationId is
                                    // null.
                                    bundle.LocationId = transfer.DestinationLocationId.GetValueOrDefault(); // Works for both delivery and return
                                    bundle.IsInTransit = false;
                                    bundle.ActiveTransferId = null;
                                    _logger.LogInformation($"Updated bundle {bundle.Id} location from {oldBundleLocation} to {transfer.DestinationLocationId}");
                                    _context.Entry(bundle).State = EntityState.Modified;
                                }
                            }
                        }

                        // Mark transfer item as modified to ensure notes are saved
                        _context.Entry(transferItem).State = EntityState.Modified;
                    }

                    // Update job material cost if this was a job transfer
                    if (relatedJob != null && totalMaterialCost > 0)
                    {
                        // totalMaterialCost comes only from consumption allocation; returns have
                        // already subtracted their cost from ActualMaterialCost directly.
                        relatedJob.ActualMaterialCost += totalMaterialCost;

                        // If job is completed, we need to flag that invoice needs updating
                        if (relatedJob.Status == JobStatus.Completed)
                        {
                            // The list names every final-destination transfer item with its
                            // ordered Quantity, not only those that added cost.
                            var additionalItemsList = string.Join(", ",
                                itemsForWaypoint.Select(ti =>
                                    $"{ti.Item?.Name ?? "Unknown Item"} (Qty: {ti.Quantity})"));

                            // This note and the invoice note use local DateTime.Now in MM/dd/yyyy
                            // form, while the item notes use UTC.
                            var completedJobUpdateNote = $"\n\n[ADDITIONAL MATERIALS - {DateTime.Now:MM/dd/yyyy}]\n" +
                                                        $"The following items were added after job completion:\n" +
                                                        $"{additionalItemsList}\n" +
                                                        $"Additional Material Cost: {totalMaterialCost:C}\n" +
                                                        $"Transfer completed by: {user?.UserName ?? "System"}\n";

                            relatedJob.Notes = string.IsNullOrEmpty(relatedJob.Notes)
                                ? completedJobUpdateNote
                                : relatedJob.Notes + completedJobUpdateNote;

                            // Find and update invoice if it exists
                            var invoice = await _context.Invoices
                                .FirstOrDefaultAsync(i => i.JobId == relatedJob.Id);

                            // Only the first invoice found for the job gets the note, and only
                            // then is the warning message set.
                            if (invoice != null)
                            {
                                var invoiceUpdateNote = $"\n\nADDITIONAL MATERIALS ADDED {DateTime.Now:MM/dd/yyyy}:\n" +
                                                        $"{additionalItemsList}\n" +
                                                        $"Additional Cost: {totalMaterialCost:C}\n" +
                                                        $"NOTE: This invoice may need to be updated to reflect these additional materials.";

                                invoice.Notes = string.IsNullOrEmpty(invoice.Notes)
                                    ? invoiceUpdateNote
                                    : invoice.Notes + invoiceUpdateNote;

                                _context.Entry(invoice).State = EntityState.Modified;

                                // The invoice amounts are not recalculated; the note and warning
                                // only ask for a new invoice to be generated.
                                TempData["WarningMessage"] = "Items transferred to completed job. An invoice already exists - please generate a new invoice to reflect the additional costs.";
                            }

                            _logger.LogWarning($"Additional materials added to completed job {relatedJob.JobNumber}: {totalMaterialCost:C}");
                        }

                        // The job is marked modified so both the cost and any appended notes are
                        // saved.
                        _context.Entry(relatedJob).State = EntityState.Modified;
                        // The log records the amount added by this call, not the job's new total.
                        _logger.LogInformation($"Updated job {relatedJob.JobNumber} actual material cost by {totalMaterialCost:C}");
                    }

                    // Set success message based on transfer type
                    if (isJobSiteDestination)
                    {
                        // The count is the number of final-destination transfer items, including
                        // any that had no rows.
                        TempData["SuccessMessage"] = $"Transfer completed. {itemsForWaypoint.Count} item(s) consumed at job site.";
                    }
                    else
                    {
                        // The same count is used when items were moved or returned instead of
                        // consumed.
                        TempData["SuccessMessage"] = $"Transfer completed. {itemsForWaypoint.Count} item(s) delivered to final destination.";
                    }
                }

                // One save commits everything staged by whichever branch ran, including the case
                // of an unknown waypoint.
                await _context.SaveChangesAsync();

                // Reaching this log means SaveChangesAsync completed without throwing.
                _logger.LogInformation($"Successfully saved arrival status for transfer {transferId}");

                // VERIFY: Reload JobItems immediately after save to confirm persistence
                if (transfer.JobId.HasValue)
                {
                    // AsNoTracking reads the rows as stored after the save rather than the tracked
                    // copies; this block only logs and changes nothing.
                    var jobItemsAfterSave = await _context.JobItems
                        .AsNoTracking()
                        .Where(ji => ji.JobId == transfer.JobId.Value)
                        .ToListAsync();

                    _logger.LogInformation($"[MarkStopArrived] Verifying JobItems after SaveChangesAsync for Job {transfer.JobId.Value}:");
                    // Every job item of the job is logged, including those this arrival did not
                    // touch.
                    foreach (var item in jobItemsAfterSave)
                    {
                        _logger.LogInformation($"[MarkStopArrived] Verified JobItem {item.Id} after save: " +
                            $"Template={item.ItemTemplateId}, Quantity={item.Quantity}, " +
                            $"DeliveredQuantity={item.DeliveredQuantity}, Status={item.Status}");
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged with its stack, and the user sees only a generic
                // message.
                _logger.LogError(ex, "Error marking stop as arrived");
                TempData["ErrorMessage"] = "An error occurred while updating arrival status.";
            }

            // The redirect happens on success, on an unknown waypoint and after an error, always
            // back to this transfer's delivery page.
            return RedirectToAction(nameof(WaypointDelivery), new { id = transferId });
        }
    }
}
