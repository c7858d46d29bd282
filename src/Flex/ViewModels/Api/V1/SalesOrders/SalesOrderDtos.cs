namespace Flex.ViewModels.Api.V1.SalesOrders;

/// <summary>One sales order in <c>GET /api/v1/sales-orders</c>: the header with its money totals and live line count.</summary>
public class SalesOrderSummaryDto
{
    public int Id { get; set; }
    public Guid SyncId { get; set; }
    public string OrderNumber { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string PaymentStatus { get; set; } = string.Empty;
    public string? FulfillmentStatus { get; set; }
    public int CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerPONumber { get; set; }
    public DateTime OrderDate { get; set; }
    public DateTime? RequestedDeliveryDate { get; set; }
    public decimal SubTotal { get; set; }
    public decimal TaxRate { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal ShippingCost { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal AmountPaid { get; set; }
    public decimal BalanceDue { get; set; }
    public int LineCount { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}

/// <summary>One sales order with its live lines (<c>GET /api/v1/sales-orders/{id}</c> and every header/line write).</summary>
public sealed class SalesOrderDetailDto : SalesOrderSummaryDto
{
    public int? DeliveryAddressId { get; set; }
    public string? PaymentTerms { get; set; }
    public string? Notes { get; set; }
    public List<SalesOrderLineDto> Lines { get; set; } = new();
}

/// <summary>One sales-order line; <c>ItemId</c> is the catalogue item (item template).</summary>
public sealed class SalesOrderLineDto
{
    public int Id { get; set; }
    public int? ItemId { get; set; }
    public string? Description { get; set; }
    public decimal QuantityOrdered { get; set; }
    public decimal QuantityPicked { get; set; }
    public decimal QuantityShipped { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal UnitCost { get; set; }
    public decimal LineTotal { get; set; }
    public string? Notes { get; set; }
}

/// <summary>One new line in a create or add-lines body; <c>ItemId</c> is the catalogue item (item template).</summary>
public sealed class SalesOrderLineApiRequest
{
    public int ItemId { get; set; }
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal UnitCost { get; set; }
    public string? Notes { get; set; }
}

/// <summary>Body of <c>POST /api/v1/sales-orders</c>.</summary>
public sealed class CreateSalesOrderApiRequest
{
    public int CustomerId { get; set; }
    public string? CustomerPONumber { get; set; }
    public int? DeliveryAddressId { get; set; }
    public DateTime? OrderDate { get; set; }
    public DateTime? RequestedDeliveryDate { get; set; }
    public string? PaymentTerms { get; set; }
    public decimal? TaxRate { get; set; }
    public string? Notes { get; set; }
    public List<SalesOrderLineApiRequest?>? Lines { get; set; }
}

/// <summary>Body of <c>PATCH /api/v1/sales-orders/{id}</c>: header fields only; omitted fields stay as they are.</summary>
public sealed class UpdateSalesOrderApiRequest
{
    public string? OrderNumber { get; set; }
    public string? CustomerPONumber { get; set; }
    public string? PaymentTerms { get; set; }
    public DateTime? RequestedDeliveryDate { get; set; }
    public bool ClearRequestedDeliveryDate { get; set; }
    public string? Notes { get; set; }
    public decimal? TaxRate { get; set; }
    public decimal? ShippingCost { get; set; }
}

/// <summary>Body of <c>POST /api/v1/sales-orders/{id}/lines</c>.</summary>
public sealed class AddSalesOrderLinesApiRequest
{
    public List<SalesOrderLineApiRequest?> Lines { get; set; } = new();
}

/// <summary>Body of <c>PATCH /api/v1/sales-orders/{id}/lines/{lineId}</c>: the money fields to change.</summary>
public sealed class UpdateSalesOrderLineApiRequest
{
    public decimal? UnitPrice { get; set; }
    public decimal? UnitCost { get; set; }
}

/// <summary>The reply to <c>POST /api/v1/sales-orders/{id}/fulfill</c>.</summary>
public sealed class SalesOrderFulfillmentResponse
{
    public int SalesOrderId { get; set; }
    public string Status { get; set; } = string.Empty;
    public int? TransferId { get; set; }
    public string? Message { get; set; }
}

/// <summary>The reply to a fulfillment step (pick, complete-pick, ship, deliver, complete, cancel, transfers).</summary>
public sealed class SalesOrderStepResponse
{
    public int SalesOrderId { get; set; }
    public string Status { get; set; } = string.Empty;
    public string? FulfillmentStatus { get; set; }
    public int? TransferId { get; set; }
    public string? Message { get; set; }
    public int UnitsPicked { get; set; }
    public int ItemsReturned { get; set; }
    public int TransfersCancelled { get; set; }
}

/// <summary>Optional body of the steps that act on one of the order's transfers.</summary>
public sealed class SalesOrderTransferStepApiRequest
{
    public int? TransferId { get; set; }
}

/// <summary>One transfer line and the units to pick from it.</summary>
public sealed class PickSalesOrderLineApiRequest
{
    public int TransferItemId { get; set; }
    public int Quantity { get; set; }
}

/// <summary>Optional body of <c>POST /api/v1/sales-orders/{id}/pick</c>; no lines picks everything on the transfer.</summary>
public sealed class PickSalesOrderApiRequest
{
    public int? TransferId { get; set; }
    public List<PickSalesOrderLineApiRequest?>? Lines { get; set; }
}

/// <summary>Body of <c>POST /api/v1/sales-orders/{id}/ship</c>.</summary>
public sealed class ShipSalesOrderApiRequest
{
    public int? TransferId { get; set; }
    public bool WithoutTracking { get; set; }
    public string? Carrier { get; set; }
    public string? TrackingNumber { get; set; }
    public string? ShippingMethod { get; set; }
    public DateTime? ShipDate { get; set; }
    public DateTime? EstimatedDeliveryDate { get; set; }
    public decimal? Weight { get; set; }
    public string? Notes { get; set; }
}

/// <summary>Optional body of <c>POST /api/v1/sales-orders/{id}/cancel</c>.</summary>
public sealed class CancelSalesOrderApiRequest
{
    public string? Reason { get; set; }
}

/// <summary>Body of <c>PUT /api/v1/sales-orders/{id}/lines/{lineId}/picked-quantity</c>.</summary>
public sealed class SetSalesOrderLinePickedApiRequest
{
    public decimal? QuantityPicked { get; set; }
}

/// <summary>Body of <c>POST /api/v1/sales-orders/{id}/scan</c>.</summary>
public sealed class ScanSalesOrderBarcodeApiRequest
{
    public string Barcode { get; set; } = string.Empty;
}

/// <summary>The reply to a line pick (picked quantity, one unit, pick all, scan).</summary>
public sealed class SalesOrderLinePickResponse
{
    public int SalesOrderId { get; set; }
    public int? LineId { get; set; }
    public string? ItemName { get; set; }
    public decimal QuantityPicked { get; set; }
    public decimal QuantityOrdered { get; set; }
    public bool OrderComplete { get; set; }
    public string Status { get; set; } = string.Empty;
    public int LinesUpdated { get; set; }
    public decimal UnitsAdded { get; set; }
    public string? Message { get; set; }
}

/// <summary>What can be returned from an order (<c>GET /api/v1/sales-orders/{id}/returnable-items</c>).</summary>
public sealed class SalesOrderReturnableItemsDto
{
    public int SalesOrderId { get; set; }
    public bool NeedsReturnLocation { get; set; }
    public List<SalesOrderReturnLocationDto> ReturnLocations { get; set; } = new();
    public List<SalesOrderReturnableTransferDto> Transfers { get; set; } = new();
}

/// <summary>A location a return may go to.</summary>
public sealed class SalesOrderReturnLocationDto
{
    public int LocationId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Path { get; set; }
}

/// <summary>One delivered transfer of the order with the units and untracked lines it carried.</summary>
public sealed class SalesOrderReturnableTransferDto
{
    public int TransferId { get; set; }
    public int? SourceLocationId { get; set; }
    public string? SourceLocationName { get; set; }
    public bool SourceLocationDeleted { get; set; }
    public string? DestinationLocationName { get; set; }
    public DateTime TransferDate { get; set; }
    public List<SalesOrderReturnableUnitDto> Items { get; set; } = new();
    public List<SalesOrderReturnableUntrackedLineDto> UntrackedLines { get; set; } = new();
}

/// <summary>One returnable stock unit; <c>StockUnitId</c> is what a return lists in <c>stockUnitIds</c>.</summary>
public sealed class SalesOrderReturnableUnitDto
{
    public int StockUnitId { get; set; }
    public int? ItemId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int TransferItemId { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal DiscountPercent { get; set; }
    public bool IsUnique { get; set; }
}

/// <summary>One returnable untracked line and how many of it can still come back.</summary>
public sealed class SalesOrderReturnableUntrackedLineDto
{
    public int TransferItemId { get; set; }
    public int? ItemId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int AvailableQuantity { get; set; }
    public decimal UnitPrice { get; set; }
}

/// <summary>One untracked line and the quantity to return.</summary>
public sealed class ReturnSalesOrderUntrackedLineApiRequest
{
    public int TransferItemId { get; set; }
    public int Quantity { get; set; }
}

/// <summary>Body of <c>POST /api/v1/sales-orders/{id}/returns</c>: exactly one of all, transferId, or stockUnitIds / untrackedLines.</summary>
public sealed class ReturnSalesOrderItemsApiRequest
{
    public bool All { get; set; }
    public int? TransferId { get; set; }
    public List<int>? StockUnitIds { get; set; }
    public List<ReturnSalesOrderUntrackedLineApiRequest?>? UntrackedLines { get; set; }
    public string? Reason { get; set; }
    public int? OverrideLocationId { get; set; }
}

/// <summary>The reply to a return.</summary>
public sealed class SalesOrderReturnResponse
{
    public int SalesOrderId { get; set; }
    public string Status { get; set; } = string.Empty;
    public string? FulfillmentStatus { get; set; }
    public string? Message { get; set; }
    public int ItemsReturned { get; set; }
    public int TransfersCancelled { get; set; }
    public decimal StoreCreditIssued { get; set; }
    public decimal OverpaymentAmount { get; set; }
}
