/*
 * Implements the write side of sales order fulfillment: picking order lines, creating the tracking
 * transfer, and returning picked items, plus the lookup that feeds the return modal. Both pick
 * entry points resolve an order line first. They then pass it to one core that runs under a
 * per-order write lock, where it re-reads the order status and the line's quantities before adding
 * a unit, recording the audit entry and saving. Transfer creation hands off to the transfer
 * service, persists an update entry, then recalculates the order status. Return paths share one
 * set of guards, stamp server-side identity onto the request, and call the return service inside a
 * transaction that rolls back and clears the change tracker on any failure.
 */
namespace Flex.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.SalesOrders;

/*
 * SalesOrderFulfillmentService — the write-heavy fulfillment operations:
 *   - ScanBarcode / PickLineUnit / PickAllLines  (send pick logic)
 *   - CreateTransfer                              (send pick logic)
 *   - ReturnItems / ReturnAllItems                (send return logic)
 *   - QuickReturnTransfer                         (receive return logic)
 *   - GetReturnableItems                          (receive modal data)
 */
public sealed partial class SalesOrderFulfillmentService : ISalesOrderFulfillmentService
{
    /// <summary>
    /// Shippable transfer statuses.
    /// </summary>
    private static readonly TransferStatus[] ShippableStatuses =
        { TransferStatus.InTransit, TransferStatus.AtWaypoint };

    /// <summary>
    /// Every location id in the subtree rooted at
    /// <paramref name="locationId"/> (inclusive).
    /// </summary>
    private async Task<List<int>> GetAllChildLocationIdsAsync(
        int locationId, CancellationToken ct)
    {
        // The root itself comes first, so a leaf returns a one-element list; children follow
        // depth-first with one query per node, e.g. root 1 with children 2 and 3, where 2 has
        // child 4, yields [1, 2, 4, 3].
        var result = new List<int> { locationId };
        var childIds = await _context.Locations
            .Where(l => l.ParentLocationId == locationId)
            .Select(l => l.Id)
            .ToListAsync(ct);
        foreach (var childId in childIds)
            result.AddRange(await GetAllChildLocationIdsAsync(childId, ct));
        return result;
    }

    /// <summary>
    /// Tries the barcode as an item barcode first and as a template barcode second; an unknown
    /// barcode gives NotFound, while a known product that is not on this order gives Rejected.
    /// </summary>
    public async Task<SalesOrderLinePickResult> ScanBarcodeAsync(
        int salesOrderId, string barcode, int organizationId,
        ApplicationUser actor, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // The barcode resolution stays outside the lock — it's a
        // read-only product lookup.
        var matchedItem =
            await _barcodes.FindItemByBarcodeValueAsync(barcode, organizationId);

        // Find the sales order item
        SalesOrderItem? orderItem;
        string itemName;

        // When an item matches, the template table is never consulted, even if a template carries
        // the same barcode value.
        if (matchedItem != null)
        {
            // If several lines on the order carry the same item, whichever row the database
            // returns first is picked, since no ordering is applied.
            orderItem = await _context.SalesOrderItems
                .FirstOrDefaultAsync(soi =>
                    soi.SalesOrderId == salesOrderId
                    && soi.ItemId == matchedItem.Id
                    && soi.SalesOrder.OrganizationId == organizationId,
                                                ct);
            itemName = matchedItem.Name;
        }
        else
        {
            // Fallback for barcodes registered on a template rather than on a concrete item,
            // filtered to the same organization.
            var templateBarcode = await _context.ItemTemplateBarcodes
                .Include(itb => itb.ItemTemplate)
                .Where(itb => itb.BarcodeValue == barcode
                              && itb.OrganizationId == organizationId)
                .FirstOrDefaultAsync(ct);

            if (templateBarcode == null)
                return SalesOrderLinePickResult.Fail(
                    SalesOrderFulfillmentOutcome.NotFound,
                    $"No item or template found with barcode: {barcode}");

            orderItem = await _context.SalesOrderItems
                .FirstOrDefaultAsync(soi =>
                    soi.SalesOrderId == salesOrderId
                    && soi.ItemTemplateId == templateBarcode.ItemTemplateId
                    && soi.SalesOrder.OrganizationId == organizationId, ct);
            // The empty string keeps the later messages well-formed when the template navigation
            // comes back null.
            itemName = templateBarcode.ItemTemplate?.Name ?? "";
        }

        // Reached by both branches: the barcode resolved to a product, but no line on this order
        // (in this organization) refers to it.
        if (orderItem == null)
            return SalesOrderLinePickResult.Fail(
                SalesOrderFulfillmentOutcome.Rejected,
                $"Item '{itemName}' is not part of this sales order");

        // Scan is serialized on the same per-sales-order pick lock as
        // PickLineUnit/PickAllLines; the lookups above ran outside it.
        return await PickOneUnitAsync(salesOrderId, organizationId,
            orderItem, itemName, actor, ct);
    }

    // ── The send-side pick core (ScanBarcode / PickLineUnit) ────────

    public async Task<SalesOrderLinePickResult> PickLineUnitAsync(
        int salesOrderId, int salesOrderItemId, int organizationId,
        ApplicationUser actor, CancellationToken ct = default)
    {
        // Locates the line by its own id and also checks it against the order and the
        // organization. Item and ItemTemplate are included only to build the display name.
        ArgumentNullException.ThrowIfNull(actor);

        // Verify the item belongs to this sales order and this org
        var orderItem = await _context.SalesOrderItems
            .Include(soi => soi.Item)
            .Include(soi => soi.ItemTemplate)
            .FirstOrDefaultAsync(soi =>
                soi.SalesOrderId == salesOrderId
                && soi.Id == salesOrderItemId
                && soi.SalesOrder.OrganizationId == organizationId,
                                            ct);

        if (orderItem == null)
            return SalesOrderLinePickResult.Fail(
                SalesOrderFulfillmentOutcome.NotFound,
                "Item not found in this sales order");

        // The display name falls back from item name to template name to the literal "Item".
        return await PickOneUnitAsync(salesOrderId, organizationId,
            orderItem, orderItem.Item?.Name
                       ?? orderItem.ItemTemplate?.Name ?? "Item",
            actor, ct);
    }

    /// <summary>
    /// Picks one unit of a resolved, sales-order-verified line; shared
    /// by ScanBarcode and PickLineUnit. Closed-order guard,
    /// already-picked check, pick mutation + audit + single save.
    /// Serialized per sales order — PickAllLines holds the same lock
    /// for its whole batch.
    /// </summary>
    private async Task<SalesOrderLinePickResult> PickOneUnitAsync(
        int salesOrderId, int organizationId, SalesOrderItem orderItem,
        string itemName, ApplicationUser actor, CancellationToken ct)
        => await WriteLocks.RunAsync(
            WriteLocks.SalesOrderPick(organizationId, salesOrderId),
            () => PickOneUnitLockedAsync(salesOrderId, orderItem, itemName,
                actor, ct), ct);

    /// <summary>
    /// Runs only inside the pick lock taken by PickOneUnitAsync. The status is read without
    /// tracking, so a SalesOrder entity already tracked with an older status cannot hide a status
    /// change.
    /// </summary>
    private async Task<SalesOrderLinePickResult> PickOneUnitLockedAsync(
        int salesOrderId, SalesOrderItem orderItem, string itemName,
        ApplicationUser actor, CancellationToken ct)
    {
        // Validate sales order is not complete/closed — the status is
        // read through a fresh, non-tracking snapshot; the line is then
        // reloaded so the already-picked check sees current quantities.
        var closed = PickingClosed(await _context.SalesOrders
            .AsNoTracking()
            .Where(so => so.Id == salesOrderId)
            .Select(so => so.Status)
            .FirstOrDefaultAsync(ct));
        if (closed != null) return closed;
        // The line was loaded before the lock was taken, so it is reloaded here. Example: ordered
        // 3, picked 2; scan A raises it to 3 and saves, while scan B waits on the lock, then
        // reloads, sees 3/3 and is rejected instead of picking a fourth unit.
        await _context.Entry(orderItem).ReloadAsync(ct);

        // The message prints the ordered quantity on both sides, e.g. "(3/3)", because a fully
        // picked line is reported as complete.
        if (orderItem.QuantityPicked >= orderItem.QuantityOrdered)
            return SalesOrderLinePickResult.Fail(
                SalesOrderFulfillmentOutcome.Rejected,
                $"Item '{itemName}' is already fully picked "
                + $"({orderItem.QuantityOrdered}/{orderItem.QuantityOrdered})",
                true);

        // Pick the item
        orderItem.QuantityPicked += 1;

        // The audit entry is added before the save, so the increment and its audit record are
        // written by the same SaveChanges call.
        await SalesOrderPickAudit.RecordAsync(_context, orderItem.SalesOrderId,
            actor, ct);
        await _context.SaveChangesAsync(ct);

        // Check if order is now complete (for suggesting transfer)
        var allItems = await _context.SalesOrderItems
            .Where(soi => soi.SalesOrderId == salesOrderId)
            .ToListAsync(CancellationToken.None);

        var orderComplete = allItems.All(soi =>
            soi.QuantityPicked >= soi.QuantityOrdered);

        return new SalesOrderLinePickResult
        {
            Outcome = SalesOrderFulfillmentOutcome.Success,
            SalesOrderId = salesOrderId,
            SalesOrderItemId = orderItem.Id,
            ItemName = itemName,
            QuantityPicked = orderItem.QuantityPicked,
            QuantityOrdered = orderItem.QuantityOrdered,
            OrderComplete = orderComplete
        };
    }

    /// <summary>
    /// Takes the same lock key as PickOneUnitAsync, so a bulk pick and single scans on the same
    /// order never interleave.
    /// </summary>
    public async Task<SalesOrderLinePickResult> PickAllLinesAsync(
        int salesOrderId, int organizationId,
        ApplicationUser actor, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(actor);

        return await WriteLocks.RunAsync(
            WriteLocks.SalesOrderPick(organizationId, salesOrderId),
            () => PickAllLinesLockedAsync(salesOrderId, organizationId,
                actor, ct), ct);
    }

    /// <summary>
    /// The order is loaded with tracking, and its status is checked from that load before any line
    /// is touched.
    /// </summary>
    private async Task<SalesOrderLinePickResult> PickAllLinesLockedAsync(
        int salesOrderId, int organizationId,
        ApplicationUser actor, CancellationToken ct)
    {
        // Verify sales order exists
        var salesOrder = await _context.SalesOrders
            .FirstOrDefaultAsync(so => so.Id == salesOrderId && so.OrganizationId == organizationId, ct);

        if (salesOrder == null)
            return SalesOrderLinePickResult.Fail(
                SalesOrderFulfillmentOutcome.NotFound,
                "Sales order not found");

        // Validate sales order is not complete/closed
        var closed = PickingClosed(salesOrder.Status);
        if (closed != null) return closed;

        var orderItems = await _context.SalesOrderItems
            .Where(soi => soi.SalesOrderId == salesOrderId)
            .ToListAsync(ct);

        // An order with no lines is Rejected rather than treated as already complete.
        if (!orderItems.Any())
            return SalesOrderLinePickResult.Fail(
                SalesOrderFulfillmentOutcome.Rejected,
                "No items found in this sales order");

        var itemsUpdated = 0;
        var totalQuantityPicked = 0m;

        // Pick full quantity for each item
        foreach (var item in orderItems)
        {
            if (item.QuantityPicked < item.QuantityOrdered)
            {
                var quantityToPick = item.QuantityOrdered - item.QuantityPicked;
                item.QuantityPicked = item.QuantityOrdered;
                itemsUpdated++;
                totalQuantityPicked += quantityToPick;
            }
        }

        // Nothing changed, so it returns Success with no audit entry and no save.
        if (itemsUpdated == 0)
            return new SalesOrderLinePickResult
            {
                Outcome = SalesOrderFulfillmentOutcome.Success,
                Message = "All items were already fully picked",
                SalesOrderId = salesOrderId,
                OrderComplete = true
            };

        // One audit entry covers the whole batch, not one per line.
        await SalesOrderPickAudit.RecordAsync(_context, salesOrderId, actor, ct);
        await _context.SaveChangesAsync(ct);

        // OrderComplete is set without re-querying because the loop just left every line with
        // picked at least ordered.
        return new SalesOrderLinePickResult
        {
            Outcome = SalesOrderFulfillmentOutcome.Success,
            Message = $"✓ Picked all items ({itemsUpdated} items, {totalQuantityPicked} total quantity)",
            SalesOrderId = salesOrderId,
            LinesUpdated = itemsUpdated,
            UnitsAdded = totalQuantityPicked,
            OrderComplete = true
        };
    }

    // ── CreateTransfer (send pick logic) ────────────────────────────

    public async Task<Flex.ViewModels.SalesOrders.SalesOrderFulfillmentResult> CreateTransferAsync(
        int salesOrderId, int organizationId,
        ApplicationUser actor,
        string? auditSuffix = null, CancellationToken ct = default)
    {
        // Terminal orders are refused before the transfer service is called, so no transfer is
        // created for them.
        ArgumentNullException.ThrowIfNull(actor);

        var salesOrder = await _context.SalesOrders
            .FirstOrDefaultAsync(so => so.Id == salesOrderId && so.OrganizationId == organizationId, ct);

        if (salesOrder == null)
            return SalesOrderFulfillmentResult.Fail(SalesOrderFulfillmentOutcome.NotFound, "Sales order not found", null, null);

        // Check if order is closed
        if (SalesOrderStatusRules.IsTerminal(salesOrder.Status))
            return Rejected($"Cannot create transfer for order with status: {salesOrder.Status}",
                salesOrderId: salesOrderId);

        // Step 1: the tracking transfer. Transfer-domain and argument
        // failures downgrade to Rejected.
        LocationTransferLog transfer;
        // Only SalesOrderTransferException and ArgumentException become a Rejected result carrying
        // the exception message; any other exception propagates to the caller.
        try
        {
            transfer = await _transfers.CreateTransferForSalesOrderAsync(
                salesOrder.Id, actor.Id);
        }
        catch (Exception ex) when (ex is SalesOrderTransferException
                                        or ArgumentException)
        {
            _logger.LogWarning(ex,
                "Failed to create transfer for sales order {SalesOrderId}", salesOrder.Id);
            return Rejected($"Error creating transfer: {ex.Message}",
                salesOrderId: salesOrderId);
        }

        // Step 2: the audit entry, then the single save.
        AddUpdateEntry(salesOrder.Id,
            SalesOrderUpdateType.FulfillmentUpdate, WithSuffix("Transfer created", auditSuffix),
            actor, null, null);
        await _context.SaveChangesAsync(CancellationToken.None);

        // The status is recalculated after the save, and the new value is returned with the
        // transfer id.
        var newStatus =
            await _transfers.RecalculateSalesOrderStatusAsync(salesOrder.Id);

        return Ok(
            "Transfer created successfully", salesOrder.Id,
            transfer.Id, newStatus);
    }

    // ── ReturnItems / ReturnAllItems / QuickReturnTransfer ────────

    public async Task<Flex.ViewModels.SalesOrders.SalesOrderReturnResult> ReturnItemsAsync(
        int salesOrderId,
        ReturnItemsRequest request, int organizationId,
        ApplicationUser actor,
        string? auditSuffix = null, CancellationToken ct = default)
    {
        // All guards run before the request is modified, so a refused call leaves the caller's
        // request object as it was sent.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(actor);

        var refusal =
            await CheckReturnAsync(salesOrderId, request.Reason,
                request.OverrideLocationId, organizationId, ct);
        if (refusal != null) return refusal;

        // Route everything through the item-return service. The
        // server-set fields overwrite whatever the client sent.
        request.EntityId = salesOrderId;
        request.EntityType = "SalesOrder";
        request.UserId = actor.Email;
        request.UserName = DisplayName(actor);
        // The order-update suffix is applied to the reason before the call.
        request.Reason = WithSuffix(request.Reason, auditSuffix);
        // Passes on the result from InReturnTransactionAsync, which also decides its outcome.
        return await InReturnTransactionAsync(() =>
            _returns.ReturnItemsAsync(request,
                organizationId), ct);
    }

    /// <summary>
    /// Everything ReturnItems (and ReturnAllItems) need before the
    /// write: the sales-order guard, the reason guard, then the
    /// OverrideLocationId guard. Null = pass, otherwise the refusal.
    /// </summary>
    private async Task<SalesOrderReturnResult?> CheckReturnAsync(
        int salesOrderId, string reason,
        int? overrideLocationId, int organizationId,
        CancellationToken ct)
    {
        // Verify sales order exists
        var exists = await _context.SalesOrders
            .AnyAsync(so => so.Id == salesOrderId
                            && so.OrganizationId == organizationId,
                ct);
        // The check order decides which refusal wins: a missing or foreign order gives NotFound
        // before a blank reason, and a blank reason is reported before a bad override location.
        if (!exists)
            return ReturnRefused(SalesOrderFulfillmentOutcome.NotFound,
                "Sales order not found");
        if (string.IsNullOrWhiteSpace(reason))
            return ReturnReasonRequired();
        return await IsReturnLocationAsync(overrideLocationId, organizationId)
            ? null
            : ReturnLocationInvalid();
    }

    /// <summary>
    /// True when no override location is given, or when it is one of
    /// the organization's return location options.
    /// </summary>
    private async Task<bool> IsReturnLocationAsync(
        int? overrideLocationId, int organizationId)
    {
        // No override means there is nothing to validate.
        if (!overrideLocationId.HasValue)
            return true;

        // The options are fetched on each call, and only LocationId membership is compared.
        var options = await _returns.GetReturnLocationOptionsAsync(organizationId);
        return options.Any(o => o.LocationId == overrideLocationId.Value);
    }

    /// <summary>
    /// The validation-failed result for an override location outside
    /// the organization's return locations.
    /// </summary>
    private static SalesOrderReturnResult ReturnLocationInvalid()
        => new()
        {
            Outcome = SalesOrderFulfillmentOutcome.ValidationFailed,
            Return = new ReturnResult
            {
                Success = false,
                Message = ReturnLocationInvalidMessage
            },
            ValidationErrors = new List<(string, string)>
            {
                ("overrideLocationId", ReturnLocationInvalidMessage)
            }
        };

    /// <summary>
    /// Same guards, request stamping and transaction handling as ReturnItemsAsync, with the
    /// all-items request and core call.
    /// </summary>
    public async Task<Flex.ViewModels.SalesOrders.SalesOrderReturnResult> ReturnAllItemsAsync(
        int salesOrderId, ReturnAllRequest request, int organizationId,
        ApplicationUser actor,
        string? auditSuffix = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(actor);

        var refusal =
            await CheckReturnAsync(salesOrderId, request.Reason,
                request.OverrideLocationId, organizationId, ct);
        if (refusal != null) return refusal;

        request.EntityId = salesOrderId;
        request.EntityType = "SalesOrder";
        request.UserId = actor.Email;
        request.UserName = DisplayName(actor);
        // Order-update suffix, then the core call — see ReturnItemsAsync above.
        request.Reason = WithSuffix(request.Reason, auditSuffix);
        return await InReturnTransactionAsync(() =>
            _returns.ReturnAllItemsAsync(request,
                organizationId), ct);
    }

    public async Task<Flex.ViewModels.SalesOrders.SalesOrderReturnResult> QuickReturnTransferAsync(
        int? salesOrderId, int transferId,
        string reason, int? overrideLocationId,
        int organizationId,
        ApplicationUser actor,
        string? auditSuffix = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // With an order id, the order, reason and location guards all run here first; without one,
        // those checks happen further down, after the transfer lookup.
        if (salesOrderId.HasValue)
        {
            var refusal = await CheckReturnAsync(salesOrderId.Value, reason,
                overrideLocationId, organizationId, ct);
            if (refusal != null) return refusal;
        }

        // The transfer must belong to this organization (and to the
        // sales order, when one is given).
        var transferExists = await _context.LocationTransferLogs
            .AnyAsync(t => t.Id == transferId
                           && t.OrganizationId == organizationId
                           && (salesOrderId == null
                               || t.SalesOrderId == salesOrderId.Value),
                ct);

        // The transfer must match the organization, and, when an order id is given, that order as
        // well, so a transfer belonging to a different order reports NotFound.
        if (!transferExists)
            return ReturnRefused(SalesOrderFulfillmentOutcome.NotFound,
                "Transfer not found");

        // With an order id this repeats the check CheckReturnAsync already passed. Without one it
        // is the only reason check, and it runs after the transfer lookup, so a missing transfer
        // is reported first.
        if (string.IsNullOrWhiteSpace(reason))
            return ReturnReasonRequired();

        // The OverrideLocationId guard is for manual returns only.
        if (salesOrderId == null
            && !await IsReturnLocationAsync(overrideLocationId, organizationId))
            return ReturnLocationInvalid();

        // The suffix is applied at call time, and the override location is passed on as given,
        // including null.
        return await InReturnTransactionAsync(() =>
            _returns.QuickReturnTransferAsync(transferId,
                WithSuffix(reason, auditSuffix),
                actor.Email, DisplayName(actor),
                overrideLocationId,
                organizationId), ct);
    }

    /// <summary>
    /// Runs a return core inside a transaction (relational providers
    /// only, when none is open): rolls back and clears tracked changes
    /// on a thrown core or an unsuccessful result, commits on success.
    /// </summary>
    private async Task<Flex.ViewModels.SalesOrders.SalesOrderReturnResult> InReturnTransactionAsync(
        Func<Task<ReturnResult>> run, CancellationToken ct)
    {
        // A transaction is opened only on a relational provider and only when none is already
        // open. Inside an outer transaction this variable stays null, so this method neither
        // commits nor rolls back, though it still clears the change tracker on failure.
        IDbContextTransaction? transaction = null;
        if (_context.Database.IsRelational()
             && _context.Database.CurrentTransaction == null)
            transaction = await _context.Database.BeginTransactionAsync(ct);

        try
        {
            ReturnResult result;
            try
            {
                // The return core is called without the cancellation token.
                result = await run();
            }
            catch
            {
                // Rollback uses CancellationToken.None so cleanup is not aborted by an already
                // cancelled token.
                if (transaction != null)
                    await transaction.RollbackAsync(CancellationToken.None);
                // Clearing detaches everything the core added or modified, and every other tracked
                // entity too, so a later SaveChanges on this context cannot write the failed
                // return.
                _context.ChangeTracker.Clear();
                throw;
            }
            // An unsuccessful result is undone exactly like a thrown one, but it is returned
            // instead of rethrown.
            if (!result.Success)
            {
                if (transaction != null)
                    await transaction.RollbackAsync(CancellationToken.None);
                _context.ChangeTracker.Clear();
                return new SalesOrderReturnResult
                {
                    Outcome = result.Message ==
                              "An error occurred while processing the return."
                        ? SalesOrderFulfillmentOutcome.SaveFailed
                        : SalesOrderFulfillmentOutcome.ValidationFailed,
                    Return = result
                };
            }
            // The commit also uses CancellationToken.None, so a cancelled request cannot leave a
            // completed return uncommitted.
            if (transaction != null)
                await transaction.CommitAsync(CancellationToken.None);
            return new SalesOrderReturnResult
            {
                Outcome = SalesOrderFulfillmentOutcome.Success,
                Return = result
            };
        }
        finally
        {
            // Disposal runs even if the commit throws; disposing a transaction that was never
            // committed rolls it back.
            if (transaction != null)
                await transaction.DisposeAsync();
        }
    }

    /// <summary>
    /// A refused return with the given outcome and message.
    /// </summary>
    private static SalesOrderReturnResult ReturnRefused(
        SalesOrderFulfillmentOutcome outcome, string message)
        => new()
        {
            Outcome = outcome,
            Return = new ReturnResult { Success = false, Message = message }
        };

    /// <summary>
    /// The "Please enter a return reason." validation-failed result.
    /// </summary>
    private static SalesOrderReturnResult ReturnReasonRequired()
        => new()
        {
            Outcome = SalesOrderFulfillmentOutcome.ValidationFailed,
            Return = new ReturnResult
            {
                Success = false,
                Message = ReturnReasonRequiredMessage
            },
            ValidationErrors = new List<(string, string)>
            {
                ("reason", ReturnReasonRequiredMessage)
            }
        };

    /// <summary>
    /// Returns null for an unknown order or one in another organization, so the caller can tell
    /// that apart from an order with nothing returnable.
    /// </summary>
    public async Task<ReturnModalData?> GetReturnableItemsAsync(int salesOrderId,
        int organizationId, CancellationToken ct = default)
    {
        // Verify sales order exists
        var exists = await _context.SalesOrders
            .AnyAsync(so => so.Id == salesOrderId
                            && so.OrganizationId == organizationId,
                ct);
        if (!exists)
            return null;

        return await _returns.GetReturnableItemsForSalesOrderAsync(
            salesOrderId, organizationId);
    }
}
