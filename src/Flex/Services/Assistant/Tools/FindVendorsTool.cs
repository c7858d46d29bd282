using System.Text.Json;
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services.Assistant.Tools;

/// <summary>
/// Name search over the organization's active vendors — used to resolve a fuzzy vendor name
/// ("the plumbing supply one") into the vendor id that draft_purchase_order takes. AsNoTracking.
/// </summary>
public sealed class FindVendorsTool : IAssistantTool
{
    public string Name => "find_vendors";

    public string Description =>
        "Search the organization's active vendors (suppliers) by name, contact name or contact " +
        "email. Returns up to 10 with vendor id and name. Use the vendor id as vendorId with " +
        "draft_purchase_order.";

    public bool IsWrite => false;

    public JsonElement InputSchema { get; } = ToolSchema.Parse("""
        {
          "type": "object",
          "properties": {
            "query": {
              "type": "string",
              "description": "Vendor name, contact name or contact email fragment. Leave empty to list the first 10 vendors."
            }
          }
        }
        """);

    public async Task<string> ExecuteAsync(
        JsonElement input, AssistantToolContext context, CancellationToken ct = default)
    {
        if (!context.HasPermission("ViewPurchaseOrders"))
            return "You do not have permission to view vendors.";

        // A missing query, a non-object input or a JSON null query all count as empty, so the tool
        // lists vendors instead of failing.
        var query = input.ValueKind == JsonValueKind.Object
                    && input.TryGetProperty("query", out var q)
            ? q.GetString() ?? string.Empty
            : string.Empty;
        var term = query.Trim().ToLower();

        // Always scoped to the org; the name, contact name and contact email are matched
        // after the org/active scope is applied.
        IQueryable<Vendor> vendors = context.Db.Vendors.AsNoTracking()
            .Where(v => v.OrganizationId == context.OrganizationId && v.IsActive);

        // Whitespace-only input trims to empty and skips this filter, returning the first 10
        // active vendors by name.
        if (term.Length > 0)
        {
            vendors = vendors.Where(v =>
                v.Name.ToLower().Contains(term)
                || (v.ContactName != null && v.ContactName.ToLower().Contains(term))
                || (v.ContactEmail != null && v.ContactEmail.ToLower().Contains(term)));
        }

        // Ordering before Take keeps the ten rows alphabetical and repeatable; without it the cap
        // would pick arbitrary rows.
        var rows = await vendors
            .OrderBy(v => v.Name)
            .Take(10)
            .Select(v => new { vendorId = v.Id, name = v.Name })
            .ToListAsync(ct);

        // No rows yields plain text, not an empty JSON array.
        return rows.Count == 0 ? "No matching vendors." : ToolSchema.Json(rows);
    }
}
