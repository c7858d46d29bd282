/*
 * Provides two read-only assistant tools and a small JSON helper they share. Each tool first
 * checks a permission name through the context, then reads its argument from the model-supplied
 * input. It queries the database scoped to the actor's organization and returns either a
 * plain-text sentence or a JSON array of anonymous projections. Schemas are parsed once per tool
 * instance into detached elements.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services.Assistant.Tools;

internal static class ToolSchema
{
    /// <summary>
    /// The camelCase policy only lowercases a leading capital, so lowercase names like
    /// invoice_number pass through unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions Camel =
        new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>Parse a JSON Schema literal into a detached element.</summary>
    public static JsonElement Parse(string json)
    {
        // Disposing the document invalidates elements that point into its buffer, so the root is
        // cloned to outlive the using.
        using var doc = JsonDocument.Parse(json);
        return doc.RootElement.Clone();
    }

    public static string Json(object value) => JsonSerializer.Serialize(value, Camel);
}

public sealed class FindCustomersTool : IAssistantTool
{
    public string Name => "find_customers";
    public string Description =>
        "Search the organization's customers by name, email or phone. Returns up to 10 matches with their id, name, email and phone.";
    public bool IsWrite => false;

    public JsonElement InputSchema { get; } = ToolSchema.Parse("""
        {"type":"object","properties":{"query":{"type":"string","description":"Name, email or phone fragment to search for."}},"required":["query"]}
        """);

    public async Task<string> ExecuteAsync(JsonElement input, AssistantToolContext context, CancellationToken ct = default)
    {
        if (!context.HasPermission("ViewCustomers"))
            return "You do not have permission to view customers.";

        // A missing property and a JSON null both leave raw null, which gets the prompt below.
        var raw = input.TryGetProperty("query", out var q) ? q.GetString() : null;
        if (string.IsNullOrWhiteSpace(raw)) return "Provide a search term.";
        // Lowercasing both the term and the columns makes the match case-insensitive, e.g. " Smith
        // " searches for "smith".
        var term = raw.Trim().ToLower();

        // Soft-deleted customers are excluded, and the 10-row cap applies after ordering by name.
        // The phone field falls back to MobilePhone when Phone is null.
        var matches = await context.Db.Customers.AsNoTracking()
            .Where(c => c.OrganizationId == context.OrganizationId && !c.IsDeleted &&
                        (c.Name.ToLower().Contains(term) ||
                         (c.Email != null && c.Email.ToLower().Contains(term)) ||
                         (c.Phone != null && c.Phone.ToLower().Contains(term)) ||
                         (c.MobilePhone != null && c.MobilePhone.ToLower().Contains(term))))
            .OrderBy(c => c.Name)
            .Take(10)
            .Select(c => new { id = c.Id, name = c.Name, email = c.Email, phone = c.Phone ?? c.MobilePhone })
            .ToListAsync(ct);

        // An empty result yields a sentence rather than "[]", so the model gets a readable answer.
        return matches.Count == 0 ? "No matching customers." : ToolSchema.Json(matches);
    }
}

/// <summary>
/// Open receivables. "Open" = not closed. Ordering by due_date ascending lists
/// the oldest outstanding first.
/// </summary>
public sealed class ListOpenInvoicesTool : IAssistantTool
{
    public string Name => "list_open_invoices";
    public string Description =>
        "List invoices that still have a balance due (not paid, cancelled or consolidated), optionally filtered to one customer by name. Returns up to 20, most overdue first (oldest due date), with number, customer, total, balance due, due date and status.";
    public bool IsWrite => false;

    /// <summary>
    /// Any status not listed here counts as open at the query stage.
    /// </summary>
    private static readonly Flex.Models.InvoiceStatus[] ClosedStatuses = new[]
    {
        Flex.Models.InvoiceStatus.Paid,
        Flex.Models.InvoiceStatus.Cancelled,
        Flex.Models.InvoiceStatus.Consolidated
    };

    public async Task<string> ExecuteAsync(JsonElement input, AssistantToolContext context, CancellationToken ct = default)
    {
        if (!context.HasPermission("ViewInvoices"))
            return "You do not have permission to view invoices.";

        // customerName is optional; absent or blank means invoices for every customer are
        // considered.
        var customer = input.TryGetProperty("customerName", out var c) ? c.GetString() : null;

        var query = context.Db.Invoices.AsNoTracking()
            .Include(i => i.Customer)
            .Where(i => i.OrganizationId == context.OrganizationId
                        && !ClosedStatuses.Contains(i.Status));

        if (!string.IsNullOrWhiteSpace(customer))
        {
            var term = customer.Trim().ToLower();
            // Invoices without a customer drop out whenever a name filter is given.
            query = query.Where(i => i.Customer != null && i.Customer.Name.ToLower().Contains(term));
        }

        // BalanceDue is a computed property, not a column, so it is filtered in memory
        // over a bounded window of the oldest-due candidates.
        var invoices = await query.OrderBy(i => i.DueDate).Take(100).ToListAsync(ct);
        // Of the up to 100 oldest-due rows fetched, only those with a positive balance are kept.
        // At most 20 are returned, still in due-date order.
        var open = invoices.Where(i => i.BalanceDue > 0m).Take(20).Select(i => new
        {
            invoice_number = i.InvoiceNumber,
            customer = i.Customer?.Name,
            total = i.Total,
            balance_due = i.BalanceDue,
            due_date = i.DueDate.ToString("yyyy-MM-dd"),
            status = i.Status.ToString()
        }).ToList();

        return open.Count == 0 ? "No open invoices." : ToolSchema.Json(open);
    }

    /// <summary>
    /// The schema has no required list, so an empty object is valid input.
    /// </summary>
    public JsonElement InputSchema { get; } = ToolSchema.Parse("""
        {"type":"object","properties":{"customerName":{"type":"string","description":"Optional: only invoices for customers whose name contains this."}}}
        """);
}
