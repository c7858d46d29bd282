/*
 * Answers a read-only question about what is on hand at one stock location, optionally including
 * its sub-locations and filtered by item keywords. After the ViewInventory check, the location is
 * loaded within the caller's organization and job sites are turned away. The id is then optionally
 * widened to its descendants, with job sites dropped again. One page of stock rows plus totals
 * comes from the stock query service, and unit costs are looked up for the listed rows only. The
 * rows, totals, ordering text and an optional truncation note are built into a dictionary, and
 * value fields are added last only when the caller may see values.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Flex.ViewModels.Items;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services.Assistant.Tools;

/// <summary>
/// What's on hand at one stock location (warehouse, truck, shelf/bin), optionally filtered by item
/// keywords, with a roll-up covering the location and everything inside it. Reads only.
/// </summary>
public sealed class ListStockAtLocationTool : IAssistantTool
{
    private readonly IInventoryStockQueryService _stock;

    public ListStockAtLocationTool(IInventoryStockQueryService stock) => _stock = stock;

    public string Name => "list_stock_at_location";

    public string Description =>
        "List the items on hand at one stock location (a warehouse, shelf or truck), by default including " +
        "everything in its sub-locations, optionally filtered by item name keywords. Returns up to " +
        $"{StockToolRules.MaxRows} items (highest stock value first, or most units first when values are hidden) with quantity and unit cost, plus totals over all " +
        "items there; when more exist, a note says how many are not listed. Stock value is included only when the user may view " +
        "inventory value; when valuesHidden is true, do not calculate or estimate value. Use find_locations first to get the location id.";

    public JsonElement InputSchema { get; } = ToolSchema.Parse("""
        {
          "type": "object",
          "properties": {
            "locationId": { "type": "integer", "description": "Location id from find_locations." },
            "includeSublocations": { "type": "boolean", "description": "Include stock in child locations (shelves/bins inside it). Default true." },
            "itemQuery": { "type": "string", "description": "Optional item name keywords to filter to, e.g. 'copper elbow'." }
          },
          "required": ["locationId"]
        }
        """);

    public bool IsWrite => false;

    public async Task<string> ExecuteAsync(JsonElement input, AssistantToolContext context, CancellationToken ct = default)
    {
        if (!context.HasPermission("ViewInventory"))
            return "You do not have permission to view inventory.";

        var locationId = StockToolRules.IntInput(input, "locationId");
        if (locationId == null)
            return "Provide the locationId (look it up with find_locations).";

        // Sub-locations are included unless the property is literally JSON false, so a missing,
        // null or string "false" value all leave includeSub true.
        var includeSub = !(input.ValueKind == JsonValueKind.Object
            && input.TryGetProperty("includeSublocations", out var subEl) && subEl.ValueKind == JsonValueKind.False);

        int orgId = context.OrganizationId;
        // Filtering on OrganizationId and IsDeleted makes an id from another organization, or a
        // deleted one, read as "Location not found."
        var location = await context.Db.Locations.AsNoTracking()
            .Where(l => l.Id == locationId.Value && l.OrganizationId == orgId && !l.IsDeleted)
            .Select(l => new { l.Id, l.Name, IsJobSite = l.LocationType.IsJobSite })
            .FirstOrDefaultAsync(ct);

        if (location == null) return "Location not found.";
        // Job sites are refused here, before any expansion, so their stock is never reported as
        // inventory.
        if (location.IsJobSite)
            return $"{location.Name} is a job site; stock there is on the job, not in inventory.";

        var locationIds = new List<int> { location.Id };
        if (includeSub)
        {
            var expanded = await _stock.ExpandWithDescendantsAsync(orgId, locationIds, ct);
            // The expanded ids are queried again, keeping only this organization's non-job-site
            // locations, and the result replaces the starting list.
            locationIds = await context.Db.Locations.AsNoTracking()
                .Where(l => l.OrganizationId == orgId && expanded.Contains(l.Id) && !l.LocationType.IsJobSite)
                .Select(l => l.Id)
                .ToListAsync(ct);
        }

        bool showValues = StockToolRules.CanSeeValues(context);
        var itemQuery = StockToolRules.StringInput(input, "itemQuery");
        var terms = AssistantSearch.Terms(itemQuery);

        // The take of 25 must match the count in Description. includeValue follows the same check
        // that later decides whether the value fields are sent.
        var page = await _stock.GetStockAtLocationsAsync(orgId, locationIds, terms, take: StockToolRules.MaxRows, includeValue: showValues, ct);
        if (page.TotalItems == 0)
        {
            // The "or its sub-locations" suffix appears only when more than one location id was
            // searched, so a childless location reads as just its own name.
            return string.IsNullOrWhiteSpace(itemQuery)
                ? $"No stock at {location.Name}{(locationIds.Count > 1 ? " or its sub-locations" : string.Empty)}."
                : $"No items matching '{itemQuery.Trim()}' at {location.Name}{(locationIds.Count > 1 ? " or its sub-locations" : string.Empty)}.";
        }

        // Costs are fetched only for the templates on this page; a template missing from the
        // result gets a null unitCost.
        var costs = await _stock.GetTemplateUnitCostsAsync(orgId, page.Rows.Select(r => r.TemplateId).ToList(), ct);
        var rows = page.Rows.Select(r =>
        {
            var row = new Dictionary<string, object?>
            {
                ["itemId"] = r.TemplateId,
                ["name"] = r.Name,
                ["onHand"] = StockToolRules.Qty(r.OnHand),
                ["unitCost"] = StockToolRules.Round(costs.TryGetValue(r.TemplateId, out var c) ? c : (decimal?)null)
            };
            // The value key is added only when showValues is true, matching the includeValue flag
            // sent to the query.
            if (showValues) row["value"] = StockToolRules.Round(r.Value);
            return row;
        }).ToList();

        var data = new Dictionary<string, object?>
        {
            ["location"] = new { id = location.Id, name = location.Name, sublocationsIncluded = locationIds.Count - 1 },
            ["totalItems"] = page.TotalItems,
            ["totalUnits"] = StockToolRules.Qty(page.TotalUnits),
            ["items"] = rows
        };

        // The order text is also quoted inside the truncation note below, so both always agree.
        data["order"] = showValues ? "stock value, highest first" : "units on hand, most first";
        // With 40 matching items and 25 rows returned, moreItems is 15 and the note says the
        // totals still cover all 40.
        if (page.TotalItems > page.Rows.Count)
        {
            var hidden = page.TotalItems - page.Rows.Count;
            data["moreItems"] = hidden;
            data["note"] = $"items lists {page.Rows.Count} of {page.TotalItems} items ({data["order"]}); the other {hidden} " +
                $"are not in this result (call again with {(string.IsNullOrWhiteSpace(itemQuery) ? "an" : "a narrower")} itemQuery to see specific ones). " +
                $"Totals cover all {page.TotalItems}. Only mention items you show the user.";
        }

        // A null TotalValue is passed on as 0m, together with the units that have no cost.
        GetItemStockTool.AddValues(data, showValues, page.TotalValue ?? 0m, page.UnitsWithoutCost);
        return ToolSchema.Json(data);
    }
}
