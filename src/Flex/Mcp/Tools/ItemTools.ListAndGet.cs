/*
 * Serves two read-only tools that expose an organization's item templates: a filtered,
 * cursor-paged list and a single-item detail view. Both start from Scoped, which limits rows to
 * the caller's organization and drops deleted and draft templates, and both check the
 * ViewInventory permission first. On-hand quantities come from OnHandAsync, which counts live
 * items and then lets the stock and sub-unit services adjust or replace those counts. ToItem turns
 * a template and its on-hand figure into the shared summary shape, reading price and cost from
 * template properties.
 */
using System.ComponentModel;
using System.Globalization;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Microsoft.EntityFrameworkCore;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Flex.Mcp.Tools;

/// <summary>Item templates (the catalog) and their pricing and on-hand stock.</summary>
[McpServerToolType]
public sealed class ItemTools
{
    // Names of the template properties that hold an item's price and cost.
    private const string UnitPriceProperty = "Unit Price";

    private const string CostProperty = "Cost";

    /// <summary>
    /// Request-scoped dependencies; none of them is changed after construction.
    /// </summary>
    private readonly ApplicationDbContext _db;
    private readonly IMcpCallerContext _caller;
    private readonly IInventoryStockService _stock;
    private readonly ISubUnitStockService _subUnits;

    public ItemTools(
        ApplicationDbContext db,
        IMcpCallerContext caller,
        IInventoryStockService stock,
        ISubUnitStockService subUnits)
    {
        _db = db;
        _caller = caller;
        _stock = stock;
        _subUnits = subUnits;
    }

    [McpServerTool(Name = "list_items", ReadOnly = true, OpenWorld = false)]
    [Description("List items (templates) with pricing and total on-hand. Requires ViewInventory. Draft and deleted templates are excluded.")]
    public async Task<McpPage<McpItem>> ListItems(
        [Description("Optional case-insensitive match against name and description.")] string? search = null,
        [Description("Optional: only items in this category (primary or assigned).")] int? categoryId = null,
        [Description("Optional: only items created or updated at/after this ISO-8601 UTC instant.")] DateTime? updatedSince = null,
        [Description("Optional cursor: the nextCursor from the previous page. Omit for the first page.")] string? after = null,
        [Description("Optional page size, 1-200 (default 50).")] int? limit = null,
        CancellationToken ct = default)
    {
        // Throws before any query runs when the permission is missing.
        _caller.RequirePermission("ViewInventory");

        var query = Scoped();
        if (!string.IsNullOrWhiteSpace(search))
        {
            // The term is trimmed and lower-cased, and both columns are lower-cased too, so "
            // Drill " matches "Cordless DRILL".
            var term = search.Trim().ToLower();
            query = query.Where(t => t.Name.ToLower().Contains(term) ||
                                     (t.Description != null && t.Description.ToLower().Contains(term)));
        }
        // A null, zero or negative categoryId means no category filter.
        if (categoryId is > 0)
        {
            var cid = categoryId.Value;
            query = query.Where(t => t.CategoryId == cid || t.Categories.Any(c => c.Id == cid));
        }
        if (updatedSince is { } since)
        {
            // An unspecified-kind instant is taken as UTC as it stands, not converted.
            var sinceUtc = ToUtc(since);
            // Templates never updated fall back to their creation time.
            query = query.Where(t => (t.UpdatedAt ?? t.CreatedAt) >= sinceUtc);
        }

        var take = McpPaging.NormalizeLimit(limit);
        var page = query;
        if (!string.IsNullOrWhiteSpace(after))
        {
            // The cursor is a SyncId rather than the numeric id.
            if (!Guid.TryParse(after.Trim(), out var afterSyncId))
                throw new McpException("The 'after' cursor is not a valid SyncId.");
            // The cursor is looked up in the filtered query, so a cursor whose item no longer
            // matches the same filters, or belongs to another organization, is rejected.
            var afterId = await query.Where(t => t.SyncId == afterSyncId).Select(t => (int?)t.Id).FirstOrDefaultAsync(ct);
            if (afterId is null)
                throw new McpException("The 'after' cursor does not refer to an item in this collection.");
            var afterIdValue = afterId.Value;
            // Paging is keyset on Id; the SyncId only locates the last row already returned.
            page = page.Where(t => t.Id > afterIdValue);
        }
        // One extra row is fetched to detect a further page: with take 50, a result of 51 rows
        // means more exist.
        var rows = await page.OrderBy(t => t.Id).Take(take + 1).ToListAsync(ct);
        var hasMore = rows.Count > take;
        // The extra row is dropped, so the cursor is the SyncId of the 50th row.
        if (hasMore) rows.RemoveAt(rows.Count - 1);

        // Quantities are loaded in one batch for the page, and templates with no live items read
        // as 0.
        var onHand = await OnHandAsync(rows.Select(t => t.Id).ToList(), ct);
        var items = rows.Select(t => ToItem(t, onHand.GetValueOrDefault(t.Id))).ToList();
        return new McpPage<McpItem>(items, hasMore && rows.Count > 0 ? rows[^1].SyncId.ToString() : null);
    }

    [McpServerTool(Name = "get_item", ReadOnly = true, OpenWorld = false)]
    [Description("Get one item with its properties, price tiers, barcodes and per-location stock. Requires ViewInventory.")]
    public async Task<McpItemDetail> GetItem(
        [Description("Item id from list_items.")] int id,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ViewInventory");

        // Split query: one round-trip per included collection instead of a cartesian explosion.
        var template = await Scoped().AsSplitQuery()
            .Include(t => t.Barcodes)
            .FirstOrDefaultAsync(t => t.Id == id, ct);
        // The same message is used whether the id is missing or out of scope.
        if (template is null) throw new McpException("The requested item does not exist.");

        // The same batch routine is used for a single template, so detail and list show the same
        // total.
        var onHand = await OnHandAsync(new List<int> { template.Id }, ct);

        // Items at job-site locations are not counted as per-location stock.
        var locationStocks = await _db.Items
            .Where(i =>
                i.TemplateId == template.Id
                && !i.IsDeleted
                && i.Location != null
                && !i.Location.LocationType!.IsJobSite)
            .GroupBy(i => new { i.LocationId, Name = i.Location!.Name })
            .Select(g => new McpItemLocationStock(g.Key.LocationId!.Value, g.Key.Name, g.Count()))
            .ToListAsync(ct);

        var priceTiers = await _db.Set<ItemTemplatePriceTier>()
            .Where(p => p.ItemTemplateId == template.Id && !p.IsDeleted)
            .OrderBy(p => p.MinQuantity)
            .Select(p => new McpItemPriceTier(p.MinQuantity, p.UnitPrice))
            .ToListAsync(ct);

        // Blank property names are skipped, for a repeated name only the first value is kept, and
        // null values become empty strings.
        var properties = (template.Properties ?? Array.Empty<ItemTemplateProperty>())
            .Where(p => !string.IsNullOrEmpty(p.PropertyName))
            .GroupBy(p => p.PropertyName)
            .ToDictionary(g => g.Key, g => g.First().PropertyValue ?? string.Empty);

        // Deleted barcodes are left out, and the type enum is sent as its name.
        var barcodes = (template.Barcodes ?? Array.Empty<ItemTemplateBarcode>())
            .Where(b => !b.IsDeleted)
            .Select(b => new McpItemBarcode(b.BarcodeValue, b.Type.ToString(), b.IsPrimary))
            .ToList();

        // onHand is passed twice: inside the summary it is zeroed for misc items, and the separate
        // argument keeps the computed figure.
        return new McpItemDetail(
            ToItem(template, onHand.GetValueOrDefault(template.Id)),
            properties, priceTiers, barcodes, onHand.GetValueOrDefault(template.Id),
            locationStocks.OrderBy(l => l.LocationName).ToList(), template.ParentTemplateId);
    }

    private IQueryable<ItemTemplate> Scoped()
    {
        var orgId = _caller.OrganizationId;
        // No-tracking, because both tools only read; Category and Properties are included for
        // ToItem and PropertyDecimal.
        return _db.ItemTemplates
            .AsNoTracking()
            .Include(t => t.Category)
            .Include(t => t.Properties)
            .Where(t => t.OrganizationId == orgId && !t.IsDeleted && !t.IsDraft);
    }

    /// <summary>
    /// On-hand count by item template, excluding items at job-site locations. When the organization allows
    /// negative inventory, oversold quantities are subtracted; sub-unit parents take their on-hand from the
    /// sub-unit stock service. Deliberately not capped at zero: oversold summaries read as their negative value.
    /// </summary>
    private async Task<Dictionary<int, decimal>> OnHandAsync(List<int> templateIds, CancellationToken ct)
    {
        var result = new Dictionary<int, decimal>();
        // An empty page costs no database or service calls.
        if (templateIds.Count == 0) return result;

        var sums = await _db.Items
            .Where(i => i.TemplateId != null && templateIds.Contains(i.TemplateId.Value) && !i.IsDeleted &&
                        (i.Location == null || !i.Location.LocationType!.IsJobSite))
            .GroupBy(i => i.TemplateId!.Value)
            .Select(g => new { TemplateId = g.Key, Count = g.Count() })
            .ToListAsync(ct);
        // These raw counts are the starting point for the adjustments below.
        foreach (var s in sums) result[s.TemplateId] = s.Count;

        var orgId = _caller.OrganizationId;
        if (await _stock.AllowsNegativeInventoryAsync(orgId))
        {
            var deltas = await _stock.GetOversoldByTemplateAsync(orgId, templateIds);
            // Oversold quantity is subtracted, so 10 items with 3 oversold give 7, and a template
            // with no items but 2 oversold gives -2.
            foreach (var (templateId, qty) in deltas) result[templateId] = result.GetValueOrDefault(templateId) - qty;
        }

        // Sub-unit parents take their on-hand from the pool of their child sub-units.
        var parentPool = await _subUnits.GetParentOnHandAsync(templateIds);
        // Parent figures replace the value set above, overriding both the count and any oversold
        // adjustment.
        foreach (var (id, onHand) in parentPool)
            result[id] = onHand;

        return result;
    }

    private static McpItem ToItem(ItemTemplate t, decimal onHand) => new(
        t.Id, t.Name, t.Description, t.CategoryId, t.Category?.Name,
        PropertyDecimal(t, UnitPriceProperty), PropertyDecimal(t, CostProperty),
        // Misc items carry no physical quantity.
        t.IsMiscItem ? 0m : onHand,
        t.IsMiscItem, t.IsParentTemplate, t.SellByUnits, t.UnitName,
        t.CreatedAt, t.UpdatedAt);

    private static decimal? PropertyDecimal(ItemTemplate t, string name)
    {
        // Only the first property with the exact, case-sensitive name is read.
        var raw = t.Properties?.FirstOrDefault(p => p.PropertyName == name)?.PropertyValue;
        // Parsed with the invariant culture, so "1,234.50" gives 1234.50; missing or unparseable
        // values give null rather than 0.
        return decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var value) ? value : null;
    }

    /// <summary>
    /// Only local times are shifted; unspecified ones are relabelled as UTC with the clock value
    /// unchanged.
    /// </summary>
    private static DateTime ToUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
    };
}
