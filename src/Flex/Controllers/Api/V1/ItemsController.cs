/*
 * Serves the item catalogue over HTTP for the caller's organisation, as a cursor-paged summary
 * list and as a single detailed item. Both actions start from the query built by Scoped, so
 * organisation, deletion and draft filtering stay consistent between them. On-hand quantities for
 * both come from OnHandAsync. It counts live item rows per template, nets out oversold deficits
 * when the tenant allows negative inventory, and then lets sub-unit totals replace those figures.
 * ToSummary and PropertyDecimal shape templates into response records, reading price and cost from
 * named template properties.
 */
using System.Data;
using System.Globalization;
using Flex.Api;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Api.V1.Common;
using Flex.ViewModels.Api.V1.Items;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers.Api.V1;

/// <summary>
/// Items resource of the Mobile API. <c>GET /api/v1/items</c> pages the item-template catalogue with on-hand
/// counts; <c>GET /api/v1/items/{id}</c> returns a single catalogue item with its attributes, price tiers,
/// barcodes and per-location inventory breakdown.
/// </summary>
[Route("api/v1/items")]
[Authorize(Policy = "ViewInventory")]
public sealed class ItemsController : ApiV1ControllerBase
{
    /// <summary>
    /// Matched exactly against PropertyName in Properties and parsed by PropertyDecimal.
    /// </summary>
    private const string UnitPriceProperty = "Unit Price";
    private const string CostProperty = "Cost";

    private readonly ApplicationDbContext _db;
    private readonly IInventoryStockService _stock;
    private readonly ISubUnitStockService _subUnits;

    public ItemsController(ApplicationDbContext db, IInventoryStockService stock, ISubUnitStockService subUnits)
    {
        _db = db;
        _stock = stock;
        _subUnits = subUnits;
    }

    [HttpGet]
    [ProducesResponseType<PagedResponse<ItemSummary>>(StatusCodes.Status200OK)]
    [ProducesResponseType<ValidationProblemDetails>(StatusCodes.Status400BadRequest)]
    public async Task<ActionResult<PagedResponse<ItemSummary>>> List(
        [FromQuery] string? search,
        [FromQuery] int? categoryId,
        [FromQuery] DateTime? updatedSince,
        [FromQuery] string? after,
        [FromQuery] int? limit,
        CancellationToken ct)
    {
        // Already limited to this organisation's non-deleted, non-draft templates, with Category
        // and Properties included.
        var query = Scoped();
        if (!string.IsNullOrWhiteSpace(search))
        {
            // Case-insensitive match on name and description.
            var term = search.Trim().ToLower();
            // Both sides are lowercased, so "Drill" matches a search for "drill"; null
            // descriptions are guarded so they never match.
            query = query.Where(t =>
                t.Name.ToLower().Contains(term)
                || (t.Description != null && t.Description.ToLower().Contains(term)));
        }

        // The `is > 0` pattern treats null, zero and negative ids alike as no filter. A template
        // matches on its primary CategoryId or on any linked category.
        if (categoryId is > 0)
        {
            var cid = categoryId.Value;
            query = query.Where(t => t.CategoryId == cid || t.Categories.Any(c => c.Id == cid));
        }

        if (updatedSince is { } since)
        {
            // Templates never updated fall back to CreatedAt, so they are still caught by the
            // filter.
            var sinceUtc = ApiQueryHelpers.AsUtc(since);
            query = query.Where(t => (t.UpdatedAt ?? t.CreatedAt) >= sinceUtc);
        }

        PagedResponse<ItemTemplate> page;
        try
        {
            // Pages are keyed on SyncId. A malformed cursor raises InvalidCursorException, which
            // becomes a 400 against the "after" field.
            page = await CursorPaging.PageAsync(query, after, limit, t => t.SyncId, t => t, ct);
        }
        catch (InvalidCursorException ex)
        {
            return FieldValidationProblem("after", ex.Message);
        }

        // On-hand for the current page only.
        var onHand = await OnHandAsync(page.Items.Select(t => t.Id).ToList(), ct);
        // Templates with no stock rows get 0 from GetValueOrDefault.
        return WithETag(new PagedResponse<ItemSummary>
        {
            Items = page.Items.Select(t => ToSummary(t, onHand.GetValueOrDefault(t.Id))).ToList(),
            NextCursor = page.NextCursor,
        });
    }

    [HttpGet("{id}")]
    [ProducesResponseType<ItemDetail>(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status304NotModified)]
    [ProducesResponseType<ProblemDetails>(StatusCodes.Status404NotFound)]
    public async Task<ActionResult<ItemDetail>> Get(string id, CancellationToken ct)
    {
        var query = Scoped();
        // A numeric string is tried first, so "42" looks up by Id and a GUID string looks up by
        // SyncId. Anything else returns 404 without querying.
        if (int.TryParse(id, out var numericId))
        {
            query = query.Where(t => t.Id == numericId);
        }
        else if (Guid.TryParse(id, out var syncId))
        {
            query = query.Where(t => t.SyncId == syncId);
        }
        else
        {
            return NotFoundProblem();
        }

        // A split query loads Category, Properties and Barcodes in separate SQL statements instead
        // of one joined result.
        var template = await query
            .AsSplitQuery()
            .Include(t => t.Barcodes)
            .FirstOrDefaultAsync(ct);
        if (template == null)
        {
            return NotFoundProblem();
        }

        // The location breakdown below counts raw rows per location. Rows without a location are
        // left out, and nothing is netted or sub-unit converted, so its totals can differ from
        // this on-hand figure.
        var onHand = (await OnHandAsync([template.Id], ct)).GetValueOrDefault(template.Id);
        // Location breakdown, job sites and deleted items excluded.
        var locationRows = await _db.Items
            .Where(i => i.TemplateId == template.Id && !i.IsDeleted && i.Location != null && i.Location!.LocationType!.IsJobSite == false)
            .GroupBy(i => new { i.LocationId, Name = i.Location!.Name })
            .Select(g => new LocationStock(g.Key.LocationId!.Value, g.Key.Name!, g.Count()))
            .ToListAsync(ct);
        // Tiers are returned in ascending MinQuantity order, with deleted tiers excluded.
        var priceTiers = await _db.Set<ItemTemplatePriceTier>()
            .Where(p => p.ItemTemplateId == template.Id && !p.IsDeleted)
            .OrderBy(p => p.MinQuantity)
            .Select(p => new ItemPriceTier(p.MinQuantity, p.UnitPrice))
            .ToListAsync(ct);

        // Unnamed properties are skipped, and a duplicated name keeps its first value. A null
        // value becomes an empty string.
        var attrs = (template.Properties ?? [])
            .Where(p => !string.IsNullOrEmpty(p.PropertyName))
            .GroupBy(p => p.PropertyName!)
            .ToDictionary(g => g.Key, g => g.First().PropertyValue ?? string.Empty);
        var barcodes = (template.Barcodes ?? [])
            .Where(b => !b.IsDeleted)
            .Select(b => new ItemBarcodeDto(b.BarcodeValue, b.Type, b.IsPrimary))
            .ToList();
        // Locations are sorted by name in memory, after the grouped query.
        var detail = new ItemDetail(
            ToSummary(template, onHand),
            attrs,
            priceTiers,
            barcodes,
            new StockSummary(onHand, locationRows.OrderBy(l => l.LocationName).ToList()),
            template.ParentTemplateId);

        return WithETag(detail);
    }

    private IQueryable<ItemTemplate> Scoped()
    {
        // Copied to a local so the expression captures a value rather than the controller
        // property.
        var organizationId = OrganizationId;
        return _db.ItemTemplates.AsNoTracking()
            .Include(t => t.Category)
            .Include(t => t.Properties)
            .Where(t => t.OrganizationId == organizationId && !t.IsDeleted && !t.IsDraft);
    }

    /// <summary>On-hand per template id, sub-unit normalised and tenant negative-inventory aware.</summary>
    private async Task<Dictionary<int, decimal>> OnHandAsync(List<int> templateIds, CancellationToken ct)
    {
        var onHand = new Dictionary<int, decimal>();
        // An empty id list short-circuits without touching the database.
        if (templateIds.Count == 0)
        {
            return onHand;
        }

        // Items with no location still count; only items at job-site locations are excluded.
        var raw = await _db.Items.AsNoTracking()
            .Where(i => i.TemplateId != null && templateIds.Contains(i.TemplateId.Value) && !i.IsDeleted
                && (i.Location == null || i.Location.LocationType!.IsJobSite == false))
            .GroupBy(i => i.TemplateId!.Value)
            .Select(g => new { TemplateId = g.Key, Count = g.Count() })
            .ToListAsync(ct);
        foreach (var row in raw)
        {
            onHand[row.TemplateId] = row.Count;
        }

        var organizationId = OrganizationId;
        // The netting example is: 10 counted rows with a deficit of 3 gives 7. A template with no
        // rows and a deficit of 2 gives -2.
        if (await _stock.AllowsNegativeInventoryAsync(organizationId))
        {
            // Tenants that allow negative inventory see oversold quantities netted out.
            var oversold = await _stock.GetOversoldByTemplateAsync(organizationId, templateIds);
            foreach (var (templateId, deficit) in oversold)
            {
                onHand[templateId] = onHand.GetValueOrDefault(templateId) - deficit;
            }
        }

        // Sub-unit pieces converted to parent-unit fractions.
        var subUnit = await _subUnits.GetParentOnHandAsync(templateIds);
        // These values overwrite rather than add. A template returned here loses its counted and
        // netted figure entirely.
        foreach (var (templateId, value) in subUnit)
        {
            onHand[templateId] = value;
        }

        return onHand;
    }

    /// <summary>
    /// Misc items always report 0 on hand, whatever was counted.
    /// </summary>
    private static ItemSummary ToSummary(ItemTemplate t, decimal onHand) => new(
        t.Id,
        t.SyncId,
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
        t.UpdatedAt);

    /// <summary>
    /// NumberStyles.Any under the invariant culture accepts "1,234.50" as 1234.50. A missing or
    /// unparseable property yields null, not zero.
    /// </summary>
    private static decimal? PropertyDecimal(ItemTemplate t, string name)
    {
        var value = t.Properties?.FirstOrDefault(p => p.PropertyName == name)?.PropertyValue;
        return decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
    }
}
