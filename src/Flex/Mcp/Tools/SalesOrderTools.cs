/*
 * Exposes sales orders to MCP clients as four tools: two reads (list, get) and two writes (create,
 * begin fulfilment). Each tool checks the caller's permission first, and every database read is
 * filtered to the caller's organization id. Reads are no-tracking queries that load the customer
 * and the lines and are mapped to summary or detail records. Writes build a request for
 * ISalesOrderService and turn its outcome into an McpException through ThrowOnFailure.
 * GuardServiceAsync wraps each service call so that unexpected errors are logged and only a
 * generic message reaches the client. A created order is reloaded so that it comes back in the
 * same shape as get_sales_order.
 */
using System.ComponentModel;
using Flex.Data;
using Flex.Services;
using Flex.ViewModels.SalesOrders;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using SalesOrderModel = Flex.Models.SalesOrder;

namespace Flex.Mcp.Tools;

/// <summary>
/// Sales orders through MCP — goods sold to a customer from stock, no job.
/// Lists and reads orders, creates them and starts their fulfilment through
/// the sales-order service. Reads require ViewSalesOrders, writes
/// ManageSalesOrders, attributed to the API key's creator.
/// </summary>
[McpServerToolType]
public sealed class SalesOrderTools(
    ApplicationDbContext db,
    IMcpCallerContext caller,
    ISalesOrderService salesOrders,
    ILogger<SalesOrderTools> logger)
{
    /// <summary>
    /// Shared by get_sales_order and by the NotFound outcome. Because LoadAsync filters by
    /// organization, an id that belongs to another organization gets this same wording as an id
    /// that does not exist.
    /// </summary>
    private const string NotFoundMessage = "The requested sales order does not exist.";

    /// <summary>Every filterable status: the current statuses plus Confirmed,
    /// so a filter still matches legacy rows.</summary>
    private static readonly string[] FilterStatuses = [.. SalesOrderStatusRules.All, "Confirmed"];

    /// <summary>Lists the organization's sales orders oldest first, one page
    /// at a time, keyed by the opaque sync-uuid cursor; filters combine with
    /// AND. Requires the ViewSalesOrders permission.</summary>
    [McpServerTool(Name = "list_sales_orders", ReadOnly = true, OpenWorld = false),
     Description("List the organization's sales orders (goods sold to a customer from stock, no job), " +
                 "oldest first, one page at a time, with status, customer and totals. Filters combine " +
                 "with AND; status=Pending finds orders waiting to be fulfilled. " +
                 "Requires the ViewSalesOrders permission.")]
    public async Task<McpPage<McpSalesOrderSummary>> ListSalesOrders(
        [Description("Optional order status to match exactly (case-insensitive): " +
                     "Pending, Picking, Packed, Shipped, Delivered, Complete, Cancelled " +
                     "(or the deprecated Confirmed of legacy rows).")]
        string? status = null,
        [Description("Optional: only orders for this customer id.")]
        int? customerId = null,
        [Description("Optional: only orders created or modified (header or line edits, " +
                     "lines added or removed, status change, fulfilment and pick progress, " +
                     "fulfillmentStatus change) at/after this ISO-8601 UTC instant (e.g. " +
                     "2026-09-01T00:00:00Z). Use to poll for changes. Payments do not bump " +
                     "updatedAt (paymentStatus/amountPaid/balanceDue can change without it): " +
                     "follow payments with list_invoices.")]
        DateTime? updatedSince = null,
        [Description("Optional cursor: the nextCursor from the previous page. Omit for the first page.")]
        string? after = null,
        [Description("Optional page size, 1-200 (default 50).")]
        int? limit = null,
        CancellationToken ct = default)
    {
        // The permission check comes before any query is built.
        caller.RequirePermission("ViewSalesOrders");

        // Every later filter adds another Where to this organization-scoped query, which is why
        // filters combine with AND.
        var query = Scoped();

        // A blank or whitespace-only status means no status filter, not an error.
        if (!string.IsNullOrWhiteSpace(status))
        {
            // Trims the value and matches it case-insensitively, so the query compares against the
            // list's own spelling. For example, " confirmed " resolves to "Confirmed".
            var canonical = FilterStatuses.FirstOrDefault(s =>
                string.Equals(s, status.Trim(), StringComparison.OrdinalIgnoreCase));
            if (canonical is null)
            {
                // An unknown status is rejected with the accepted values listed, instead of
                // quietly returning an empty page.
                throw new McpException(
                    "Unknown status. Expected one of: " + string.Join(", ", FilterStatuses) + ".");
            }

            // The comparison is exact against the canonical value, so it relies on stored statuses
            // using that same casing.
            query = query.Where(so => so.Status == canonical);
        }

        // The pattern copies the value into the non-nullable local c, which is then captured by
        // the query expression.
        if (customerId is { } c)
        {
            query = query.Where(so => so.CustomerId == c);
        }

        if (updatedSince is { } since)
        {
            // A Local-kind value is converted to UTC, and an Unspecified one is relabelled as UTC
            // without shifting, before it is compared with stored dates.
            var sinceUtc = ToUtc(since);
            // A row that was never modified has a null UpdatedDate, so its CreatedDate is used
            // instead. This lets a freshly created order show up in a poll.
            query = query.Where(so => (so.UpdatedDate ?? so.CreatedDate) >= sinceUtc);
        }

        // Cursor decoding, page size and page building are left to McpPaging, with SyncId as the
        // cursor key and ToSummary applied to each row.
        return await McpPaging.PageAsync(
            query,
            after,
            limit,
            so => so.SyncId,
            ToSummary,
            ct);
    }

    /// <summary>One sales order with its lines. Requires ViewSalesOrders.</summary>
    [McpServerTool(Name = "get_sales_order", ReadOnly = true, OpenWorld = false),
     Description("Get one sales order with its lines (item id, description, quantities ordered / picked / " +
                 "shipped, unit price and cost, line total). Removed lines are not returned. " +
                 "Requires ViewSalesOrders.")]
    public async Task<McpSalesOrderDetail> GetSalesOrder(
        [Description("Sales-order id from list_sales_orders.")] int id,
        CancellationToken ct = default)
    {
        // Same read permission as list_sales_orders.
        caller.RequirePermission("ViewSalesOrders");

        // A missing order becomes the shared not-found message rather than a null result.
        var so = await LoadAsync(id, ct) ?? throw new McpException(NotFoundMessage);
        return ToDetail(so);
    }

    /// <summary>Creates a sales order through ISalesOrderService.CreateAsync
    /// with the form defaults. Attributed to the API key's creator.
    /// Requires the ManageSalesOrders permission.</summary>
    [McpServerTool(Name = "create_sales_order", ReadOnly = false, OpenWorld = false),
     Description("Create a sales order for a customer, optionally with its lines, with the same rules and " +
                 "defaults as the app's New Sales Order page and item picker: created Pending with the next " +
                 "SO{yy}{MM}{nnnn} number; taxRate omitted or 0 = the organization's default rate (0 for a " +
                 "tax-exempt customer); paymentTerms omitted = the organization's default terms; orderDate " +
                 "omitted = today. The customer must exist and not be marked Difficult, deliveryAddressId must " +
                 "be one of its addresses, every line's itemId a catalog item (see " +
                 "list_items) — all checked before anything is written. " +
                 "Lines for the same item are merged (quantities add up). Totals are computed server-side. " +
                 "Creating reserves no stock: call fulfill_sales_order to start fulfilment. " +
                 "Requires ManageSalesOrders. Returns the order as get_sales_order does. " +
                 "Attributed to the API key's creator.")]
    public async Task<McpSalesOrderDetail> CreateSalesOrder(
        [Description("Customer id (see list_customers).")] int customerId,
        [Description("Optional lines (at most 200). Each needs itemId, quantity (1-1,000,000) and " +
                     "unitPrice (0-1,000,000,000; unitCost has the same range); the lines may total at " +
                     "most 1,000,000,000,000.")]
        IReadOnlyList<McpNewSalesOrderLine>? lines = null,
        [Description("Optional: the customer's own purchase-order reference (max 100 characters).")]
        string? customerPONumber = null,
        [Description("Optional: id of one of the customer's addresses to deliver to.")]
        int? deliveryAddressId = null,
        [Description("Optional order date, an organization-local calendar date (yyyy-MM-dd). " +
                     "Defaults to today.")]
        DateTime? orderDate = null,
        [Description("Optional requested delivery date, an organization-local calendar date (yyyy-MM-dd).")]
        DateTime? requestedDeliveryDate = null,
        [Description("Optional payment terms text (max 100 characters). " +
                     "Defaults to the organization's default payment terms.")]
        string? paymentTerms = null,
        [Description("Optional tax rate in percent, 0-100 (8.25 = 8.25%). Omit or 0 for the " +
                     "organization's default.")]
        decimal? taxRate = null,
        [Description("Optional free-text notes on the order.")]
        string? notes = null,
        CancellationToken ct = default)
    {
        // Writes need ManageSalesOrders, and the check happens before any input is examined.
        caller.RequirePermission("ManageSalesOrders");
        // The actor is resolved once and passed to the service so that the new order is attributed
        // to it.
        var actor = await caller.RequireActorAsync(ct);

        // A null lines list is allowed and creates an order with no lines. Only the number of
        // lines is capped here.
        if (lines is not null && lines.Count > 200)
        {
            throw new McpException("At most 200 lines can be added in one call.");
        }
        // A null taxRate fails both patterns, so an omitted rate passes. For example, 8.25 and 0
        // pass, while -1 and 100.5 are rejected.
        if (taxRate is < 0 or > 100)
        {
            throw new McpException("taxRate must be between 0 and 100.");
        }
        // With the null-conditional operator, a null value gives a null length and the comparison
        // is false, so an omitted value passes. Exactly 100 characters is allowed.
        if (customerPONumber?.Length > 100)
        {
            throw new McpException("customerPONumber must be at most 100 characters.");
        }
        if (paymentTerms?.Length > 100)
        {
            throw new McpException("paymentTerms must be at most 100 characters.");
        }

        // An omitted taxRate is sent as 0, the same as an explicit 0. UseFormDefaults asks the
        // service to apply the New Sales Order form's defaults, and the audit suffix comes from
        // the caller context.
        var request = new CreateSalesOrderRequest
        {
            CustomerId = customerId,
            CustomerPONumber = customerPONumber,
            DeliveryAddressId = deliveryAddressId,
            OrderDate = orderDate,
            RequestedDeliveryDate = requestedDeliveryDate,
            PaymentTerms = paymentTerms,
            UseFormDefaults = true,
            TaxRate = taxRate ?? 0m,
            Notes = notes,
            AuditSuffix = caller.AuditNote(),
        };
        // Each line is copied as given: ItemId becomes ItemTemplateId and a missing UnitCost
        // becomes 0. Duplicate items are passed through unmerged at this point.
        foreach (var l in lines ?? [])
        {
            // A null element in the lines array is rejected before anything is sent to the
            // service.
            if (l is null)
            {
                throw new McpException("Every line needs an itemId, a quantity and a unitPrice.");
            }

            request.Lines.Add(new CreateSalesOrderLineRequest
            {
                ItemTemplateId = l.ItemId,
                Quantity = l.Quantity,
                UnitPrice = l.UnitPrice,
                UnitCost = l.UnitCost ?? 0m,
                Notes = l.Notes,
            });
        }

        // Only the service call and the reload run inside the guard. The validation errors above
        // are already McpExceptions.
        return await GuardServiceAsync("create_sales_order", async () =>
        {
            var result = await salesOrders.CreateAsync(request, caller.OrganizationId, actor, ct);
            // ThrowOnFailure has to run before result.SalesOrder is read: any outcome other than
            // Success throws, so the null-forgiving access is reached only on success.
            ThrowOnFailure(result);
            // The order is reloaded through LoadAsync rather than taken from the service result,
            // so the response carries the customer and live lines exactly as get_sales_order would
            // return them.
            var so = await LoadAsync(result.SalesOrder!.Id, ct);
            if (so is null)
            {
                // This McpException passes through the guard unchanged, so the client learns that
                // the order exists even though the response failed.
                throw new McpException("The sales order was created but could not be reloaded.");
            }
            return ToDetail(so);
        });
    }

    /// <summary>Starts fulfilment through ISalesOrderService.BeginFulfillmentAsync
    /// and returns the resulting status, transfer and message. Attributed
    /// to the API key's creator. Requires the ManageSalesOrders permission.</summary>
    [McpServerTool(Name = "fulfill_sales_order", ReadOnly = false, OpenWorld = false),
     Description("Start fulfilment of a sales order — the app's Begin Fulfillment button: creates the pick " +
                 "transfer (from the order's source locations, else the organization's warehouses) for every " +
                 "line not yet covered, using available stock, and records 'Fulfillment started'. " +
                 "The order's status is then recalculated: Picking when the transfers cover every line, " +
                 "otherwise it stays Pending (retry once stock arrives) — read the returned status, never " +
                 "assume Picking. Refused for Complete or Cancelled orders, when every line is already " +
                 "covered by a live transfer ('Every line is already covered by a transfer') or the order " +
                 "has no lines, and when " +
                 "no transfer can be created (no source location, no available stock). " +
                 "Next: advance_sales_order (Pick, CompletePicking, Ship, Deliver, Complete). " +
                 "Calling it again creates a transfer only for the quantity not yet covered (a partly " +
                 "covered line is topped up, never claimed twice), so retrying after a timeout cannot " +
                 "reserve stock twice. " +
                 "Requires ManageSalesOrders. Attributed to the API key's creator.")]
    public async Task<McpSalesOrderOperationResult> FulfillSalesOrder(
        [Description("Sales-order id from list_sales_orders.")] int salesOrderId,
        CancellationToken ct = default)
    {
        caller.RequirePermission("ManageSalesOrders");
        // The actor is needed for the service call's attribution.
        var actor = await caller.RequireActorAsync(ct);

        return await GuardServiceAsync("fulfill_sales_order", async () =>
        {
            // The service does all the fulfilment work; the tool only supplies the order id, the
            // organization, the actor and the audit note.
            var result = await salesOrders.BeginFulfillmentAsync(
                salesOrderId, caller.OrganizationId, actor, caller.AuditNote(), ct);
            // Any outcome other than Success becomes a bounded McpException here, before the
            // result is read.
            ThrowOnFailure(result);
            // A null NewStatus is reported as an empty string. TransferId and Message are passed
            // through and may be null.
            return new McpSalesOrderOperationResult(
                salesOrderId, result.NewStatus ?? "", result.TransferId, result.Message);
        });
    }

    /// <summary>Throws the bounded MCP exception for a non-success service
    /// outcome: not found, validation, or an invalid state / conflict.
    /// The service's own wording survives when present.</summary>
    private static void ThrowOnFailure(SalesOrderWriteResult result)
    {
        // Maps each service outcome to a client-facing message; Success is the only case that
        // returns normally.
        switch (result.Outcome)
        {
            case SalesOrderWriteOutcome.Success:
                return;
            case SalesOrderWriteOutcome.NotFound:
                throw new McpException(NotFoundMessage);
            case SalesOrderWriteOutcome.ValidationFailed:
                // Field errors are joined into one message. For example, two errors give "A: x; B:
                // y".
                if (result.ValidationErrors.Count > 0)
                {
                    throw new McpException(string.Join("; ",
                        result.ValidationErrors.Select(e => e.Field + ": " + e.Message)));
                }

                // Without field errors, the service's message is used, or a generic wording if
                // there is none.
                throw new McpException(result.Message ?? "The sales order is not valid.");
            // Both outcomes share one message and keep the service's wording when it has any.
            case SalesOrderWriteOutcome.InvalidTransition:
            case SalesOrderWriteOutcome.TransferFailed:
                throw new McpException(result.Message
                    ?? "The sales order cannot be changed in its current state.");
            // Any other outcome value gets the generic server-error text, with no details.
            default:
                throw new McpException(
                    "The operation could not be completed due to a server error. Try again; " +
                    "if it persists, contact support.");
        }
    }

    /// <summary>Log-and-translate guard for service calls: bounded messages
    /// out, details in the server log, cancellation passes through.</summary>
    private async Task<T> GuardServiceAsync<T>(string operation, Func<Task<T>> action)
    {
        // Only unexpected exceptions are translated; the two rethrow cases below keep their
        // original form.
        try
        {
            return await action();
        }
        catch (McpException)
        {
            // Bounded messages from ThrowOnFailure and from the tools themselves reach the client
            // unchanged.
            throw;
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that a cancelled call is not logged as a server error or reworded.
            throw;
        }
        catch (Exception ex)
        {
            // The full exception goes to the server log with the operation and organization, while
            // the client receives only the generic text below.
            logger.LogError(ex, "MCP {Operation} failed for organization {OrganizationId}.",
                operation, caller.OrganizationId);
            throw new McpException(
                "The operation could not be completed due to a server error. Try again; " +
                "if it persists, contact support.");
        }
    }

    /// <summary>Binds a since-filter instant as UTC; an unspecified kind is
    /// taken to be UTC.</summary>
    private static DateTime ToUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
    };

    /// <summary>
    /// Read-only base query: AsNoTracking, Customer loaded for the name, Items loaded for the line
    /// count, and the rows filtered to the caller's organization.
    /// </summary>
    private IQueryable<SalesOrderModel> Scoped()
    {
        // Copied into a local so the query captures a plain value rather than the caller object.
        var org = caller.OrganizationId;
        return db.SalesOrders.AsNoTracking()
            .Include(so => so.Customer)
            .Include(so => so.Items)
            .Where(so => so.OrganizationId == org);
    }

    /// <summary>
    /// Repeats Scoped's includes so the result can go to ToDetail. Putting id and organization in
    /// one predicate yields null both for a missing order and for another organization's order.
    /// </summary>
    private Task<SalesOrderModel?> LoadAsync(int id, CancellationToken ct)
    {
        // Captured as a local value for the same reason as in Scoped.
        var org = caller.OrganizationId;
        return db.SalesOrders.AsNoTracking()
            .Include(so => so.Customer)
            .Include(so => so.Items)
            .FirstOrDefaultAsync(so => so.Id == id && so.OrganizationId == org, ct);
    }

    /// <summary>
    /// Live lines. Removed lines are hidden.
    /// </summary>
    private static IEnumerable<Flex.Models.SalesOrderItem> LiveLines(SalesOrderModel so)
        => (so.Items ?? []).Where(i => !i.IsDeleted);

    /// <summary>
    /// OrderDate and RequestedDeliveryDate are marked Unspecified because they are calendar dates,
    /// so they serialize without a zone. CreatedDate and UpdatedDate are left as stored. LineCount
    /// counts only live lines, and CustomerName is null when no customer is loaded.
    /// </summary>
    private static McpSalesOrderSummary ToSummary(SalesOrderModel so) => new(
        so.Id,
        so.OrderNumber,
        so.Status,
        so.PaymentStatus,
        so.FulfillmentStatus,
        so.CustomerId,
        so.Customer?.Name,
        so.CustomerPONumber,
        DateTime.SpecifyKind(so.OrderDate, DateTimeKind.Unspecified),
        so.RequestedDeliveryDate is { } r ? DateTime.SpecifyKind(r, DateTimeKind.Unspecified) : (DateTime?)null,
        so.SubTotal,
        so.TaxRate,
        so.TaxAmount,
        so.ShippingCost,
        so.TotalAmount,
        so.AmountPaid,
        so.BalanceDue,
        LiveLines(so).Count(),
        so.CreatedDate,
        so.UpdatedDate);

    /// <summary>
    /// Builds on ToSummary and adds the delivery address, terms, notes and the live lines. The
    /// lines are sorted by Id so the order is stable between calls, and removed lines never appear.
    /// </summary>
    internal static McpSalesOrderDetail ToDetail(SalesOrderModel so) => new(
        ToSummary(so),
        so.DeliveryAddressId,
        so.PaymentTerms,
        so.Notes,
        LiveLines(so)
            .OrderBy(x => x.Id)
            .Select(x => new McpSalesOrderLine(
                x.Id,
                x.ItemTemplateId,
                x.Description,
                x.QuantityOrdered,
                x.QuantityPicked,
                x.QuantityShipped,
                x.UnitPrice,
                x.UnitCost,
                x.LineTotal,
                x.Notes))
            .ToList());
}
