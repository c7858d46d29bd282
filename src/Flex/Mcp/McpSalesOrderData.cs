/*
 * Immutable records carry sales order data: a summary with statuses, customer and money totals, a
 * record per order line, and a detail record that nests one summary beside delivery, payment
 * terms, notes and its lines.
 */
namespace Flex.Mcp;

public sealed record McpSalesOrderSummary(
    int Id,
    string OrderNumber,
    string Status,
    string PaymentStatus,
    string FulfillmentStatus,
    int CustomerId,
    string CustomerName,
    string? CustomerPONumber,
    DateTime OrderDate,
    DateTime? RequestedDeliveryDate,
    decimal SubTotal,
    decimal TaxRate,
    decimal TaxAmount,
    decimal ShippingCost,
    decimal TotalAmount,
    decimal AmountPaid,
    decimal BalanceDue,
    int LineCount,
    DateTime CreatedAt,
    DateTime? UpdatedAt);

/// <summary>
/// Both ItemId and Description are nullable, so a line may carry neither.
/// </summary>
public sealed record McpSalesOrderLine(
    int Id,
    int? ItemId,
    string? Description,
    decimal QuantityOrdered,
    decimal QuantityPicked,
    decimal QuantityShipped,
    decimal UnitPrice,
    decimal UnitCost,
    decimal LineTotal,
    string? Notes);

/// <summary>
/// Record equality compares Lines by list reference, so details holding equal lines in separate
/// lists are unequal.
/// </summary>
public sealed record McpSalesOrderDetail(
    McpSalesOrderSummary SalesOrder,
    int? DeliveryAddressId,
    string? PaymentTerms,
    string? Notes,
    IReadOnlyList<McpSalesOrderLine> Lines);
