/*
 * Exposes an item's custom fields as MCP tools for listing, setting, reverting, adding, updating
 * and deleting them. Each tool checks the caller's permission, resolves the acting user, and hands
 * the change to the item-edit or template service. Write results pass through ResultAsync, which
 * turns a failed result into an McpException or re-reads the item. ReadAsync is the single read
 * path and returns null when the item is outside the caller's organization, deleted or a draft.
 * Only DeleteItemProperty queries the database before writing, because the permission it needs
 * depends on the property it finds.
 */
using System.ComponentModel;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Items;
using Microsoft.EntityFrameworkCore;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Flex.Mcp.Tools;

/// <summary>
/// Item-level custom fields - read and written with the same services the Items page uses.
/// </summary>
[McpServerToolType]
public sealed class ItemPropertyTools
{
    /// <summary>
    /// Injected per instance; ReadAsync and the pre-delete lookup use the context with no-tracking
    /// queries only, and every change goes through the two services.
    /// </summary>
    private readonly ApplicationDbContext _db;
    private readonly IMcpCallerContext _caller;
    private readonly IItemEditService _itemEdit;
    private readonly IItemTemplateService _templates;

    public ItemPropertyTools(
        ApplicationDbContext db,
        IMcpCallerContext caller,
        IItemEditService itemEdit,
        IItemTemplateService templates)
    {
        _db = db;
        _caller = caller;
        _itemEdit = itemEdit;
        _templates = templates;
    }

    // ---- 1. list ----

    [McpServerTool(Name = "get_item_properties", ReadOnly = true, OpenWorld = false), Description(
        "List an item's custom fields (properties): id, name, current value, dataType (Text, " +
        "Number, Date, Boolean, Dropdown, MultiSelect), options, and flags - isCalculated " +
        "(value comes from a formula, read-only), isItemLevel (added to this item only), " +
        "isCustomized (a template-builder value overridden on this item), isPricing " +
        "(Cost / Unit Price, changed with update_item). Requires ViewInventory.")]
    public async Task<McpItemProperties> GetItemProperties(
        [Description("Item id from list_items.")] int itemId,
        CancellationToken ct = default)
    {
        // A null from ReadAsync covers a missing, deleted, draft or other-organization item alike,
        // so all of them surface as the same not-found message; 0 is passed as the propagated
        // count because nothing was written.
        _caller.RequirePermission("ViewInventory");
        return await ReadAsync(itemId, 0, ct) ?? throw new McpException("The requested item does not exist.");
    }

    // ---- 2. set one / set many ----

    [McpServerTool(Name = "set_item_property", ReadOnly = false, OpenWorld = false), Description(
        "Set one custom-field value of an item, by property name. Requires ManageInventory. " +
        "Same as editing the value in the Items page's item modal: a template-builder property " +
        "becomes Customized, and the value flows to every inventory unit whose copy was not " +
        "individually customized; calculated values that read it are recomputed (on the item " +
        "and its units). The value must fit the property's type: Number as a decimal like " +
        "\"12.5\", Boolean \"true\"/\"false\", Date yyyy-MM-dd, Dropdown one of its options, " +
        "MultiSelect comma-separated options; \"\" clears. Calculated and pricing " +
        "(Cost / Unit Price) properties are refused. Returns the item's properties as " +
        "get_item_properties does.")]
    public Task<McpItemProperties> SetItemProperty(
        [Description("Item id from list_items.")] int itemId,
        [Description("Property name as get_item_properties shows it (case-insensitive).")] string propertyName,
        [Description("New value in the property's format; \"\" clears it.")] string value,
        CancellationToken ct = default)
        => SetItemProperties(itemId, new Dictionary<string, string> { [propertyName ?? string.Empty] = value }, ct);

    /// <summary>
    /// SetItemProperty routes here with a one-entry dictionary, so both tools share the permission
    /// check, the count limits and the error mapping; a null property name arrives as an empty key.
    /// </summary>
    [McpServerTool(Name = "set_item_properties", ReadOnly = false, OpenWorld = false), Description(
        "Set several custom-field values of one item at once, all or nothing (one refused value " +
        "changes nothing). Requires ManageInventory. Same rules as set_item_property. Returns " +
        "the item's properties as get_item_properties does.")]
    public async Task<McpItemProperties> SetItemProperties(
        [Description("Item id from list_items.")] int itemId,
        [Description(
            "Object mapping property name (case-insensitive) to new value, e.g. " +
            "{\"Color\": \"Red\", \"Length\": \"12\"}. 1-100 entries.")]
        Dictionary<string, string> values,
        CancellationToken ct = default)
    {
        // The permission is checked before the actor is resolved, so a caller without
        // ManageInventory fails without a user lookup.
        _caller.RequirePermission("ManageInventory");
        var user = await _caller.RequireActorAsync(ct);

        // Counts are validated before the service is called; for example 101 entries are refused
        // outright and nothing is sent.
        if (values is null || values.Count == 0)
            throw new McpException("Pass at least one property value.");
        if (values.Count > 100)
            throw new McpException("At most 100 values per call.");

        // The request receives a fresh dictionary copy built with the default key comparer, and
        // the item id is passed as the template id because an item here is an ItemTemplate row.
        var result = await _itemEdit.SetTemplatePropertyValuesAsync(
            new SetTemplatePropertyValuesRequest
            {
                ItemTemplateId = itemId,
                Values = values.ToDictionary(kv => kv.Key, kv => kv.Value),
            },
            user, ct);

        // On success the returned properties carry the service's Propagated count, which is the
        // number reported back to the caller.
        return await ResultAsync(itemId, result, ct);
    }

    // ---- 3. revert ----

    [McpServerTool(Name = "revert_item_property", ReadOnly = false, OpenWorld = false), Description(
        "Revert a Customized template-builder property of an item to its Item Template default " +
        "(or first option), so it follows the template again; the value flows to inventory like " +
        "an edit. Requires ManageInventory. Refused for item-level properties and items not " +
        "assigned to an Item Template. Returns the item's properties.")]
    public async Task<McpItemProperties> RevertItemProperty(
        [Description("Item id from list_items.")] int itemId,
        [Description("Property id from get_item_properties.")] int propertyId,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageInventory");
        var user = await _caller.RequireActorAsync(ct);

        // Whether the property is customized and whether the item has a template is decided by the
        // service; its failure status and message are mapped in ResultAsync.
        var result = await _itemEdit.RevertTemplatePropertyAsync(
            new RevertTemplatePropertyRequest { PropertyId = propertyId, ItemTemplateId = itemId },
            user, ct);

        return await ResultAsync(itemId, result, ct);
    }

    // ---- 4. add ----

    [McpServerTool(Name = "add_item_property", ReadOnly = false, OpenWorld = false), Description(
        "Add an item-level custom field to one item (the Items page's 'add property'): it " +
        "belongs to this item only and is also added, with the same value, to the item's " +
        "existing inventory units. Requires ManageInventory. Name 1-100 characters, unique on " +
        "the item; Cost and Unit Price are reserved. List types (Dropdown, MultiSelect) start " +
        "without options - set them with update_item_property. Returns the item's properties.")]
    public async Task<McpItemProperties> AddItemProperty(
        [Description("Item id from list_items.")] int itemId,
        [Description("Property name, 1-100 characters.")] string name,
        [Description("Optional data type: Text (default), Number, Date, Boolean, Dropdown or MultiSelect.")]
        string? dataType = null,
        [Description("Optional starting value in the type's format.")] string? value = null,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageInventory");
        // With no dataType, ParseDataType returns null and GetValueOrDefault turns that into the
        // enum's zero value; an unknown name throws here, before the actor is resolved.
        var type = ParseDataType(dataType).GetValueOrDefault();
        var user = await _caller.RequireActorAsync(ct);

        var result = await _itemEdit.AddItemLevelPropertyAsync(
            new AddItemLevelPropertyRequest
            {
                ItemTemplateId = itemId,
                Name = name,
                Value = value,
                DataType = type,
                Strict = true,
            },
            user, ct);

        return await ResultAsync(itemId, result, ct);
    }

    // ---- 5. update ----

    [McpServerTool(Name = "update_item_property", ReadOnly = false, OpenWorld = false), Description(
        "Change a custom field's name, data type or options (the Item Templates page). " +
        "Requires ManageTemplates. Only the arguments you pass change, all in one save. " +
        "Changing dataType clears the value unless the new type is Text, drops options unless " +
        "it is Dropdown / MultiSelect, and is refused while the property has an enabled " +
        "calculation. Options are only for Dropdown / MultiSelect (no commas, no duplicates; " +
        "an empty list clears). Cost and Unit Price cannot be changed. Returns the item's " +
        "properties.")]
    public async Task<McpItemProperties> UpdateItemProperty(
        [Description("Item id from list_items.")] int itemId,
        [Description("Property id from get_item_properties.")] int propertyId,
        [Description("Optional new name, 1-100 characters.")] string? name = null,
        [Description("Optional new data type: Text, Number, Date, Boolean, Dropdown or MultiSelect.")]
        string? dataType = null,
        [Description("Optional full replacement option list for Dropdown / MultiSelect.")]
        List<string>? options = null,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageTemplates");
        // Unlike the add tool, a missing dataType stays null here, which the request reads as
        // leave the type unchanged.
        var type = ParseDataType(dataType);
        var user = await _caller.RequireActorAsync(ct);

        // All three optional arguments absent would be an empty update, so it is refused; an empty
        // options list is not null and therefore counts as a change.
        if (name is null && type is null && options is null)
            throw new McpException("Pass at least one of name, dataType or options.");

        var result = await _templates.UpdatePropertyDefinitionAsync(
            new UpdateTemplatePropertyDefinitionRequest
            {
                ItemTemplateId = itemId,
                PropertyId = propertyId,
                NewName = name,
                NewDataType = type,
                NewOptions = options,
            },
            user, ct);

        return await ResultAsync(itemId, result, ct);
    }

    // ---- 6. delete ----

    [McpServerTool(Name = "delete_item_property", ReadOnly = false, Destructive = true, OpenWorld = false), Description(
        "Delete a custom field from an item. An item-level property (isItemLevel) needs " +
        "ManageInventory and its uncustomized copies on inventory units go with it; any other " +
        "property needs ManageTemplates and the units keep their copies (as on the Item " +
        "Templates page). Refused for Cost / Unit Price and for a property another property's " +
        "calculation references. Returns the item's remaining properties.")]
    public async Task<McpItemProperties> DeleteItemProperty(
        [Description("Item id from list_items.")] int itemId,
        [Description("Property id from get_item_properties.")] int propertyId,
        CancellationToken ct = default)
    {
        // Either permission may apply; the target's locality decides which is required.
        if (!_caller.HasPermission("ManageInventory") &&
            !_caller.HasPermission("ManageTemplates"))
        {
            // Holding neither permission can never pass the locality check below, so the caller is
            // refused before any database query.
            throw new McpException(
                "Deleting a property requires ManageInventory (item-level) or ManageTemplates " +
                "(template properties).");
        }

        // The organization id is read from the caller so the lookup cannot match a property on
        // another organization's item.
        var organizationId = _caller.OrganizationId;

        // Locality first: the permission needed depends on it, and the actor is only resolved
        // once that is settled. Scoped to the item's own organization.
        var target = await _db.ItemTemplateProperties
            .AsNoTracking()
            .Where(p => p.Id == propertyId
                     && p.ItemTemplateId == itemId
                     && p.ItemTemplate.OrganizationId == organizationId
                     && !p.ItemTemplate.IsDeleted
                     && !p.ItemTemplate.IsDraft)
            .Select(p => new { p.PropertyName, p.IsLocalProperty })
            .FirstOrDefaultAsync(ct);

        if (target is null)
            throw new McpException("The requested property does not exist.");

        // Pricing is checked before the locality permission, so Cost or Unit Price is refused with
        // this message whichever permission the caller holds.
        if (TemplatePropertyRules.IsPricing(target.PropertyName))
            throw new McpException("Cost and Unit Price are required properties and cannot be deleted.");

        // An item-level property (IsLocalProperty) needs ManageInventory, any other property needs
        // ManageTemplates; for example a ManageInventory-only caller deleting a template property
        // fails here.
        _caller.RequirePermission(target.IsLocalProperty
            ? "ManageInventory"
            : "ManageTemplates");

        var user = await _caller.RequireActorAsync(ct);

        if (target.IsLocalProperty)
        {
            // The item-level path returns a TemplatePropertyWriteResult, so it shares
            // ResultAsync's error mapping and propagated count.
            var deleted = await _itemEdit.DeleteItemLevelPropertyAsync(
                new DeleteItemLevelPropertyRequest
                {
                    PropertyId = propertyId,
                    ItemTemplateId = itemId,
                    RefuseIfReferenced = true,
                },
                user, ct);

            return await ResultAsync(itemId, deleted, ct);
        }

        // The template service returns a different result type with PropertyEditStatus, so its
        // statuses are mapped inline below instead of through ResultAsync.
        var result = await _templates.DeletePropertyAsync(
            propertyId, itemId, user, false, ct);

        // Only Conflict carries a usable message. Every other non-success status is reported as a
        // missing property.
        if (result.Status == PropertyEditStatus.Conflict)
            throw new McpException(result.Message ?? "The property cannot be deleted.");
        if (result.Status != PropertyEditStatus.Ok)
            throw new McpException("The requested property does not exist.");

        // This path has no propagated count, so 0 is reported.
        return await ReadAsync(itemId, 0, ct) ?? throw new McpException("The requested item does not exist.");
    }

    /// <summary>
    /// Converts an optional type name to the enum; null, empty or whitespace means no type was
    /// given and yields null rather than an error.
    /// </summary>
    internal static PropertyDataType? ParseDataType(string? dataType)
    {
        if (string.IsNullOrWhiteSpace(dataType))
            return null;

        // Input is trimmed first, and any string that parses as an integer is refused even if the
        // enum lookup accepts it; for example " Number " parses but "2" throws.
        if (!McpEnum.TryParseName<PropertyDataType>(dataType.Trim(), out var parsed)
            || int.TryParse(dataType.Trim(), out _))
        {
            throw new McpException(
                $"Unknown dataType '{dataType}'. Use Text, Number, Date, Boolean, Dropdown or MultiSelect.");
        }

        return parsed;
    }

    private async Task<McpItemProperties> ResultAsync(
        int itemId, TemplatePropertyWriteResult result, CancellationToken ct)
    {
        // Failure messages: a NotFound whose message is exactly "Item not found" becomes the item
        // message, any other NotFound becomes the property message, and other statuses pass the
        // service message through or fall back to a generic one.
        if (!result.Success)
        {
            var message = result.Status != TemplatePropertyWriteStatus.NotFound
                ? result.Message ?? "The property could not be changed."
                : result.Message == "Item not found"
                    ? "The requested item does not exist."
                    : "The requested property does not exist.";

            throw new McpException(message);
        }

        // A successful write whose item then no longer reads back as live is still reported as a
        // missing item.
        return await ReadAsync(itemId, result.Propagated, ct)
            ?? throw new McpException("The requested item does not exist.");
    }

    private async Task<McpItemProperties?> ReadAsync(int itemId, int propagated, CancellationToken ct)
    {
        var organizationId = _caller.OrganizationId;

        // The existence check carries the organization, deleted and draft filters; the property
        // query below filters only by item id, so it must run after this check.
        var exists = await _db.ItemTemplates
            .AsNoTracking()
            .AnyAsync(t => t.Id == itemId
                        && t.OrganizationId == organizationId
                        && !t.IsDeleted
                        && !t.IsDraft,
                ct);

        if (!exists)
            return null;

        // One query projects each property with its first calculation expression; calculations are
        // ordered enabled first, then by ascending Priority, so with an enabled one at priority 5
        // and a disabled one at priority 1 the enabled one's expression is shown.
        var properties = await _db.ItemTemplateProperties
            .AsNoTracking()
            .Where(p => p.ItemTemplateId == itemId)
            .Select(p => new
            {
                p.Id,
                p.PropertyName,
                p.PropertyValue,
                p.DataType,
                p.Options,
                p.IsLocalProperty,
                p.IsOverwritten,
                Calculation = p.Calculations
                    .OrderByDescending(c => c.IsEnabled)
                    .ThenBy(c => c.Priority)
                    .Select(c => c.Expression)
                    .FirstOrDefault(),
                IsCalculated = p.Calculations.Any(),
            })
            .ToListAsync(ct);

        // Properties with a null or empty name are left out; the rest are sorted by name ignoring
        // case, with the id breaking ties, for example "color" before "Length", and two properties
        // both named "Size" by ascending id.
        var mapped = properties
            .Where(p => !string.IsNullOrEmpty(p.PropertyName))
            .OrderBy(p => p.PropertyName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.Id)
            .Select(p => new McpItemProperty(
                p.Id,
                p.PropertyName,
                p.PropertyValue ?? string.Empty,
                p.DataType.ToString(),
                TemplatePropertyRules.HasOptions(p.DataType)
                    ? TemplatePropertyRules.ParseOptions(p.Options)
                    : new List<string>(),
                p.IsCalculated,
                p.IsCalculated ? p.Calculation : null,
                p.IsLocalProperty,
                p.IsOverwritten,
                TemplatePropertyRules.IsPricing(p.PropertyName)))
            .ToList();

        // The item id and propagated count are echoed back alongside the mapped list so callers
        // get the full property set after every write.
        return new McpItemProperties(itemId, mapped, propagated);
    }
}
