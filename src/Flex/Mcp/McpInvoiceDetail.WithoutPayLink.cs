namespace Flex.Mcp;

/// <summary>
/// One invoice with its lines, payments and settled amounts.
/// </summary>
public sealed record McpInvoiceDetail(
    McpInvoiceSummary Invoice,
    IReadOnlyList<McpInvoiceLine> Lines,
    int PaymentCount,
    decimal TotalPaid,
    IReadOnlyList<McpInvoicePayment> Payments,
    string? Terms,
    string? Notes,
    decimal TaxRate);
