/*
 * Lists the organization's active low-stock alerts for a caller with ViewInventory. It takes no
 * input. It returns at most twenty alerts, lowest current stock first, each with the item id,
 * name, stock, threshold and location. The result is JSON, or a plain sentence when no alert is
 * active.
 */
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace Flex.Services.Assistant.Tools;

/// <summary>
/// Surfaces active low-stock alerts for the organization.
/// Backs "what do we need to order?", and hands the model the item ids for a draft purchase order.
/// </summary>
public sealed class LowStockItemsTool : IAssistantTool
{
    public string Name => "list_low_stock_items";

    public string Description =>
        "List items currently flagged low on stock (at or below their reorder point). Returns up to 20 " +
        "with item id, name, current stock, threshold and location. Use the item id with " +
        "draft_purchase_order; to order an item that is not low on stock, look it up with find_items " +
        "instead.";

    public bool IsWrite => false;

    /// <summary>
    /// The schema has no properties, and ExecuteAsync never reads its input.
    /// </summary>
    public JsonElement InputSchema { get; } = ToolSchema.Parse(@"{""type"":""object"",""properties"":{}}");

    public async Task<string> ExecuteAsync(JsonElement input, AssistantToolContext context, CancellationToken ct = default)
    {
        if (!context.HasPermission("ViewInventory")) return "You do not have permission to view inventory.";

        var orgId = context.OrganizationId;
        // Only alerts in Active status for the caller's organization are read.
        var alerts = await context.Db.StockAlerts.AsNoTracking()
            .Include(a => a.ItemTemplate).Include(a => a.Location)
            .Where(a => a.OrganizationId == orgId && a.Status == StockAlertStatus.Active)
            .OrderBy(a => a.CurrentStock).Take(20)
            .Select(a => new
            {
                itemId = a.ItemTemplateId,
                item = a.ItemTemplate != null ? a.ItemTemplate.Name : null,
                currentStock = a.CurrentStock,
                threshold = a.ThresholdLevel,
                location = a.Location != null ? a.Location.Name : "Organization-wide"
            })
            .ToListAsync(ct);

        // An empty list yields a sentence rather than an empty JSON array.
        return alerts.Count == 0 ? "Nothing is low on stock." : ToolSchema.Json(alerts);
    }
}
