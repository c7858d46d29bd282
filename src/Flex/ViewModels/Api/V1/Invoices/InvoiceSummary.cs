/*
 * Read-only invoice snapshot combining amounts and dates with related customer, job and
 * consolidation identifiers.
 */
using System.Text.Json.Serialization;
using Flex.Models;

namespace Flex.ViewModels.Api.V1.Invoices;

/// <summary>
/// The property: target puts the converter on the generated Status property, so System.Text.Json
/// writes the status by name, not number.
/// </summary>
public sealed record InvoiceSummary(
    int Id,
    Guid SyncId,
    string? InvoiceNumber,
    [property: JsonConverter(typeof(JsonStringEnumConverter))]
    InvoiceStatus Status,
    int? CustomerId,
    string? CustomerName,
    int? JobId,
    string? JobNumber,
    int? SalesOrderId,
    string? Description,
    DateTime InvoiceDate,
    DateTime DueDate,
    decimal Subtotal,
    decimal TaxAmount,
    decimal Total,
    decimal AmountPaid,
    decimal StoreCreditApplied,
    decimal BalanceDue,
    bool IsConsolidated,
    int? ConsolidatedIntoInvoiceId,
    DateTime? SentDate,
    DateTime? PaidDate,
    DateTime CreatedAt,
    DateTime? UpdatedAt);
