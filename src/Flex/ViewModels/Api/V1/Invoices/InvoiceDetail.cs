using System.Text.Json.Serialization;
using Flex.Models;

namespace Flex.ViewModels.Api.V1.Invoices;

/// <summary>
/// A single line item on an invoice.
/// </summary>
public sealed record InvoiceLineDto(
    int Id,
    Guid SyncId,
    string Description,
    [property: JsonConverter(typeof(JsonStringEnumConverter))]
    InvoiceLineItemType ItemType,
    decimal Quantity,
    string? UnitOfMeasure,
    decimal UnitPrice,
    decimal? OriginalUnitPrice,
    decimal DiscountPercent,
    decimal DiscountAmount,
    decimal Total,
    string? Notes,
    int SortOrder);

/// <summary>
/// A payment recorded against an invoice.
/// </summary>
public sealed record InvoicePaymentDto(
    int Id,
    Guid SyncId,
    decimal Amount,
    DateTime PaymentDate,
    string? PaymentMethod,
    string? ReferenceNumber);

/// <summary>
/// Summary of payments recorded for an invoice.
/// </summary>
public sealed record PaymentsSummary(
    int Count,
    decimal TotalPaid,
    DateTime? LastPaymentDate,
    IReadOnlyList<InvoicePaymentDto> Payments);

/// <summary>
/// Full detail for a single invoice.
/// </summary>
public sealed record InvoiceDetail(
    InvoiceSummary Invoice,
    IReadOnlyList<InvoiceLineDto> Lines,
    PaymentsSummary Payments,
    string? Terms,
    string? Notes,
    string? PaymentInstructions,
    string? PaymentLinkUrl,
    decimal TaxRate);
