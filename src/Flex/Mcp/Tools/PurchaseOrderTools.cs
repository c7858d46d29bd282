/*
 * Exposes purchase orders to MCP clients through two read tools and one receiving tool, each of
 * which checks a permission on the caller context before doing anything else. The read paths start
 * from queries limited to the caller's organization and to non-deleted orders. Listing narrows
 * that query with optional filters and hands it to McpPaging for cursor paging. Receiving
 * validates the line list, builds a service request, turns the service result flags into
 * McpException messages, and then reloads the order. The database context, caller context and
 * purchase-order service are shared by all three tools.
 */
using System.ComponentModel;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.PurchaseOrders;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Flex.Mcp.Tools;

/// <summary>
/// Purchase orders — stock ordered from vendors. Two read tools and one write tool; receiving reuses
/// the purchase-order service so receiving over MCP follows the same rules as receiving in the app: the
/// organization is the API key's (<see cref="IMcpCallerContext.OrganizationId" />), the operator is
/// the key's creator, and the permission is ManagePurchaseOrders.
/// </summary>
[McpServerToolType]
public sealed class PurchaseOrderTools
{
    /// <summary>
    /// Shared by the get and receive tools, so an id that does not exist, belongs to another
    /// organization or is deleted all produce this same text.
    /// </summary>
    private const string NotFoundMessage = "The requested purchase order does not exist.";

    /// <summary>
    /// Injected dependencies; _caller supplies the organization id, the permission checks and the
    /// acting user for receipts.
    /// </summary>
    private readonly ApplicationDbContext _db;
    private readonly IMcpCallerContext _caller;
    private readonly IPurchaseOrderService _purchaseOrders;
    private readonly ILogger<PurchaseOrderTools> _logger;

    public PurchaseOrderTools(
        ApplicationDbContext db,
        IMcpCallerContext caller,
        IPurchaseOrderService purchaseOrders,
        ILogger<PurchaseOrderTools> logger)
    {
        _db = db;
        _caller = caller;
        _purchaseOrders = purchaseOrders;
        _logger = logger;
    }

    [McpServerTool(Name = "list_purchase_orders", ReadOnly = true, OpenWorld = false),
     Description("List the organization's purchase orders (stock ordered from vendors), oldest first, " +
                 "one page at a time, with ordered and received unit totals. Deleted orders are never " +
                 "returned. Filters combine with AND; status=Delivered or status=PartialReceived finds " +
                 "orders waiting to be received. Requires the ViewPurchaseOrders permission.")]
    public async Task<McpPage<McpPurchaseOrderSummary>> ListPurchaseOrders(
        [Description("Optional order status to match exactly (case-insensitive): Draft, Ordered, " +
                     "Shipped, PartialShipped, Delivered, PartialReceived, Received, Cancelled.")]
        string? status = null,
        [Description("Optional: only orders placed with this vendor id.")] int? vendorId = null,
        [Description("Optional: only orders created or modified (a receipt counts) at/after this " +
                     "ISO-8601 UTC instant (e.g. 2026-09-01T00:00:00Z). Use to poll for changes.")]
        DateTime? updatedSince = null,
        [Description("Optional cursor: the nextCursor from the previous page. Omit for the first page.")]
        string? after = null,
        [Description("Optional page size, 1-200 (default 50).")] int? limit = null,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ViewPurchaseOrders");

        // Every filter below narrows this base query, so results never leave the caller's
        // organization or include deleted orders.
        var query = Scoped();

        // A null, empty or whitespace-only status means no status filter rather than an error.
        if (!string.IsNullOrWhiteSpace(status))
        {
            // The status is trimmed before parsing; an unrecognised name fails the whole call, and
            // the message lists every PurchaseOrderStatus name.
            if (!McpEnum.TryParseName<PurchaseOrderStatus>(status.Trim(), out var parsed))
                throw new McpException("Unknown status. Expected one of: " +
                                       string.Join(", ", Enum.GetNames(typeof(PurchaseOrderStatus))) + ".");
            // The parsed enum value is captured by the lambda and becomes part of the database
            // filter.
            query = query.Where(p => p.Status == parsed);
        }

        if (vendorId.HasValue)
            query = query.Where(p => p.VendorId == vendorId.Value);

        if (updatedSince.HasValue)
        {
            // The instant is normalised with ToUtc so it is compared on the same basis as the
            // stored timestamps.
            var since = ToUtc(updatedSince.Value);
            // An order that was never modified has a null UpdatedAt and is judged by CreatedAt; if
            // it was created at 10:00 and since is 09:00, it is included.
            query = query.Where(p => (p.UpdatedAt ?? p.CreatedAt) >= since);
        }

        // Pages are keyed on SyncId and each row is projected with ToSummary; after and limit are
        // passed through unchanged.
        return await McpPaging.PageAsync(query, after, limit, p => p.SyncId, ToSummary, ct);
    }

    [McpServerTool(Name = "get_purchase_order", ReadOnly = true, OpenWorld = false),
     Description("Get one purchase order with its lines: ordered, shipped and received quantities, " +
                 "quantityRemaining (the most receive_purchase_order accepts for the line) and unit price. " +
                 "Requires ViewPurchaseOrders.")]
    public async Task<McpPurchaseOrderDetail> GetPurchaseOrder(
        [Description("Purchase-order id from list_purchase_orders.")] int id,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ViewPurchaseOrders");

        // Returns null when the id is unknown, belongs to another organization or is deleted, and
        // all three cases give the same error.
        var order = await LoadDetailAsync(id, ct);
        if (order is null)
            throw new McpException(NotFoundMessage);
        return ToDetail(order);
    }

    // ------------------------------------------------------------------ write

    [McpServerTool(Name = "receive_purchase_order", ReadOnly = false, OpenWorld = false),
     Description("Receive purchase-order lines into stock, with the same rules as receiving in the app: only " +
                 "an order whose status is Delivered or PartialReceived can be received (any other status, e.g. " +
                 "Cancelled, Ordered or Received, is refused); every line is checked before anything is written " +
                 "(one bad line and nothing is received); a quantity above the line's quantityRemaining is refused " +
                 "(over-receipt, also when a concurrent receipt of the same line got there first); the location " +
                 "defaults to the order's receiving location. Item lines create one stock item per unit with Cost " +
                 "from the line's unit price (plus Shipping Cost / Total Cost when the line's shipment has a " +
                 "shipping cost); bundle lines create one bundle per unit. The order status is then recomputed " +
                 "from its shipments (Received when every unit is received and every shipment delivered, otherwise " +
                 "PartialReceived). " +
                 "Requires ManagePurchaseOrders. Returns the order as get_purchase_order does. " +
                 "Attributed to the API key's creator.")]
    public async Task<McpPurchaseOrderDetail> ReceivePurchaseOrder(
        [Description("Purchase-order id from list_purchase_orders.")] int id,
        [Description("Lines to receive (at least one, at most 200). Line ids come from get_purchase_order.")]
        IReadOnlyList<McpReceiveLine> lines,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManagePurchaseOrders");
        // The actor is resolved only after the permission check passes, and it is the identity the
        // service attributes the receipt to.
        var actor = await _caller.RequireActorAsync(ct);

        // Empty and null lists are rejected before any request is built; 201 lines are refused by
        // the next check.
        if (lines is null || lines.Count == 0)
            throw new McpException("At least one line is required.");
        if (lines.Count > 200)
            throw new McpException("At most 200 lines can be received in one call.");

        var request = new ReceivePurchaseOrderRequest();
        foreach (var line in lines)
        {
            // A single null entry aborts the whole call before the service runs, so nothing is
            // received.
            if (line is null)
                throw new McpException("Every line needs a lineId and a quantity.");
            // The line id, quantity and location are copied without checks here; the values go to
            // the service as the client sent them.
            request.Lines.Add(new ReceivePurchaseOrderLineRequest
            {
                LineId = line.LineId, Quantity = line.Quantity, LocationId = line.LocationId,
            });
        }

        PurchaseOrderReceiveResult result;
        try
        {
            result = await _purchaseOrders.ReceiveAsync(id, request, actor, ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown unchanged so it is not logged or reported as a server
            // error.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure is logged with the organization id, and the client receives only a
            // generic message with none of the exception's details.
            _logger.LogError(ex, "MCP receive_purchase_order failed for organization {OrganizationId}.",
                _caller.OrganizationId);
            throw new McpException(
                "The operation could not be completed due to a server error. Try again; if it persists, contact support.");
        }

        // Flags are checked in order: not found, then status conflict, then general failure. Only
        // when all pass does the method go on to reload.
        if (result.NotFound)
            throw new McpException(NotFoundMessage);
        if (result.StatusConflict)
            throw new McpException(result.Error ?? "The purchase order cannot be received in its current status.");
        // When ErrorField is set, it prefixes the error; for example, ErrorField "Quantity" with
        // Error "Too many." becomes "Quantity: Too many.".
        if (!result.Success)
            throw new McpException(result.ErrorField is null
                ? result.Error ?? "The lines cannot be received."
                : $"{result.ErrorField}: {result.Error}");

        // Reload so the returned order reflects the receipt.
        var fresh = await LoadDetailAsync(id, ct);
        // The receive call has already succeeded at this point, so a failed reload is reported as
        // such rather than as not found.
        if (fresh is null)
            throw new McpException("The receipt was saved but the purchase order could not be reloaded.");
        return ToDetail(fresh);
    }

    /// <summary>
    /// Utc values pass through and Local values are converted. Unspecified values keep their clock
    /// time and are only relabelled as UTC, so 09:00 Unspecified becomes 09:00 UTC.
    /// </summary>
    private static DateTime ToUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
    };

    /// <summary>The organization's non-deleted purchase orders, lines included (no tracking).</summary>
    private IQueryable<PurchaseOrder> Scoped()
    {
        // The id is read into a local so the query filter captures a plain value.
        int organizationId = _caller.OrganizationId;
        // Lines are included because ToSummary counts and sums them; the templates are left out
        // because the summary does not use their names.
        return _db.PurchaseOrders
            .AsNoTracking()
            .Include(p => p.Vendor)
            .Include(p => p.ReceivingLocation)
            .Include(p => p.Items)
            .Where(p => p.OrganizationId == organizationId && !p.IsDeleted);
    }

    /// <summary>
    /// One of the organization's non-deleted purchase orders with its lines and their item and
    /// bundle templates, loaded as a split query (no tracking).
    /// </summary>
    private Task<PurchaseOrder?> LoadDetailAsync(int id, CancellationToken ct)
    {
        int organizationId = _caller.OrganizationId;
        // Both Include chains on Items load ItemTemplate and BundleTemplate for the line names.
        // AsSplitQuery loads the collection in separate queries instead of one joined result that
        // repeats the order row for each line.
        return _db.PurchaseOrders
            .AsNoTracking()
            .Include(p => p.Vendor)
            .Include(p => p.ReceivingLocation)
            .Include(p => p.Items)
                .ThenInclude(i => i.ItemTemplate)
            .Include(p => p.Items)
                .ThenInclude(i => i.BundleTemplate)
            .AsSplitQuery()
            .FirstOrDefaultAsync(p => p.Id == id && p.OrganizationId == organizationId && !p.IsDeleted, ct);
    }

    private static McpPurchaseOrderSummary ToSummary(PurchaseOrder p)
    {
        // Missing Items are treated as an empty list, so the line count and both unit totals come
        // out as 0.
        var lines = p.Items ?? new List<PurchaseOrderItem>();
        return new McpPurchaseOrderSummary(
            p.Id,
            p.OrderNumber,
            p.ExternalOrderNumber,
            p.Status.ToString(),
            p.VendorId,
            p.Vendor?.Name ?? p.VendorName,
            p.OrderDate,
            p.ExpectedDeliveryDate,
            p.ReceivedDate,
            p.TotalCost,
            p.Currency,
            p.ReceivingLocationId,
            p.ReceivingLocation?.Name,
            lines.Count,
            lines.Sum(i => i.QuantityOrdered),
            lines.Sum(i => i.QuantityReceived),
            p.CreatedAt,
            p.UpdatedAt);
    }

    /// <summary>
    /// Lines are sorted by Id for a stable order. The name falls back from the item template to the
    /// bundle template to the description. Remaining is clamped at zero: ordered 10 and received 4
    /// gives 6, while ordered 5 and received 7 gives 0 rather than -2.
    /// </summary>
    private static McpPurchaseOrderDetail ToDetail(PurchaseOrder p) => new(
        ToSummary(p),
        p.Notes,
        (p.Items ?? new List<PurchaseOrderItem>()).OrderBy(i => i.Id).Select(i => new McpPurchaseOrderLine(
            i.Id,
            i.ItemTemplateId,
            i.BundleTemplateId,
            i.ItemTemplate?.Name ?? i.BundleTemplate?.Name ?? i.Description,
            i.Description,
            i.VendorPartNumber,
            i.QuantityOrdered,
            i.QuantityShipped,
            i.QuantityReceived,
            Math.Max(0, i.QuantityOrdered - i.QuantityReceived),
            i.UnitPrice,
            i.LineTotal,
            i.ShipmentId)).ToList());
}

/// <summary>One line to receive, accepted by the purchase-order receiving tool.</summary>
/// <param name="LineId">Line id from <c>get_purchase_order</c>.</param>
/// <param name="Quantity">Whole units received now, 1..<c>quantityRemaining</c>.</param>
/// <param name="LocationId">Optional location id (non-deleted, same organization); defaults to the order's receiving location.</param>
public sealed record McpReceiveLine(
    [property: Description("Line id from get_purchase_order.")]
    int LineId,
    [property: Description("Whole units received now, 1 to the line's quantityRemaining.")]
    int Quantity,
    [property: Description("Optional location id to create the stock at (a non-deleted location of your organization); " +
                           "defaults to the order's receiving location.")]
    int? LocationId = null);
