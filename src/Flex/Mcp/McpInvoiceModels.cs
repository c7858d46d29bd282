/*
 * Defines two immutable records that carry invoice data: an invoice header with customer, job,
 * dates and money totals, and a line item with quantity, price, discount and ordering.
 */
namespace Flex.Mcp;

/// <summary>
/// The customer and job fields are nullable, so an invoice summary can exist without either.
/// </summary>
public sealed record McpInvoiceSummary(
    int Id,
    string InvoiceNumber,
    string Status,
    int? CustomerId,
    string? CustomerName,
    int? JobId,
    string? JobNumber,
    string? Description,
    DateTime InvoiceDate,
    DateTime? DueDate,
    decimal Subtotal,
    decimal TaxAmount,
    decimal Total,
    decimal AmountPaid,
    decimal StoreCreditApplied,
    decimal BalanceDue,
    DateTime? SentDate,
    DateTime? PaidDate,
    DateTime CreatedAt,
    DateTime? UpdatedAt);

public sealed record McpInvoiceLine(
    int Id,
    string? Description,
    string ItemType,
    decimal Quantity,
    decimal UnitPrice,
    decimal DiscountPercent,
    decimal Total,
    int SortOrder);
