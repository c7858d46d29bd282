/*
 * Exposes the advance_sales_order MCP tool. It checks the caller's permission and actor, validates
 * the step name and the argument limits, then makes one fulfillment-service call per step, or for
 * Complete one status change through the sales-order service. Each service outcome becomes either
 * a result or an McpException with a message for the agent. After a successful step, the order's
 * Status and FulfillmentStatus are re-read from the database within the caller's organization, so
 * the returned state comes from storage rather than from the service result. GuardAsync wraps the
 * dispatch so unexpected failures are logged and replaced by a generic error.
 */
using System.ComponentModel;
using System.Linq.Expressions;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.SalesOrders;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Flex.Mcp.Tools;

/// <summary>
/// AdvanceSalesOrder copies each entry into a SalesOrderPickLine and turns a null entry into line
/// id 0 with quantity 0; the range in the descriptions is not checked here.
/// </summary>
public sealed record McpSalesOrderPickLine(
    [property: Description("Transfer line id (lines[].id of get_transfer).")]
    int TransferItemId,
    [property: Description("Units to add to the line's picked count, 1 up to what is left to pick.")]
    int Quantity);

/// <summary>
/// The agent's fulfillment cursor: one <c>advance_sales_order</c> call moves the order one
/// step, the same steps the app's buttons run. The order's status and fulfillment status are
/// read back after every step and returned, so the agent reads where the order is from the
/// result instead of tracking it.
/// </summary>
[McpServerToolType]
public sealed class SalesOrderFulfillmentTools
{
    /// <summary>
    /// Used by the Complete path, by the NotFound outcome for a missing order and by the read-back
    /// in ResultAsync, so every missing-order case gives the agent the same text.
    /// </summary>
    private const string NotFoundMessage = "The requested sales order does not exist.";

    /// <summary>
    /// Used only for the read-only status read-back after a successful step.
    /// </summary>
    private readonly ApplicationDbContext _db;
    /// <summary>
    /// Supplies the permission check, the acting user, the organization id and the audit note; the
    /// organization id scopes every service call and the read-back.
    /// </summary>
    private readonly IMcpCallerContext _caller;
    private readonly ISalesOrderFulfillmentService _fulfillment;
    /// <summary>
    /// Used only for the Complete step, which goes through SetStatusAsync instead of the
    /// fulfillment service.
    /// </summary>
    private readonly ISalesOrderService _salesOrders;
    private readonly ILogger<SalesOrderFulfillmentTools> _logger;

    public SalesOrderFulfillmentTools(
        ApplicationDbContext db,
        IMcpCallerContext caller,
        ISalesOrderFulfillmentService fulfillment,
        ISalesOrderService salesOrders,
        ILogger<SalesOrderFulfillmentTools> logger)
    {
        _db = db;
        _caller = caller;
        _fulfillment = fulfillment;
        _salesOrders = salesOrders;
        _logger = logger;
    }

    [McpServerTool(Name = "advance_sales_order", ReadOnly = false, OpenWorld = false)]
    [Description("Move a sales order one fulfilment step, like the buttons in the app (start with fulfill_sales_order, which creates the pick transfer). step: Pick (mark the Pending pick transfer picked: every line in full, or only the given lines' units — line ids from get_transfer), CompletePicking (every line picked -> the transfer leaves the warehouse, In Transit; order becomes Packed), Ship (record carrier / trackingNumber for the in-transit transfer; order becomes Shipped), ShipWithoutTracking (same, with no shipment record), Deliver (after Ship: the transfer completes and its stock moves to — and is consumed at — the customer's location; lines marked Failed in transit stay where they are, are released and end Returned, Returned lines are skipped; order becomes Delivered, or Complete if its invoices are already paid), Complete (Delivered -> Complete) or Cancel (not Complete/Cancelled: delivered units are returned to inventory, transfers cancelled, lines removed). transferId may be omitted when the order has exactly one transfer in the state the step needs. A step that doesn't fit is refused with the reason. The returned status is recalculated from the transfers — read it, never assume. Requires ManageSalesOrders. Attributed to the API key's creator.")]
    public async Task<McpSalesOrderStepResult> AdvanceSalesOrder(
        [Description("Sales-order id from list_sales_orders.")] int salesOrderId,
        [Description("Pick, CompletePicking, Ship, ShipWithoutTracking, Deliver, Complete or Cancel.")]
        string step,
        [Description("Optional: the order's transfer to act on (Pick, CompletePicking, Ship, ShipWithoutTracking, Deliver); fulfill_sales_order returns it. Required only when several transfers qualify.")]
        int? transferId = null,
        [Description("Pick only, optional: units per transfer line. Omit to pick every line in full.")]
        IReadOnlyList<McpSalesOrderPickLine>? lines = null,
        [Description("Ship only: carrier name (max 100 characters), e.g. UPS.")]
        string? carrier = null,
        [Description("Ship only: carrier tracking number (max 100 characters).")]
        string? trackingNumber = null,
        [Description("Ship only, optional: shipping method / service level (max 50 characters), e.g. Ground.")]
        string? shippingMethod = null,
        [Description("Cancel only, optional: why the order is cancelled (max 500 characters).")]
        string? reason = null,
        CancellationToken ct = default)
    {
        // Permission and actor are resolved before any argument check, so a caller without
        // ManageSalesOrders is refused even when the input is also malformed.
        _caller.RequirePermission("ManageSalesOrders");
        var actor = await _caller.RequireActorAsync(ct);

        // The step name is trimmed before matching, so surrounding whitespace is ignored; a failed
        // match lists every step name in the error.
        if (!McpEnum.TryParseName<SalesOrderFulfillmentStep>(step?.Trim(), out var parsed))
        {
            throw new McpException("step must be one of: "
                + string.Join(", ", Enum.GetNames<SalesOrderFulfillmentStep>()) + ".");
        }

        // An empty list is accepted with any step; only a non-empty list outside Pick is refused.
        if (lines is { Count: > 0 } && parsed != SalesOrderFulfillmentStep.Pick)
        {
            throw new McpException("lines is only used with step Pick.");
        }

        // Caps one Pick call at 500 lines; for example, 501 entries are refused before any
        // database work.
        if (lines is { Count: > 500 })
        {
            throw new McpException("At most 500 lines can be picked in one call.");
        }

        // Null values pass these length checks, because a lifted comparison with null is false;
        // only strings that are too long are refused.
        if (carrier?.Length > 100 || trackingNumber?.Length > 100)
        {
            throw new McpException("carrier and trackingNumber must be at most 100 characters.");
        }

        if (shippingMethod?.Length > 50)
        {
            throw new McpException("shippingMethod must be at most 50 characters.");
        }

        if (reason?.Length > 500)
        {
            throw new McpException("reason must be at most 500 characters.");
        }

        // Captured once, so every service call inside the guarded action uses the same
        // organization and audit note; Pick is the only fulfillment step called without the audit
        // note.
        var organizationId = _caller.OrganizationId;
        var audit = _caller.AuditNote(null);

        // Argument errors above are thrown outside the guard, so only failures from the step
        // itself can be logged as server errors.
        return await GuardAsync(parsed, async () =>
        {
            // Complete is handled by the sales-order service; its success result carries no
            // transfer id and zero counts, because there is no fulfillment result.
            if (parsed == SalesOrderFulfillmentStep.Complete)
            {
                var done = await _salesOrders.SetStatusAsync(salesOrderId,
                    "Complete", organizationId, actor, audit, ct);
                // Outcomes other than the three named ones return the service message, or a
                // generic state message when that message is null.
                return done.Outcome switch
                {
                    SalesOrderWriteOutcome.Success => await ResultAsync(
                        salesOrderId, null, done.Message, null, ct),
                    SalesOrderWriteOutcome.NotFound => throw new McpException(NotFoundMessage),
                    SalesOrderWriteOutcome.SaveFailed => throw new McpException(
                        "The operation could not be completed due to a server error. "
                        + "Try again; if it persists, contact support."),
                    _ => throw new McpException(
                        done.Message ?? "The sales order cannot be changed in its current state.")
                };
            }

            // Each remaining step maps to one fulfillment call; for Pick, a null lines argument
            // stays null, which the tool description presents as picking every line in full.
            SalesOrderFulfillmentResult result = parsed switch
            {
                SalesOrderFulfillmentStep.Pick => await _fulfillment.PickAsync(
                    salesOrderId, transferId,
                    lines?.Select(l => new SalesOrderPickLine
                    {
                        TransferItemId = l?.TransferItemId ?? 0,
                        Quantity = l?.Quantity ?? 0
                    }).ToList(), organizationId, actor, ct),
                SalesOrderFulfillmentStep.CompletePicking => await _fulfillment.CompletePickingAsync(
                    salesOrderId, transferId, organizationId, actor, audit, ct),
                SalesOrderFulfillmentStep.Ship => await _fulfillment.ShipAsync(
                    new ShipSalesOrderTransferRequest
                    {
                        SalesOrderId = salesOrderId,
                        TransferId = transferId,
                        Carrier = carrier,
                        TrackingNumber = trackingNumber,
                        ShippingMethod = shippingMethod,
                        AuditSuffix = audit
                    }, organizationId, actor, ct),
                SalesOrderFulfillmentStep.ShipWithoutTracking =>
                    await _fulfillment.ShipWithoutTrackingAsync(
                        salesOrderId, transferId, organizationId, actor, audit, ct),
                SalesOrderFulfillmentStep.Deliver => await _fulfillment.DeliverAsync(
                    salesOrderId, transferId, organizationId, actor, audit, ct),
                SalesOrderFulfillmentStep.Cancel => await _fulfillment.CancelAsync(
                    salesOrderId, reason, organizationId, actor, audit, ct),
                _ => throw new McpException("Unsupported step.")
            };

            // Only Success returns. NotFound, and ValidationFailed with errors, throw specific
            // messages; every other outcome, including ValidationFailed with an empty error list,
            // falls through to throw the service message.
            switch (result.Outcome)
            {
                case SalesOrderFulfillmentOutcome.Success:
                    // The transfer id comes from the service result, so the response names a
                    // transfer even when the caller omitted transferId.
                    return await ResultAsync(salesOrderId, result.TransferId, result.Message, result, ct);
                case SalesOrderFulfillmentOutcome.NotFound:
                    // The order and transfer cases are told apart only by an exact match on the
                    // service message; any other text is reported as a missing transfer.
                    throw new McpException(result.Message == "Sales order not found"
                        ? NotFoundMessage
                        : "The requested transfer does not exist or does not belong to this sales order.");
                case SalesOrderFulfillmentOutcome.ValidationFailed when result.ValidationErrors.Count > 0:
                    // Errors are joined as field and message pairs separated by semicolons; for
                    // example, two errors give "A: x; B: y".
                    throw new McpException(string.Join("; ", result.ValidationErrors
                        .Select(e => e.Field + ": " + e.Message)));
            }

            throw new McpException(result.Message);
        });
    }

    /// <summary>Reads the moved order's recalculated status for the result.</summary>
    private async Task<McpSalesOrderStepResult> ResultAsync(
        int salesOrderId, int? transferId, string? message,
        SalesOrderFulfillmentResult? result, CancellationToken ct)
    {
        // The organization filter means an order outside the caller's organization reads as not
        // found, even right after a successful step.
        var organizationId = _caller.OrganizationId;
        // AsNoTracking with a two-column projection reads the saved state without the context
        // tracking the row.
        var row = await _db.SalesOrders.AsNoTracking()
            .Where(so => so.Id == salesOrderId && so.OrganizationId == organizationId)
            .Select(so => new { so.Status, so.FulfillmentStatus })
            .FirstOrDefaultAsync(ct)
            ?? throw new McpException(NotFoundMessage);

        // The counts default to zero when no fulfillment result is passed, as on the Complete
        // path.
        return new McpSalesOrderStepResult(
            salesOrderId, row.Status, row.FulfillmentStatus, transferId, message,
            result?.UnitsPicked ?? 0, result?.ItemsReturned ?? 0, result?.TransfersCancelled ?? 0);
    }

    /// <summary>
    /// Keeps McpException and cancellation intact and converts anything else into a generic,
    /// logged tool error.
    /// </summary>
    private async Task<T> GuardAsync<T>(SalesOrderFulfillmentStep step, Func<Task<T>> action)
    {
        try
        {
            return await action();
        }
        catch (McpException)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // The log records the step and organization with the exception, while the agent sees
            // only the generic message below, the same wording as the SaveFailed case of Complete.
            _logger.LogError(ex, "MCP advance_sales_order {Step} failed for organization {OrganizationId}.",
                step, _caller.OrganizationId);
            throw new McpException("The operation could not be completed due to a server error. "
                + "Try again; if it persists, contact support.");
        }
    }
}
