/*
 * Immutable record combining an invoice summary with its lines, payment list, paid total, terms,
 * notes, tax rate and payment link.
 */
namespace Flex.Mcp;

public sealed record McpInvoiceDetail(
    McpInvoiceSummary Invoice,
    IReadOnlyList<McpInvoiceLine> Lines,
    int PaymentCount,
    decimal TotalPaid,
    IReadOnlyList<McpInvoicePayment> Payments,
    string? Terms,
    string? Notes,
    decimal TaxRate,
    string PaymentLinkUrl
);
