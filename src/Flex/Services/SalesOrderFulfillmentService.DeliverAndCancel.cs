/*
 * Closes out the fulfilment of a sales order: it delivers a transfer, cancels an order, and sets a
 * line's picked quantity. DeliverAsync resolves a transfer through ResolveTransferAsync and checks
 * the transfer's status, waypoints and shipping record. It then marks the transfer completed,
 * moves each unit to the line's destination (soft-deleting it where the destination consumes
 * stock), and recalculates the order status through _transfers after a single save. CancelAsync
 * hands the stock return to _returns inside a transaction, then marks the order cancelled.
 * SetLinePickedQuantityAsync finds the owning order, then runs SavePickAsync under a per-order
 * lock and an organization-wide stock lock. Every change goes through the shared _context and is
 * only persisted by the caller's SaveChangesAsync.
 */
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.SalesOrders;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// Drives a sales order's life after intake: assigns picked stock onto a bound inventory transfer,
/// delivers or cancels it, and rolls the order status up from the transfer.
/// </summary>
public sealed partial class SalesOrderFulfillmentService : ISalesOrderFulfillmentService
{
    /// <summary>
    /// Accepts either an order id or a transfer id. Every rejection returns before anything is
    /// written, and the status recalculation runs only after the save has committed the transfer,
    /// line and unit changes.
    /// </summary>
    public async Task<SalesOrderFulfillmentResult> DeliverAsync(
        int? salesOrderId, int? transferId, int organizationId,
        ApplicationUser actor, string? auditSuffix = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // Passes ShippableStatuses as the eligibility predicate; the "deliver" verb and the
        // predicate are used only on the order-id path.
        var (resolvedId, notFound) = await ResolveTransferAsync(salesOrderId, transferId, organizationId,
            "deliver", s => ShippableStatuses.Contains(s), ct);
        if (notFound is not null) return notFound;

        // Loads each line's Item for the return note written by ReleaseFailedLineAsync, and the
        // destination's location type for the consumption check below.
        var transfer = await _context.LocationTransferLogs
            .Include(t => t.TransferItems).ThenInclude(ti => ti.Item)
            .Include(t => t.DestinationLocation).ThenInclude(l => l!.LocationType)
            .FirstAsync(t => t.Id == resolvedId, ct);

        // Only InTransit or AtWaypoint pass, so a transfer that is already Completed cannot be
        // delivered a second time and move its units again.
        if (transfer.Status != TransferStatus.InTransit && transfer.Status != TransferStatus.AtWaypoint)
            return Rejected($"Transfer must be In Transit to complete. Current status: {transfer.Status}",
                transfer.SalesOrderId, transfer.Id);

        // Waypoints are loaded only when the transfer uses them. If the current waypoint id
        // matches no loaded waypoint, the check falls through and delivery proceeds.
        if (transfer.HasWaypoints && transfer.CurrentWaypointId.HasValue)
        {
            await _context.Entry(transfer).Collection(t => t.Waypoints).LoadAsync(ct);
            var waypoints = transfer.Waypoints.OrderBy(w => w.WaypointOrder).ToList();
            var currentWaypoint = waypoints.FirstOrDefault(w => w.Id == transfer.CurrentWaypointId.Value);
            var finalWaypoint = waypoints.LastOrDefault();
            if (currentWaypoint != null && finalWaypoint != null && currentWaypoint.Id != finalWaypoint.Id)
                return Rejected("Transfer has more waypoints to reach before completion. Please complete all waypoints first.",
                    transfer.SalesOrderId, transfer.Id);
        }

        // A sales-order-bound delivery can't close without the shipping info (or an explicit
        // ship-without-tracking) a client user is expected to have entered.
        if (transfer.SalesOrderId.HasValue)
        {
            // Either an existing shipment row or the ship-without-tracking flag on the
            // order–transfer link satisfies the requirement.
            var hasShipment = await _context.SalesOrderShipments.AnyAsync(s => s.TransferId == transfer.Id, ct);
            var shippedWithoutTracking = await _context.SalesOrderTransfers
                .AnyAsync(st => st.TransferId == transfer.Id && st.ShippedWithoutTracking, ct);
            if (!hasShipment && !shippedWithoutTracking)
                return Rejected("Add shipping information (or ship without tracking) before marking the transfer delivered.",
                    transfer.SalesOrderId, transfer.Id);
        }

        // A missing destination or location type counts as not consuming, because each comparison
        // uses == true.
        var consumesInventory = transfer.DestinationLocation?.LocationType?.ConsumesInventory == true
                             || transfer.DestinationLocation?.LocationType?.IsJobSite == true;

        // These changes stay in memory until the SaveChangesAsync below, so a rejection path never
        // leaves a half-completed transfer.
        transfer.Status = TransferStatus.Completed;
        transfer.UpdatedAt = DateTime.UtcNow;
        transfer.IsPendingSync = true;

        foreach (var transferItem in transfer.TransferItems)
        {
            // Returned lines are left untouched. Failed lines are released and become Returned.
            // Lines without a destination are skipped and keep their status.
            if (transferItem.Status == TransferItemStatus.Returned) continue;

            if (transferItem.Status == TransferItemStatus.Failed)
            {
                await ReleaseFailedLineAsync(transfer, transferItem, ct);
                continue;
            }

            if (transferItem.DestinationLocationId is null) continue;

            transferItem.Status = TransferItemStatus.Delivered;
            // Falls back to the ordered Quantity when nothing was recorded as picked; for example,
            // a null QuantityPicked with Quantity 5 delivers 5.
            transferItem.QuantityDelivered = transferItem.QuantityPicked ?? transferItem.Quantity;
            transferItem.IsPendingSync = true;

            List<Item> itemsToMove;
            if (!string.IsNullOrEmpty(transferItem.GroupedItemIds))
            {
                // Entries that fail to parse become 0 and are then dropped. For example, "12,
                // x,0,15" yields [12, 15]. Units already soft-deleted are not moved.
                var groupedIds = transferItem.GroupedItemIds.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(id => int.TryParse(id.Trim(), out var itemId) ? itemId : 0)
                    .Where(id => id > 0).ToList();
                itemsToMove = await _context.Items.Where(i => groupedIds.Contains(i.Id) && !i.IsDeleted).ToListAsync(ct);
                _logger.LogInformation("Transfer item {TransferItemId} has GroupedItemIds: {GroupedItemIds} - found {Count} items",
                    transferItem.Id, transferItem.GroupedItemIds, itemsToMove.Count);
            }
            else
            {
                // Without a grouped list, the line's single ItemId is the only unit moved.
                itemsToMove = await _context.Items.Where(i => i.Id == transferItem.ItemId && !i.IsDeleted).ToListAsync(ct);
                _logger.LogInformation("Transfer item {TransferItemId} has no GroupedItemIds - using single item {ItemId}",
                    transferItem.Id, transferItem.ItemId);
            }

            _logger.LogInformation("Moving {Count} items from transfer item {TransferItemId} to location {LocationId}",
                itemsToMove.Count, transferItem.Id, transferItem.DestinationLocationId.Value);

            foreach (var item in itemsToMove)
            {
                // Clears every in-transit marker so the unit no longer counts as claimed by this
                // transfer.
                item.LocationId = transferItem.DestinationLocationId.Value;
                item.IsInTransit = false;
                item.ActiveTransferId = null;
                item.ActiveTransferSyncId = null;
                item.IsPendingSync = true;

                // Consumed units are soft-deleted rather than removed. The note, which carries the
                // destination name and a UTC timestamp, is appended after any existing description
                // with a space.
                if (consumesInventory)
                {
                    item.IsDeleted = true;
                    var consumptionNote = $"[CONSUMED at {transfer.DestinationLocation?.Name} on {DateTime.UtcNow:yyyy-MM-dd HH:mm} - Sales Order Transfer]";
                    item.Description = string.IsNullOrEmpty(item.Description) ? consumptionNote : item.Description + " " + consumptionNote;
                }

                // Update marks every property of the unit as modified, not just the ones changed
                // above.
                _context.Items.Update(item);
            }
        }

        // The audit entry is added before the save so it commits together with the delivery.
        if (transfer.SalesOrderId.HasValue)
            AddUpdateEntry(transfer.SalesOrderId.Value, SalesOrderUpdateType.FulfillmentUpdate,
                WithSuffix("Transfer completed — items delivered", auditSuffix), actor);

        await _context.SaveChangesAsync(ct);

        // Only order-bound transfers trigger a status recalculation; a standalone transfer returns
        // a null order id and a null new status.
        if (transfer.SalesOrderId.HasValue)
        {
            var newStatus = await _transfers.RecalculateSalesOrderStatusAsync(transfer.SalesOrderId.Value);
            _logger.LogInformation("Transfer {TransferId} completed. Sales Order status recalculated to {NewStatus} by user {UserId}",
                transfer.Id, newStatus, actor.Id);
            return Ok("Transfer completed. Order status: " + newStatus + ".", transfer.SalesOrderId, transfer.Id, newStatus);
        }

        _logger.LogInformation("Transfer {TransferId} completed from sales order by user {UserId}", transfer.Id, actor.Id);
        return Ok("Transfer completed successfully", null, transfer.Id, null);
    }

    /// <summary>
    /// Frees units claimed by this transfer or by no transfer; units held by another transfer are
    /// left alone. LocationId is not changed, so units stay where they are. Nothing is saved here;
    /// DeliverAsync's save persists it.
    /// </summary>
    private async Task ReleaseFailedLineAsync(LocationTransferLog transfer, LocationTransferItem line,
        CancellationToken ct)
    {
        var rowIds = line.ItemIds();
        foreach (var unit in await _context.Items.Where(i => rowIds.Contains(i.Id)
                     && (i.ActiveTransferId == transfer.Id || i.ActiveTransferId == null)).ToListAsync(ct))
        {
            unit.IsInTransit = false;
            unit.ActiveTransferId = null;
            unit.ActiveTransferSyncId = null;
            unit.IsPendingSync = true;
        }

        line.Status = TransferItemStatus.Returned;
        line.IsPendingSync = true;
        if (line.Item != null)
        {
            // The note goes only on the line's Item navigation, not on grouped units, and includes
            // the recorded FailureReason.
            var returnNote = $"[RETURNED] Item failed during transfer and returned to source on {DateTime.UtcNow:yyyy-MM-dd HH:mm}. Reason: {line.FailureReason}";
            line.Item.Description = string.IsNullOrEmpty(line.Item.Description) ? returnNote : line.Item.Description + " " + returnNote;
            line.Item.IsPendingSync = true;
        }
    }

    public async Task<SalesOrderFulfillmentResult> CancelAsync(int salesOrderId, string? reason, int organizationId,
        ApplicationUser actor, string? auditSuffix = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // A blank or whitespace reason is replaced so the return request always carries text.
        if (string.IsNullOrWhiteSpace(reason)) reason = "No reason provided";

        // The lookup is scoped to the organization, so another organization's order reports
        // NotFound.
        var salesOrder = await _context.SalesOrders
            .FirstOrDefaultAsync(so => so.Id == salesOrderId && so.OrganizationId == organizationId, ct);
        if (salesOrder is null)
            return SalesOrderFulfillmentResult.Fail(SalesOrderFulfillmentOutcome.NotFound, "Sales order not found", null, null);

        // Orders in a terminal status are rejected before any transaction is opened.
        if (SalesOrderStatusRules.IsTerminal(salesOrder.Status))
            return Rejected("This order has already been completed or cancelled.", salesOrderId, null);

        var oldStatus = salesOrder.Status;
        var userName = DisplayName(actor);

        // Join an ambient transaction when there is one; otherwise own the stock return and status change.
        await using IDbContextTransaction? transaction = _context.Database.CurrentTransaction is null
            ? await _context.Database.BeginTransactionAsync(ct)
            : null;

        // The return service cancels the order's transfers and returns delivered stock, and
        // reports both counts used in the message below.
        var returnResult = await _returns.CancelAndReturnAllAsync(new CancelAndReturnRequest
        {
            EntityId = salesOrderId,
            EntityType = "SalesOrder",
            Reason = reason,
            UserId = actor.Email,
            UserName = userName,
            OrganizationId = organizationId
        });

        // On failure, an owned transaction is rolled back. The tracker is cleared so that no
        // pending change, including the loaded order, is saved later by this context. Under an
        // ambient transaction, the rollback is left to its owner.
        if (!returnResult.Success)
        {
            if (transaction is not null) await transaction.RollbackAsync(ct);
            _context.ChangeTracker.Clear();
            _logger.LogWarning("Cancelling sales order {SalesOrderId} failed during cleanup: {Message}",
                salesOrderId, returnResult.Message);
            return new SalesOrderFulfillmentResult
            {
                Outcome = SalesOrderFulfillmentOutcome.SaveFailed,
                Message = CancelCleanupFailedMessage,
                SalesOrderId = salesOrderId
            };
        }

        // The order status and the payment status both become "Cancelled".
        salesOrder.Status = "Cancelled";
        salesOrder.PaymentStatus = "Cancelled";
        salesOrder.UpdatedById = actor.Id;
        salesOrder.UpdatedDate = DateTime.UtcNow;
        salesOrder.IsPendingSync = true;

        AddUpdateEntry(salesOrder.Id, SalesOrderUpdateType.StatusChange,
            WithSuffix($"Order cancelled by {userName} (was {oldStatus})", auditSuffix), actor, oldStatus, "Cancelled");

        // The commit follows the save. If the save throws, the owned transaction is disposed
        // without a commit.
        await _context.SaveChangesAsync(ct);
        if (transaction is not null) await transaction.CommitAsync(ct);

        // With 3 items returned and 1 transfer cancelled, the message reads "Sales order cancelled
        // successfully. 3 delivered item(s) returned to inventory. 1 transfer(s) cancelled."; zero
        // counts add nothing.
        var message = "Sales order cancelled successfully.";
        if (returnResult.ItemsReturned > 0)
            message += $" {returnResult.ItemsReturned} delivered item(s) returned to inventory.";
        if (returnResult.TransfersCancelled > 0)
            message += $" {returnResult.TransfersCancelled} transfer(s) cancelled.";

        return new SalesOrderFulfillmentResult
        {
            Outcome = SalesOrderFulfillmentOutcome.Success,
            Message = message,
            SalesOrderId = salesOrder.Id,
            NewStatus = "Cancelled",
            ItemsReturned = returnResult.ItemsReturned,
            TransfersCancelled = returnResult.TransfersCancelled
        };
    }

    /// <summary>
    /// An order id takes precedence over a transfer id. On the transfer-id path, only existence and
    /// organization are checked, not eligibility.
    /// </summary>
    private async Task<(int? TransferId, SalesOrderFulfillmentResult? NotFound)> ResolveTransferAsync(
        int? salesOrderId, int? transferId, int organizationId, string verb,
        Func<TransferStatus, bool> eligible, CancellationToken ct)
    {
        if (salesOrderId.HasValue)
            return await ResolveOrderTransferAsync(salesOrderId.Value, transferId, organizationId, verb, eligible, ct);

        // With no transfer id the && short-circuits, so no query runs and the result is NotFound.
        var found = transferId.HasValue && await _context.LocationTransferLogs
            .AnyAsync(t => t.Id == transferId.Value && t.OrganizationId == organizationId, ct);
        if (found) return (transferId, null);

        return (null, SalesOrderFulfillmentResult.Fail(SalesOrderFulfillmentOutcome.NotFound, "Transfer not found", null, null));
    }

    private static SalesOrderFulfillmentResult Ok(string message, int? salesOrderId, int? transferId, string? newStatus) =>
        new()
        {
            Outcome = SalesOrderFulfillmentOutcome.Success,
            Message = message,
            SalesOrderId = salesOrderId,
            TransferId = transferId,
            NewStatus = newStatus
        };

    private static SalesOrderFulfillmentResult Rejected(string message, int? salesOrderId, int? transferId = null) =>
        SalesOrderFulfillmentResult.Fail(SalesOrderFulfillmentOutcome.Rejected, message, salesOrderId, transferId);

    /// <summary>
    /// Trim removes the stray space when a name part is empty; for example, "Ana" with a null last
    /// name becomes "Ana".
    /// </summary>
    private static string DisplayName(ApplicationUser user) => (user.FirstName + " " + user.LastName).Trim();

    /// <summary>
    /// For example, the text "Transfer completed" with the suffix " via portal " becomes "Transfer
    /// completed (via portal)".
    /// </summary>
    private static string WithSuffix(string text, string? auditSuffix) =>
        string.IsNullOrWhiteSpace(auditSuffix) ? text : text + " (" + auditSuffix.Trim() + ")";

    /// <summary>
    /// Only adds the row to the context; it is persisted by the caller's next SaveChangesAsync.
    /// </summary>
    private void AddUpdateEntry(int salesOrderId, SalesOrderUpdateType type, string description, ApplicationUser user,
        string? oldStatus = null, string? newStatus = null)
    {
        _context.SalesOrderUpdates.Add(new SalesOrderUpdate
        {
            SalesOrderId = salesOrderId,
            UpdateType = type,
            Description = description,
            CreatedDate = DateTime.UtcNow,
            CreatedBy = user.Email,
            CreatedByName = DisplayName(user),
            OldStatus = oldStatus,
            NewStatus = newStatus
        });
    }

    /// <summary>
    /// Returns the semaphore for the same per-order pick key that SetLinePickedQuantityAsync locks
    /// on.
    /// </summary>
    internal static SemaphoreSlim PickLock(int organizationId, int salesOrderId) =>
        WriteLocks.Semaphore(WriteLocks.SalesOrderPick(organizationId, salesOrderId));

    /// <summary>
    /// Returns null while the order is open, and a Rejected result once its status is terminal.
    /// </summary>
    private static SalesOrderLinePickResult? PickingClosed(string status)
    {
        if (!SalesOrderStatusRules.IsTerminal(status)) return null;

        return SalesOrderLinePickResult.Fail(SalesOrderFulfillmentOutcome.Rejected,
            "Sales order is " + status + "; picking is closed.", false);
    }

    /// <summary>
    /// The salesOrderId argument is not used to find the order; it is passed through to
    /// SavePickAsync.
    /// </summary>
    public async Task<SalesOrderLinePickResult> SetLinePickedQuantityAsync(int? salesOrderId, int salesOrderItemId,
        decimal quantityPicked, int organizationId, ApplicationUser actor, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // Resolve the owning order before taking the lock: the lock key is per order, and an item id
        // is globally meaningful even when the route's order id is session-scoped.
        var orderId = await _context.SalesOrderItems.AsNoTracking()
            .Where(soi => soi.Id == salesOrderItemId && soi.SalesOrder.OrganizationId == organizationId)
            .Select(soi => (int?)soi.SalesOrderId)
            .FirstOrDefaultAsync(ct);
        // A missing item, or an item belonging to another organization, is reported as NotFound
        // before any lock is taken.
        if (orderId is null)
            return SalesOrderLinePickResult.Fail(SalesOrderFulfillmentOutcome.NotFound, "Sales order item not found", false);

        // Per-order lock serializes pick changes on one order; the organization's stock-claim lock is
        // held with it.
        return await WriteLocks.RunAsync(
            WriteLocks.SalesOrderPick(organizationId, orderId.Value),
            WriteLocks.StockClaim(organizationId),
            () => SavePickAsync(salesOrderItemId, organizationId, salesOrderId, quantityPicked, actor, ct),
            ct);
    }

    /// <summary>
    /// Keeps the first keep unit ids on the line and releases the rest, but only units still
    /// claimed by this line's transfer. For example, ids [4, 7, 9] with keep 1 release 7 and 9. It
    /// neither clears IsInTransit nor saves.
    /// </summary>
    private async Task ReleaseUnitsAsync(LocationTransferItem line, int keep, CancellationToken ct)
    {
        var ids = line.ItemIds();
        // Nothing is released when the line holds no more units than it keeps.
        if (ids.Count <= keep) return;

        var released = ids.Skip(Math.Max(keep, 0)).ToList();
        var units = await _context.Items.Where(i => released.Contains(i.Id)
                && i.ActiveTransferId == line.LocationTransferLogId).ToListAsync(ct);
        foreach (var unit in units) { unit.ActiveTransferId = null; unit.ActiveTransferSyncId = null; }

        // GroupedItemIds is rewritten only for a positive keep; the example above leaves "4". With
        // keep 0 every unit is released but the list stays as it was.
        if (keep > 0 && !string.IsNullOrEmpty(line.GroupedItemIds))
            line.GroupedItemIds = string.Join(",", ids.Take(keep));
    }
}
