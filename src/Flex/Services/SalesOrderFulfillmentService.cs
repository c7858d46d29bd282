/*
 * Moves a sales order's inventory transfer through fulfillment: picking units onto a Pending
 * transfer, completing picking so the transfer goes In Transit, and recording its shipment either
 * with carrier details or as shipped without tracking. Each public method finds the transfer
 * through a resolve helper and then rechecks the transfer's status on the loaded row. It stages
 * its changes and an audit entry on the shared ApplicationDbContext and saves them. Where the
 * order is known, it then asks the transfer service to recalculate the order's status. Expected
 * refusals come back as SalesOrderFulfillmentResult values, and picks on one order are serialised
 * by a write lock.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.SalesOrders;

namespace Flex.Services;

/// <summary>Shared fulfillment stages for sales orders: pick, complete picking and ship.</summary>
public sealed partial class SalesOrderFulfillmentService : ISalesOrderFulfillmentService
{
    /// <summary>
    /// Shared unit of work for every stage. Each method stages its edits here and saves once, and a
    /// failed multi-line pick clears its tracker.
    /// </summary>
    private readonly ApplicationDbContext _context;
    /// <summary>
    /// Used here only after a save, to recompute and return the sales order's status.
    /// </summary>
    private readonly ISalesOrderTransferService _transfers;
    /// <summary>
    /// Performs the actual stock picking, either the whole transfer at once or one transfer line at
    /// a time.
    /// </summary>
    private readonly IStockTransferService _stock;
    private readonly IItemReturnService _returns;
    private readonly IBarcodeService _barcodes;
    private readonly ILogger<SalesOrderFulfillmentService> _logger;

    public const string CancelCleanupFailedMessage =
        "The order could not be cancelled: returning its stock and cancelling its transfers failed, " +
        "so nothing was changed. Try again.";
    public const string ReturnReasonRequiredMessage = "Please enter a return reason.";
    public const string ReturnLocationInvalidMessage =
        "The return location must be one of the organization's company locations.";

    public SalesOrderFulfillmentService(
        ApplicationDbContext context,
        ISalesOrderTransferService transfers,
        IStockTransferService stock,
        IItemReturnService returns,
        IBarcodeService barcodes,
        ILogger<SalesOrderFulfillmentService> logger)
    {
        _context = context;
        _transfers = transfers;
        _stock = stock;
        _returns = returns;
        _barcodes = barcodes;
        _logger = logger;
    }

    /// <summary>
    /// Checks the actor before taking the lock, so a null actor throws without waiting. The lock is
    /// keyed by organization and order id, so concurrent picks on the same order run one after
    /// another.
    /// </summary>
    public Task<SalesOrderFulfillmentResult> PickAsync(
        int salesOrderId,
        int? transferId,
        IReadOnlyList<SalesOrderPickLine>? lines,
        int organizationId,
        ApplicationUser actor,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // Picks on one order run under the order's pick write lock so they serialise.
        return WriteLocks.RunAsync(
            WriteLocks.SalesOrderPick(organizationId, salesOrderId),
            () => PickLockedAsync(salesOrderId, transferId, lines, organizationId, actor, ct),
            ct);
    }

    /// <summary>
    /// Runs inside the pick lock. A null or empty line list picks the whole transfer. Otherwise
    /// every line is validated first, and only then are the lines picked inside one transaction, so
    /// an invalid request picks nothing.
    /// </summary>
    private async Task<SalesOrderFulfillmentResult> PickLockedAsync(
        int salesOrderId,
        int? transferId,
        IReadOnlyList<SalesOrderPickLine>? lines,
        int organizationId,
        ApplicationUser actor,
        CancellationToken ct)
    {
        // Passes a Pending-only predicate and the "pick" label to the resolver. A non-null second
        // value is a ready-made refusal that is returned unchanged.
        var (resolvedId, missing) = await ResolveOrderTransferAsync(
            salesOrderId,
            transferId,
            organizationId,
            "pick",
            s => s == TransferStatus.Pending,
            ct);
        if (missing is not null)
        {
            return missing;
        }

        var transfer = await _context.LocationTransferLogs
            .Include(t => t.TransferItems)
            .FirstAsync(t => t.Id == resolvedId, ct);

        // Checked again on the freshly loaded row, so a transfer that is no longer Pending is
        // refused with its current status.
        if (transfer.Status != TransferStatus.Pending)
        {
            return Rejected(
                $"Transfer must be Pending to pick. Current status: {transfer.Status}",
                salesOrderId,
                transfer.Id);
        }

        int unitsPicked;
        string message;

        // A null or empty list means "pick everything", and that work is handed to PickAllAsync.
        if (lines is null || lines.Count == 0)
        {
            var all = await _stock.PickAllAsync(transfer.Id, organizationId, actor);
            if (!all.Succeeded)
            {
                // The stock service's message is passed through unchanged on failure.
                return Rejected(all.Message, salesOrderId, transfer.Id);
            }

            unitsPicked = all.TotalQuantityPicked;
            message = all.Message;
        }
        else
        {
            // Validation pass with no side effects. Each error names the offending field by index
            // path, for example lines[2].quantity, so a caller can point at the exact input.
            var seenItemIds = new HashSet<int>();
            for (var i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                if (line is null)
                {
                    return SalesOrderFulfillmentResult.Invalid($"lines[{i}]", "Line is required.");
                }

                var tline = transfer.TransferItems.FirstOrDefault(x => x.Id == line.TransferItemId);
                if (tline is null)
                {
                    return SalesOrderFulfillmentResult.Invalid(
                        $"lines[{i}].transferItemId",
                        $"Transfer {transfer.Id} has no line with this id.");
                }

                // Duplicate line ids are refused because each line is checked against the same
                // remaining count on its own. With 4 units left, two lines of 3 would each pass
                // the check but together pick 6.
                if (!seenItemIds.Add(tline.Id))
                {
                    return SalesOrderFulfillmentResult.Invalid(
                        $"lines[{i}].transferItemId",
                        "The same transfer line is listed more than once.");
                }

                if (tline.Status is TransferItemStatus.Returned or TransferItemStatus.Failed)
                {
                    return SalesOrderFulfillmentResult.Invalid(
                        $"lines[{i}].transferItemId",
                        $"This line is {tline.Status} and cannot be picked.");
                }

                // A null QuantityPicked counts as 0. With Quantity 10 and 4 already picked,
                // remaining is 6: a request of 6 passes, while 0 or 7 is refused. A fully picked
                // line has remaining 0, so every quantity is refused.
                var remaining = tline.Quantity - (tline.QuantityPicked ?? 0);
                if (line.Quantity < 1 || line.Quantity > remaining)
                {
                    return SalesOrderFulfillmentResult.Invalid(
                        $"lines[{i}].quantity",
                        $"Quantity must be between 1 and {remaining}, the units left to pick on this line.");
                }
            }

            // All-or-nothing across lines: each PickLineAsync commits on success, so wrap the group
            // in one transaction (or join the caller's when one is already open) and roll back if
            // any line fails instead of leaving a half-picked transfer.
            var ownsTransaction = _context.Database.CurrentTransaction is null;
            // Null when joining an outer transaction. In that case the commit and rollback below
            // are skipped and left to the outer transaction's owner.
            var transaction = ownsTransaction
                ? await _context.Database.BeginTransactionAsync(ct)
                : null;
            try
            {
                unitsPicked = 0;
                foreach (var line in lines)
                {
                    var pick = await _stock.PickLineAsync(
                        transfer.Id,
                        line.TransferItemId,
                        itemId: 0,
                        locationId: 0,
                        line.Quantity,
                        organizationId,
                        actor);
                    if (!pick.Succeeded)
                    {
                        // Throwing rather than returning a result sends control to the catch
                        // block, which rolls back the lines already picked. The caller receives
                        // the exception.
                        throw new InvalidOperationException(
                            $"Picking transfer line {line.TransferItemId} failed after validation: {pick.Message}");
                    }

                    // Totals the requested quantities, which validation has already bounded by
                    // each line's remaining units.
                    unitsPicked += line.Quantity;
                }

                if (transaction is not null)
                {
                    // Uses CancellationToken.None so a cancellation arriving after every pick
                    // succeeded cannot abandon the commit.
                    await transaction.CommitAsync(CancellationToken.None);
                }
            }
            catch
            {
                if (transaction is not null)
                {
                    // Also uncancellable, so the rollback finishes even when the failure was
                    // itself a cancellation.
                    await transaction.RollbackAsync(CancellationToken.None);
                }

                // Line picks may have staged tracked changes before failing, so drop them to keep
                // the context consistent.
                _context.ChangeTracker.Clear();
                // Rethrows the original exception with its stack after the cleanup.
                throw;
            }
            finally
            {
                if (transaction is not null)
                {
                    await transaction.DisposeAsync();
                }
            }

            // For two lines of 3 and 2 units this reads "Picked 5 unit(s) on 2 line(s)".
            message = $"Picked {unitsPicked} unit(s) on {lines.Count} line(s)";
        }

        // Reads the order's stored status after the picks instead of computing one. It uses
        // CancellationToken.None so a pick that has already been committed still gets a result.
        var status = await _context.SalesOrders
            .Where(so => so.Id == salesOrderId)
            .Select(so => so.Status)
            .FirstAsync(CancellationToken.None);

        return new SalesOrderFulfillmentResult
        {
            Outcome = SalesOrderFulfillmentOutcome.Success,
            Message = message,
            SalesOrderId = salesOrderId,
            TransferId = transfer.Id,
            NewStatus = status,
            UnitsPicked = unitsPicked
        };
    }

    /// <summary>
    /// Completes picking and dispatches the transfer. The order id is optional, and either id is
    /// given to ResolveTransferAsync to find the Pending transfer. The result carries a
    /// recalculated order status only when the transfer is linked to an order.
    /// </summary>
    public async Task<SalesOrderFulfillmentResult> CompletePickingAsync(
        int? salesOrderId,
        int? transferId,
        int organizationId,
        ApplicationUser actor,
        string? auditSuffix = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(actor);

        var (resolvedId, missing) = await ResolveTransferAsync(
            salesOrderId,
            transferId,
            organizationId,
            "complete picking for",
            s => s == TransferStatus.Pending,
            ct);
        if (missing is not null)
        {
            return missing;
        }

        // Items are loaded so the completeness filter can tell whether a catalogue line's item is
        // present, and so the refusal message can use item names.
        var transfer = await _context.LocationTransferLogs
            .Include(t => t.TransferItems)
                .ThenInclude(ti => ti.Item)
            .FirstAsync(t => t.Id == resolvedId, ct);

        if (transfer.Status != TransferStatus.Pending)
        {
            return Rejected(
                $"Transfer is already in {transfer.Status} status",
                transfer.SalesOrderId,
                transfer.Id);
        }

        // Lines must reach their full quantity. Returned and Failed lines are skipped, as are
        // catalogue lines whose item is not loaded; misc lines (no catalogue item) are checked too.
        var incompleteItems = transfer.TransferItems
            .Where(ti => ti.Status != TransferItemStatus.Returned
                         && ti.Status != TransferItemStatus.Failed
                         && (!ti.ItemId.HasValue || ti.Item is not null)
                         && (ti.QuantityPicked ?? 0) < ti.Quantity)
            .ToList();

        // One short line blocks the whole dispatch. A line of 5 with 3 picked is listed, and so is
        // one with QuantityPicked null, which counts as 0.
        if (incompleteItems.Count > 0)
        {
            // Uses the item's name where it is loaded, "Misc item" for a line without an ItemId,
            // and otherwise the item id.
            var itemsList = string.Join(
                ", ",
                incompleteItems.Select(ti => ti.Item?.Name
                    ?? (ti.ItemId == null ? "Misc item" : $"Item {ti.ItemId}")));

            return Rejected(
                $"Cannot complete picking. The following items have not been fully picked: {itemsList}",
                transfer.SalesOrderId,
                transfer.Id);
        }

        // The only status change this method makes: Pending to InTransit. The transfer is also
        // flagged as pending sync.
        transfer.Status = TransferStatus.InTransit;
        transfer.UpdatedAt = DateTime.UtcNow;
        transfer.IsPendingSync = true;

        // The audit entry needs an order to attach to, so a transfer with no order is still
        // dispatched but leaves no entry.
        if (transfer.SalesOrderId.HasValue)
        {
            AddUpdateEntry(
                transfer.SalesOrderId.Value,
                SalesOrderUpdateType.FulfillmentUpdate,
                WithSuffix("Transfer dispatched", auditSuffix),
                actor);
        }

        // The save comes first, so the status recalculation, which takes only the order id, runs
        // after the InTransit change is stored.
        await _context.SaveChangesAsync(ct);

        if (transfer.SalesOrderId.HasValue)
        {
            var newStatus = await _transfers.RecalculateSalesOrderStatusAsync(
                transfer.SalesOrderId.Value);

            return Ok(
                "Transfer status updated to In Transit.",
                transfer.SalesOrderId,
                transfer.Id,
                newStatus);
        }

        return Ok("Transfer status updated to In Transit", null, transfer.Id, null);
    }

    /// <summary>
    /// Adds or updates the shipment record for one transfer of an order. The order lookup is scoped
    /// to the organization, so an order from another organization reports NotFound.
    /// </summary>
    public async Task<SalesOrderFulfillmentResult> ShipAsync(
        ShipSalesOrderTransferRequest request,
        int organizationId,
        ApplicationUser actor,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(actor);

        var salesOrder = await _context.SalesOrders
            .Include(so => so.Shipments)
            .FirstOrDefaultAsync(
                so => so.Id == request.SalesOrderId && so.OrganizationId == organizationId,
                ct);

        if (salesOrder is null)
        {
            return SalesOrderFulfillmentResult.Fail(
                SalesOrderFulfillmentOutcome.NotFound,
                "Sales order not found");
        }

        var (resolvedTransferId, missing) = await ResolveOrderTransferAsync(
            salesOrder.Id,
            request.TransferId,
            organizationId,
            "ship",
            s => ShippableStatuses.Contains(s),
            ct);
        if (missing is not null)
        {
            return missing;
        }

        // Safe to unwrap because the resolver returned no refusal.
        var transferId = resolvedTransferId!.Value;

        // The shared status rule is applied to the resolved transfer. A refusal is returned as is.
        var shippable = ShippableRefusal(
            await _context.LocationTransferLogs.FirstAsync(t => t.Id == transferId, ct),
            salesOrder.Id);
        if (shippable is not null)
        {
            return shippable;
        }

        var salesOrderTransfer = await _context.SalesOrderTransfers
            .FirstOrDefaultAsync(
                st => st.SalesOrderId == salesOrder.Id && st.TransferId == transferId,
                ct);

        // Recording real shipping details clears an earlier "shipped without tracking" mark on the
        // order's link to this transfer. When no link row exists, nothing changes here.
        if (salesOrderTransfer?.ShippedWithoutTracking == true)
        {
            salesOrderTransfer.ShippedWithoutTracking = false;
        }

        // Shipment add-or-update: one row per transfer leg, so a re-save edits it in place.
        var existingShipment = await _context.SalesOrderShipments
            .FirstOrDefaultAsync(s => s.TransferId == transferId, ct);

        // Each property is overwritten from the request, so a field left null in the request
        // clears the stored value. ShipDate falls back to the current UTC time in both branches.
        if (existingShipment != null)
        {
            existingShipment.Carrier = request.Carrier;
            existingShipment.TrackingNumber = request.TrackingNumber;
            existingShipment.ShippingMethod = request.ShippingMethod;
            existingShipment.ShipDate = request.ShipDate ?? DateTime.UtcNow;
            existingShipment.EstimatedDeliveryDate = request.EstimatedDeliveryDate;
            existingShipment.Weight = request.Weight;
            existingShipment.Notes = request.Notes;
            // Update marks the whole entity as modified, so every column is written on save, not
            // only the changed ones.
            _context.SalesOrderShipments.Update(existingShipment);
        }
        else
        {
            // CreatedById is set only on a new row. Later edits keep the original creator.
            _context.SalesOrderShipments.Add(new SalesOrderShipment
            {
                SalesOrderId = salesOrder.Id,
                TransferId = transferId,
                Carrier = request.Carrier,
                TrackingNumber = request.TrackingNumber,
                ShippingMethod = request.ShippingMethod,
                ShipDate = request.ShipDate ?? DateTime.UtcNow,
                EstimatedDeliveryDate = request.EstimatedDeliveryDate,
                Weight = request.Weight,
                Notes = request.Notes,
                CreatedById = actor.Id
            });
        }

        salesOrder.UpdatedById = actor.Id;
        salesOrder.UpdatedDate = DateTime.UtcNow;
        salesOrder.IsPendingSync = true;

        // The tracking part is left out when the tracking number is null or empty.
        var shipmentSummary = string.IsNullOrEmpty(request.TrackingNumber)
            ? $"Shipment added — {request.Carrier}"
            : $"Shipment added — {request.Carrier} tracking {request.TrackingNumber}";

        AddUpdateEntry(
            salesOrder.Id,
            SalesOrderUpdateType.ShipmentUpdate,
            WithSuffix(shipmentSummary, request.AuditSuffix),
            actor);

        await _context.SaveChangesAsync(ct);

        var newStatus = await _transfers.RecalculateSalesOrderStatusAsync(salesOrder.Id);
        // The same flag drives both the wording of the message and WasUpdate, so callers can tell
        // a new shipment from an edit.
        var action = existingShipment != null ? "updated" : "added";

        return new SalesOrderFulfillmentResult
        {
            Outcome = SalesOrderFulfillmentOutcome.Success,
            Message = $"Shipping information {action} for Transfer #{transferId}.",
            SalesOrderId = salesOrder.Id,
            TransferId = transferId,
            NewStatus = newStatus,
            WasUpdate = existingShipment != null
        };
    }

    /// <summary>
    /// Marks a transfer as shipped without tracking details. An explicit transfer id skips the
    /// resolver and is checked directly for membership in the order and for organization. Without
    /// an id, the resolver picks a shippable transfer.
    /// </summary>
    public async Task<SalesOrderFulfillmentResult> ShipWithoutTrackingAsync(
        int salesOrderId,
        int? transferId,
        int organizationId,
        ApplicationUser actor,
        string? auditSuffix = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(actor);

        var salesOrder = await _context.SalesOrders
            .Include(so => so.Transfers)
            .FirstOrDefaultAsync(so => so.Id == salesOrderId && so.OrganizationId == organizationId, ct);

        if (salesOrder is null)
        {
            return SalesOrderFulfillmentResult.Fail(
                SalesOrderFulfillmentOutcome.NotFound,
                "Sales order not found");
        }

        int resolvedId;
        // An explicit id is not checked for status here. Membership, organization and the
        // shippable rule are all checked below.
        if (transferId is { } tid)
        {
            resolvedId = tid;
        }
        else
        {
            var (shippableId, missing) = await ResolveOrderTransferAsync(
                salesOrderId,
                null,
                organizationId,
                "ship",
                s => ShippableStatuses.Contains(s),
                ct);
            if (missing is not null)
            {
                return missing;
            }

            resolvedId = shippableId!.Value;
        }

        // The transfer must be linked to this order. Its flag is set on this link row, which is
        // tracked through the loaded order.
        var soTransfer = salesOrder.Transfers.FirstOrDefault(t => t.TransferId == resolvedId);
        if (soTransfer is null)
        {
            return SalesOrderFulfillmentResult.Fail(
                SalesOrderFulfillmentOutcome.NotFound,
                "Transfer not found or does not belong to this sales order",
                salesOrderId);
        }

        var inventoryTransfer = await _context.LocationTransferLogs
            .FirstOrDefaultAsync(
                t => t.Id == resolvedId && t.OrganizationId == organizationId,
                ct);

        // Second check, against the transfer itself, so a link pointing at another organization's
        // transfer is refused with the same NotFound.
        if (inventoryTransfer is null)
        {
            return SalesOrderFulfillmentResult.Fail(
                SalesOrderFulfillmentOutcome.NotFound,
                "Transfer not found or does not belong to this sales order",
                salesOrderId);
        }

        var shippable = ShippableRefusal(inventoryTransfer, salesOrderId);
        if (shippable is not null)
        {
            return shippable;
        }

        // This flag is cleared again if ShipAsync later records tracking for the same transfer.
        soTransfer.ShippedWithoutTracking = true;

        salesOrder.UpdatedById = actor.Id;
        salesOrder.UpdatedDate = DateTime.UtcNow;

        AddUpdateEntry(
            salesOrder.Id,
            SalesOrderUpdateType.ShipmentUpdate,
            WithSuffix("Shipped without tracking", auditSuffix),
            actor);

        await _context.SaveChangesAsync(ct);

        var newStatus = await _transfers.RecalculateSalesOrderStatusAsync(salesOrder.Id);

        return Ok(
            $"Transfer #{resolvedId} marked as shipped without tracking. You can now complete the transfer.",
            salesOrder.Id,
            resolvedId,
            newStatus);
    }

    // The shared "marked shipped / tracking added" rule: only a transfer in one of the shippable
    // statuses is shippable. Returns null when shippable, otherwise the refusal a caller returns verbatim.
    private static SalesOrderFulfillmentResult? ShippableRefusal(
        LocationTransferLog transfer, int salesOrderId)
    {
        // The refusal reports the transfer's current status so the caller can show why shipping
        // was refused.
        if (!ShippableStatuses.Contains(transfer.Status))
        {
            return Rejected(
                $"Shipping information can only be added while the transfer is In Transit. Current status: {transfer.Status}",
                salesOrderId,
                transfer.Id);
        }

        return null;
    }
}
