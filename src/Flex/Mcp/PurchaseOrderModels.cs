/*
 * Immutable records describe purchase orders at two levels: a summary with counts, costs, dates
 * and receiving location, and a detail that pairs that summary with notes and the order's lines.
 */
namespace Flex.Mcp;

public sealed record McpPurchaseOrderSummary(
    int Id,
    string OrderNumber,
    string ExternalOrderNumber,
    string Status,
    int? VendorId,
    string VendorName,
    DateTime OrderDate,
    DateTime? ExpectedDeliveryDate,
    DateTime? ReceivedDate,
    decimal? TotalCost,
    string Currency,
    int ReceivingLocationId,
    string ReceivingLocationName,
    int LineCount,
    int QuantityOrdered,
    int QuantityReceived,
    DateTime CreatedAt,
    DateTime? UpdatedAt);

/// <summary>
/// One order line. ItemId and BundleTemplateId are both nullable, and QuantityRemaining is a stored
/// value that this record does not compute.
/// </summary>
public sealed record McpPurchaseOrderLine(
    int Id,
    int? ItemId,
    int? BundleTemplateId,
    string Name,
    string Description,
    string VendorPartNumber,
    int QuantityOrdered,
    int QuantityShipped,
    int QuantityReceived,
    int QuantityRemaining,
    decimal? UnitPrice,
    decimal? LineTotal,
    int? ShipmentId);

public sealed record McpPurchaseOrderDetail(
    McpPurchaseOrderSummary PurchaseOrder,
    string Notes,
    IReadOnlyList<McpPurchaseOrderLine> Lines);
