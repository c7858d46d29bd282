/*
 * Handles a stock transfer once it is under way: leaving stops, recording deliveries, adding
 * notes, redirecting single lines and dropping items off at a waypoint. Each public method loads
 * the transfer (or line) filtered by organization and returns NotFound when nothing matches. It
 * then changes the tracked entities and commits them with one SaveChangesAsync call. Deliveries
 * are recorded only as timestamped text appended to Notes, one entry per line. The private helpers
 * DropOffAtWaypointAsync and MoveToNextWaypoint never save, so their changes persist only when a
 * caller saves the context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services
{
    public sealed partial class StockTransferService : IStockTransferService
    {
        /// <summary>
        /// Marks the given waypoint Departed and points the transfer at the next stop. If
        /// waypointId is null or matches no waypoint of this transfer, nothing changes, but the
        /// method still saves and returns Success.
        /// </summary>
        public async Task<StockTransferActionResult> DepartFromStopAsync(
            int transferId,
            int? waypointId,
            int organizationId)
        {
            // Waypoints are included so the next-stop search below runs in memory. The
            // organization filter makes another organization's transfer look the same as a missing
            // one.
            var transfer = await _context.LocationTransferLogs
                .Include(t => t.Waypoints)
                .FirstOrDefaultAsync(t => t.Id == transferId && t.OrganizationId == organizationId)
                ;

            if (transfer == null)
            {
                return new StockTransferActionResult(
                    StockTransferActionOutcome.NotFound,
                    null,
                    "Transfer not found");
            }

            if (waypointId.HasValue)
            {
                var waypoint = transfer.Waypoints.FirstOrDefault(w => w.Id == waypointId.Value);
                if (waypoint != null)
                {
                    waypoint.Status = WaypointStatus.Departed;
                    waypoint.DepartureTime = DateTime.UtcNow;

                    // The next stop is the lowest WaypointOrder above the departed one, whatever
                    // its status. For example, with orders 1, 2 and 3, departing 2 selects 3,
                    // while departing 3 selects nothing and the transfer heads to its destination.
                    // Unlike MoveToNextWaypoint with pendingOnly, Skipped stops are not passed
                    // over here.
                    var nextWaypoint = transfer.Waypoints
                        .Where(w => w.WaypointOrder > waypoint.WaypointOrder)
                        .OrderBy(w => w.WaypointOrder)
                        .FirstOrDefault();

                    if (nextWaypoint != null)
                    {
                        transfer.Status = TransferStatus.InTransitToWaypoint;
                        transfer.CurrentWaypointId = nextWaypoint.Id;
                    }
                    else
                    {
                        transfer.Status = TransferStatus.InTransitToDestination;
                        transfer.CurrentWaypointId = null;
                    }
                }
            }

            // This save runs even when no waypoint was changed.
            await _context.SaveChangesAsync();
            return new StockTransferActionResult(
                StockTransferActionOutcome.Success,
                transferId,
                "Departed from stop.");
        }

        /// <summary>
        /// Finds the line by ItemId rather than by line Id. If several lines of the transfer carry
        /// the same ItemId, FirstOrDefaultAsync picks one of them. Delivery is recorded only by
        /// appending a note.
        /// </summary>
        public async Task<StockTransferActionResult> DeliverItemAsync(
            int transferId,
            int itemId,
            string? recipientName,
            string? deliveryNotes,
            int organizationId)
        {
            var transferItem = await _context.LocationTransferItems
                .Include(ti => ti.Transfer)
                .FirstOrDefaultAsync(ti =>
                    ti.ItemId == itemId &&
                    ti.LocationTransferLogId == transferId &&
                    ti.Transfer.OrganizationId == organizationId)
                ;

            if (transferItem == null)
            {
                return new StockTransferActionResult(
                    StockTransferActionOutcome.NotFound,
                    transferId,
                    "Item not found");
            }

            // The timestamp is UTC and precise to the minute. Blank or whitespace-only extras are
            // dropped, so recipient "Front desk" with notes "Left at dock" yields "Delivered at
            // <time> to Front desk - Left at dock".
            var deliveryNote = $"Delivered at {DateTime.UtcNow:yyyy-MM-dd HH:mm}";
            if (!string.IsNullOrWhiteSpace(recipientName))
            {
                deliveryNote += $" to {recipientName}";
            }

            if (!string.IsNullOrWhiteSpace(deliveryNotes))
            {
                deliveryNote += $" - {deliveryNotes}";
            }

            // New entries go on a new line below the existing notes. Because the test is
            // IsNullOrEmpty, notes that hold only whitespace still get a newline before the entry.
            transferItem.Notes = string.IsNullOrEmpty(transferItem.Notes)
                ? deliveryNote
                : $"{transferItem.Notes}\n{deliveryNote}";

            await _context.SaveChangesAsync();
            return new StockTransferActionResult(
                StockTransferActionOutcome.Success,
                transferId,
                "Item marked as delivered");
        }

        /// <summary>
        /// Appends the same delivery note to every line bound for one stop. A null waypointId
        /// selects lines with no DestinationWaypointId, meaning lines for the final destination. If
        /// no line matches, the result is still Success.
        /// </summary>
        public async Task<StockTransferActionResult> DeliverAllItemsAtStopAsync(
            int transferId,
            int? waypointId,
            int organizationId)
        {
            var transfer = await _context.LocationTransferLogs
                .Include(t => t.TransferItems)
                .FirstOrDefaultAsync(t => t.Id == transferId && t.OrganizationId == organizationId)
                ;

            if (transfer == null)
            {
                return new StockTransferActionResult(
                    StockTransferActionOutcome.NotFound,
                    null,
                    "Transfer not found");
            }

            // The filter is deferred and runs over the already loaded TransferItems collection
            // when the loop enumerates it.
            var transferItems = waypointId == null
                ? transfer.TransferItems.Where(ti => ti.DestinationWaypointId == null)
                : transfer.TransferItems.Where(ti => ti.DestinationWaypointId == waypointId);

            // One timestamp is built once and shared by every line, so all entries from one call
            // read the same time.
            var deliveryNote = $"Delivered at {DateTime.UtcNow:yyyy-MM-dd HH:mm}";

            foreach (var item in transferItems)
            {
                item.Notes = string.IsNullOrEmpty(item.Notes)
                    ? deliveryNote
                    : $"{item.Notes}\n{deliveryNote}";
            }

            await _context.SaveChangesAsync();
            return new StockTransferActionResult(
                StockTransferActionOutcome.Success,
                transferId,
                "All items marked as delivered");
        }

        /// <summary>
        /// Writes to the transfer's own Notes, not to any line. waypointId only labels the entry
        /// and is not checked against the transfer's waypoints.
        /// </summary>
        public async Task<StockTransferActionResult> AddDeliveryNoteAsync(
            int transferId,
            string note,
            int? waypointId,
            int organizationId)
        {
            var transfer = await _context.LocationTransferLogs
                .FirstOrDefaultAsync(t => t.Id == transferId && t.OrganizationId == organizationId)
                ;

            if (transfer == null)
            {
                return new StockTransferActionResult(
                    StockTransferActionOutcome.NotFound,
                    null,
                    "Transfer not found");
            }

            // A blank note returns Success with a null message and skips the save.
            if (string.IsNullOrWhiteSpace(note))
            {
                return new StockTransferActionResult(
                    StockTransferActionOutcome.Success,
                    transferId,
                    null);
            }

            var timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm");
            var location = waypointId != null ? $"Waypoint {waypointId}" : "Destination";
            // For waypointId 7 and note "Gate locked" the entry is "[<time>] Waypoint 7: Gate
            // locked". The label shows the waypoint Id, not its WaypointOrder.
            var fullNote = $"[{timestamp}] {location}: {note}";

            transfer.Notes = string.IsNullOrEmpty(transfer.Notes)
                ? fullNote
                : $"{transfer.Notes}\n{fullNote}";

            await _context.SaveChangesAsync();
            return new StockTransferActionResult(
                StockTransferActionOutcome.Success,
                transferId,
                "Note added successfully.");
        }

        /// <summary>
        /// Changes where one transfer line is headed. transferItemId, when given, selects the line
        /// exactly. Otherwise the first line with a matching itemId is used. destinationType must
        /// be exactly "waypoint", "destination" or "location", matched case-sensitively.
        /// </summary>
        public async Task<StockTransferActionResult> RedirectLineAsync(
            int transferId,
            int? transferItemId,
            int itemId,
            string destinationType,
            int destinationId,
            string? reason,
            int organizationId)
        {
            var transfer = await _context.LocationTransferLogs
                .Include(t => t.TransferItems)
                    .ThenInclude(ti => ti.Item)
                .Include(t => t.Waypoints)
                .FirstOrDefaultAsync(t => t.Id == transferId && t.OrganizationId == organizationId)
                ;

            if (transfer == null)
            {
                return new StockTransferActionResult(StockTransferActionOutcome.NotFound, null, "Transfer not found");
            }

            var transferItem = transferItemId.HasValue
                ? transfer.TransferItems.FirstOrDefault(ti => ti.Id == transferItemId.Value)
                : transfer.TransferItems.FirstOrDefault(ti => ti.ItemId == itemId);

            if (transferItem == null)
            {
                return new StockTransferActionResult(
                    StockTransferActionOutcome.NotFound,
                    transferId,
                    "Item not found in transfer");
            }

            // Only a line already bound for a waypoint has a current stop to check. Lines headed
            // to the destination or to another location skip the drop-off rule.
            var currentWaypoint = transferItem.DestinationWaypointId.HasValue
                ? transfer.Waypoints.FirstOrDefault(w => w.Id == transferItem.DestinationWaypointId.Value)
                : null;

            // Once the line's current stop is Arrived or Departed, its items count as dropped
            // there and the line is locked. Pending and Skipped stops still allow a redirect.
            if (currentWaypoint is { Status: WaypointStatus.Arrived or WaypointStatus.Departed })
            {
                return new StockTransferActionResult(
                    StockTransferActionOutcome.Rejected,
                    transferId,
                    $"Line {transferItem.Id} was already dropped off at waypoint {currentWaypoint.WaypointOrder}; it cannot be redirected.");
            }

            if (destinationType == "waypoint")
            {
                var waypoint = transfer.Waypoints.FirstOrDefault(w => w.Id == destinationId);
                // The target must be a waypoint of this same transfer and still Pending, so a stop
                // already reached cannot receive new lines.
                if (waypoint == null || waypoint.Status != WaypointStatus.Pending)
                {
                    return new StockTransferActionResult(
                        StockTransferActionOutcome.Rejected,
                        transferId,
                        "Invalid waypoint");
                }

                // Each branch leaves at most one destination field set. Choosing a waypoint clears
                // the location. The other two branches clear the waypoint and set either the
                // transfer's destination or the given location.
                transferItem.DestinationWaypointId = destinationId;
                transferItem.DestinationLocationId = null;
                transferItem.Notes = !string.IsNullOrEmpty(transferItem.Notes)
                    ? $"{transferItem.Notes}\nRedirected to waypoint {waypoint.WaypointOrder} - {reason ?? "No reason provided"}"
                    : $"Redirected to waypoint {waypoint.WaypointOrder} - {reason ?? "No reason provided"}";
            }
            else if (destinationType == "destination")
            {
                transferItem.DestinationWaypointId = null;
                transferItem.DestinationLocationId = transfer.DestinationLocationId;
                transferItem.Notes = string.IsNullOrEmpty(transferItem.Notes)
                    ? "Redirected to final destination - " + (reason ?? "No reason provided")
                    : $"{transferItem.Notes}\nRedirected to final destination - {reason ?? "No reason provided"}";
            }
            else if (destinationType == "location")
            {
                // The target location has to belong to the transfer's organization. This is
                // checked with a database query, because locations are not loaded with the
                // transfer.
                var locationExists = await _context.Locations
                    .AnyAsync(l => l.Id == destinationId && l.OrganizationId == transfer.OrganizationId)
                    ;

                if (!locationExists)
                {
                    return new StockTransferActionResult(
                        StockTransferActionOutcome.Rejected,
                        transferId,
                        "Invalid location");
                }

                transferItem.DestinationWaypointId = null;
                transferItem.DestinationLocationId = destinationId;
                transferItem.Notes = string.IsNullOrEmpty(transferItem.Notes)
                    ? "Redirected to alternate location - " + (reason ?? "No reason provided")
                    : $"{transferItem.Notes}\nRedirected to alternate location - {reason ?? "No reason provided"}";
            }
            else
            {
                // Any other string, including a different letter case, is rejected before anything
                // is saved.
                return new StockTransferActionResult(
                    StockTransferActionOutcome.Rejected,
                    transferId,
                    "Invalid destination type");
            }

            await _context.SaveChangesAsync();

            _logger.LogInformation(
                $"Line {transferItem.Id} in transfer {transferId} redirected to {destinationType}:{destinationId}");

            return new StockTransferActionResult(
                StockTransferActionOutcome.Success,
                transferId,
                "Item redirected successfully");
        }

        /// <summary>
        /// For each line assigned to the waypoint, loads that line's physical items and moves them,
        /// and their bundles, to the waypoint's location. It then appends a delivery note to the
        /// line. The return value counts lines, not items. TransferItems must already be loaded. If
        /// waypoint.Location is not loaded, the note gets a null location name.
        /// </summary>
        private async Task<int> DropOffAtWaypointAsync(
            LocationTransferLog transfer,
            TransferWaypoint waypoint,
            bool skipEmptyLines = false)
        {
            var itemsForWaypoint = transfer.TransferItems
                .Where(ti => ti.DestinationWaypointId == waypoint.Id)
                .ToList();

            // Tracks bundles across every line in this call. If two items share bundle 5, the
            // bundle is looked up and moved only once.
            var processedBundleIds = new HashSet<int>();

            foreach (var transferItem in itemsForWaypoint)
            {
                // Runs one items query per line, bundles included, to cover every item id the line
                // stands for.
                var allItemIds = GetAllItemIdsForTransferItem(transferItem);
                var allItems = await _context.Items
                    .Include(i => i.Bundle)
                    .Where(i => allItemIds.Contains(i.Id))
                    .ToListAsync();

                // With skipEmptyLines, a line whose items are all missing is logged and left
                // without a note. Without it, such a line still gets a note with a count of 0.
                // Either way the line is counted in the return value.
                if (skipEmptyLines && !allItems.Any())
                {
                    _logger.LogWarning(
                        $"TransferItem {transferItem.Id} has no items found (GroupedItemIds: {transferItem.GroupedItemIds ?? "null"})");
                    continue;
                }

                foreach (var item in allItems)
                {
                    item.LocationId = waypoint.LocationId;
                    // Setting the state to Modified explicitly makes the save write every column
                    // of the item.
                    _context.Entry(item).State = EntityState.Modified;

                    if (!item.BundleId.HasValue)
                    {
                        continue;
                    }

                    if (processedBundleIds.Contains(item.BundleId.Value))
                    {
                        continue;
                    }

                    processedBundleIds.Add(item.BundleId.Value);

                    // Uses the bundle loaded with the item when present. Otherwise it queries for
                    // the bundle by id.
                    var bundle = item.Bundle ?? await _context.Bundles
                        .FirstOrDefaultAsync(b => b.Id == item.BundleId.Value)
                        ;

                    // If the bundle is not found, the pattern fails and the bundle is left alone.
                    // A bundle already at the waypoint's location is not marked modified.
                    if (bundle is { LocationId: var bundleLocationId } && bundleLocationId != waypoint.LocationId)
                    {
                        bundle.LocationId = waypoint.LocationId;
                        _context.Entry(bundle).State = EntityState.Modified;
                    }
                }

                var deliveryNote = StockTransferLines.WaypointDeliveryNote(
                    allItems.Count,
                    waypoint.WaypointOrder,
                    waypoint.Location?.Name,
                    DateTime.UtcNow);
                transferItem.Notes = string.IsNullOrEmpty(transferItem.Notes)
                    ? deliveryNote
                    : $"{transferItem.Notes}\n{deliveryNote}";
                _context.Entry(transferItem).State = EntityState.Modified;
            }

            // Lines skipped as empty are included in this count.
            return itemsForWaypoint.Count;
        }

        /// <summary>
        /// Advances the transfer to the next stop after the given waypoint and leaves that
        /// waypoint's own status unchanged. With orders 1, 2 and 3 where 2 is Skipped, moving on
        /// from 1 selects 2 by default but selects 3 when pendingOnly is true. When no stop
        /// qualifies, the transfer heads to its destination.
        /// </summary>
        private static void MoveToNextWaypoint(
            LocationTransferLog transfer,
            TransferWaypoint waypoint,
            bool pendingOnly = false)
        {
            var nextWaypoint = transfer.Waypoints
                .Where(w => w.WaypointOrder > waypoint.WaypointOrder && (!pendingOnly || w.Status == WaypointStatus.Pending))
                .OrderBy(w => w.WaypointOrder)
                .FirstOrDefault();

            if (nextWaypoint != null)
            {
                transfer.Status = TransferStatus.InTransitToWaypoint;
                transfer.CurrentWaypointId = nextWaypoint.Id;
            }
            else
            {
                transfer.Status = TransferStatus.InTransitToDestination;
                transfer.CurrentWaypointId = null;
            }
        }

        /// <summary>
        /// The permitted moves are Pending to Arrived or Skipped, and Arrived to Departed or back
        /// to Pending. Every move out of Departed or Skipped is refused. A move to the same status
        /// is refused too, for example Pending to Pending.
        /// </summary>
        public static bool ValidateWaypointStatusTransition(
            WaypointStatus currentStatus,
            WaypointStatus newStatus)
        {
            return currentStatus switch
            {
                WaypointStatus.Pending => newStatus is WaypointStatus.Arrived or WaypointStatus.Skipped,
                WaypointStatus.Arrived => newStatus is WaypointStatus.Departed or WaypointStatus.Pending,
                _ => false
            };
        }

        /// <summary>
        /// Picks the creation message from the new transfer's status. Any status other than
        /// Completed or Pending gets the "ready to begin" wording.
        /// </summary>
        internal static string GetCreationMessage(LocationTransferLog transfer)
        {
            if (transfer.Status == TransferStatus.Completed)
            {
                return "Transfer created and auto-completed.";
            }

            if (transfer.Status == TransferStatus.Pending)
            {
                return "Transfer created and sent for approval.";
            }

            return "Transfer created and ready to begin.";
        }
    }
}
