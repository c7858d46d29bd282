/*
 * Exposes an item's physical units to MCP clients as a read tool and a write tool, both limited to
 * the caller's organization through `Scoped`. `ListItemUnits` checks the item exists, narrows the
 * shared `Scoped` query and hands it to `McpPaging` with `Map` as the projection.
 * `SetItemUnitProperty` delegates the write to `IItemEditService` and turns failures into
 * `McpException` messages. It then re-reads the unit through the same `Scoped` query, so both
 * tools return the same shape.
 */
using System.ComponentModel;
using System.Linq.Expressions;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Items;
using Microsoft.EntityFrameworkCore;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Flex.Mcp.Tools;

/// <summary>
/// Inventory item units: each item's physical stock rows with their status (available, in transit, on a job site or in a
/// bundle), filterable by location, plus editing one unit's custom-field values - a unit's own overrides, not the item's template
/// or the bundles above it. Field values go through the same service the item and unit inventory pages drive, so authorization, type
/// checks, the recorded change and the recalculation of derived values behave exactly as in the app.
/// </summary>
[McpServerToolType]
public sealed class ItemUnitTools(ApplicationDbContext db, IMcpCallerContext caller, IItemEditService itemEdit)
{
    [McpServerTool(Name = "list_item_units", ReadOnly = true, OpenWorld = false)]
    [Description(
        "List an item's inventory units (physical stock rows), one page at a time: id, status (Available, InTransit, AtJobSite, " +
        "InBundle), location and each unit's own custom-field values (isCustomized = set on the unit, no longer following the " +
        "item). Requires ViewInventory.")]
    public async Task<McpPage<McpItemUnit>> ListItemUnits(
        [Description("Item id from list_items.")] int itemId,
        [Description("Optional: only units held at this location id.")] int? locationId = null,
        [Description("Optional cursor: the nextCursor from the previous page. Omit for the first page.")] string? after = null,
        [Description("Optional page size, 1-200 (default 50).")] int? limit = null,
        CancellationToken ct = default)
    {
        // The permission check comes before any database access, so a caller without
        // `ViewInventory` learns nothing about which item ids exist.
        caller.RequirePermission("ViewInventory");
        // Without this check, an unknown, deleted or draft item would come back as an empty page
        // instead of an error.
        if (!await ItemExistsAsync(itemId, ct)) throw new McpException("The requested item does not exist.");

        var query = Scoped(itemId);
        // The `is { } location` pattern adds the filter only when a location id was passed;
        // without one, units at every location are listed.
        if (locationId is { } location) query = query.Where(i => i.LocationId == location);
        // Pages are keyed on `SyncId`, so the `after` cursor continues from a unit's `SyncId`, not
        // its numeric `Id`.
        return await McpPaging.PageAsync(query, after, limit, i => i.SyncId, Map, ct);
    }

    [McpServerTool(Name = "set_item_unit_property", ReadOnly = false, OpenWorld = false)]
    [Description(
        "Set one custom-field value on ONE inventory unit (as on the unit's Inventory edit page): the unit's copy becomes " +
        "customized and stops following the item; the unit's calculated values that read it are recomputed. To change the item " +
        "and all its uncustomized units use set_item_property instead. Requires ManageInventory. The value must fit the " +
        "property's type (Number \"12.5\", Boolean \"true\"/\"false\", Date yyyy-MM-dd, Dropdown one option, MultiSelect " +
        "comma-separated options; \"\" clears). Calculated values and Cost / Unit Price are refused. Returns the unit.")]
    public async Task<McpItemUnit> SetItemUnitProperty(
        [Description("Item id from list_items.")] int itemId,
        [Description("Unit id from list_item_units.")] int unitId,
        [Description("Property name as list_item_units shows it (case-insensitive).")] string propertyName,
        [Description("New value in the property's format; \"\" clears it.")] string? value,
        CancellationToken ct = default)
    {
        caller.RequirePermission("ManageInventory");
        // The actor is resolved only after the permission check, so a caller without
        // `ManageInventory` is refused before this lookup.
        var actor = await caller.RequireActorAsync(ct);
        // The length cap runs before the service call, so a 4001-character value is refused
        // without touching the database.
        if (value is { Length: > 4000 }) throw new McpException("Values are at most 4000 characters.");

        var result = await itemEdit.SetUnitPropertyValueAsync(
            new SetUnitPropertyValueRequest { ItemTemplateId = itemId, UnitId = unitId, PropertyName = propertyName ?? string.Empty, Value = value },
            actor, ct);
        if (!result.Success)
        {
            // `NotFound` covers both a missing unit and a missing property; the service's message
            // text `"Property not found"` is the only thing that tells them apart here.
            var message = result.Status switch
            {
                TemplatePropertyWriteStatus.NotFound =>
                    result.Message == "Property not found" ? "The unit has no property with this name." : "The requested unit does not exist on this item.",
                _ => result.Message ?? "The value could not be changed.",
            };
            throw new McpException(message);
        }

        // The unit is re-read through `Scoped` rather than taken from the write result, so the
        // reply has the recomputed calculated values and the same filters as `list_item_units`.
        var unit = await Scoped(itemId).FirstOrDefaultAsync(i => i.Id == unitId, ct);
        return Map(unit ?? throw new McpException("The unit could not be read back after the write."));
    }

    private Task<bool> ItemExistsAsync(int itemId, CancellationToken ct)
    {
        var organizationId = caller.OrganizationId;
        // The same deleted and draft exclusions apply here as the existence rule that
        // `ListItemUnits` reports to the caller.
        return db.ItemTemplates.AsNoTracking().AnyAsync(t => t.Id == itemId && t.OrganizationId == organizationId && !t.IsDeleted && !t.IsDraft, ct);
    }

    private IQueryable<Item> Scoped(int itemId)
    {
        var organizationId = caller.OrganizationId;
        // `Map` needs both includes: `Location.LocationType` to detect a job site, and
        // `Properties.Calculations` to set `IsCalculated`.
        return db.Items.AsNoTracking()
            .Include(i => i.Location).ThenInclude(l => l!.LocationType)
            .Include(i => i.Properties!).ThenInclude(p => p.Calculations)
            .Where(i => i.TemplateId == itemId && i.OrganizationId == organizationId && !i.IsDeleted);
    }

    /// <summary>
    /// Status is chosen in order: in transit wins over a job site, which wins over a bundle. A unit
    /// in transit that also has a bundle id reports "InTransit". Properties with an empty name are
    /// dropped, and the rest are sorted case-insensitively by name, then by id, so two properties
    /// named "Color" and "color" keep a stable order.
    /// </summary>
    private static McpItemUnit Map(Item i) => new(
        i.Id, i.Name,
        i.IsInTransit ? "InTransit" : i.Location?.LocationType?.IsJobSite == true ? "AtJobSite" : i.BundleId is not null ? "InBundle" : "Available",
        i.LocationId, i.Location?.Name, i.CreatedAt, i.UpdatedAt,
        (i.Properties ?? [])
            .Where(p => !string.IsNullOrEmpty(p.PropertyName))
            .OrderBy(p => p.PropertyName, StringComparer.OrdinalIgnoreCase).ThenBy(p => p.Id)
            .Select(p => new McpItemUnitProperty(
                p.Id, p.PropertyName, p.PropertyValue ?? string.Empty, p.DataType.ToString(),
                IsCalculated: p.Calculations is { Count: > 0 },
                IsCustomized: p.IsOverwritten, IsPricing: TemplatePropertyRules.IsPricing(p.PropertyName)))
            .ToList());
}
