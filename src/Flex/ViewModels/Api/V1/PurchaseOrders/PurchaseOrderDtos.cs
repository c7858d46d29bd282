/*
 * Purchase-order shapes for the v1 API. Replies go out as a summary or as a detail, and the detail
 * inherits every summary field and adds notes and lines. Requests come in to create an order with
 * its lines or to receive quantities against existing lines.
 */
namespace Flex.ViewModels.Api.V1.PurchaseOrders;

/// <summary>One purchase order in <c>GET /api/v1/purchase-orders</c>: the header with line and unit totals.</summary>
public class PurchaseOrderSummaryDto
{
    public int Id { get; set; }
    public Guid SyncId { get; set; }
    public string OrderNumber { get; set; } = string.Empty;
    public string? ExternalOrderNumber { get; set; }
    public string Status { get; set; } = string.Empty;
    public int? VendorId { get; set; }
    public string? VendorName { get; set; }
    public DateTime OrderDate { get; set; }
    public DateTime? ExpectedDeliveryDate { get; set; }
    public DateTime? ReceivedDate { get; set; }
    public decimal? TotalCost { get; set; }
    /// <summary>
    /// Starts as "USD" and holds that value unless the mapping code assigns another one.
    /// </summary>
    public string Currency { get; set; } = "USD";
    public int ReceivingLocationId { get; set; }
    public string? ReceivingLocationName { get; set; }
    public int LineCount { get; set; }
    public int QuantityOrdered { get; set; }
    public int QuantityReceived { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}

/// <summary>One purchase order with its notes and lines (<c>GET /api/v1/purchase-orders/{id}</c> and every write).</summary>
public sealed class PurchaseOrderDetailDto : PurchaseOrderSummaryDto
{
    public string? Notes { get; set; }
    /// <summary>
    /// Starts as an empty list, so it is null only if something sets it to null.
    /// </summary>
    public List<PurchaseOrderLineDto> Lines { get; set; } = new();
}

/// <summary>One purchase-order line; <c>ItemId</c> is the catalogue item (item template).</summary>
public sealed class PurchaseOrderLineDto
{
    public int Id { get; set; }
    /// <summary>
    /// Both ItemId and BundleTemplateId are nullable, so a line can carry either one and leave the
    /// other null.
    /// </summary>
    public int? ItemId { get; set; }
    public int? BundleTemplateId { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? VendorPartNumber { get; set; }
    public int QuantityOrdered { get; set; }
    public int QuantityShipped { get; set; }
    public int QuantityReceived { get; set; }
    public int QuantityRemaining { get; set; }
    public decimal? UnitPrice { get; set; }
    public decimal? LineTotal { get; set; }
    public int? ShipmentId { get; set; }
}

/// <summary>Body of <c>POST /api/v1/purchase-orders</c>.</summary>
public sealed class CreatePurchaseOrderApiRequest
{
    public string? OrderNumber { get; set; }
    public string? ExternalOrderNumber { get; set; }
    public int? VendorId { get; set; }
    public string? VendorName { get; set; }
    public string? VendorContactEmail { get; set; }
    public string? VendorContactPhone { get; set; }
    /// <summary>
    /// An omitted date stays null, which keeps it distinct from a date the client sent.
    /// </summary>
    public DateTime? OrderDate { get; set; }
    public DateTime? ExpectedDeliveryDate { get; set; }
    public decimal? TotalCost { get; set; }
    public string? Currency { get; set; }
    /// <summary>
    /// This is a non-nullable int, so a body that omits it deserializes to 0 rather than null.
    /// </summary>
    public int ReceivingLocationId { get; set; }
    public string? Notes { get; set; }
    public List<PurchaseOrderLineApiRequest>? Lines { get; set; }
}

/// <summary>One line to order: an item (<c>ItemId</c>) or a bundle template.</summary>
public sealed class PurchaseOrderLineApiRequest
{
    public int? ItemId { get; set; }
    public int? BundleTemplateId { get; set; }
    public string? Description { get; set; }
    public string? VendorPartNumber { get; set; }
    /// <summary>
    /// Nullable, so an omitted quantity arrives as null instead of 0, unlike the non-nullable ints
    /// in this file.
    /// </summary>
    public int? QuantityOrdered { get; set; }
    public decimal? UnitPrice { get; set; }
    public string? Notes { get; set; }
}

/// <summary>Body of <c>POST /api/v1/purchase-orders/{id}/receive</c>.</summary>
public sealed class ReceivePurchaseOrderApiRequest
{
    /// <summary>
    /// A body without a lines key leaves this null, which is distinct from an empty list that was
    /// sent.
    /// </summary>
    public List<ReceivePurchaseOrderLineApiRequest>? Lines { get; set; }
}

/// <summary>One line to receive; the location defaults to the order's receiving location.</summary>
public sealed class ReceivePurchaseOrderLineApiRequest
{
    public int LineId { get; set; }
    /// <summary>
    /// This is a non-nullable int, so an omitted quantity deserializes as 0.
    /// </summary>
    public int Quantity { get; set; }
    public int? LocationId { get; set; }
}
