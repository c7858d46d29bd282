/*
 * Answers an assistant's read-only question about one inventory item's on-hand stock. ExecuteAsync
 * checks the ViewInventory permission, reads itemId, loads the item within the caller's
 * organization, and returns early for misc items and for sub-unit items, which it points to their
 * parent. It then gathers total on-hand, the oversold count, per-location rows and unit cost from
 * the stock query service, and serializes a dictionary as JSON. Value fields appear only when
 * StockToolRules.CanSeeValues allows, and valuesHidden reports which case applied.
 */
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services.Assistant.Tools;

/// <summary>On-hand of one item across stock locations, for stock/value questions.</summary>
public sealed class GetItemStockTool : IAssistantTool
{
    private readonly IInventoryStockQueryService _stock;

    public GetItemStockTool(IInventoryStockQueryService stock) => _stock = stock;

    public string Name => "get_item_stock";
    public string Description =>
        "Show how many of one inventory item are on hand in total and at each stock location (warehouses, shelves, vehicles; "
        + "job sites excluded), most first, with the item's unit cost. Stock value (sum of each unit's cost) is included only "
        + "when the user may view inventory value; when valuesHidden is true, do not calculate or estimate value. Use find_items "
        + "first to get the item id. Always call this rather than answering stock or cost questions from memory.";

    public JsonElement InputSchema { get; } = ToolSchema.Parse(
        "{\"type\":\"object\",\"properties\":{\"itemId\":{\"type\":\"integer\",\"description\":\"Item id from find_items or list_low_stock_items.\"}},\"required\":[\"itemId\"]}");

    public bool IsWrite => false;

    public async Task<string> ExecuteAsync(JsonElement input, AssistantToolContext context, CancellationToken ct = default)
    {
        // Stock is inventory: the same permission the inventory screen is gated by.
        if (!context.HasPermission("ViewInventory"))
            return "You do not have permission to view inventory.";

        var itemId = StockToolRules.IntInput(input, "itemId");
        // Problems come back as plain text for the model to read rather than as exceptions.
        if (itemId is null) return "Provide the itemId (look it up with find_items).";

        var orgId = context.OrganizationId;
        // The organization filter means an id from another organization reads as "Item not found",
        // the same as a deleted or draft item.
        var item = await context.Db.ItemTemplates.AsNoTracking()
            .Where(t => t.Id == itemId && t.OrganizationId == orgId && !t.IsDeleted && !t.IsDraft)
            .Select(t => new { t.Id, t.Name, t.UnitName, t.IsMiscItem, t.IsParentTemplate, t.SubUnitParentTemplateSyncId })
            .FirstOrDefaultAsync(ct);
        if (item is null) return "Item not found.";
        if (item.IsMiscItem) return $"{item.Name} is a misc item and is not stock-tracked.";

        // Sub-unit items (several per unit) hold no stock; their parent does.
        if (item.SubUnitParentTemplateSyncId is { } parentSyncId)
        {
            // Returns without any stock query; if the parent is missing, the message simply leaves
            // out the parent's name and id.
            var parent = await context.Db.ItemTemplates.AsNoTracking()
                .Where(t => t.SyncId == parentSyncId && t.OrganizationId == orgId && !t.IsDeleted)
                .Select(t => new { t.Id, t.Name })
                .FirstOrDefaultAsync(ct);
            return parent is null
                ? $"{item.Name} is sold by the unit from a parent item that holds the stock."
                : $"{item.Name} is sold by the unit from {parent.Name} (item id {parent.Id}); call get_item_stock for that item.";
        }

        // Value is only shown to whoever may see inventory value.
        var showValues = StockToolRules.CanSeeValues(context);
        // GetValueOrDefault gives 0 when the service returns no entry for this item.
        var onHandTotal = (await _stock.GetOnHandAsync(orgId, new[] { item.Id }, ct)).GetValueOrDefault(item.Id);
        var oversold = await _stock.GetOversoldAsync(orgId, item.Id, ct);
        var rows = await _stock.GetStockByLocationAsync(orgId, item.Id, showValues, ct);
        // Unit cost. Not dependent on having stock.
        var unitCost = (await _stock.GetTemplateUnitCostsAsync(orgId, new[] { item.Id }, ct))
            .TryGetValue(item.Id, out var cost) ? (decimal?)cost : null;

        // This runs after the stock queries and only when there are no location rows, so a parent
        // template that has rows still reports them normally.
        if (item.IsParentTemplate && rows.Count == 0)
            return $"{item.Name} is a parent group; its stock is held by its variants. Search for the variant with find_items.";

        var result = new Dictionary<string, object?>
        {
            ["itemId"] = item.Id, ["name"] = item.Name, ["unitName"] = item.UnitName,
            ["onHand"] = StockToolRules.Qty(onHandTotal),
            ["unitCost"] = StockToolRules.Round(unitCost),
        };
        // The oversold key is present only when the count is positive.
        if (oversold > 0) result["oversold"] = oversold;
        // Only the first MaxRows rows are listed. If there are three more rows than that,
        // moreLocations is 3.
        result["locations"] = rows.Take(StockToolRules.MaxRows).Select(r => LocationRow(r, showValues)).ToList();
        if (rows.Count > StockToolRules.MaxRows) result["moreLocations"] = rows.Count - StockToolRules.MaxRows;
        if (rows.Count == 0) result["note"] = "No units on hand at any stock location.";

        // The totals sum every row, including those cut from the list, and a row with a null Value
        // counts as 0.
        AddValues(result, showValues, rows.Sum(r => r.Value ?? 0), rows.Sum(r => r.UnitsWithoutCost));
        return ToolSchema.Json(result);
    }

    private static Dictionary<string, object?> LocationRow(Flex.ViewModels.Items.LocationStockRow r, bool showValues)
    {
        var row = new Dictionary<string, object?>
        {
            ["locationId"] = r.LocationId, ["location"] = r.LocationName, ["onHand"] = StockToolRules.Qty(r.OnHand),
        };
        // isVehicle is set only on vehicle rows and is absent otherwise.
        if (r.IsVehicle) row["isVehicle"] = true;
        if (showValues) row["value"] = StockToolRules.Round(r.Value); // null = no cost recorded
        return row;
    }

    /// <summary>Adds totalValue and unitsWithoutCost only when the caller may see inventory value; always says so.</summary>
    internal static void AddValues(Dictionary<string, object?> result, bool showValues, decimal totalValue, int unitsWithoutCost)
    {
        if (showValues)
        {
            // Math.Round with two digits uses the default to-even midpoint rule, so 12.345 becomes
            // 12.34.
            result["totalValue"] = Math.Round(totalValue, 2);
            if (unitsWithoutCost > 0) result["unitsWithoutCost"] = unitsWithoutCost;
        }
        // This key is written in both cases, so the model always learns whether value was
        // withheld.
        result["valuesHidden"] = !showValues;
    }
}
