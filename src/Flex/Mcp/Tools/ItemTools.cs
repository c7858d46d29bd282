/*
 * Exposes the item catalog and its stock as MCP server tools. Every public tool first checks a
 * permission on the caller context, then either reads through the shared helpers or hands the
 * write to the catalog or adjustment service. A failed service outcome becomes an McpException; a
 * successful write re-reads the item so the reply matches what get_item or the stock helpers would
 * show. All item reads go through Scoped, which limits rows to the caller's organization and
 * excludes deleted and draft templates. On-hand counts come from OnHandAsync, and prices come from
 * the free-text 'Unit Price' and 'Cost' properties parsed by PropertyDecimal.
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
/// Catalog tools: what exists (templates), what it is worth, and what is on the shelf
/// (per-unit inventory rows summed into a count).
/// </summary>
[McpServerToolType]
public sealed class ItemTools
{
    /// <summary>
    /// Items carry pricing as item properties with these exact names. No property, or a
    /// non-numeric value, reads as null.
    /// </summary>
    private const string UnitPriceProperty = "Unit Price";

    /// <summary>
    /// Like UnitPriceProperty, matched by exact, case-sensitive name in PropertyDecimal when ToItem
    /// builds the Cost field.
    /// </summary>
    private const string CostProperty = "Cost";

    /// <summary>
    /// Sent whenever a service reports SaveFailed, in place of the service's own message, so
    /// callers see one fixed text for server-side save errors.
    /// </summary>
    private const string ServerErrorText =
        "The operation could not be completed due to a server error. Try again; if it persists, " +
        "contact support.";

    /// <summary>
    /// Queried directly only for reads: templates, units, price tiers and vendor links. Writes go
    /// through the injected services.
    /// </summary>
    private readonly ApplicationDbContext _db;
    /// <summary>
    /// Supplies the organization id, permission checks, the acting user and the audit-note wrapping
    /// used by every tool.
    /// </summary>
    private readonly IMcpCallerContext _caller;
    private readonly IInventoryStockService _stock;
    private readonly ISubUnitStockService _subUnits;
    private readonly IInventoryAdjustmentService _adjustments;
    private readonly IItemCatalogService _catalog;

    public ItemTools(
        ApplicationDbContext db,
        IMcpCallerContext caller,
        IInventoryStockService stock,
        ISubUnitStockService subUnits,
        IInventoryAdjustmentService adjustments,
        IItemCatalogService catalog)
    {
        // The dependencies are only stored here; no work happens until a tool method runs.
        _db = db;
        _caller = caller;
        _stock = stock;
        _subUnits = subUnits;
        _adjustments = adjustments;
        _catalog = catalog;
    }

    [McpServerTool(Name = "create_item", ReadOnly = false, OpenWorld = false), Description(
        "Create a catalog item (template) with an optional starting selling price and cost. Requires " +
        "ManageInventory; passing a description additionally requires ManageTemplates (in the app the " +
        "description is edited only on the Item Templates page). Same as adding an item in the app: the " +
        "item gets the organization's default 'No Category' when none is given, its Cost and Unit Price " +
        "properties are created (0 when not supplied), and the category's properties are copied onto it. " +
        "An active item with the same name is refused. Creates no stock - use adjust_stock afterwards. " +
        "Attributed to the API key's creator. Returns the item exactly as get_item does.")]
    public async Task<McpItemDetail> CreateItem(
        [Description("Display name, 1-100 characters; must not match an active item's name.")] string name,
        [Description("Optional description. Requires the ManageTemplates permission as well; omit it when the key holds only ManageInventory.")] string? description = null,
        [Description("Optional category id (from list_items' categoryId); omit for the organization's default 'No Category'.")] int? categoryId = null,
        [Description("Optional starting selling price, 0 or more (stored to 2 decimals as the 'Unit Price' property).")] decimal? unitPrice = null,
        [Description("Optional starting purchase cost, 0 or more (stored to 2 decimals as the 'Cost' property).")] decimal? cost = null,
        CancellationToken ct = default)
    {
        // Permission checks come before the actor lookup and the service call, so a key without
        // the right permissions never reaches the catalog service.
        _caller.RequirePermission("ManageInventory");
        RequireManageTemplatesForDescription(description);

        // The actor is the identity the write is attributed to; it is passed through to the
        // catalog service unchanged.
        var actor = await _caller.RequireActorAsync(ct);
        var result = await _catalog.CreateAsync(new CreateCatalogItemRequest
        {
            Name = name,
            Description = description,
            CategoryId = categoryId,
            UnitPrice = unitPrice,
            Cost = cost,
        }, actor, ct);

        // Any outcome other than Success throws here, so the re-read below only runs after a
        // successful save.
        ThrowUnlessSuccess(result);
        // Re-reading through DetailAsync returns the same shape as get_item. It also applies the
        // Scoped filter, so the new item must be visible in the caller's organization.
        return await DetailAsync(result.TemplateId, ct);
    }

    [McpServerTool(Name = "update_item", ReadOnly = false, OpenWorld = false), Description(
        "Change an item's name, description, category, selling price, cost, preferred vendor or vendor " +
        "part number. Requires ManageInventory; passing description (including \"\" to clear it), " +
        "preferredVendorId or vendorPartNumber additionally requires ManageTemplates, because in the app " +
        "those are edited only on the Item Templates page. The preferred vendor must be an active vendor " +
        "(list_vendors); pass preferredVendorId 0 to remove it - it is the vendor list_low_stock suggests. " +
        "Only the " +
        "arguments you pass change; the rest are left alone (pass description as \"\" or whitespace to " +
        "clear it). Same rules as the Items page: " +
        "renaming also renames every inventory unit of the item; a new price/cost is written to the item " +
        "and its future stock only - existing units keep their own pricing; changing the category copies " +
        "that category's properties onto the item. A rename to an active item's name is refused. Fires the " +
        "item.updated webhook. Attributed to the API key's creator. Returns the updated item as get_item " +
        "does.")]
    public async Task<McpItemDetail> UpdateItem(
        [Description("Item id from list_items.")] int itemId,
        [Description("New name, 1-100 characters; omit to keep.")] string? name = null,
        [Description("New description; omit to keep, pass \"\" (or whitespace) to clear. Requires the ManageTemplates permission as well.")] string? description = null,
        [Description("New category id; omit to keep.")] int? categoryId = null,
        [Description("New selling price, 0 or more; omit to keep.")] decimal? unitPrice = null,
        [Description("New purchase cost, 0 or more; omit to keep.")] decimal? cost = null,
        [Description("New preferred vendor id from list_vendors (an active vendor); omit to keep, 0 to remove. Requires the ManageTemplates permission as well.")] int? preferredVendorId = null,
        [Description("New vendor part number, max 100 characters; omit to keep, pass \"\" to clear. Requires the ManageTemplates permission as well.")] string? vendorPartNumber = null,
        CancellationToken ct = default)
    {
        // ManageInventory is needed for any update; the checks below add ManageTemplates for the
        // fields the app edits only on the Item Templates page.
        _caller.RequirePermission("ManageInventory");
        RequireManageTemplatesForDescription(description);
        // HasValue is true even for 0, so removing the preferred vendor also needs
        // ManageTemplates. Likewise a vendorPartNumber of "" (a clear) counts as setting it.
        if ((preferredVendorId.HasValue || vendorPartNumber is not null)
            && !_caller.HasPermission("ManageTemplates"))
        {
            throw new McpException(
                "Setting an item's preferred vendor or vendor part number requires the ManageTemplates " +
                "permission (in the app they are edited on the Item Templates page). The other fields " +
                "need only ManageInventory: omit them, or grant ManageTemplates to this key.");
        }
        // A null preferredVendorId does not match "is < 0", so only a supplied negative id is
        // refused here.
        if (preferredVendorId is < 0)
        {
            throw new McpException("preferredVendorId must be a vendor id, or 0 to remove the preferred vendor.");
        }

        var actor = await _caller.RequireActorAsync(ct);

        // This all-null check runs after the actor lookup, so a call with no fields still resolves
        // the actor before it is refused.
        if (name is null && description is null && categoryId is null && unitPrice is null && cost is null
            && preferredVendorId is null && vendorPartNumber is null)
        {
            throw new McpException("Pass at least one field to change.");
        }

        // Only an exactly empty description becomes ClearDescription with a null Description. Any
        // other string, whitespace included, is passed as Description for the catalog service to
        // handle.
        var result = await _catalog.UpdateAsync(itemId, new UpdateCatalogItemRequest
        {
            Name = name,
            Description = description == string.Empty ? null : description,
            ClearDescription = description == string.Empty,
            CategoryId = categoryId,
            UnitPrice = unitPrice,
            Cost = cost,
            PreferredVendorId = preferredVendorId is > 0 ? preferredVendorId : null,
            ClearPreferredVendor = preferredVendorId == 0,
            VendorPartNumber = vendorPartNumber,
        }, actor, ct);

        ThrowUnlessSuccess(result);
        // The re-read uses the id that was passed in, because an update keeps the item's id.
        return await DetailAsync(itemId, ct);
    }

    /// <summary>
    /// Shared by create and update: passing any non-null description, "" included, needs
    /// ManageTemplates on top of ManageInventory.
    /// </summary>
    private void RequireManageTemplatesForDescription(string? description)
    {
        if (description is not null && !_caller.HasPermission("ManageTemplates"))
        {
            throw new McpException(
                "Setting or clearing an item's description requires the ManageTemplates permission " +
                "(in the app it is edited on the Item Templates page). The other fields need only " +
                "ManageInventory: omit description, or grant ManageTemplates to this key.");
        }
    }

    /// <summary>
    /// Turns a catalog write outcome into either a normal return or an McpException with a text
    /// suited to the caller.
    /// </summary>
    private static void ThrowUnlessSuccess(CatalogItemWriteResult result)
    {
        switch (result.Outcome)
        {
            case CatalogItemWriteOutcome.Success:
                return;

            // Gives the same wording as DetailAsync's not-found error, so a missing item reads the
            // same from every tool.
            case CatalogItemWriteOutcome.NotFound:
                throw new McpException("The requested item does not exist.");

            case CatalogItemWriteOutcome.SaveFailed:
                throw new McpException(ServerErrorText);

            // Validation errors are joined with spaces into one message. A ValidationFailed
            // outcome with an empty error list skips this case and falls to the default.
            case CatalogItemWriteOutcome.ValidationFailed when result.ValidationErrors.Count > 0:
                throw new McpException(string.Join(" ",
                    result.ValidationErrors.Select(static e => e.Message)));

            default:
                // Covers any other outcome, and validation without details. The service's Message
                // is used when present, else a generic sentence.
                throw new McpException(result.Message ?? "The item could not be saved.");
        }
    }

    [McpServerTool(Name = "list_items", ReadOnly = true, OpenWorld = false), Description(
        "List items (templates) with pricing and total on-hand. Requires ViewInventory. Draft and " +
        "deleted templates are excluded.")]
    public async Task<McpPage<McpItem>> ListItems(
        [Description("Optional case-insensitive match against name and description.")] string? search = null,
        [Description("Optional: only items in this category (primary or assigned).")] int? categoryId = null,
        [Description("Optional: only items created or updated at/after this ISO-8601 UTC instant.")] DateTime? updatedSince = null,
        [Description("Optional cursor: the nextCursor from the previous page. Omit for the first page.")] string? after = null,
        [Description("Optional page size, 1-200 (default 50).")] int? limit = null,
        CancellationToken ct = default)
    {
        // Read-only tools need only ViewInventory; write tools above need ManageInventory.
        _caller.RequirePermission("ViewInventory");

        IQueryable<ItemTemplate> query = Scoped();

        if (!string.IsNullOrWhiteSpace(search))
        {
            // The term and the columns are both lowercased for a case-insensitive match. The
            // Description null check keeps items without a description in play through their name.
            var term = search.Trim().ToLower();
            query = query.Where(t => t.Name.ToLower().Contains(term)
                || (t.Description != null && t.Description.ToLower().Contains(term)));
        }

        if (categoryId is > 0)
        {
            var cid = categoryId.Value;
            // Matches either the item's primary CategoryId or any category in its Categories
            // collection, so an item assigned to several categories appears under each.
            query = query.Where(t => t.CategoryId == cid || t.Categories.Any(c => c.Id == cid));
        }

        if (updatedSince is not null)
        {
            // Unspecified or local input is normalised to UTC before it is compared with the
            // stored timestamps.
            var since = ToUtc(updatedSince.Value);
            // An item never updated has a null UpdatedAt, so its CreatedAt is compared instead.
            query = query.Where(t => (t.UpdatedAt ?? t.CreatedAt) >= since);
        }

        // McpPaging applies the page-size rules, including the default when limit is null.
        var take = McpPaging.NormalizeLimit(limit);

        // Cursor by the Id the SyncId resolves to; filter before Take so hasMore is exact.
        // 'after' is scoped to the org/filter collection above.
        IQueryable<ItemTemplate> page = query;
        if (!string.IsNullOrWhiteSpace(after))
        {
            if (!Guid.TryParse(after.Trim(), out var afterSyncId))
            {
                throw new McpException("The 'after' cursor is not a valid SyncId.");
            }

            // The lookup runs on the filtered query, not the whole table, so a cursor item that no
            // longer matches the current filters is reported as not in this collection. The int?
            // cast makes a miss come back as null rather than 0.
            var afterId = await query.Where(t => t.SyncId == afterSyncId).Select(t => (int?)t.Id)
                .FirstOrDefaultAsync(ct);
            if (afterId is null)
            {
                throw new McpException("The 'after' cursor does not refer to an item in this collection.");
            }

            var afterIdValue = afterId.Value;
            page = page.Where(t => t.Id > afterIdValue);
        }

        // One row more than the page size is fetched. With take 50, a 51st row means another page
        // exists; it is dropped below and never returned.
        var rows = await page.OrderBy(t => t.Id).Take(take + 1).ToListAsync(ct);

        var hasMore = rows.Count > take;
        if (hasMore)
        {
            rows.RemoveAt(rows.Count - 1);
        }

        // On-hand counts for the whole page come from one call rather than one per item.
        var onHand = await OnHandAsync(rows.Select(t => t.Id).ToList(), ct);
        // Preferred vendors for the page are loaded in one batch keyed by SyncId; ToItem then
        // looks each item's vendor up in that map.
        var vendors = await ItemVendorLink.LoadAsync(_db, _caller.OrganizationId,
            rows.Select(static t => t.PreferredVendorSyncId), ct);
        var items = rows.Select(t => ToItem(t, onHand.GetValueOrDefault(t.Id), vendors)).ToList();

        // The cursor is the last returned row's SyncId, not its Id. The next call resolves it back
        // to an Id and continues with higher Ids.
        var nextCursor = hasMore && rows.Count > 0 ? rows[^1].SyncId.ToString() : null;
        return new McpPage<McpItem>(items, nextCursor);
    }

    [McpServerTool(Name = "get_item", ReadOnly = true, OpenWorld = false), Description(
        "Get one item with its properties, price tiers, barcodes and per-location stock. Requires " +
        "ViewInventory.")]
    public async Task<McpItemDetail> GetItem(
        [Description("Item id from list_items.")] int id,
        CancellationToken ct = default)
    {
        // Unlike the write tools, this call needs no actor; it only reads.
        _caller.RequirePermission("ViewInventory");
        return await DetailAsync(id, ct);
    }

    /// <summary>
    /// Builds the full item view that get_item, create_item and update_item all return. It throws
    /// if the id is not in the caller's scope.
    /// </summary>
    private async Task<McpItemDetail> DetailAsync(int id, CancellationToken ct)
    {
        // Barcodes are added to Scoped's Category and Properties includes. AsSplitQuery loads
        // these collections in separate SQL queries instead of one wide join.
        var template = await Scoped()
            .Include(t => t.Barcodes)
            .AsSplitQuery()
            .FirstOrDefaultAsync(t => t.Id == id, ct);

        if (template is null)
        {
            throw new McpException("The requested item does not exist.");
        }

        // The one-element list still goes through the full OnHandAsync path, so oversold and
        // parent-group rules apply to a single item too.
        var onHand = await OnHandAsync([template.Id], ct);
        var byLocation = await ByLocationAsync(template.Id, ct);

        // Soft-deleted tiers are left out, and tiers are ordered by MinQuantity from lowest to
        // highest.
        var tiers = await _db.Set<ItemTemplatePriceTier>()
            .Where(p => p.ItemTemplateId == template.Id && !p.IsDeleted)
            .OrderBy(p => p.MinQuantity)
            .Select(p => new McpItemPriceTier(p.MinQuantity, p.UnitPrice))
            .ToListAsync(ct);

        // Properties with no name are dropped. When a name repeats, only the first value is kept,
        // and a null value becomes an empty string.
        var properties = (template.Properties ?? [])
            .Where(p => !string.IsNullOrEmpty(p.PropertyName))
            .GroupBy(p => p.PropertyName!)
            .ToDictionary(g => g.Key, g => g.First().PropertyValue ?? string.Empty);

        // Soft-deleted barcodes are filtered here in memory because the Include loads all of them.
        // The barcode type enum is sent as its name.
        var barcodes = (template.Barcodes ?? [])
            .Where(b => !b.IsDeleted)
            .Select(b => new McpItemBarcode(b.BarcodeValue, b.Type.ToString(), b.IsPrimary))
            .ToList();

        var vendors = await ItemVendorLink.LoadAsync(_db, _caller.OrganizationId,
            [template.PreferredVendorSyncId], ct);

        // The on-hand figure appears twice: inside the summary item (where ToItem forces 0 for
        // misc items) and as the detail's own total, which is not forced.
        return new McpItemDetail(
            ToItem(template, onHand.GetValueOrDefault(template.Id), vendors),
            properties,
            tiers,
            barcodes,
            onHand.GetValueOrDefault(template.Id),
            byLocation,
            template.ParentTemplateId);
    }

    // ---------------------------------------------------------------------
    // Stock adjustments. The adjustment service picks the exact units on the server - the oldest
    // on the shelf for a removal - and voids removed units (soft delete, restorable, reason in their
    // history); nothing is hard-deleted here.
    // ---------------------------------------------------------------------

    [McpServerTool(Name = "adjust_stock", ReadOnly = false, OpenWorld = false), Description(
        "Add (positive delta) or remove (negative delta) whole units of an item at one stock location. " +
        "Requires ManageInventory. " +
        "Adding creates units exactly like 'Add inventory' in the app; removing writes off the oldest available " +
        "units (soft delete, restorable, reason kept in each unit's history) and never goes below zero - " +
        "asking for more than is on hand fails and changes nothing. Omit locationId for the organization's " +
        "'No Location' bucket. Job sites are refused; misc items, parent groups and sub-unit items hold no " +
        "stock. Returns the confirmation and the item's updated per-location stock.")]
    public async Task<McpStockChange> AdjustStock(
        [Description("Item id from list_items.")] int itemId,
        [Description("Whole units to add (positive) or remove (negative); never zero, at most 1000 per call.")] int delta,
        [Description("Stock location id from list_locations; omit for 'No Location'.")] int? locationId = null,
        [Description("Optional reason recorded in each unit's change history (e.g. 'Cycle count').")] string? reason = null,
        CancellationToken ct = default)
    {
        // The actor is resolved before delta is checked, so a zero delta still requires a known
        // actor before it is refused.
        _caller.RequirePermission("ManageInventory");
        var actor = await _caller.RequireActorAsync(ct);

        if (delta == 0)
        {
            throw new McpException("delta must be a non-zero whole number of units.");
        }

        // The sign of delta chooses between adding and removing. The reason goes through the
        // caller's AuditNote before the service records it.
        var result = await _adjustments.AdjustAsync(itemId, locationId, delta, _caller.AuditNote(reason), actor, ct);
        // The reply reports the size of the change, so a delta of -3 shows 3 units.
        return await FromStockChangeAsync(result, Math.Abs(delta), ct);
    }

    [McpServerTool(Name = "move_stock", ReadOnly = false, OpenWorld = false), Description(
        "Move whole units of an item from one stock location to another (the app's 'Quick move'). " +
        "Requires ManageInventory. " +
        "The oldest available units at the source move first; nothing is created or destroyed. Fewer " +
        "available units than requested fails and moves nothing. Omit toLocationId for the organization's " +
        "'No Location' bucket. Job sites are refused at either end - stock reaches a job site through a " +
        "job or a transfer. Returns the confirmation and the item's updated per-location stock.")]
    public async Task<McpStockChange> MoveStock(
        [Description("Item id from list_items.")] int itemId,
        [Description("Source location id from list_locations (or get_item's stockByLocation).")] int fromLocationId,
        [Description("Whole units to move, 1-1000 per call.")] int quantity,
        [Description("Destination location id from list_locations; omit for 'No Location'.")] int? toLocationId = null,
        [Description("Optional note recorded in each moved unit's change history.")] string? reason = null,
        CancellationToken ct = default)
    {
        // The same order as adjust_stock: permission, then actor, then argument checks.
        _caller.RequirePermission("ManageInventory");
        var actor = await _caller.RequireActorAsync(ct);

        // Only the sign is checked here; the per-call ceiling and location rules are left to
        // MoveAsync.
        if (quantity <= 0)
        {
            throw new McpException("quantity must be a positive whole number of units.");
        }

        var result = await _adjustments.MoveAsync(
            itemId, fromLocationId, toLocationId, quantity, _caller.AuditNote(reason), actor, ct);

        // quantity is already positive, so it is reported as the unit count without Math.Abs.
        return await FromStockChangeAsync(result, quantity, ct);
    }

    [McpServerTool(Name = "apply_stock_batch", ReadOnly = false, OpenWorld = false), Description(
        "Apply several stock adjustments and moves in one call, all or nothing (e.g. a whole cycle count, or " +
        "restocking every van). Requires ManageInventory. " +
        "Each operation is either action 'Adjust' (itemId, delta, optional locationId - same rules as " +
        "adjust_stock) or 'Move' (itemId, fromLocationId, quantity, optional toLocationId - same rules as " +
        "move_stock). Operations apply in order, so a later removal can use units an earlier one added. " +
        "Everything is checked before anything is written; if any operation fails, nothing changes and the " +
        "error names operations[i]. 1-100 operations, at most 1000 units in total. Returns one result per " +
        "operation with each item's stock after the batch.")]
    public async Task<McpStockBatchResult> ApplyStockBatch(
        [Description("The operations, applied in order. 1-100 entries.")] IReadOnlyList<McpStockBatchOperation> operations,
        CancellationToken ct = default)
    {
        // A single ManageInventory check covers every operation in the batch.
        _caller.RequirePermission("ManageInventory");
        var actor = await _caller.RequireActorAsync(ct);

        if (operations is null || operations.Count == 0)
        {
            throw new McpException("operations must contain at least one entry.");
        }

        // Each incoming operation is checked for shape and turned into a service operation. The
        // first bad entry throws with its index before anything is sent to the service.
        var mapped = new List<StockBatchOperation>(operations.Count);
        for (var i = 0; i < operations.Count; i++)
        {
            var op = operations[i];

            // Refusing an action that starts with a digit keeps numeric strings such as "1" from
            // being accepted as an enum value. Only a name parsed by McpEnum.TryParseName gets
            // through.
            if (string.IsNullOrWhiteSpace(op.Action)
                || char.IsDigit(op.Action.Trim()[0])
                || !McpEnum.TryParseName(op.Action, out StockBatchAction action))
            {
                throw new McpException($"operations[{i}].action must be 'Adjust' or 'Move'.");
            }

            // A null or zero delta fails for an Adjust. Fields that belong to the other action are
            // not checked.
            if (action == StockBatchAction.Adjust && (op.Delta is null or 0))
            {
                throw new McpException($"operations[{i}].delta must be a non-zero whole number of units for an Adjust.");
            }

            // A Move needs a source location and a quantity above zero; a missing toLocationId
            // still means 'No Location'.
            if (action == StockBatchAction.Move && (op.Quantity is null or <= 0 || op.FromLocationId is null))
            {
                throw new McpException($"operations[{i}]: a Move needs fromLocationId and a positive quantity.");
            }

            // For a Move, the source location goes into LocationId. Unused numeric fields default
            // to 0, so an Adjust carries Quantity 0 and a Move carries Delta 0.
            mapped.Add(new StockBatchOperation
            {
                Action = action,
                TemplateId = op.ItemId,
                LocationId = action == StockBatchAction.Move ? op.FromLocationId : op.LocationId,
                ToLocationId = op.ToLocationId,
                Delta = op.Delta ?? 0,
                Quantity = op.Quantity ?? 0,
                Reason = _caller.AuditNote(op.Reason),
            });
        }

        // The service gets the whole mapped list at once; the checks above cover only shape, and
        // item and location rules are left to the service.
        StockBatchResult result = await _adjustments.ApplyBatchAsync(mapped, actor, ct);

        // SaveFailed is tested before the general failure so server errors get the fixed text, not
        // the service message.
        if (result.Outcome == StockChangeOutcome.SaveFailed)
        {
            throw new McpException(ServerErrorText);
        }

        if (result.Outcome != StockChangeOutcome.Success)
        {
            throw new McpException(result.Message);
        }

        var all = result.Results;
        // Each distinct item is counted once, even when several operations touch it.
        var affected = all.Select(r => r.TemplateId).Distinct().ToList();

        var onHand = await OnHandAsync(affected, ct);

        var byLocation = new Dictionary<int, List<McpItemLocationStock>>();
        // Queries run one at a time because a single DbContext must not run queries in parallel.
        foreach (var id in affected)
        {
            byLocation[id] = await ByLocationAsync(id, ct);
        }

        // Results are paired with mapped operations by index to report each operation's unit
        // count. Operations on the same item all show that item's stock after the whole batch.
        return new McpStockBatchResult(
            result.Message,
            all.Select((r, i) => new McpStockChange(
                r.TemplateId,
                r.Message,
                mapped[i].Action == StockBatchAction.Adjust ? Math.Abs(mapped[i].Delta) : mapped[i].Quantity,
                r.LocationId ?? 0,
                r.LocationName ?? string.Empty,
                r.DestinationLocationId,
                r.DestinationLocationName,
                onHand.GetValueOrDefault(r.TemplateId),
                byLocation[r.TemplateId])).ToList());
    }

    /// <summary>
    /// Maps an adjustment/move result to the tool shape: a server error gets the generic text,
    /// any other failure the service's message. The refreshed per-location breakdown mirrors
    /// <see cref="GetItem"/> so the model can confirm the change without a second call.
    /// </summary>
    private async Task<McpStockChange> FromStockChangeAsync(
        StockChangeResult result, int units, CancellationToken ct)
    {
        // The same outcome mapping as ApplyStockBatch: SaveFailed gets the fixed text, and any
        // other failure gets the service's message.
        if (result.Outcome == StockChangeOutcome.SaveFailed)
        {
            throw new McpException(ServerErrorText);
        }

        if (result.Outcome != StockChangeOutcome.Success)
        {
            throw new McpException(result.Message);
        }

        // Counts are read after the service has returned, so they include this change.
        var onHand = await OnHandAsync([result.TemplateId], ct);
        var byLocation = await ByLocationAsync(result.TemplateId, ct);

        return new McpStockChange(
            result.TemplateId,
            result.Message,
            units,
            result.LocationId ?? 0,
            result.LocationName ?? string.Empty,
            result.DestinationLocationId,
            result.DestinationLocationName,
            onHand.GetValueOrDefault(result.TemplateId),
            byLocation);
    }

    /// <summary>
    /// Per-location unit counts for one item. Units with no location and units at job sites are
    /// left out, so these counts need not add up to the on-hand total, which does include
    /// location-less units.
    /// </summary>
    private async Task<List<McpItemLocationStock>> ByLocationAsync(int templateId, CancellationToken ct)
    {
        // LocationId is read with ! because only units with a Location reach the grouping.
        var stock = await _db.Items
            .Where(i => i.TemplateId == templateId
                && !i.IsDeleted
                && i.Location != null
                && !i.Location.LocationType.IsJobSite)
            .GroupBy(i => new { i.LocationId, Name = i.Location!.Name })
            .Select(g => new McpItemLocationStock(g.Key.LocationId!.Value, g.Key.Name, g.Count()))
            .ToListAsync(ct);

        // Sorting by location name happens in memory after the grouped query returns.
        return stock.OrderBy(l => l.LocationName).ToList();
    }

    /// <summary>Items in scope: caller's org, not deleted, and not an unreleased draft.</summary>
    private IQueryable<ItemTemplate> Scoped()
    {
        // The organization id is read once and captured by the query, which every list and detail
        // read builds on.
        var organizationId = _caller.OrganizationId;

        // AsNoTracking suits these read-only results. Category and Properties are included because
        // ToItem and PropertyDecimal read them from every row.
        return _db.ItemTemplates
            .AsNoTracking()
            .Include(t => t.Category)
            .Include(t => t.Properties)
            .Where(t => t.OrganizationId == organizationId
                && !t.IsDeleted
                && !t.IsDraft);
    }

    /// <summary>On-hand unit counts (one row per item) for the given template ids.</summary>
    private async Task<Dictionary<int, decimal>> OnHandAsync(List<int> templateIds, CancellationToken ct)
    {
        // Items with no units get no entry here; callers use GetValueOrDefault, which turns a
        // missing entry into 0.
        var direct = new Dictionary<int, decimal>();
        // An empty id list returns at once, before any database or service call.
        if (templateIds.Count == 0)
        {
            return direct;
        }

        // On hand = units not at a job site: units checked out to a customer job site are
        // committed on a job, not shelf stock. Units without a location count as on hand.
        var counts = await _db.Items
            .Where(i => i.TemplateId != null && templateIds.Contains(i.TemplateId.Value)
                && !i.IsDeleted
                && (i.Location == null || !i.Location.LocationType.IsJobSite))
            .GroupBy(i => i.TemplateId!.Value)
            .Select(g => new { TemplateId = g.Key, Count = g.Count() })
            .ToListAsync(ct);
        // Each count is a whole number of units, stored as decimal so later steps can subtract
        // overages or put in group totals.
        foreach (var c in counts)
        {
            direct[c.TemplateId] = c.Count;
        }

        // When the organization allows negative inventory, oversold units are subtracted
        // from the count.
        var organizationId = _caller.OrganizationId;
        if (await _stock.AllowsNegativeInventoryAsync(organizationId))
        {
            var oversold = await _stock.GetOversoldByTemplateAsync(organizationId, templateIds);
            foreach (var (id, overage) in oversold)
            {
                // For example, 5 counted units with an overage of 2 become 3. An item with no
                // units and an overage of 2 becomes -2.
                direct[id] = direct.GetValueOrDefault(id) - overage;
            }
        }

        // Sub-unit consumables keep their stock one level deeper, on a parent group's units;
        // the group totals replace the direct counts for those ids.
        var groups = await _subUnits.GetParentOnHandAsync(templateIds, null);
        // This step runs after the oversold adjustment, so a parent-group total replaces any
        // earlier value for that id, oversold subtraction included.
        foreach (var (id, qty) in groups)
        {
            direct[id] = qty;
        }

        return direct;
    }

    /// <summary>
    /// Flattens a template into the list shape. The vendor comes from the preloaded map by
    /// PreferredVendorSyncId and stays null when the item has none or it is not in the map.
    /// </summary>
    private static McpItem ToItem(ItemTemplate t, decimal onHand, IReadOnlyDictionary<Guid, Vendor> vendors)
    {
        Vendor? vendor = t.PreferredVendorSyncId is { } vid && vendors.TryGetValue(vid, out var found)
            ? found
            : null;

        return new McpItem(
            t.Id,
            t.Name,
            t.Description,
            t.CategoryId,
            t.Category?.Name,
            PropertyDecimal(t, UnitPriceProperty),
            PropertyDecimal(t, CostProperty),
            t.IsMiscItem ? 0m : onHand,
            t.IsMiscItem,
            t.IsParentTemplate,
            t.SellByUnits,
            t.UnitName,
            t.CreatedAt,
            t.UpdatedAt,
            vendor?.Id,
            vendor?.Name,
            t.VendorPartNumber);
    }

    /// <summary>
    /// Reads a numeric item property ('Unit Price' / 'Cost'): a property is free-form text, so
    /// non-numeric values read as not-set (null) rather than throwing.
    /// </summary>
    private static decimal? PropertyDecimal(ItemTemplate t, string name)
    {
        // The first property with the exact name wins. A missing property or a null value leaves
        // value null, which TryParse rejects.
        var value = t.Properties?.FirstOrDefault(p => p.PropertyName == name)?.PropertyValue;

        // Invariant culture with NumberStyles.Any means "1,234.50" reads as 1234.50 whatever the
        // server's locale. Text that is not a number gives null instead of throwing.
        return decimal.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Unspecified times are taken as already UTC, not converted. For example, 10:00 with no Kind
    /// stays 10:00 UTC, while a Local value is shifted by the server's offset.
    /// </summary>
    private static DateTime ToUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
    };
}
