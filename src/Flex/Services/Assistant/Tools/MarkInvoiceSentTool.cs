/*
 * Marks a draft invoice as sent in two phases: DescribeAsync builds an approval preview without
 * changing anything, and ExecuteAsync performs the change through IInvoiceService.MarkSentAsync.
 * Each phase repeats the ManageInvoices permission check, the invoice number reading, the
 * organization-scoped lookup and the Draft status check. This way an invoice that was deleted or
 * finalized between the preview and the run is reported rather than changed. Both phases share
 * ReadNumber and LookupAsync, so they parse the number and match the invoice the same way.
 */
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Threading;
using System.Threading.Tasks;
using Flex.Models;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services.Assistant.Tools;

/// <summary>
/// Moves a <b>draft</b> invoice to sent through <see cref="IInvoiceService.MarkSentAsync"/>.
///
/// <para>It can only move a draft forward; invoices that are already finalized are left untouched.</para>
/// </summary>
public sealed class MarkInvoiceSentTool : IAssistantWriteTool
{
    private readonly IInvoiceService _invoices;

    public MarkInvoiceSentTool(IInvoiceService invoices) => _invoices = invoices;

    public string Name => "mark_invoice_sent";

    public string Description =>
        "Mark a DRAFT invoice as sent, which finalizes it. Provide the invoice number (from list_open_invoices). " +
        "Calling this does not change anything by itself — the user sees an Approve/Decline card with a preview and it only runs if they approve. Call it directly when the user asks; don't ask for confirmation in text first.";

    public JsonElement InputSchema { get; } = ToolSchema.Parse("""
        {
          "type": "object",
          "properties": {
            "invoiceNumber": { "type": "string", "description": "The invoice number to mark as sent, e.g. INV-1042." }
          },
          "required": ["invoiceNumber"]
        }
        """);

    public bool IsWrite => true;

    /// <summary>
    /// Returns either a Cannot preview carrying the reason or a Confirm preview carrying the
    /// question to approve; it never calls the invoice service.
    /// </summary>
    public async Task<AssistantWritePreview> DescribeAsync(JsonElement input, AssistantToolContext context, CancellationToken ct = default)
    {
        if (!context.HasPermission("ManageInvoices"))
            return AssistantWritePreview.Cannot("You do not have permission to update invoices.");

        var number = ReadNumber(input);
        if (number == null)
            return AssistantWritePreview.Cannot("Tell me which invoice number to mark as sent.");

        var invoice = await LookupAsync(number, context, ct);
        if (invoice == null)
            return AssistantWritePreview.Cannot($"I couldn't find invoice {number}.");

        if (invoice.Status != InvoiceStatus.Draft)
            return AssistantWritePreview.Cannot($"Invoice {invoice.InvoiceNumber} is already finalized (status {invoice.Status}) — there's nothing to send.");

        // A missing customer or a blank customer name both show as "no customer", and the total is
        // formatted to two decimals, so 1042.5 shows as 1042.50.
        var client = string.IsNullOrWhiteSpace(invoice.Customer?.Name) ? "no customer" : invoice.Customer.Name;
        return AssistantWritePreview.Confirm(
            $"Mark invoice {invoice.InvoiceNumber} for {client} (total {invoice.Total:0.00}) as sent? This finalizes the invoice.");
    }

    public async Task<string> ExecuteAsync(JsonElement input, AssistantToolContext context, CancellationToken ct = default)
    {
        if (!context.HasPermission("ManageInvoices"))
            return "You do not have permission to update invoices.";

        var number = ReadNumber(input);
        if (number == null)
            return "No invoice number was provided.";

        var invoice = await LookupAsync(number, context, ct);
        // Wording assumes the invoice was found during the preview and has since disappeared.
        if (invoice == null)
            return $"Invoice {number} no longer exists.";

        if (invoice.Status != InvoiceStatus.Draft)
            return $"Invoice {invoice.InvoiceNumber} is already finalized (status {invoice.Status}).";

        // A null result from the service is reported as a failure. The failure text uses the
        // requested number and the success text uses the number on the returned invoice.
        var sent = await _invoices.MarkSentAsync(invoice.Id, context.OrganizationId, context.Actor.Id);
        return sent == null
            ? $"Invoice {number} could not be marked as sent."
            : $"Done — invoice {sent.InvoiceNumber} is now marked as sent.";
    }

    private static string? ReadNumber(JsonElement input)
    {
        // Input that is not an object, or has no invoiceNumber, yields null, and so does a blank
        // string; " INV-1042 " is trimmed to "INV-1042".
        var value = input.ValueKind == JsonValueKind.Object && input.TryGetProperty("invoiceNumber", out var el) ? el.GetString() : null;
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// The match is exact on the trimmed number within the caller's organization. It is read
    /// without tracking, and Customer is loaded so the preview can name the client.
    /// </summary>
    private static Task<Invoice?> LookupAsync(string number, AssistantToolContext context, CancellationToken ct) =>
        context.Db.Invoices.AsNoTracking().Include(i => i.Customer)
            .FirstOrDefaultAsync(i => i.OrganizationId == context.OrganizationId && i.InvoiceNumber == number, ct);
}
