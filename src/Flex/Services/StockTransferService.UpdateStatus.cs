/*
 * Changes one transfer's status inside an organization and applies every side effect of that
 * change in memory, then saves them all with a single SaveChangesAsync at the end. The requested
 * transition is checked first. Transfers with waypoints are steered to their first waypoint or
 * have their waypoints closed. Cancelled or Failed releases item, bundle, sales-order and job-item
 * reservations. Completed settles failed lines, rebinds delivered rows and their bundles to their
 * target locations, may auto-start the linked job, and credits delivered quantities to job items.
 */
using Flex.Models;
using Flex.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using EntityState = Microsoft.EntityFrameworkCore.EntityState;

namespace Flex.Services
{
    public sealed partial class StockTransferService : IStockTransferService
    {
        /// <summary>
        /// Returns NotFound or Rejected without saving anything, and Success only after the single
        /// save at the end. actor is dereferenced directly (actor.Id, actor.UserName), so callers
        /// pass a non-null user.
        /// </summary>
        public async Task<StockTransferActionResult> UpdateStatusAsync(int transferId, int organizationId, TransferStatus newStatus, ApplicationUser actor)
        {
            // Find transfer within organization with all relevant relations
            var transfer = await _context.LocationTransferLogs
                .Include(t => t.TransferItems).ThenInclude(ti => ti.Item).ThenInclude(i => i!.Bundle)
                .Include(t => t.Waypoints)
                .FirstOrDefaultAsync(t => t.Id == transferId && t.OrganizationId == organizationId);

            // The organization filter means a transfer owned by another organization is reported
            // exactly like a missing one.
            if (transfer == null)
            {
                return new StockTransferActionResult(StockTransferActionOutcome.NotFound, null, "Transfer not found");
            }

            // Captured before any status assignment below, because the later Cancelled/Failed
            // branch needs the status the transfer had when the call started, not the new one.
            var wasMoving = StockTransferLines.InTransitStatuses.Contains(transfer.Status);
            // The validator reports each problem through the callback. Only the message is kept
            // and the code is ignored, so two messages "A" and "B" come back as "A, B".
            var transitionErrors = new List<string>();
            // On rejection transfer.Status has not been touched yet, and nothing is saved.
            if (!_validation.ValidateStatusTransition(transfer.Status, newStatus, (message, code) => transitionErrors.Add(message)))
            {
                return new StockTransferActionResult(
                    StockTransferActionOutcome.Rejected,
                    transfer.Id,
                    string.Join(", ", transitionErrors));
            }

            // Both the flag and a non-empty loaded Waypoints collection are required; a transfer
            // flagged with waypoints but with none loaded takes the plain assignment in the else
            // branch.
            if (transfer.HasWaypoints && transfer.Waypoints.Any())
            {
                switch (newStatus)
                {
                    case TransferStatus.InTransit:
                        // From Pending or Draft, InTransit becomes InTransitToWaypoint aimed at
                        // the lowest WaypointOrder. From any other status, requesting InTransit on
                        // a waypoint transfer leaves the status unchanged.
                        if (transfer.Status == TransferStatus.Pending || transfer.Status == TransferStatus.Draft)
                        {
                            // First cannot throw here because Any was checked above; with
                            // WaypointOrder values 3, 1, 2 the waypoint with order 1 is chosen.
                            var firstWaypoint = transfer.Waypoints.OrderBy(w => w.WaypointOrder).First();
                            transfer.CurrentWaypointId = firstWaypoint.Id;
                            transfer.Status = TransferStatus.InTransitToWaypoint;
                            _logger.LogInformation($"Transfer {transfer.Id} moving to first waypoint {firstWaypoint.Id} ({firstWaypoint.Location?.Name})");
                        }
                        break;

                    case TransferStatus.Completed:
                        // Only waypoints not yet Departed or Skipped are closed, so waypoints that
                        // already departed keep their recorded DepartureTime.
                        foreach (var waypoint in transfer.Waypoints.Where(w => w.Status != WaypointStatus.Departed && w.Status != WaypointStatus.Skipped))
                        {
                            waypoint.Status = WaypointStatus.Departed;
                            waypoint.DepartureTime = DateTime.UtcNow;
                        }
                        transfer.Status = newStatus;
                        break;

                    // Every other requested status on a waypoint transfer is assigned as is, with
                    // no waypoint bookkeeping.
                    default:
                        transfer.Status = newStatus;
                        break;
                }
            }
            else
            {
                transfer.Status = newStatus;
            }

            // Cancelled and Failed share one release path: rows, bundles, sales-order picks and
            // job items reserved for this transfer are handed back.
            if (newStatus is TransferStatus.Cancelled or TransferStatus.Failed)
            {
                // Rows reserved by other in-transit transfers are protected only when this
                // transfer was itself moving; otherwise the empty set protects nothing.
                var heldElsewhere = wasMoving
                    ? await RowsOnOtherMovingTransfersAsync(transferId, organizationId)
                    : new HashSet<int>();

                var bundleIds = new HashSet<int>();
                foreach (var ti in transfer.TransferItems)
                {
                    var allItemIds = GetAllItemIdsForTransferItem(ti);
                    // Picks rows reserved by this transfer, plus, only when it was moving, rows
                    // left flagged IsInTransit with no reservation at all. Rows reserved by some
                    // other transfer are never matched.
                    var itemsToReset = await _context.Items
                        .Where(i => allItemIds.Contains(i.Id) &&
                                    (i.ActiveTransferId == transferId ||
                                     (wasMoving && i.ActiveTransferId == null && i.IsInTransit)))
                        .ToListAsync();

                    // Unreserved in-transit rows that another moving transfer still holds are left
                    // alone so that transfer keeps its flags.
                    foreach (var item in itemsToReset.Where(row => !heldElsewhere.Contains(row.Id)))
                    {
                        item.ActiveTransferId = null;
                        item.ActiveTransferSyncId = null;
                        item.IsInTransit = false;
                        // Update marks the whole row as modified, so every column is written on
                        // save.
                        _context.Items.Update(item);
                        _logger.LogInformation($"Cleared ActiveTransferId and IsInTransit for item {item.Id} due to transfer {newStatus}");
                        // The set keeps each bundle once even when several reset rows share it.
                        if (item.BundleId.HasValue)
                        {
                            bundleIds.Add(item.BundleId.Value);
                        }
                    }
                }

                // Clear transit flags on the affected bundles
                if (bundleIds.Any())
                {
                    // One query loads every collected bundle, and each is cleared once whatever
                    // the number of reset rows that pointed to it.
                    var bundles = await _context.Bundles
                        .Where(b => bundleIds.Contains(b.Id))
                        .ToListAsync();
                    foreach (var bundle in bundles)
                    {
                        bundle.IsInTransit = false;
                        bundle.ActiveTransferId = null;
                        bundle.ActiveTransferSyncId = null;
                        _logger.LogInformation($"Cleared IsInTransit for bundle {bundle.Id} due to transfer {newStatus}");
                    }
                }

                // Decrement QuantityPicked on sales order items when transfer is cancelled
                if (transfer.SalesOrderId.HasValue)
                {
                    // Lines are summed per sales order item; two lines for sales order item 7 with
                    // quantities 3 and 2 give one group of 5.
                    var quantityByItemId = transfer.TransferItems
                        .Where(ti => ti.SalesOrderItemId.HasValue)
                        .GroupBy(ti => ti.SalesOrderItemId!.Value)
                        .Select(g => new
                        {
                            SalesOrderItemId = g.Key,
                            TotalQuantity = g.Sum(ti => ti.Quantity)
                        });

                    foreach (var group in quantityByItemId)
                    {
                        var salesOrderItem = await _context.SalesOrderItems
                            .FirstOrDefaultAsync(soi => soi.Id == group.SalesOrderItemId);

                        if (salesOrderItem != null)
                        {
                            // The subtraction is clamped at zero: picked 4 minus 5 gives 0, not
                            // -1. IsPendingSync marks the row for later sync.
                            salesOrderItem.QuantityPicked = Math.Max(0, salesOrderItem.QuantityPicked - group.TotalQuantity);
                            salesOrderItem.IsPendingSync = true;
                            _context.SalesOrderItems.Update(salesOrderItem);
                            _logger.LogInformation($"Decremented QuantityPicked for sales order item {salesOrderItem.Id} by {group.TotalQuantity} due to transfer cancellation");
                        }
                    }
                }

                // Reset JobItems back to Planned when transfer is cancelled
                if (transfer.JobId.HasValue)
                {
                    // Distinct keeps a job item that appears on several lines from being loaded
                    // and reset more than once.
                    var jobItemIds = transfer.TransferItems
                        .Where(ti => ti.JobItemId.HasValue)
                        .Select(ti => ti.JobItemId!.Value)
                        .Distinct()
                        .ToList();

                    if (jobItemIds.Any())
                    {
                        var jobItems = await _context.JobItems
                            .Where(ji => jobItemIds.Contains(ji.Id))
                            .ToListAsync();

                        foreach (var jobItem in jobItems)
                        {
                            // Status returns to Planned and the reservation date is cleared; the
                            // explicit Modified state makes sure the row is written.
                            jobItem.Status = JobItemStatus.Planned;
                            jobItem.ReservedDate = null;
                            jobItem.IsPendingSync = true; // Mark for sync when online
                            _context.Entry(jobItem).State = EntityState.Modified;
                            _logger.LogInformation($"Reset JobItem {jobItem.Id} to Planned due to transfer {newStatus}");
                        }
                    }
                }
            }

            // Handle completion - set destination location for all items
            if (newStatus == TransferStatus.Completed)
            {
                // Completion records the acting user before any item work, so it is saved together
                // with the relocations.
                transfer.CompletedById = actor.Id;

                // Before committing any location change for a completed transfer, settle
                // Failed line items first, so they don't fall through to the destination
                // rebinding loop. Settling clears their transfer reservation and keeps
                // them where they are.
                var failedLines = transfer.TransferItems
                    .Where(ti => ti.Status == TransferItemStatus.Failed)
                    .ToList();

                if (failedLines.Count > 0)
                {
                    // Computed once and shared by every failed line, rather than queried per line.
                    var failureHeldElsewhere = await RowsOnOtherMovingTransfersAsync(transferId, organizationId);
                    foreach (var failedItem in failedLines)
                    {
                        // A failed line whose Item is not loaded is skipped entirely and stays
                        // Failed, so the relocation loop below skips it too.
                        if (failedItem.Item == null)
                        {
                            continue;
                        }

                        _logger.LogInformation($"Keeping failed item {failedItem.ItemId} at current location (not moved)");
                        // The line's main row is released only if this transfer reserved it, or if
                        // it is unreserved and no other moving transfer holds it; a row reserved
                        // by a different transfer keeps its reservation.
                        if (failedItem.Item.ActiveTransferId == transferId ||
                            (!failedItem.Item.ActiveTransferId.HasValue && !failureHeldElsewhere.Contains(failedItem.Item.Id)))
                        {
                            failedItem.Item.IsInTransit = false;
                            failedItem.Item.ActiveTransferId = null;
                            failedItem.Item.ActiveTransferSyncId = null;
                        }

                        // Release the other rows of this line that still carry this
                        // transfer's reservation (or none).
                        var failedRowIds = GetAllItemIdsForTransferItem(failedItem);
                        // Covers the line's other rows (the main row is excluded because it was
                        // handled just above), limited to rows reserved by this transfer or by
                        // none.
                        var misplacedFailedRows = await _context.Items
                            .Where(i => failedRowIds.Contains(i.Id) &&
                                        i.Id != failedItem.ItemId &&
                                        (i.ActiveTransferId == transferId || i.ActiveTransferId == null))
                            .ToListAsync();
                        foreach (var misplaced in misplacedFailedRows)
                        {
                            // Same guard as for the main row: an unreserved row held by another
                            // moving transfer keeps its flags.
                            if (!misplaced.ActiveTransferId.HasValue && failureHeldElsewhere.Contains(misplaced.Id))
                            {
                                continue;
                            }
                            misplaced.IsInTransit = false;
                            misplaced.ActiveTransferId = null;
                            misplaced.ActiveTransferSyncId = null;
                        }

                        // Mark the transfer item with a flag for reconciliation
                        failedItem.Status = TransferItemStatus.Returned;
                        // The note carries the current UTC time as yyyy-MM-dd HH:mm and the line's
                        // FailureReason, and it is appended after a space when a description
                        // already exists.
                        var failNote = $"[RETURNED] Item failed during transfer and returned to source on {DateTime.UtcNow:yyyy-MM-dd HH:mm}. Reason: {failedItem.FailureReason}";
                        failedItem.Item.Description = string.IsNullOrEmpty(failedItem.Item.Description)
                            ? failNote
                            : $"{failedItem.Item.Description} {failNote}";
                        // Both the row and the line are flagged Modified so the description, flags
                        // and the Returned status are written by the final save.
                        _context.Entry(failedItem.Item).State = EntityState.Modified;
                        _context.Entry(failedItem).State = EntityState.Modified;
                    }
                }

                // Transfer items to locations - outer loop is for transfer lines (not inventory)
                foreach (var transferItem in transfer.TransferItems)
                {
                    // Skip Failed and Returned items - they're already handled
                    // (Failed items remain at source; moving them to destination would lose track of what happened)
                    if (transferItem.Status == TransferItemStatus.Failed ||
                        transferItem.Status == TransferItemStatus.Returned)
                    {
                        // This catches lines settled as Returned above and Failed lines that were
                        // skipped because their Item was missing; none of them are relocated.
                        _logger.LogInformation($"Skipping transfer item {transferItem.Id} - already processed as failed/returned");
                        continue;
                    }

                    // The line was already settled at a waypoint; don't override
                    // whatever was recorded there.
                    if (StockTransferLines.WasDeliveredAtWaypoint(transferItem))
                    {
                        _logger.LogInformation($"Skipping transfer item {transferItem.Id} - already delivered to waypoint");
                        // Waypoint-delivered lines are finished by
                        // CompleteTransferItemDeliveryAsync and are not rebound to a destination
                        // here.
                        await CompleteTransferItemDeliveryAsync(transfer, transferItem);
                        continue;
                    }

                    // Mark the transfer item as Delivered (if it was in transit)
                    if (transferItem.Status == TransferItemStatus.InTransit ||
                        transferItem.Status == TransferItemStatus.Pending)
                    {
                        // Only InTransit or Pending lines become Delivered. QuantityDelivered
                        // takes QuantityPicked and falls back to Quantity when nothing was picked:
                        // Quantity 5 with 3 picked gives 3. Lines in other statuses keep their
                        // status but are still relocated below.
                        transferItem.Status = TransferItemStatus.Delivered;
                        transferItem.QuantityDelivered = transferItem.QuantityPicked ?? transferItem.Quantity;
                        _context.Entry(transferItem).State = EntityState.Modified;
                        _logger.LogInformation($"Marked transfer item {transferItem.Id} as delivered");
                    }

                    // Settle the transfer's sub-unit lines as consumed.
                    await _subUnits.FulfillSubUnitLinesAsync(
                        transfer,
                        $"[CONSUMED on {DateTime.UtcNow:yyyy-MM-dd HH:mm} by {actor?.UserName ?? "System"} - Sub-units delivered by transfer]");

                    // A zero or negative line quantity is treated as 1, so at least the original
                    // row is moved.
                    var quantity = transferItem.Quantity > 0 ? transferItem.Quantity : 1;

                    _logger.LogInformation($"Processing transfer item {transferItem.Id} for item {transferItem.ItemId} with quantity {quantity}");

                    // Find the original item that was transferred
                    var originalItem = await _context.Items
                        .FirstOrDefaultAsync(i => i.Id == transferItem.ItemId);

                    // A missing original row skips the whole line, even when GroupedItemIds would
                    // have listed other rows.
                    if (originalItem == null)
                    {
                        _logger.LogWarning($"Original item {transferItem.ItemId} not found, skipping transfer");
                        continue;
                    }

                    // Determine which items to transfer
                    List<Item> itemsToTransfer = new List<Item>();

                    // Check if we have GroupedItemIds (preferred method - Items created from inventory)
                    if (!string.IsNullOrEmpty(transferItem.GroupedItemIds))
                    {
                        // Parse grouped item IDs and load those specific items
                        var groupedIds = transferItem.GroupedItemIds
                            .Split(',', StringSplitOptions.RemoveEmptyEntries)
                            .Select(id => int.Parse(id.Trim()))
                            .ToList();

                        _logger.LogInformation($"Transfer item {transferItem.Id} has GroupedItemIds: {transferItem.GroupedItemIds} ({groupedIds.Count} items)");

                        // The ids come from a comma-separated string with blanks dropped and
                        // entries trimmed, so "12, 15,,18" yields 12, 15 and 18. A non-integer
                        // entry makes int.Parse throw before anything is saved. Deleted rows are
                        // excluded, so fewer rows than ids can come back.
                        var groupedItems = await _context.Items
                            .Where(i => groupedIds.Contains(i.Id) && !i.IsDeleted)
                            .ToListAsync();

                        // On this path the original row is moved only if its id is in the grouped
                        // list.
                        itemsToTransfer.AddRange(groupedItems);
                        _logger.LogInformation($"Loaded {groupedItems.Count} items from GroupedItemIds");
                    }
                    else
                    {
                        // Fallback: Query matching items from same location (backwards compat)
                        // Add the original item first
                        itemsToTransfer.Add(originalItem);

                        // Query additional items matching the same criteria
                        if (quantity > 1)
                        {
                            // Rows with the same name at the same location are taken to make up
                            // the quantity: quantity 4 adds at most 3 rows besides the original.
                            // With no ordering, the database decides which matching rows are
                            // returned.
                            var additionalItems = await _context.Items
                                .Where(i =>
                                    i.Id != transferItem.ItemId && // Exclude the original item
                                    i.Name == originalItem.Name &&
                                    i.LocationId == originalItem.LocationId &&
                                    !i.IsDeleted)
                                .Take(quantity - 1) // Take up to quantity - 1 additional items
                                .ToListAsync();

                            itemsToTransfer.AddRange(additionalItems);
                        }
                    }

                    _logger.LogInformation($"Found {itemsToTransfer.Count} items to transfer for transfer item {transferItem.Id}");

                    // Warn if we have fewer items than requested
                    if (itemsToTransfer.Count < quantity)
                    {
                        // A shortfall is only logged; the rows that were found are still moved.
                        _logger.LogWarning($"Could only find {itemsToTransfer.Count} of {quantity} requested items for transfer item {transferItem.Id}");
                    }

                    // Track which bundles we've already committed so we don't decide twice.
                    var committedBundles = new HashSet<int>();

                    // Transfer each item and its bundle
                    foreach (var item in itemsToTransfer)
                    {
                        // Check if item belongs to a bundle
                        if (item.BundleId.HasValue && !committedBundles.Contains(item.BundleId.Value))
                        {
                            // committedBundles is created anew for each transfer line, so a bundle
                            // already decided for one line is evaluated again for a later line.
                            _logger.LogInformation($"Item {item.Id} ({item.Name}) belongs to bundle {item.BundleId}");

                            // Load bundle and check if all bundle items are being transferred
                            // (scoped to organization + active + not-deleted)
                            var bundle = await _context.Bundles
                                .Include(b => b.Items)
                                .FirstOrDefaultAsync(b =>
                                    b.Id == item.BundleId.Value &&
                                    b.OrganizationId == transfer.OrganizationId &&
                                    b.IsActive &&
                                    !b.IsDeleted);

                            if (bundle != null)
                            {
                                // The bundle is marked as decided before the subset check, so
                                // later rows of the same bundle in this line skip the check.
                                committedBundles.Add(bundle.Id);

                                var bundleItemIds = bundle.Items.Select(i => i.Id).ToHashSet();
                                // The bundle stays intact only if every one of its rows is moving:
                                // bundle {1,2,3} with moving rows {1,2,3,9} stays whole, while
                                // moving only {1,2} is a partial transfer.
                                var transferItemIds = itemsToTransfer.Select(i => i.Id).ToHashSet();

                                // Check if all bundle items are being transferred
                                if (bundleItemIds.IsSubsetOf(transferItemIds))
                                {
                                    _logger.LogInformation($"All items from bundle {bundle.Id} are being transferred - keeping bundle intact");
                                    // Bundle remains intact - will be updated to destination when we process the bundle
                                }
                                else
                                {
                                    // Partial bundle transfer - break the relationship for job and sales order transfers
                                    var isJobTransfer = transfer.JobId.HasValue || transfer.IsJobTransfer;
                                    var isSalesOrderTransfer = transfer.SalesOrderId.HasValue || transfer.IsSalesOrderTransfer;

                                    // A partial bundle is broken up only for job or sales-order
                                    // transfers; for other transfers the bundle keeps its rows
                                    // even though only some of them move.
                                    if (isJobTransfer || isSalesOrderTransfer)
                                    {
                                        foreach (var bundleItem in bundle.Items)
                                        {
                                            bundleItem.BundleId = null;
                                        }

                                        bundle.IsActive = false;
                                        // Breaking the bundle detaches every row, deactivates the
                                        // bundle and records the time of the break, appending to
                                        // an existing description on a new line.
                                        bundle.Description = string.IsNullOrEmpty(bundle.Description)
                                            ? $"Bundle broken on {DateTime.UtcNow:yyyy-MM-dd HH:mm} due to partial transfer"
                                            : $"{bundle.Description}\n[BROKEN on {DateTime.UtcNow:yyyy-MM-dd HH:mm} due to partial transfer]";
                                        _context.Entry(bundle).State = EntityState.Modified;
                                    }
                                }
                            }
                        }

                        // Determine the target location for this transfer item
                        // Priority: transferItem.DestinationWaypointId > transferItem.DestinationLocationId > transfer.DestinationLocationId
                        int? targetLocationId;

                        // The target is chosen in this order: the line's waypoint, then the line's
                        // own destination location, then the transfer's destination. A waypoint id
                        // that is not among the loaded waypoints falls back to the transfer
                        // destination.
                        if (transferItem.DestinationWaypointId.HasValue)
                        {
                            // Transfer item has a specific waypoint
                            var targetWaypoint = transfer.Waypoints
                                .FirstOrDefault(w => w.Id == transferItem.DestinationWaypointId.Value);
                            if (targetWaypoint != null)
                            {
                                targetLocationId = targetWaypoint.LocationId;
                                _logger.LogInformation($"Item {item.Id} is assigned to waypoint {targetWaypoint.Id} at location {targetLocationId}");
                            }
                            else
                            {
                                targetLocationId = transfer.DestinationLocationId;
                                _logger.LogWarning($"Waypoint {transferItem.DestinationWaypointId} not found, using transfer destination");
                            }
                        }
                        else if (transferItem.DestinationLocationId.HasValue)
                        {
                            // Direct location assignment
                            targetLocationId = transferItem.DestinationLocationId.Value;
                        }
                        else
                        {
                            targetLocationId = transfer.DestinationLocationId;
                        }

                        // Update location
                        item.LocationId = targetLocationId;

                        // Clear transit flags
                        item.IsInTransit = false;
                        // Transit flags are cleared on every moved row, whichever transfer the
                        // reservation pointed to.
                        item.ActiveTransferId = null;
                        item.ActiveTransferSyncId = null;

                        _logger.LogInformation($"Updated location for item {item.Id} ({item.Name}) to destination {targetLocationId}");

                        // Update location for any children
                        await UpdateChildItemLocations(item.Id, targetLocationId.GetValueOrDefault(), transfer.Id);

                        // Also update bundle location if item belongs to one
                        if (item.BundleId.HasValue)
                        {
                            // The bundle follows each of its rows in turn, so if rows of one
                            // bundle go to different targets, the bundle ends at the target of the
                            // last row processed.
                            var bundle = await _context.Bundles.FirstOrDefaultAsync(b => b.Id == item.BundleId.Value);
                            if (bundle != null)
                            {
                                // Update bundle location to match the items' new location
                                bundle.LocationId = targetLocationId.GetValueOrDefault();
                                bundle.IsInTransit = false;
                                bundle.ActiveTransferId = null;
                                bundle.ActiveTransferSyncId = null;
                                _logger.LogInformation($"Updated bundle {bundle.Id} location to {targetLocationId} and cleared IsInTransit (following item {item.Id})");
                            }
                        }
                    }
                }

                // Update job status if this is a job transfer
                if (transfer.JobId.HasValue)
                {
                    // Job handling runs after all rows are relocated, so the delivery counts below
                    // read the line statuses set in the loop above.
                    _logger.LogInformation($"[UpdateStatus] Processing job transfer completion for Job {transfer.JobId}");

                    // Re-query the job to ensure we have a fresh, non-cached instance for status updates
                    var jobForUpdate = await _context.Jobs
                        .Include(j => j.Items)
                        .FirstOrDefaultAsync(j => j.Id == transfer.JobId.Value);
                    if (jobForUpdate != null)
                    {
                        _logger.LogInformation($"[UpdateStatus] Found job {jobForUpdate.Id} with {jobForUpdate.Items.Count} job items");

                        // Check if this is a return transfer (destination is a stock yard)
                        var sourceLocation = await _context.Locations.Include(l => l.LocationType).FirstOrDefaultAsync(l => l.Id == transfer.SourceLocationId);
                        // Both locations are loaded with their LocationType, because the return
                        // check below depends only on the IsJobSite flag.
                        var destinationLocation = await _context.Locations.Include(l => l.LocationType).FirstOrDefaultAsync(l => l.Id == transfer.DestinationLocationId);

                        // A transfer that originates at a job site and routes back to a stock yard
                        // is a return (used tools/materials being brought back) - it must NOT
                        // auto-start the job. Auto-start only on outbound deliveries to the site.
                        var isReturnTransfer =
                            sourceLocation?.LocationType?.IsJobSite == true &&
                            destinationLocation?.LocationType?.IsJobSite != true;

                        // Site to stock yard counts as a return and does not auto-start the job.
                        // Site to site, or stock to site, does start it. An unknown source
                        // location is never treated as a return.
                        if (!isReturnTransfer)
                        {
                            // Auto-start the job when items are delivered to the site
                            await _jobLifecycleService.AutoStartJobAsync(
                                jobForUpdate,
                                actor.Email,
                                $"{actor.FirstName} {actor.LastName}".Trim(),
                                "items delivered by transfer");
                        }
                        else
                        {
                            _logger.LogInformation($"[UpdateStatus] Transfer {transfer.Id} is a return (job site -> stock); job {jobForUpdate.Id} not auto-started");
                        }

                        // Credit delivered lines to their linked job item first, then pool
                        // the remainder by item template.
                        var pooledByTemplate = new Dictionary<int, int>();
                        // Every Delivered line counts here, including lines marked Delivered above
                        // and lines that were already Delivered before this call.
                        var deliveredTransferLines = transfer.TransferItems.Where(ti => ti.Status == TransferItemStatus.Delivered);
                        foreach (var ti in deliveredTransferLines)
                        {
                            // delta is the line quantity when it is positive, otherwise 1 for a
                            // line with an item and the non-positive quantity for a line without
                            // one, which the next check then skips.
                            var delta = ti.Quantity > 0 ? ti.Quantity : (ti.ItemId.HasValue ? 1 : ti.Quantity);
                            if (delta <= 0)
                            {
                                continue;
                            }

                            if (ti.JobItemId.HasValue)
                            {
                                var linkedJobItem = jobForUpdate.Items.FirstOrDefault(x => x.Id == ti.JobItemId.Value && !x.IsDeleted);
                                if (linkedJobItem != null)
                                {
                                    // The linked job item takes only what it still lacks: with
                                    // Quantity 10 and 7 delivered, a delta of 5 credits 3 and
                                    // leaves 2 for the template pool.
                                    var linkedRemaining = Math.Max(0, linkedJobItem.Quantity - linkedJobItem.DeliveredQuantity);
                                    var linkedToCount = Math.Min(delta, linkedRemaining);
                                    if (linkedToCount > 0)
                                    {
                                        linkedJobItem.DeliveredQuantity += linkedToCount;
                                        // A job item counts as Used once its delivered quantity
                                        // reaches its planned quantity.
                                        if (linkedJobItem.DeliveredQuantity >= linkedJobItem.Quantity)
                                        {
                                            linkedJobItem.Status = JobItemStatus.Used;
                                        }
                                        _context.Entry(linkedJobItem).State = EntityState.Modified;
                                        _logger.LogInformation(
                                            $"[UpdateStatus] Credited JobItem {linkedJobItem.Id} (line match): " +
                                            $"DeliveredQuantity +{linkedToCount} -> {linkedJobItem.DeliveredQuantity}, Status: {linkedJobItem.Status}");
                                    }

                                    delta -= linkedToCount;
                                    if (delta <= 0)
                                    {
                                        continue;
                                    }
                                }
                            }

                            // The template comes from the line, then from the line's row. When
                            // neither gives one (id 0), the leftover delta is credited nowhere.
                            var templateId = ti.ItemTemplateId ?? ti.Item?.TemplateId ?? 0;
                            if (templateId > 0)
                            {
                                pooledByTemplate[templateId] = pooledByTemplate.GetValueOrDefault(templateId) + delta;
                            }
                        }

                        // Pooled quantities are spent in the order of jobForUpdate.Items: a pool
                        // of 6 for a template whose two job items lack 4 and 5 credits 4 to the
                        // first and 2 to the second.
                        foreach (var jobItem in jobForUpdate.Items)
                        {
                            if (jobItem.IsDeleted)
                            {
                                continue;
                            }

                            if (pooledByTemplate.TryGetValue(jobItem.ItemTemplateId, out var pooled) && pooled > 0)
                            {
                                var remaining = Math.Max(0, jobItem.Quantity - jobItem.DeliveredQuantity);
                                var toCount = Math.Min(pooled, remaining);
                                if (toCount > 0)
                                {
                                    var oldDelivered = jobItem.DeliveredQuantity;
                                    jobItem.DeliveredQuantity += toCount;
                                    // The pool is reduced by what was credited, so a later job
                                    // item with the same template only receives what is left.
                                    pooledByTemplate[jobItem.ItemTemplateId] = pooled - toCount;

                                    if (jobItem.DeliveredQuantity >= jobItem.Quantity)
                                    {
                                        jobItem.Status = JobItemStatus.Used;
                                    }

                                    _logger.LogInformation(
                                        $"[UpdateStatus] Updated JobItem {jobItem.Id} (Template {jobItem.ItemTemplateId}): " +
                                        $"DeliveredQuantity {oldDelivered} -> {jobItem.DeliveredQuantity} (added {toCount}), " +
                                        $"Status: {jobItem.Status}");
                                    _context.Entry(jobItem).State = EntityState.Modified;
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

            // Every change made above, on all paths, is written in this one SaveChangesAsync; if
            // it fails, none of them are persisted.
            await _context.SaveChangesAsync();
            _logger.LogInformation($"Transfer {transfer.Id} status updated to {newStatus} by {actor.UserName}");

            // Success reports the requested status, which on a waypoint transfer can differ from
            // the status actually stored (for example InTransitToWaypoint, or the unchanged
            // status).
            return new StockTransferActionResult(
                StockTransferActionOutcome.Success,
                transfer.Id,
                $"Transfer status updated to {newStatus}");
        }
    }
}
