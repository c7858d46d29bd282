/*
 * Answers the assistant's location search by querying the caller's organization's locations that
 * are not deleted and not job sites. Each search term narrows the query further, and a count of
 * all matches is taken first. Then the first 15 by name are read and shaped into JSON. A caller
 * without inventory permission gets a plain refusal message instead.
 */
using System.Text.Json;
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services.Assistant.Tools;

/// <summary>The organization's stock locations (warehouse / truck / shelf / bin) minus
/// job sites.</summary>
public sealed class FindLocationsTool : IAssistantTool
{
    /// <summary>
    /// Row cap. The Description and the schema text both state 15, so change all three together.
    /// </summary>
    private const int Shown = 15;

    public string Name => "find_locations";

    public string Description =>
        "Search the organization's stock locations (warehouses, shelves, bins, trucks/vans) by " +
        "name or address keywords; leave the query empty to list them. Job sites are excluded. " +
        "Returns up to 15 with location id, name, parent location and whether it is a vehicle, " +
        "plus the total. Use the location id with list_stock_at_location.";

    public bool IsWrite => false;

    public JsonElement InputSchema { get; } = ToolSchema.Parse("""
        {
          "type": "object",
          "properties": {
            "query": {
              "type": "string",
              "description": "Location name or address keywords, e.g. 'van 2' or 'main warehouse'. Empty lists the first 15 by name."
            }
          }
        }
        """);

    public async Task<string> ExecuteAsync(
        JsonElement input, AssistantToolContext context, CancellationToken ct = default)
    {
        // The permission check runs before any database work, so a refused caller triggers no
        // query.
        if (!context.HasPermission("ViewInventory"))
            return "You do not have permission to view inventory.";

        // Always scoped to the org. Every keyword must match the name or the address.
        var orgId = context.OrganizationId;
        var locations = context.Db.Locations.AsNoTracking().Where(l =>
                l.OrganizationId == orgId
                && !l.IsDeleted
                && !l.LocationType.IsJobSite);                 // job sites excluded

        // Each term from AssistantSearch.Terms adds its own Where, so every term must match. One
        // term may hit the name while another hits the address.
        foreach (var keyword in AssistantSearch.Terms(StockToolRules.StringInput(input, "query")))
            locations = locations.Where(l =>
                l.Name.ToLower().Contains(keyword)
                || (l.Address != null && l.Address.ToLower().Contains(keyword)));

        // Counted before Take, so total covers every match rather than only the rows returned.
        var total = await locations.CountAsync(ct);
        if (total == 0)
            return "No matching stock locations. Try a shorter word, or leave the query empty to list them.";

        // The first Select is read from the database. The second runs in memory after ToListAsync,
        // turning a default Status into null and any other Status into its name.
        var rows = (await locations
            .OrderBy(l => l.Name)
            .Take(Shown)
            .Select(l => new
            {
                l.Id,
                l.Name,
                Parent = l.ParentLocation != null ? l.ParentLocation.Name : null,
                l.LocationType.IsTransportVehicle,
                l.Status,
            })
            .ToListAsync(ct))
            .Select(l => new
            {
                id = l.Id,
                name = l.Name,
                parent = l.Parent,
                isTransportVehicle = l.IsTransportVehicle,
                status = l.Status == default ? null : l.Status.ToString(),
            })
            .ToList();

        // For example, with 40 matches the result reports total 40 and shown 15.
        return ToolSchema.Json(new { total, shown = rows.Count, locations = rows });
    }
}
