using System.Globalization;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Items;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

/// <summary>
/// <see cref="IInventoryStockQueryService"/> implementation.
/// </summary>
public sealed class InventoryStockQueryService : IInventoryStockQueryService
{
    /// <summary>
    /// Item-properties key holding the unit cost.
    /// </summary>
    public const string CostPropertyName = "Cost";
    /// <summary>
    /// Must stay the lower-case form of CostPropertyName: queries compare it with
    /// PropertyName.ToLower(), so any other casing would match no property.
    /// </summary>
    private const string CostLower = "cost";

    /// <summary>
    /// Display name for the <c>LocationId = null</c> bucket. Public so the location page names
    /// the same bucket the same way.
    /// </summary>
    public const string NoLocationName = "No location";

    private readonly ApplicationDbContext _db;
    private readonly IInventoryStockService _stock;
    private readonly ISubUnitStockService _subUnits;

    public InventoryStockQueryService(
        ApplicationDbContext db,
        IInventoryStockService stock,
        ISubUnitStockService subUnits)
    {
        _db = db;
        _stock = stock;
        _subUnits = subUnits;
    }

    /// <summary>
    /// Catalog on-hand per template: non-deleted items outside job sites (units with no location
    /// included), grouped by <c>TemplateId</c>. A template with no units is absent.
    /// </summary>
    public async Task<Dictionary<int, decimal>> GetOnHandAsync(
        int organizationId,
        IReadOnlyCollection<int> templateIds,
        CancellationToken ct = default)
    {
        var values = new Dictionary<int, decimal>();
        // Empty input returns an empty map without touching the database or the stock services.
        if (templateIds.Count == 0)
        {
            return values;
        }

        // One list feeds the query filter and both service calls.
        var ids = templateIds.ToList();
        var grouped = await _db.Items
            .AsNoTracking()
            .Where(i => i.OrganizationId == organizationId
                        && !i.IsDeleted
                        && i.TemplateId != null
                        && ids.Contains(i.TemplateId.Value)
                        && (i.Location == null || !i.Location.LocationType!.IsJobSite))
            .GroupBy(i => i.TemplateId!.Value)
            .Select(g => new { TemplateId = g.Key, Count = g.Count() })
            .ToListAsync(ct);
        foreach (var r in grouped)
        {
            values[r.TemplateId] = r.Count;
        }

        var allowNegative = await _stock.AllowsNegativeInventoryAsync(organizationId);
        if (allowNegative)
        {
            // Subtract oversold units so an oversold template shows a negative balance.
            var oversold = await _stock.GetOversoldByTemplateAsync(organizationId, ids);
            foreach (var (templateId, count) in oversold)
            {
                // A template with no counted units still gets an entry here. For example, 0 on
                // hand with 3 oversold gives -3.
                values[templateId] = values.GetValueOrDefault(templateId) - count;
            }
        }

        // The sub-unit service's parent on-hand replaces the count for the templates it reports.
        var subUnit = await _subUnits.GetParentOnHandAsync(ids, null);
        foreach (var (templateId, count) in subUnit)
        {
            // This runs after the oversold subtraction, so for the templates it reports, the
            // reported value stands and the subtraction is dropped.
            values[templateId] = count;
        }

        return values;
    }

    /// <summary>
    /// The oversold unit count for one template, 0 when the organization does not allow
    /// negative inventory.
    /// </summary>
    public async Task<int> GetOversoldAsync(
        int organizationId,
        int templateId,
        CancellationToken ct = default)
    {
        if (!await _stock.AllowsNegativeInventoryAsync(organizationId))
        {
            return 0;
        }

        var oversold = await _stock.GetOversoldByTemplateAsync(organizationId, new[] { templateId });
        return oversold.GetValueOrDefault(templateId);
    }

    /// <summary>
    /// Per-site stock for one template's drill-through: non-deleted units outside job sites,
    /// units with no location folded into one <see cref="NoLocationName"/> row.
    /// </summary>
    public async Task<IReadOnlyList<LocationStockRow>> GetStockByLocationAsync(
        int organizationId,
        int templateId,
        bool includeValue,
        CancellationToken ct = default)
    {
        var ids = new List<int>();
        var baseQuery = _db.Items
            .AsNoTracking()
            .Where(i => i.OrganizationId == organizationId
                        && !i.IsDeleted
                        && i.TemplateId == templateId
                        && (i.Location == null || !i.Location.LocationType!.IsJobSite));
        var counts = await baseQuery.GroupBy(i => i.LocationId)
            .Select(g => new { LocationId = g.Key, Count = g.Count() })
            .ToListAsync(ct);
        // A template with no units returns no rows and skips the name, value and sub-unit lookups.
        if (counts.Count == 0)
        {
            return Array.Empty<LocationStockRow>();
        }

        // The no-location group has no name to look up, so it is left out.
        ids.AddRange(counts.Where(g => g.LocationId.HasValue).Select(g => g.LocationId!.Value));
        var names = await _db.Locations
            .AsNoTracking()
            .Where(l => l.OrganizationId == organizationId && ids.Contains(l.Id))
            .Select(l => new { l.Id, l.Name, IsVehicle = l.LocationType!.IsTransportVehicle })
            .ToDictionaryAsync(l => l.Id, ct);

        var valueByLocation = includeValue
            ? await UnitValuesAsync(baseQuery, byLocation: true, ct)
            : null;

        // Where the sub-unit service reports parent on-hand per location, it replaces the raw count.
        var subUnit = await _subUnits.GetParentOnHandByLocationAsync(templateId);

        var rows = new List<LocationStockRow>();
        foreach (var g in counts)
        {
            // Once the sub-unit service returns a map, a location it leaves out shows 0, not its
            // raw count. The no-location row is looked up under key 0.
            var onHand = subUnit is null
                ? g.Count
                : subUnit.GetValueOrDefault(g.LocationId ?? 0);
            // A location id with no name row in this organization is also labelled NoLocationName.
            var name = g.LocationId is { } lid && names.TryGetValue(lid, out var loc)
                ? loc.Name
                : NoLocationName;
            var vehicle = g.LocationId is { } vid && names.TryGetValue(vid, out var info) && info.IsVehicle;
            // Uses the same key rule as UnitValuesAsync, where a null location becomes 0.
            var valueRow = valueByLocation?.GetValueOrDefault(g.LocationId ?? 0);
            rows.Add(new LocationStockRow(
                g.LocationId,
                name,
                vehicle,
                onHand,
                valueByLocation is null ? null : valueRow?.Value ?? 0m,
                valueRow?.Missing ?? 0));
        }

        // Most stock first, then by location name.
        return rows.OrderByDescending(r => r.OnHand)
            .ThenBy(r => r.LocationName).ToList();
    }

    /// <summary>
    /// Stock at the given locations for the location drill-through: products grouped by template,
    /// optionally narrowed by <paramref name="nameWords"/>, returning at most <paramref name="take"/>
    /// rows (at least one) along with totals over every group.
    /// </summary>
    /// <remarks>
    /// Scope: non-deleted items at the requested locations whose template belongs to the
    /// organization and is neither deleted, a draft, nor a misc item. Units with no location are
    /// out of scope; the caller passes explicit ids.
    /// </remarks>
    public async Task<LocationStockPage> GetStockAtLocationsAsync(
        int organizationId,
        IReadOnlyCollection<int> locationIds,
        IReadOnlyList<string>? nameWords,
        int take,
        bool includeValue,
        CancellationToken ct = default)
    {
        var ids = locationIds.ToList();
        var query = _db.Items
            .AsNoTracking()
            .Where(i => i.OrganizationId == organizationId
                        && !i.IsDeleted
                        && i.LocationId != null
                        && ids.Contains(i.LocationId.Value)
                        && i.TemplateId != null
                        && i.Template != null
                        && i.Template.OrganizationId == organizationId
                        && !i.Template.IsDeleted
                        && !i.Template.IsDraft
                        && !i.Template.IsMiscItem);
        // Each word adds another AND filter on the lower-cased template name. Words are used as
        // given, so only lower-case words can match.
        foreach (var word in nameWords ?? Array.Empty<string>())
        {
            var w = word;
            query = query.Where(i => i.Template!.Name.ToLower().Contains(w));
        }

        var counts = await query.GroupBy(i => new { TemplateId = i.TemplateId!.Value, i.Template!.Name, i.Template!.UnitName })
            .Select(g => new { g.Key.TemplateId, g.Key.Name, g.Key.UnitName, Count = g.Count() })
            .ToListAsync(ct);
        // Returns an empty page without calling the sub-unit service. The value total is 0 when
        // value was asked for and null otherwise.
        if (counts.Count == 0)
        {
            return new LocationStockPage(Array.Empty<LocationStockItemRow>(), 0, 0,
                includeValue ? 0 : null, 0);
        }

        var templateIds = counts.Select(g => g.TemplateId).ToList();
        // Limits the sub-unit figures to the requested locations.
        var subUnit = await _subUnits.GetParentOnHandAsync(templateIds, ids);
        var valueByTemplate = includeValue
            ? await UnitValuesAsync(query, byLocation: false, ct)
            : null;
        var rows = counts.Select(g =>
        {
            var valueRow = valueByTemplate?.GetValueOrDefault(g.TemplateId);
            return new LocationStockItemRow(
                g.TemplateId,
                g.Name,
                g.UnitName,
                subUnit.TryGetValue(g.TemplateId, out var on) ? on : g.Count,
                valueByTemplate is null ? null : valueRow?.Value ?? 0m,
                valueRow?.Missing ?? 0);
        }).ToList();

        // Value first when requested, then units on hand, then name.
        var ordered = (includeValue
                ? rows.OrderByDescending(r => r.Value.GetValueOrDefault()).ThenByDescending(r => r.OnHand)
                : rows.OrderByDescending(r => r.OnHand))
            .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Total is the full group count, not limited by take, so the filter narrows the total.
        return new LocationStockPage(
            ordered.Take(Math.Max(1, take)).ToList(),
            rows.Count,
            rows.Sum(r => r.OnHand),
            includeValue ? rows.Sum(r => r.Value.GetValueOrDefault()) : null,
            rows.Sum(r => r.UnitsWithoutCost));
    }

    /// <summary>
    /// The requested locations plus every non-deleted descendant, breadth-first. A location that
    /// is not a non-deleted organization location reaches nothing.
    /// </summary>
    public async Task<List<int>> ExpandWithDescendantsAsync(
        int organizationId,
        IEnumerable<int> locationIds,
        CancellationToken ct = default)
    {
        // Every non-deleted location in the organization is loaded in one query, and the walk runs
        // in memory.
        var locations = await _db.Locations
            .AsNoTracking()
            .Where(l => l.OrganizationId == organizationId && !l.IsDeleted)
            .Select(l => new { l.Id, l.ParentLocationId })
            .ToListAsync(ct);
        var ids = locations.Select(l => l.Id).ToHashSet();
        var children = locations.Where(l => l.ParentLocationId.HasValue)
            .GroupBy(l => l.ParentLocationId!.Value)
            .ToDictionary(g => g.Key, g => g.Select(l => l.Id).ToList());

        // Ids that are unknown, deleted or in another organization are dropped here, so they add
        // nothing and reach nothing.
        var expanded = locationIds.Where(ids.Contains).ToList();
        var result = new HashSet<int>(expanded);
        var queue = new Queue<int>(expanded);
        while (queue.Count > 0)
        {
            if (children.TryGetValue(queue.Dequeue(), out var childIds))
            {
                foreach (var childId in childIds)
                {
                    // Add returns false for an id already reached, so a location seen twice or a
                    // loop in the parent chain is never queued again.
                    if (result.Add(childId))
                    {
                        queue.Enqueue(childId);
                    }
                }
            }
        }

        return result.ToList();
    }

    /// <summary>
    /// Cost per template: the template's <see cref="CostPropertyName"/> property (name matched
    /// case-insensitively), parsed as a culture-invariant decimal; the first value that parses
    /// wins. Templates absent from the result have no cost.
    /// </summary>
    public async Task<Dictionary<int, decimal>> GetTemplateUnitCostsAsync(
        int organizationId,
        IReadOnlyCollection<int> templateIds,
        CancellationToken ct = default)
    {
        var ids = templateIds.ToList();
        // One query for every cost property among the templates.
        var costs = await _db.ItemTemplateProperties
            .AsNoTracking()
            .Where(p => ids.Contains(p.ItemTemplateId)
                        && p.ItemTemplate.OrganizationId == organizationId
                        && p.PropertyName.ToLower() == CostLower)
            .Select(p => new { p.ItemTemplateId, p.PropertyValue })
            .ToListAsync(ct);
        var values = new Dictionary<int, decimal>();
        foreach (var cost in costs)
        {
            // The first row that parses is kept. An unparsable row neither clears an earlier cost
            // nor blocks a later one.
            if (!values.ContainsKey(cost.ItemTemplateId) && TryParseCost(cost.PropertyValue, out var parsed))
            {
                values[cost.ItemTemplateId] = parsed;
            }
        }

        return values;
    }

    /// <summary>
    /// Allows a sign, surrounding whitespace, thousands separators and a '.' decimal point, so
    /// "1,234.50" parses as 1234.50. Null or text that does not parse returns false with cost 0.
    /// </summary>
    public static bool TryParseCost(string? raw, out decimal cost) =>
        decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out cost);

    /// <summary>
    /// Per-group value sum and count of units missing a cost for the units of a query, keyed by
    /// location when <paramref name="byLocation"/> is true, otherwise by template. Units with no
    /// cost property or an unparsable one count as <b>units missing a cost</b> and add no value.
    /// </summary>
    private static async Task<Dictionary<int, (decimal Value, int Missing)>>
        UnitValuesAsync(IQueryable<Item> units, bool byLocation, CancellationToken ct)
    {
        // Cost comes from each unit's own properties, not its template's, and only the first
        // matching property is read.
        var rows = await units
            .Select(i => new
            {
                i.LocationId,
                i.TemplateId,
                Cost = i.Properties!
                    .Where(p => p.PropertyName.ToLower() == CostLower)
                    .Select(p => p.PropertyValue)
                    .FirstOrDefault(),
            })
            .ToListAsync(ct);
        var values = new Dictionary<int, (decimal Value, int Missing)>();
        foreach (var row in rows)
        {
            // A unit with no location is keyed 0. Template keys are never null here, because both
            // calling queries require a template.
            var key = (byLocation ? row.LocationId : row.TemplateId).GetValueOrDefault();
            var (value, missing) = values.GetValueOrDefault(key);
            if (TryParseCost(row.Cost, out var unencumbered))
            {
                value += unencumbered;
            }
            else
            {
                // A unit counts as missing a cost when it has no cost property or the value does
                // not parse; it adds nothing to the value.
                missing++;
            }

            values[key] = (value, missing);
        }

        return values;
    }
}
