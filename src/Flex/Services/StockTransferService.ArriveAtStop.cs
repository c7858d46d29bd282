/*
 * Records a transfer's arrival either at an intermediate waypoint or at its final destination, and
 * ends with one SaveChangesAsync call for everything it changed. A waypoint arrival marks the
 * waypoint arrived, moves the transport vehicle there and hands the drop-off to
 * DropOffAtWaypointAsync. A final arrival completes the transfer and classifies it as a return, a
 * job-site delivery or a plain delivery, using the location types and the job link. It then sends
 * failed lines back to the source, delivers the remaining lines, and keeps or breaks bundles. For
 * each line it updates the items, the job items and the bundles according to that classification,
 * then adds any consumed material cost to the linked job.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.RegularExpressions;
using Flex.Models;
using Flex.ViewModels;

namespace Flex.Services;

/// <summary>
/// Single implementation of stock transfer business rules. Call sites pick an entry point and
/// must not independently decide <see cref="Flex.ViewModels.StockTransferStopResult.Outcome"/> from
/// route/stop counts.
/// </summary>
public sealed partial class StockTransferService : IStockTransferService
{
    /// <summary>
    /// A null waypointId means arrival at the final destination. Failed is returned only when no
    /// transfer with this id exists in the organization. An unmatched waypoint id still returns
    /// Success, with null messages, after saving.
    /// </summary>
    public async Task<StockTransferStopResult> ArriveAtStopAsync(int transferId, int? waypointId, int organizationId, ApplicationUser actor)
    {
        ApplicationUser user = actor;
        string? successMessage = null;
        string? warningMessage = null;

        // Eager loading supplies the waypoint location name for the message, the items and bundles
        // of the transfer lines used in the bundle pass, and the vehicle that gets moved. The
        // organization filter keeps a transfer from another organization from matching.
        LocationTransferLog? transfer = await _context.LocationTransferLogs
            .Include(t => t.Waypoints).ThenInclude(w => w.Location)
            .Include(t => t.TransferItems).ThenInclude(ti => ti.Item).ThenInclude(i => i.Bundle)
            .Include(t => t.DestinationLocation)
            .Include(t => t.TransportVehicle)
            .FirstOrDefaultAsync(t => t.Id == transferId && t.OrganizationId == organizationId);

        if (transfer == null)
        {
            _logger.LogWarning("Transfer {TransferId} not found", transferId);
            return new StockTransferStopResult(StockTransferActionOutcome.Failed, null, null, null);
        }

        if (waypointId.HasValue)
        {
            TransferWaypoint? waypoint = transfer.Waypoints.FirstOrDefault(w => w.Id == waypointId.Value);

            // The waypoint is looked up only among this transfer's loaded waypoints, so a waypoint
            // of another transfer is treated as not found.
            if (waypoint != null)
            {
                waypoint.Status = WaypointStatus.Arrived;
                waypoint.ActualArrivalTime = DateTime.UtcNow;

                transfer.Status = TransferStatus.AtWaypoint;
                transfer.CurrentWaypointId = waypointId.Value;

                // Both the foreign key and the loaded navigation must be present. The vehicle's
                // ParentLocationId follows it to the stop, and the entity is flagged Modified
                // explicitly so the save includes it.
                if (transfer.TransportVehicleId.HasValue && transfer.TransportVehicle != null)
                {
                    transfer.TransportVehicle.ParentLocationId = waypoint.LocationId;
                    _context.Entry(transfer.TransportVehicle).State = EntityState.Modified;
                }

                // skipEmptyLines is passed as true, and the returned delivery count goes into the
                // success message.
                int itemsDelivered = await DropOffAtWaypointAsync(transfer, waypoint, skipEmptyLines: true);
                successMessage = $"Arrival confirmed at {waypoint.Location?.Name}. {itemsDelivered} item(s) delivered.";
            }
            else
            {
                _logger.LogWarning("Waypoint {WaypointId} not found in transfer {TransferId}", waypointId, transferId);
            }
        }
        else
        {
            _logger.LogInformation("Marking transfer {TransferId} as completed (arrived at destination)", transferId);
            transfer.Status = TransferStatus.Completed;

            Location? destinationLocation = await _context.Locations
                .Include(l => l.LocationType)
                .FirstOrDefaultAsync(l => l.Id == transfer.DestinationLocationId);

            Location? sourceLocation = await _context.Locations
                .Include(l => l.LocationType)
                .FirstOrDefaultAsync(l => l.Id == transfer.SourceLocationId);

            // Return transfer means the source is a job site and the destination is not, for
            // example job site to warehouse. A missing source location or location type makes this
            // false.
            bool isReturnTransfer = sourceLocation?.LocationType?.IsJobSite == true &&
                                   destinationLocation?.LocationType?.IsJobSite != true;

            // A return transfer is never a job-site destination, even when it carries a JobId.
            // Otherwise a job link, a job-site destination or an inventory-consuming destination
            // is enough.
            bool isJobSiteDestination = !isReturnTransfer &&
                                        (transfer.JobId != null ||
                                        destinationLocation?.LocationType?.IsJobSite == true ||
                                        destinationLocation?.LocationType?.ConsumesInventory == true);

            Job? relatedJob = null;

            if (transfer.JobId != null)
            {
                relatedJob = await _context.Jobs
                    .Include(j => j.Items)
                    .FirstOrDefaultAsync(j => j.Id == transfer.JobId.Value);

                if (relatedJob != null)
                {
                    foreach (var jobItem in relatedJob.Items)
                    {
                        // ReloadAsync overwrites the tracked job items with database values, so
                        // the DeliveredQuantity arithmetic below starts from the stored
                        // quantities.
                        await _context.Entry(jobItem).ReloadAsync();
                    }

                    if (isJobSiteDestination)
                    {
                        // The job is auto-started only when the transfer delivers into a job site,
                        // not on returns or plain deliveries.
                        await _jobLifecycleService.AutoStartJobAsync(
                            relatedJob,
                            user.Email,
                            $"{user.FirstName} {user.LastName}".Trim(),
                            "items delivered by transfer");
                    }
                }
            }

            if (transfer.TransportVehicleId.HasValue && transfer.TransportVehicle != null)
            {
                transfer.TransportVehicle.ParentLocationId = transfer.DestinationLocationId;
                _context.Entry(transfer.TransportVehicle).State = EntityState.Modified;
            }

            // Failed lines go back to the source location with the failure reason appended to each
            // item's description. Their status then becomes Returned, which keeps them out of the
            // destination selection below.
            var failedTransferItems = transfer.TransferItems.Where(ti => ti.Status == TransferItemStatus.Failed).ToList();
            foreach (var failedTransferItem in failedTransferItems)
            {
                var failedItemIds = GetAllItemIdsForTransferItem(failedTransferItem);
                var failedItems = await _context.Items
                    .Where(i => failedItemIds.Contains(i.Id))
                    .ToListAsync();

                foreach (var failedItem in failedItems)
                {
                    failedItem.LocationId = transfer.SourceLocationId;
                    failedItem.ActiveTransferId = null;
                    string returnReason = $"[RETURNED] Item failed during transfer and returned to source on {DateTime.UtcNow:yyyy-MM-dd HH:mm}. Reason: {failedTransferItem.FailureReason}";
                    failedItem.Description = string.IsNullOrEmpty(failedItem.Description)
                        ? returnReason
                        : failedItem.Description + " " + returnReason;
                    _context.Entry(failedItem).State = EntityState.Modified;
                }

                failedTransferItem.Status = TransferItemStatus.Returned;
                _context.Entry(failedTransferItem).State = EntityState.Modified;
            }

            // Lines with a DestinationWaypointId belong to a waypoint drop-off and are excluded
            // here, as are failed and returned lines.
            var itemsForDestination = transfer.TransferItems
                .Where(ti => ti.DestinationWaypointId == null
                    && ti.Status != TransferItemStatus.Failed
                    && ti.Status != TransferItemStatus.Returned)
                .ToList();

            decimal totalMaterialCost = 0;

            foreach (var transferItem in itemsForDestination)
            {
                // Only InTransit lines become Delivered; lines in other statuses keep theirs.
                // QuantityDelivered prefers QuantityPicked, so Quantity 10 with QuantityPicked 8
                // delivers 8, and a null QuantityPicked delivers 10.
                if (transferItem.Status == TransferItemStatus.InTransit)
                {
                    transferItem.Status = TransferItemStatus.Delivered;
                    transferItem.QuantityDelivered = transferItem.QuantityPicked ?? transferItem.Quantity;
                    _context.Entry(transferItem).State = EntityState.Modified;
                }
            }

            await _subUnits.FulfillSubUnitLinesAsync(
                transfer,
                $"[CONSUMED on {DateTime.UtcNow:yyyy-MM-dd HH:mm} by {user?.UserName ?? "System"} - Sub-units delivered by transfer]");

            // Bundles may be broken only when the transfer is tied to a job, goes to a job site,
            // or is tied to a sales order. Otherwise a bundle is always kept whole and moved.
            bool allowBundleBreaking = transfer.JobId != null || isJobSiteDestination || transfer.SalesOrderId != null;

            // Several lines can point into the same bundle, and this set makes each bundle
            // evaluated once.
            var processedBundles = new HashSet<int>();
            foreach (var transferItem in itemsForDestination.Where(ti => ti.Item != null))
            {
                var item = transferItem.Item!;

                if (item.BundleId != null && !processedBundles.Contains(item.BundleId.Value))
                {
                    // Only active, non-deleted bundles of the transfer's organization are
                    // considered; any other bundle is left untouched in this pass.
                    var bundle = await _context.Bundles
                        .Include(b => b.Items)
                        .FirstOrDefaultAsync(b => b.Id == item.BundleId.Value && b.OrganizationId == transfer.OrganizationId && b.IsActive && !b.IsDeleted);

                    if (bundle != null)
                    {
                        processedBundles.Add(bundle.Id);

                        var bundleItemIds = bundle.Items.Select(i => i.Id).ToHashSet();
                        var transferItemsInBundle = transfer.TransferItems
                            .Where(ti => ti.ItemId != null && bundleItemIds.Contains(ti.ItemId.Value))
                            .ToList();
                        var itemsForDestinationInBundle = transferItemsInBundle
                            .Where(ti => ti.DestinationWaypointId == null
                                && ti.Status != TransferItemStatus.Failed
                                && ti.Status != TransferItemStatus.Returned)
                            .ToList();

                        // Breaking happens when not every member of the bundle rides on this
                        // transfer, or when some members on the transfer are not bound for the
                        // destination. Example: a 4-item bundle with 3 items on the transfer gives
                        // 4 != 3, so it breaks. With all 4 on board but one dropped at a waypoint,
                        // 4 != 3 again, so it breaks.
                        bool shouldBreakBundle = allowBundleBreaking
                                                 && (bundleItemIds.Count != transferItemsInBundle.Count
                                                 || transferItemsInBundle.Count != itemsForDestinationInBundle.Count);

                        if (shouldBreakBundle)
                        {
                            // Breaking detaches every member from the bundle, deactivates the
                            // bundle and appends a timestamped note to its description.
                            foreach (var bundleItem in bundle.Items)
                            {
                                bundleItem.BundleId = null;
                            }

                            bundle.IsActive = false;
                            bundle.Description = string.IsNullOrEmpty(bundle.Description)
                                ? $"Bundle broken on {DateTime.UtcNow:yyyy-MM-dd HH:mm} at destination arrival"
                                : bundle.Description + $"\n[BROKEN on {DateTime.UtcNow:yyyy-MM-dd HH:mm} at destination arrival]";
                            _context.Entry(bundle).State = EntityState.Modified;
                        }
                        else
                        {
                            // The kept bundle moves to the destination and leaves transit.
                            // GetValueOrDefault yields 0 when the transfer has no destination id.
                            bundle.LocationId = transfer.DestinationLocationId.GetValueOrDefault();
                            bundle.IsInTransit = false;
                            bundle.ActiveTransferId = null;
                            bundle.IsActive = true;
                            _context.Entry(bundle).State = EntityState.Modified;
                        }
                    }
                }
            }

            // Separate from processedBundles above: this set makes the bundle relocation at the
            // end of each line happen once per bundle.
            var processedBundleIds = new HashSet<int>();
            foreach (var transferItem in itemsForDestination)
            {
                var allItemIds = GetAllItemIdsForTransferItem(transferItem);
                var items = await _context.Items
                    .Include(i => i.Bundle)
                    .Where(i => allItemIds.Contains(i.Id))
                    .ToListAsync();

                // A line whose items cannot be found is skipped entirely; no notes are added and
                // the line is not flagged Modified in this loop.
                if (!items.Any())
                {
                    _logger.LogWarning("No items found for transfer item {TransferItemId}", transferItem.Id);
                    continue;
                }

                // Job item matching uses the template of the first loaded item for the whole line.
                var templateId = items.First().TemplateId;

                if (isJobSiteDestination)
                {
                    string consumedNote = $"[CONSUMED at {destinationLocation?.Name} on {DateTime.UtcNow:yyyy-MM-dd HH:mm} by {user?.UserName ?? "System"}]";

                    // Consumption soft-deletes each item at the destination and appends a CONSUMED
                    // note, the same marker the return branch later strips out.
                    foreach (var item in items)
                    {
                        item.IsDeleted = true;
                        item.LocationId = transfer.DestinationLocationId;
                        item.ActiveTransferId = null;
                        item.Description = string.IsNullOrEmpty(item.Description)
                            ? consumedNote
                            : item.Description + " " + consumedNote;
                        _context.Entry(item).State = EntityState.Modified;
                    }

                    if (relatedJob != null && templateId != null)
                    {
                        // Only Reserved or Used job items of the same template can absorb the
                        // delivered quantity.
                        var matchingJobItems = relatedJob.Items
                            .Where(ji => ji.ItemTemplateId == templateId.Value
                                && (ji.Status == JobItemStatus.Reserved || ji.Status == JobItemStatus.Used))
                            .ToList();

                        int remainingDeliveryQty = items.Count;
                        // Least-delivered job items are filled first. Example: 5 items, job item A
                        // with Quantity 4 and DeliveredQuantity 1, job item B with Quantity 3 and
                        // DeliveredQuantity 0. B takes 3 and becomes Used, leaving 2. A then takes
                        // 2, reaching 3 of 4, so it stays in its status. The cost added is
                        // UnitCost × 3 + UnitCost × 2.
                        foreach (var jobItem in matchingJobItems.OrderBy(ji => ji.DeliveredQuantity))
                        {
                            if (remainingDeliveryQty <= 0) break;

                            int qtyStillNeeded = jobItem.Quantity - jobItem.DeliveredQuantity;
                            if (qtyStillNeeded > 0)
                            {
                                int qtyToApply = Math.Min(qtyStillNeeded, remainingDeliveryQty);
                                jobItem.DeliveredQuantity += qtyToApply;
                                remainingDeliveryQty -= qtyToApply;

                                if (jobItem.DeliveredQuantity >= jobItem.Quantity)
                                {
                                    jobItem.Status = JobItemStatus.Used;
                                    jobItem.UsedDate = DateTime.UtcNow;
                                }

                                // ActualItemId is set to the first item of the line regardless of
                                // how many items were applied.
                                jobItem.ActualItemId = items.First().Id;
                                _context.Entry(jobItem).State = EntityState.Modified;

                                totalMaterialCost += jobItem.UnitCost * qtyToApply;
                            }
                        }
                    }

                    // The line note records the item count, not the line Quantity.
                    string consumptionMarker = $"[CONSUMED] {items.Count} item(s) consumed at job site {destinationLocation?.Name} at {DateTime.UtcNow:yyyy-MM-dd HH:mm}";
                    transferItem.Notes = string.IsNullOrEmpty(transferItem.Notes)
                        ? consumptionMarker
                        : transferItem.Notes + "\n" + consumptionMarker;
                }
                else if (isReturnTransfer)
                {
                    // A return restores the items: they are undeleted, moved to the destination,
                    // and released from the transfer.
                    string returnedNote = $"[RETURNED from {sourceLocation?.Name} on {DateTime.UtcNow:yyyy-MM-dd HH:mm} by {user?.UserName ?? "System"}]";

                    foreach (var item in items)
                    {
                        item.IsDeleted = false;
                        item.LocationId = transfer.DestinationLocationId;
                        item.ActiveTransferId = null;
                        if (!string.IsNullOrEmpty(item.Description))
                        {
                            // The pattern removes each bracketed segment that starts with
                            // "[CONSUMED" up to the next "]". For example, "Pipe [CONSUMED at
                            // Site]" becomes "Pipe" after Trim.
                            const string consumedPattern = @"\[CONSUMED[^\]]*\]";
                            item.Description = Regex.Replace(item.Description, consumedPattern, "").Trim();
                        }
                        item.Description = string.IsNullOrEmpty(item.Description)
                            ? returnedNote
                            : item.Description + " " + returnedNote;
                        _context.Entry(item).State = EntityState.Modified;
                    }

                    if (relatedJob != null && templateId != null)
                    {
                        // Only Used job items of the same template are reverted, in their stored
                        // order.
                        var matchingUsedJobItems = relatedJob.Items
                            .Where(ji => ji.ItemTemplateId == templateId.Value
                                && ji.Status == JobItemStatus.Used)
                            .ToList();

                        // Each matched job item is reverted whole: it becomes Returned, its full
                        // DeliveredQuantity cost is subtracted, and its Quantity is taken off the
                        // counter. Example: 2 items returned against job items of Quantity 1 and
                        // 5. The first leaves 1 remaining, the second is still reverted, and the
                        // counter ends at -4.
                        int remainingQtyToReturn = items.Count;
                        foreach (var jobItem in matchingUsedJobItems)
                        {
                            if (remainingQtyToReturn <= 0) break;

                            jobItem.Status = JobItemStatus.Returned;
                            jobItem.UsedDate = null;
                            _context.Entry(jobItem).State = EntityState.Modified;

                            decimal returnedCost = jobItem.UnitCost * jobItem.DeliveredQuantity;
                            // The cost is subtracted only while the job's ActualMaterialCost is
                            // positive.
                            if (returnedCost > 0 && relatedJob.ActualMaterialCost > 0)
                            {
                                relatedJob.ActualMaterialCost -= returnedCost;
                                _context.Entry(relatedJob).State = EntityState.Modified;
                            }

                            remainingQtyToReturn -= jobItem.Quantity;
                        }
                    }
                }
                else
                {
                    // A plain delivery only relocates the items and releases them from the
                    // transfer; job items are not touched.
                    foreach (var item in items)
                    {
                        item.LocationId = transfer.DestinationLocationId;
                        item.ActiveTransferId = null;
                        _context.Entry(item).State = EntityState.Modified;
                    }

                    string deliveryNote = $"Delivered {items.Count} item(s) to final destination at {DateTime.UtcNow:yyyy-MM-dd HH:mm}";
                    transferItem.Notes = string.IsNullOrEmpty(transferItem.Notes)
                        ? deliveryNote
                        : transferItem.Notes + "\n" + deliveryNote;
                }

                // Each bundle the line's items still belong to is moved once to the destination,
                // and only if it is not already there.
                foreach (var item in items)
                {
                    if (item.BundleId != null && !processedBundleIds.Contains(item.BundleId.Value))
                    {
                        processedBundleIds.Add(item.BundleId.Value);

                        // The included Bundle navigation is used when loaded, with a query by id
                        // as the fallback.
                        var bundle = item.Bundle ?? await _context.Bundles.FirstOrDefaultAsync(b => b.Id == item.BundleId.Value);
                        if (bundle != null && bundle.LocationId != transfer.DestinationLocationId)
                        {
                            bundle.LocationId = transfer.DestinationLocationId.GetValueOrDefault();
                            bundle.IsInTransit = false;
                            bundle.ActiveTransferId = null;
                            _context.Entry(bundle).State = EntityState.Modified;
                        }
                    }
                }

                // Every line that had items found is flagged Modified, so its notes and status
                // changes are saved.
                _context.Entry(transferItem).State = EntityState.Modified;
            }

            // totalMaterialCost grows only in the job-site consumption branch, so returns and
            // plain deliveries never add cost here.
            if (relatedJob != null && totalMaterialCost > 0)
            {
                relatedJob.ActualMaterialCost += totalMaterialCost;

                // For a job already marked Completed, the added materials are written into the job
                // notes as a list of line names and quantities, with the cost in currency format.
                if (relatedJob.Status == JobStatus.Completed)
                {
                    string additionalItemsList = string.Join(", ", itemsForDestination.Select(ti => $"{ti.Item?.Name ?? "Unknown Item"} (Qty: {ti.Quantity})"));
                    string warningNote = $"\n\n[ADDITIONAL MATERIALS - {DateTime.Now:MM/dd/yyyy}]\n" +
                                        $"The following items were added after job completion:\n{additionalItemsList}\n" +
                                        $"Additional Material Cost: {totalMaterialCost:C}\n" +
                                        $"Transfer completed by: {user?.UserName ?? "System"}\n";

                    relatedJob.Notes = string.IsNullOrEmpty(relatedJob.Notes)
                        ? warningNote
                        : relatedJob.Notes + warningNote;

                    // Only the first invoice found for the job receives the note. Without an
                    // invoice, warningMessage stays null and only the log records the addition.
                    var existingInvoice = await _context.Invoices
                        .FirstOrDefaultAsync(i => i.JobId == relatedJob.Id);

                    if (existingInvoice != null)
                    {
                        string invoiceUpdateNote = $"\n\nADDITIONAL MATERIALS ADDED {DateTime.Now:MM/dd/yyyy}:\n{additionalItemsList}\n" +
                                                  $"Additional Cost: {totalMaterialCost:C}\n" +
                                                  $"NOTE: This invoice may need to be updated to reflect these additional materials.";

                        existingInvoice.Notes = string.IsNullOrEmpty(existingInvoice.Notes)
                            ? invoiceUpdateNote
                            : existingInvoice.Notes + invoiceUpdateNote;

                        _context.Entry(existingInvoice).State = EntityState.Modified;

                        warningMessage = "Items transferred to completed job. An invoice already exists - please generate a new invoice to reflect the additional costs.";
                    }

                    _logger.LogWarning($"Additional materials added to completed job {relatedJob.JobNumber}: {totalMaterialCost:C}");
                }

                _context.Entry(relatedJob).State = EntityState.Modified;
            }

            // The count reported is the number of destination lines, not the number of items
            // moved.
            successMessage = isJobSiteDestination
                ? $"Transfer completed. {itemsForDestination.Count} item(s) consumed at job site."
                : $"Transfer completed. {itemsForDestination.Count} item(s) delivered to final destination.";
        }

        // All changes from either branch are persisted here together, including the case where the
        // waypoint was not found.
        await _context.SaveChangesAsync();
        _logger.LogInformation("Successfully saved arrival status for transfer {TransferId}", transferId);

        return new StockTransferStopResult(
            StockTransferActionOutcome.Success,
            transfer.Id,
            successMessage,
            warningMessage);
    }
}
