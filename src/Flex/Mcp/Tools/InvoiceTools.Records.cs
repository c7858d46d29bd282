using System.ComponentModel;

namespace Flex.Mcp.Tools;

/// <summary>One line of a new invoice, as the agent passes it.</summary>
public sealed record McpNewInvoiceLine(
    [property: Description("What is being billed.")] string Description,
    [property: Description("Price per unit.")] decimal UnitPrice,
    [property: Description("Quantity billed (default 1).")] decimal Quantity = 1m,
    [property: Description("Line kind: Material (default), Labor, Service or Other.")] string? ItemType = null,
    [property: Description("Unit of measure label (e.g. ea, hr), if any.")] string? UnitOfMeasure = null);

/// <summary>The deleted draft.</summary>
public sealed record McpDeletedInvoice(
    [property: Description("Id of the deleted draft invoice (no longer resolves).")] int Id,
    [property: Description("Its invoice number.")] string InvoiceNumber,
    [property: Description("Job it billed, if any — it can be invoiced again.")] int? JobId,
    [property: Description("Store credit returned to the customer, in the organization's currency (0 when none).")] decimal StoreCreditReturned,
    [property: Description("True when the job's down payment went back onto the job.")] bool DownPaymentReturned,
    [property: Description("Human-readable summary.")] string Message);
