/*
 * Exposes sales-order editing, picking, transfer and return operations as MCP tools. Each public
 * tool first asks the caller context for its permissions and, for writes, the acting user. It then
 * checks its own arguments and only afterwards hands the call, with the caller's organization id,
 * to the sales-order or fulfillment service inside GuardAsync. Header and line edits turn the
 * service's write result into a full order detail through DetailAsync, which re-reads the order
 * from the database. The picking, transfer and return tools read back the current status through
 * StateAsync instead. Unexpected exceptions are logged and replaced by one generic server-error
 * message, while McpException and cancellation pass through unchanged.
 */
using System.ComponentModel;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.SalesOrders;
using Flex.Mcp;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Flex.Mcp.Tools;

/// <summary>Sales-order editing tools; each runs ISalesOrderService / ISalesOrderFulfillmentService after the caller's permission checks, scoped to the caller's organisation.</summary>
[McpServerToolType]
public sealed class SalesOrderEditTools
{
    /// <summary>
    /// Fixed wordings are used so that service-side messages for a missing order or line reach the
    /// client in one consistent form, whichever tool raised them.
    /// </summary>
    private const string NotFoundMessage = "The requested sales order does not exist.";
    private const string LineNotFoundMessage = "The requested line does not exist on this sales order.";
    /// <summary>
    /// Sent by DetailAsync on SaveFailed and by GuardAsync for any unexpected exception, so
    /// internal exception text never reaches the client.
    /// </summary>
    private const string ServerErrorMessage = "The operation could not be completed due to a server error. Try again; if it persists, contact support.";

    /// <summary>
    /// Used only for read-only lookups (existence, status, the detail re-read), each done with
    /// AsNoTracking and filtered by the caller's organization id; all writes go through the two
    /// services.
    /// </summary>
    private readonly ApplicationDbContext _db;
    private readonly IMcpCallerContext _caller;
    private readonly ISalesOrderService _salesOrders;
    private readonly ISalesOrderFulfillmentService _fulfillment;
    private readonly ILogger<SalesOrderEditTools> _logger;

    /// <summary>
    /// Dependencies are injected; the caller context supplies permissions, the acting user, the
    /// organization id and the audit note used throughout.
    /// </summary>
    public SalesOrderEditTools(
        ApplicationDbContext db,
        IMcpCallerContext caller,
        ISalesOrderService salesOrders,
        ISalesOrderFulfillmentService fulfillment,
        ILogger<SalesOrderEditTools> logger)
    {
        _db = db;
        _caller = caller;
        _salesOrders = salesOrders;
        _fulfillment = fulfillment;
        _logger = logger;
    }

    [McpServerTool(Name = "update_sales_order", ReadOnly = false, OpenWorld = false)]
    [Description("Edit a sales order's header like the app's inline edits on the Details page: orderNumber, " +
                 "customerPONumber, paymentTerms (Due on Receipt, Net 15, Net 30, Net 45, Net 60, COD or Prepaid), " +
                 "requestedDeliveryDate (or clearRequestedDeliveryDate), notes, taxRate and shippingCost. Omitted fields are " +
                 "unchanged; an empty string clears customerPONumber / paymentTerms / notes. Every field is checked before " +
                 "anything is written. A tax-rate or shipping change recomputes taxAmount / totalAmount and the payment " +
                 "status and updates draft invoices (incl. their 'Shipping & Handling' line). Refused for Complete or " +
                 "Cancelled orders and a non-zero taxRate on a tax-exempt customer. Requires ManageSalesOrders. Returns the " +
                 "order as get_sales_order does.")]
    public async Task<McpSalesOrderDetail> UpdateSalesOrder(
        [Description("Sales-order id from list_sales_orders.")] int salesOrderId,
        [Description("Optional new order number (1-50 characters).")] string? orderNumber = null,
        [Description("Optional customer PO reference (max 100 characters); empty string clears it.")] string? customerPONumber = null,
        [Description("Optional payment terms: Due on Receipt, Net 15, Net 30, Net 45, Net 60, COD or Prepaid; empty string clears them.")] string? paymentTerms = null,
        [Description("Optional requested delivery date, an organization-local calendar date (yyyy-MM-dd).")] DateTime? requestedDeliveryDate = null,
        [Description("Optional: true clears the requested delivery date (omit requestedDeliveryDate).")] bool clearRequestedDeliveryDate = false,
        [Description("Optional order notes; empty string clears them.")] string? notes = null,
        [Description("Optional tax rate in percent, 0-100 (8.25 = 8.25%).")] decimal? taxRate = null,
        [Description("Optional shipping charged, 0-1,000,000,000 in the organization's currency.")] decimal? shippingCost = null,
        CancellationToken ct = default)
    {
        // The permission check and actor lookup run before any argument check, so a caller without
        // ManageSalesOrders is refused before learning anything about their arguments.
        _caller.RequirePermission("ManageSalesOrders");
        var actor = await _caller.RequireActorAsync(ct);

        // Setting a date and clearing it in the same call is contradictory, so it is refused
        // rather than letting one silently win.
        if (clearRequestedDeliveryDate && requestedDeliveryDate != null)
        {
            throw new McpException("Omit requestedDeliveryDate when clearRequestedDeliveryDate is true.");
        }
        // A null field yields a null comparison, which is false, so omitted fields pass; only an
        // over-long value is refused here.
        if (orderNumber?.Length > 50)
        {
            throw new McpException("orderNumber must be at most 50 characters.");
        }
        if (customerPONumber?.Length > 100 || paymentTerms?.Length > 100)
        {
            throw new McpException("customerPONumber and paymentTerms must be at most 100 characters.");
        }
        // The pattern does not match null, so an omitted taxRate passes; 0 and 100 themselves are
        // accepted.
        if (taxRate is < 0 or > 100)
        {
            throw new McpException("taxRate must be between 0 and 100.");
        }
        if (shippingCost is < 0 or > 1_000_000_000)
        {
            throw new McpException("shippingCost must be between 0 and 1,000,000,000.");
        }

        // SetRequestedDeliveryDate separates "leave the date alone" from "set it to null". For
        // example, clear=true gives Set=true and date null; a date alone gives Set=true with that
        // date; neither gives Set=false, so the stored date stays unchanged.
        var changes = new UpdateSalesOrderHeaderRequest
        {
            OrderNumber = orderNumber,
            CustomerPONumber = customerPONumber,
            PaymentTerms = paymentTerms,
            SetRequestedDeliveryDate = clearRequestedDeliveryDate || requestedDeliveryDate != null,
            RequestedDeliveryDate = clearRequestedDeliveryDate ? null : requestedDeliveryDate,
            Notes = notes,
            TaxRate = taxRate,
            ShippingCost = shippingCost
        };
        // A call with every field omitted (and no clear flag) builds a request with nothing to
        // apply; it is refused here, before any service call or database access.
        if (!changes.HasChanges)
        {
            throw new McpException("Pass at least one field to change.");
        }

        // Unlike the line tools, the header update passes no audit note to the service.
        return await GuardAsync("update_sales_order", async () =>
        {
            var organizationId = _caller.OrganizationId;
            // The service result is not returned directly; DetailAsync maps its outcome to an
            // exception or re-reads the saved order.
            var result = await _salesOrders.UpdateHeaderAsync(salesOrderId, changes, organizationId, actor, ct);
            return await DetailAsync(salesOrderId, result, ct);
        });
    }

    [McpServerTool(Name = "add_sales_order_lines", ReadOnly = false, OpenWorld = false)]
    [Description("Add lines to an existing sales order like the app's item picker: each line needs itemId (see " +
                 "list_items), quantity (1-1,000,000) and unitPrice (0-1,000,000,000; unitCost the same range). All lines are " +
                 "checked before anything is written. A line for an item already on the order (and not in a live transfer) is " +
                 "merged into it — quantities add up, a non-zero price or cost replaces the old one. Totals and draft " +
                 "invoices are recomputed. Adds no stock reservation: use fulfill_sales_order or " +
                 "create_sales_order_transfer. Refused for Complete or Cancelled orders. Requires ManageSalesOrders. Returns " +
                 "the order as get_sales_order does.")]
    public async Task<McpSalesOrderDetail> AddSalesOrderLines(
        [Description("Sales-order id from list_sales_orders.")] int salesOrderId,
        [Description("Lines to add (1-200).")] IReadOnlyList<McpNewSalesOrderLine> lines,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageSalesOrders");
        var actor = await _caller.RequireActorAsync(ct);

        // A null list is treated like an empty one, so both get the same message instead of a
        // null-reference failure.
        if (lines == null || lines.Count == 0)
        {
            throw new McpException("Pass at least one line.");
        }
        // The 200-line cap bounds the size of one service call; 201 lines are refused whole, not
        // truncated.
        if (lines.Count > 200)
        {
            throw new McpException("At most 200 lines can be added in one call.");
        }

        var requests = new List<CreateSalesOrderLineRequest>();
        foreach (var line in lines)
        {
            // Only null entries are refused here. Each line's values are copied into the request
            // as given, and an omitted unitCost becomes 0.
            if (line == null)
            {
                throw new McpException("Every line needs an itemId, a quantity and a unitPrice.");
            }
            requests.Add(new CreateSalesOrderLineRequest
            {
                ItemTemplateId = line.ItemId,
                Quantity = line.Quantity,
                UnitPrice = line.UnitPrice,
                UnitCost = line.UnitCost ?? 0,
                Notes = line.Notes
            });
        }

        return await GuardAsync("add_sales_order_lines", async () =>
        {
            var organizationId = _caller.OrganizationId;
            // Here the audit note is a separate argument, while UpdateSalesOrderLine carries it
            // inside the request as AuditSuffix.
            var result = await _salesOrders.AddLinesAsync(salesOrderId, requests, organizationId, actor, _caller.AuditNote(), ct);
            return await DetailAsync(salesOrderId, result, ct);
        });
    }

    [McpServerTool(Name = "update_sales_order_line", ReadOnly = false, OpenWorld = false)]
    [Description("Change a sales-order line's unitPrice and/or unitCost (the app's inline price edit). The line total " +
                 "(quantity x price less the line's discounts), the order totals, payment status and draft invoices are " +
                 "recomputed and the history records the change. Quantities cannot be edited: remove the line and add a new " +
                 "one. Refused for Complete or Cancelled orders. Requires ManageSalesOrders. Returns the order as " +
                 "get_sales_order does.")]
    public async Task<McpSalesOrderDetail> UpdateSalesOrderLine(
        [Description("Sales-order id from list_sales_orders.")] int salesOrderId,
        [Description("Line id (lines[].id of get_sales_order).")] int lineId,
        [Description("Optional new unit price, 0-1,000,000,000.")] decimal? unitPrice = null,
        [Description("Optional new unit cost, 0-1,000,000,000.")] decimal? unitCost = null,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageSalesOrders");
        var actor = await _caller.RequireActorAsync(ct);

        // At least one of the two prices is needed; a call with neither would otherwise reach the
        // service with nothing to change.
        if (unitPrice == null && unitCost == null)
        {
            throw new McpException("Pass unitPrice and/or unitCost.");
        }
        // Each bound is checked only when its value is given; for example, unitPrice 5 with
        // unitCost omitted passes, but unitCost -1 is refused even with a valid unitPrice.
        if (unitPrice is < 0 or > 1_000_000_000 || unitCost is < 0 or > 1_000_000_000)
        {
            throw new McpException("unitPrice and unitCost must be between 0 and 1,000,000,000.");
        }

        return await GuardAsync("update_sales_order_line", async () =>
        {
            var organizationId = _caller.OrganizationId;
            // The request is built inside the guarded block, so a failure while reading the audit
            // note is also reported as a server error.
            var request = new UpdateSalesOrderLineRequest
            {
                UnitPrice = unitPrice,
                UnitCost = unitCost,
                AuditSuffix = _caller.AuditNote()
            };
            var result = await _salesOrders.UpdateLineAsync(salesOrderId, lineId, request, organizationId, actor, ct);
            return await DetailAsync(salesOrderId, result, ct);
        });
    }

    [McpServerTool(Name = "remove_sales_order_line", ReadOnly = false, OpenWorld = false)]
    [Description("Remove a line from a sales order (the app's remove button). Only a line on no live transfer — not " +
                 "even a completed one — can be removed ('Cannot delete: item is part of a transfer. Cancel the transfer " +
                 "first.'); delivered goods go back with return_sales_order_items. Totals, payment status and draft invoices " +
                 "are recomputed. Refused for Complete or Cancelled orders. Requires ManageSalesOrders. Returns the order as " +
                 "get_sales_order does.")]
    public async Task<McpSalesOrderDetail> RemoveSalesOrderLine(
        [Description("Sales-order id from list_sales_orders.")] int salesOrderId,
        [Description("Line id (lines[].id of get_sales_order).")] int lineId,
        CancellationToken ct = default)
    {
        // No argument checks are needed beyond the ids; whether the line exists, sits on a
        // transfer or can be removed is decided by the service and mapped by DetailAsync.
        _caller.RequirePermission("ManageSalesOrders");
        var actor = await _caller.RequireActorAsync(ct);

        return await GuardAsync("remove_sales_order_line", async () =>
        {
            var organizationId = _caller.OrganizationId;
            var result = await _salesOrders.RemoveLineAsync(
                salesOrderId, lineId, organizationId, actor, _caller.AuditNote(), ct);
            return await DetailAsync(salesOrderId, result, ct);
        });
    }

    [McpServerTool(Name = "pick_sales_order_lines", ReadOnly = false, OpenWorld = false)]
    [Description("Line-level picking on a sales order, like the app's Details and Fulfill pages. action: SetPicked (set " +
                 "lineId's picked quantity to quantityPicked while the order is Picking — raising it claims more available " +
                 "stock onto the order's live transfer, lowering it unpicks: units are taken off the transfer and released, an " +
                 "emptied transfer is cancelled), PickUnit (+1 on lineId), PickAll (every line picked in full) or Scan (+1 on " +
                 "the line matching barcode: a stock unit's barcode, else a catalog item's). PickUnit / PickAll / Scan only " +
                 "change the line counts, no stock or transfer; the transfer scan flow is advance_sales_order step Pick. " +
                 "Refused when a line is already fully picked, and on a Complete or Cancelled order. The order status never " +
                 "changes. Requires ManageSalesOrders.")]
    public async Task<McpSalesOrderLinePickResult> PickSalesOrderLines(
        [Description("Sales-order id from list_sales_orders.")] int salesOrderId,
        [Description("SetPicked, PickUnit, PickAll or Scan.")] string action,
        [Description("SetPicked / PickUnit: the line id (lines[].id of get_sales_order).")] int? lineId = null,
        [Description("SetPicked: the line's new picked quantity, 0-1,000,000.")] decimal? quantityPicked = null,
        [Description("Scan: the scanned barcode (max 200 characters).")] string? barcode = null,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageSalesOrders");
        var actor = await _caller.RequireActorAsync(ct);

        // Parsing goes through McpEnum.TryParseName; on failure the message lists every name of
        // the enum, so the allowed values shown always match the enum.
        if (!McpEnum.TryParseName<SalesOrderLinePickAction>(action, out var parsed))
        {
            throw new McpException(
                $"action must be one of: {string.Join(", ", Enum.GetNames<SalesOrderLinePickAction>())}.");
        }
        // The pattern binds before &&, so this reads "(SetPicked or PickUnit) and no lineId";
        // PickAll and Scan never need a line id.
        if (parsed is SalesOrderLinePickAction.SetPicked or SalesOrderLinePickAction.PickUnit && lineId == null)
        {
            throw new McpException($"lineId is required for action {parsed}.");
        }
        // A null quantity matches the pattern as well, so for SetPicked a missing value and an
        // out-of-range value get the same message; 0 is allowed and means unpick everything.
        if (parsed == SalesOrderLinePickAction.SetPicked &&
            quantityPicked is null or < 0 or > 1_000_000)
        {
            throw new McpException("quantityPicked (0-1,000,000) is required for action SetPicked.");
        }
        // IsNullOrWhiteSpace short-circuits before Length is read, so a null barcode never reaches
        // the length check.
        if (parsed == SalesOrderLinePickAction.Scan && (string.IsNullOrWhiteSpace(barcode) || barcode.Length > 200))
        {
            throw new McpException("barcode (1-200 characters) is required for action Scan.");
        }

        // The organization id is captured once here and reused inside the lambda, so the existence
        // check and the service call use the same value.
        var organizationId = _caller.OrganizationId;
        // This existence check scoped to the organization runs before any fulfillment call, so an
        // order that is missing or belongs to another organization is refused with NotFoundMessage
        // up front.
        if (!await _db.SalesOrders
                .AsNoTracking()
                .AnyAsync(so => so.Id == salesOrderId && so.OrganizationId == organizationId, ct))
        {
            throw new McpException(NotFoundMessage);
        }

        return await GuardAsync("pick_sales_order_lines", async () =>
        {
            // Each action maps to one fulfillment call; the null-forgiving operators rely on the
            // argument checks above, which guaranteed lineId, quantityPicked or barcode for the
            // actions that use them.
            var result = parsed switch
            {
                SalesOrderLinePickAction.SetPicked => await _fulfillment.SetLinePickedQuantityAsync(
                    salesOrderId, lineId!.Value, quantityPicked!.Value, organizationId, actor, ct),
                SalesOrderLinePickAction.PickUnit => await _fulfillment.PickLineUnitAsync(
                    salesOrderId, lineId!.Value, organizationId, actor, ct),
                SalesOrderLinePickAction.PickAll => await _fulfillment.PickAllLinesAsync(salesOrderId, organizationId, actor, ct),
                SalesOrderLinePickAction.Scan => await _fulfillment.ScanBarcodeAsync(
                    salesOrderId, barcode!.Trim(), organizationId, actor, ct),
                _ => throw new McpException("Unsupported action.")
            };

            // The cases are tried in order, and the when-guards send unmatched cases to default,
            // which forwards the service message or a generic refusal.
            switch (result.Outcome)
            {
                case SalesOrderFulfillmentOutcome.Success:
                    // Status is re-read after a successful pick so the reply shows the stored
                    // order status; the fulfillment status is discarded for this result type.
                    var (status, _) = await StateAsync(salesOrderId, ct);
                    return new McpSalesOrderLinePickResult(salesOrderId, result.SalesOrderItemId, result.ItemName,
                        result.QuantityPicked, result.QuantityOrdered, result.OrderComplete,
                        result.LinesUpdated, result.UnitsAdded, status, result.Message);
                // For Scan, NotFound is left to default so the service's own message (for example
                // about the scanned barcode) is shown instead of the order/line wording. For other
                // actions, the exact text "Sales order not found" selects the order message and
                // any other NotFound text selects the line message.
                case SalesOrderFulfillmentOutcome.NotFound when parsed != SalesOrderLinePickAction.Scan:
                    throw new McpException(result.Message == "Sales order not found" ? NotFoundMessage : LineNotFoundMessage);
                // Validation errors are flattened into one "Field: Message; Field: Message"
                // string. A ValidationFailed with an empty list falls through to default.
                case SalesOrderFulfillmentOutcome.ValidationFailed when result.ValidationErrors.Count > 0:
                    throw new McpException(string.Join("; ", result.ValidationErrors.Select(e => $"{e.Field}: {e.Message}")));
                default:
                    throw new McpException(result.Message ?? "The line cannot be picked.");
            }
        });
    }

    [McpServerTool(Name = "create_sales_order_transfer", ReadOnly = false, OpenWorld = false)]
    [Description("Create another pick transfer for whatever live lines of a sales order are not yet covered by a live " +
                 "transfer (the app's 'Create transfer'), from the order's source locations (else the warehouses), using " +
                 "available stock; records 'Transfer created' and recalculates the status. Unlike fulfill_sales_order it " +
                 "writes no status entry. Refused for Complete or Cancelled orders and when there is no source location or " +
                 "nothing left to cover / no stock ('Error creating transfer: …'). Next: advance_sales_order step Pick. " +
                 "Requires ManageSalesOrders.")]
    public async Task<McpSalesOrderStepResult> CreateSalesOrderTransfer(
        [Description("Sales-order id from list_sales_orders.")] int salesOrderId,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageSalesOrders");
        var actor = await _caller.RequireActorAsync(ct);

        return await GuardAsync("create_sales_order_transfer", async () =>
        {
            var organizationId = _caller.OrganizationId;
            var result = await _fulfillment.CreateTransferAsync(
                salesOrderId, organizationId, actor, _caller.AuditNote(), ct);

            // NotFound is checked before Succeeded so a missing order always gets the fixed
            // wording; any other failure forwards the service message as is.
            if (result.Outcome == SalesOrderFulfillmentOutcome.NotFound)
            {
                throw new McpException(NotFoundMessage);
            }
            if (!result.Succeeded)
            {
                throw new McpException(result.Message);
            }

            // After creation, both status values are read back so the caller sees how the new
            // transfer changed the order, together with the new transfer id.
            var (status, fulfillment) = await StateAsync(salesOrderId, ct);
            return new McpSalesOrderStepResult(salesOrderId, status, fulfillment, result.TransferId, result.Message);
        });
    }

    [McpServerTool(Name = "get_sales_order_returnable_items", ReadOnly = true, OpenWorld = false)]
    [Description("List what can still be returned from a sales order (the app's return modal): its completed transfers, " +
                 "each with the delivered stock units still at the customer (items[].stockUnitId) and the untracked lines " +
                 "returnable for value (untrackedLines[].transferItemId, availableQuantity). When a source location was " +
                 "deleted, needsReturnLocation is true and returnLocations lists where units can go (overrideLocationId). Feed " +
                 "the ids to return_sales_order_items. Requires ViewSalesOrders and ManageReturns.")]
    public async Task<McpSalesOrderReturnable> GetSalesOrderReturnableItems(
        [Description("Sales-order id from list_sales_orders.")] int salesOrderId,
        CancellationToken ct = default)
    {
        // Read-only, so no actor is resolved; both permissions are needed because the data
        // concerns both sales orders and returns.
        _caller.RequirePermission("ViewSalesOrders");
        _caller.RequirePermission("ManageReturns");

        // A null result from the service is taken to mean the order was not found for this
        // organization.
        var data = await _fulfillment.GetReturnableItemsAsync(salesOrderId, _caller.OrganizationId, ct)
                   ?? throw new McpException(NotFoundMessage);

        // Service data is copied field by field into the MCP shapes, with ToList materializing
        // each nested sequence so the reply holds no deferred queries.
        return new McpSalesOrderReturnable(
            salesOrderId,
            data.Transfers.Select(t => new McpReturnableTransfer(
                t.TransferId,
                t.SourceLocationId,
                t.SourceLocationName,
                t.SourceLocationDeleted,
                t.DestinationLocationName,
                t.TransferDate,
                t.Items.Select(i => new McpReturnableUnit(
                    i.ItemId, i.TemplateId, i.ItemName, i.TransferItemId,
                    i.UnitPrice, i.DiscountPercent, i.IsUnique)).ToList(),
                t.UntrackedLines.Select(u => new McpReturnableUntrackedLine(
                    u.TransferItemId, u.TemplateId, u.ItemName, u.AvailableQuantity, u.UnitPrice)).ToList())).ToList(),
            data.HasDeletedSourceLocations,
            data.ReturnLocations.Select(l => new McpReturnLocation(
                l.LocationId, l.Name, l.Path)).ToList());
    }

    [McpServerTool(Name = "return_sales_order_items", ReadOnly = false, OpenWorld = false)]
    [Description("Return delivered goods of a sales order, like the app's return modal. Pass a reason and exactly one " +
                 "of: stockUnitIds and/or untrackedLines (selective — ids from get_sales_order_returnable_items), " +
                 "transferId (one completed transfer, which is then cancelled) or all=true (every completed transfer). " +
                 "Returned units go back into stock at their source location (or overrideLocationId when it was deleted), " +
                 "untracked lines are credited by value, the order's lines and totals shrink, finalized invoice lines are " +
                 "reduced and any overpayment becomes store credit for the customer; fully returned transfers are cancelled. " +
                 "One transaction. Already-returned units are skipped ('These items have already been returned.'). The " +
                 "order status does not change. Requires ManageSalesOrders and ManageReturns. Attributed to the API key's " +
                 "creator.")]
    public async Task<McpSalesOrderReturnResult> ReturnSalesOrderItems(
        [Description("Sales-order id from list_sales_orders.")] int salesOrderId,
        [Description("Why the goods come back (1-500 characters).")] string reason,
        [Description("Optional: delivered stock unit ids to return (items[].stockUnitId), up to 1,000.")] IReadOnlyList<int>? stockUnitIds = null,
        [Description("Optional: untracked lines to return by value (transferItemId + quantity), up to 500.")] IReadOnlyList<McpUntrackedReturnLine>? untrackedLines = null,
        [Description("Optional: quick-return this completed transfer of the order in full.")] int? transferId = null,
        [Description("Optional: true returns everything delivered on the order.")] bool all = false,
        [Description("Optional: return location (returnLocations[].locationId) for units whose source location was deleted.")] int? overrideLocationId = null,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageSalesOrders");
        _caller.RequirePermission("ManageReturns");
        var actor = await _caller.RequireActorAsync(ct);

        // Whitespace-only reasons are refused like empty ones; the length limit is applied to the
        // untrimmed value.
        if (string.IsNullOrWhiteSpace(reason) || reason.Length > 500)
        {
            throw new McpException("reason (1-500 characters) is required.");
        }
        // The caps are checked before mode selection, so an over-long list is refused even when
        // another mode is also given.
        if (stockUnitIds?.Count > 1000 || untrackedLines?.Count > 500)
        {
            throw new McpException("At most 1,000 stockUnitIds and 500 untrackedLines can be returned in one call.");
        }
        // Selective mode counts only when a list has at least one entry, so an empty stockUnitIds
        // list counts the same as an omitted one.
        var selective = (stockUnitIds?.Count ?? 0) > 0 || (untrackedLines?.Count ?? 0) > 0;
        // Each mode adds 1; for example, all=true plus transferId=5 gives 2 and is refused, and no
        // mode at all gives 0 and is also refused.
        var mode = (all ? 1 : 0) + (transferId != null ? 1 : 0) + (selective ? 1 : 0);
        if (mode != 1)
        {
            throw new McpException("Pass exactly one of: all=true, transferId, or stockUnitIds / untrackedLines.");
        }
        // Only untracked lines are checked here; their transferItemId is not checked before the
        // service call.
        if (untrackedLines != null && untrackedLines.Any(u => u == null || u.Quantity < 1))
        {
            throw new McpException("Every untracked line needs a transferItemId and a quantity of at least 1.");
        }

        return await GuardAsync("return_sales_order_items", async () =>
        {
            var organizationId = _caller.OrganizationId;
            var audit = _caller.AuditNote();

            SalesOrderReturnResult result;
            // Because exactly one mode was confirmed above, this chain of branches picks the
            // single requested mode and never needs a fallback.
            if (all)
            {
                result = await _fulfillment.ReturnAllItemsAsync(
                    salesOrderId,
                    new ReturnAllRequest { Reason = reason, OverrideLocationId = overrideLocationId },
                    organizationId, actor, audit, ct);
            }
            else if (transferId != null)
            {
                result = await _fulfillment.QuickReturnTransferAsync(
                    salesOrderId, transferId.Value, reason, overrideLocationId,
                    organizationId, actor, audit, ct);
            }
            else
            {
                // Stock unit ids are de-duplicated and each becomes one entry of quantity 1; for
                // example, [7, 7, 9] yields two entries (7 and 9).
                var request = new ReturnItemsRequest
                {
                    Reason = reason,
                    Items = (stockUnitIds ?? Array.Empty<int>())
                        .Distinct()
                        .Select(unitId => new ReturnItemEntry { ItemId = unitId, Quantity = 1 })
                        .ToList(),
                    UntrackedLines = (untrackedLines ?? Array.Empty<McpUntrackedReturnLine>())
                        .Select(u => new UntrackedReturnEntry { TransferItemId = u.TransferItemId, Quantity = u.Quantity })
                        .ToList(),
                    OverrideLocationId = overrideLocationId
                };
                result = await _fulfillment.ReturnItemsAsync(
                    salesOrderId, request, organizationId, actor, audit, ct);
            }

            // The mapping runs inside GuardAsync, so the McpExceptions thrown here pass through it
            // unchanged.
            switch (result.Outcome)
            {
                case SalesOrderFulfillmentOutcome.Success:
                    var (status, fulfillment) = await StateAsync(salesOrderId, ct);
                    // On success the Return details are assumed present; the order status and
                    // fulfillment status are re-read so the reply reflects the saved return.
                    return new McpSalesOrderReturnResult(
                        salesOrderId,
                        status,
                        fulfillment,
                        result.Message,
                        result.Return!.ItemsReturned,
                        result.Return.TransfersCancelled,
                        result.Return.StoreCreditIssued,
                        result.Return.OverpaymentAmount);
                // "Sales order not found" selects the order message; any other NotFound text is
                // reported as a transfer that is missing or belongs to another order.
                case SalesOrderFulfillmentOutcome.NotFound:
                    throw new McpException(result.Message == "Sales order not found"
                        ? NotFoundMessage
                        : "The requested transfer does not exist or does not belong to this sales order.");
                // SaveFailed gets its own wording stating that nothing was changed, in place of
                // the service message.
                case SalesOrderFulfillmentOutcome.SaveFailed:
                    throw new McpException("The return could not be completed; nothing was changed. Try again.");
                default:
                    throw new McpException(result.Message);
            }
        });
    }

    private async Task<McpSalesOrderDetail> DetailAsync(int salesOrderId, SalesOrderWriteResult result, CancellationToken ct)
    {
        // Shared by the four write tools that return a detail: each non-success outcome becomes an
        // McpException, and only Success reaches the database read.
        switch (result.Outcome)
        {
            case SalesOrderWriteOutcome.NotFound:
                // The exact text "Item not found" selects the line message; any other NotFound
                // text is reported as a missing order.
                throw new McpException(result.Message == "Item not found" ? LineNotFoundMessage : NotFoundMessage);
            // When ValidationFailed has no errors, no case matches and the final throw uses the
            // service message or the fallback text.
            case SalesOrderWriteOutcome.ValidationFailed when result.ValidationErrors.Count > 0:
                throw new McpException(string.Join("; ", result.ValidationErrors.Select(e => $"{e.Field}: {e.Message}")));
            case SalesOrderWriteOutcome.SaveFailed:
                throw new McpException(ServerErrorMessage);
            case SalesOrderWriteOutcome.Success:
                var organizationId = _caller.OrganizationId;
                // The order is reloaded after the write, with Customer and Items included, so the
                // returned detail shows what was stored rather than what was sent; it is filtered
                // by organization again.
                var order = await _db.SalesOrders
                    .AsNoTracking()
                    .Include(so => so.Customer)
                    .Include(so => so.Items)
                    .FirstOrDefaultAsync(so => so.Id == salesOrderId && so.OrganizationId == organizationId, ct)
                    ?? throw new McpException(NotFoundMessage);

                // The detail is built by SalesOrderTools.ToDetail, so these tools return the order
                // in the same shape as get_sales_order.
                return SalesOrderTools.ToDetail(order);
        }

        // Reached by every outcome not handled above, which are the refusals tied to the order's
        // current state.
        throw new McpException(result.Message ?? "The sales order cannot be changed in its current state.");
    }

    /// <summary>
    /// Projects only the two status columns, a lighter read than the full detail, and throws
    /// NotFoundMessage if the order is gone or belongs to another organization.
    /// </summary>
    private async Task<(string Status, string? FulfillmentStatus)> StateAsync(int salesOrderId, CancellationToken ct)
    {
        var organizationId = _caller.OrganizationId;
        var row = await _db.SalesOrders
            .AsNoTracking()
            .Where(so => so.Id == salesOrderId && so.OrganizationId == organizationId)
            .Select(so => new { so.Status, so.FulfillmentStatus })
            .FirstOrDefaultAsync(ct)
            ?? throw new McpException(NotFoundMessage);

        return (row.Status, row.FulfillmentStatus);
    }

    /// <summary>Runs a service-backed operation with the MCP ServerErrorMessage fallback; McpExceptions pass through.</summary>
    private async Task<T> GuardAsync<T>(string operation, Func<Task<T>> action)
    {
        try
        {
            // Every service-backed call in this class runs through this wrapper, so exception
            // handling is the same for all tools.
            return await action();
        }
        catch (McpException)
        {
            // McpExceptions are already worded for the client and are rethrown unchanged rather
            // than replaced with the generic error.
            throw;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so an aborted request stays a cancellation instead of being
            // logged as a server failure.
            throw;
        }
        catch (Exception e)
        {
            // The full exception is logged with the operation name and organization id, but the
            // client only receives ServerErrorMessage.
            _logger.LogError(e, "MCP {Operation} failed for organization {OrganizationId}.", operation, _caller.OrganizationId);
            throw new McpException(ServerErrorMessage);
        }
    }
}
