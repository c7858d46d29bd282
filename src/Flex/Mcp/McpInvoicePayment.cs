/*
 * Immutable record for one invoice payment, carrying processor details, an optional processor fee
 * and a fee status.
 */
namespace Flex.Mcp;

public sealed record McpInvoicePayment(
    int Id,
    decimal Amount,
    DateTime PaymentDate,
    string? PaymentMethod,
    string? ReferenceNumber,
    string Processor,
    string ProcessorName,
    string? ProcessorTransactionId,
    decimal? ProcessorFee,
    string FeeStatus
);
