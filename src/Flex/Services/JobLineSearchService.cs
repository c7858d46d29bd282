using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Jobs;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

/// <summary>
/// The "Add Line Item" cascading search. Search-as-you-type, multi-word
/// fallback (a row matches when it contains EVERY word), three defined results-panel states
/// (empty / no-match / match), a per-type results cap, and On Hand on the combined path. This is
/// a dedicated search path that does not touch the legacy
/// item-picker path (<see cref="JobService.LookupItemsAsync"/> / <see cref="JobService.GetJobLaborOptionsAsync"/>).
/// Read-only: it never writes.
/// </summary>
public class JobLineSearchService : IJobLineSearchService
{
    public const int DefaultPerTypeCap = 25;
    public const int MaxPerTypeCap = 100;

    private static readonly string[] IdentifierProperties =
        ["UPC", "SKU", "Part Number", "Manufacturer UPC", "Manufacturer SKU", "Vendor Part Number"];
    private static readonly string[] SkuDisplayProperties =
        ["SKU", "Part Number", "Manufacturer SKU", "Vendor Part Number"];
    private static readonly string[] PriceProperties =
        ["Unit Price", "UnitPrice", "Price", "RetailPrice"];

    private readonly ApplicationDbContext _context;

    public JobLineSearchService(ApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<LineItemSearchResult> SearchAsync(int jobId, int organizationId, string term, int perTypeCap = DefaultPerTypeCap, CancellationToken ct = default)
    {
        // Out-of-range caps are pulled into 1..MaxPerTypeCap, so 0 or a negative value becomes 1
        // and 500 becomes 100.
        perTypeCap = Math.Clamp(perTypeCap, 1, MaxPerTypeCap);
        var result = new LineItemSearchResult { PerTypeCap = perTypeCap };

        // The job must belong to the org that scopes the catalog queries below, else we stay empty.
        var jobFound = await _context.Jobs.AsNoTracking()
            .AnyAsync(j => j.Id == jobId && j.OrganizationId == organizationId, ct);
        result.JobFound = jobFound;
        // An unknown job, or one from another organisation, returns JobFound = false with no hits
        // and zero counts.
        if (!jobFound) return result;

        // Words come back already lower-cased, which the SQL filters rely on because they compare
        // them against ToLower() of the column.
        var words = SplitWords(term);
        if (words.Count == 0) return result; // a blank term is an empty state, not a search

        // The phrase is the normalised term, so "  Pipe   Wrench " becomes "pipe wrench" for
        // ranking.
        var phrase = string.Join(' ', words);

        // ----- Labor: case-insensitive "contains every word" over the org's active labor rates. -----
        var laborQuery = _context.LaborRates.AsNoTracking()
            .Where(lr => lr.OrganizationId == organizationId && lr.IsActive);
        // Each pass adds another Where, so the filters are ANDed and a rate must contain every
        // word in its name.
        foreach (var word in words)
        {
            laborQuery = laborQuery.Where(lr => lr.Name.ToLower().Contains(word));
        }

        var laborMatches = await laborQuery
            .Select(lr => new
            {
                lr.Id,
                lr.Name,
                lr.HourlyRate,
                RateType = lr.RateType,
                lr.EmployeeCost
            })
            .ToListAsync(ct);
        // Rank is a C# method, so every match is loaded and then ranked and capped in memory. This
        // count is the total before the cap.
        result.LaborMatches = laborMatches.Count;

        var laborHits = laborMatches
            .Select(lr => new LineItemSearchHit
            {
                Kind = LineItemSearchKind.Labor,
                Id = lr.Id,
                Name = lr.Name,
                Price = lr.HourlyRate,
                IsHourly = lr.RateType != LaborRateType.Flat,
                RateType = lr.RateType.ToString(),
                EmployeeCost = lr.EmployeeCost ?? 0m,
                MatchRank = Rank(lr.Name, phrase)
            })
            .OrderBy(h => h.MatchRank)
            .ThenBy(h => h.Name, StringComparer.OrdinalIgnoreCase)
            .Take(perTypeCap)
            .ToList();

        // ----- Materials: case-insensitive "contains every word" over the org's non-draft, non-deleted, non-bundle-member templates. -----
        // A template matches a word through its name, a barcode, an identifier property, or (for a parent template) the name of
        // one of its non-deleted child templates. Description is not searched. Bundle members (ParentTemplateId != null OR
        // SubUnitParentTemplateSyncId != null) are not offered here.
        var materialMatches = _context.ItemTemplates.AsNoTracking()
            .Where(t => t.OrganizationId == organizationId
                        && !t.IsDraft && !t.IsDeleted
                        && t.ParentTemplateId == null
                        && t.SubUnitParentTemplateSyncId == null);
        // Each word only needs one matching source, so "brass 12345" can match "brass" in the name
        // and "12345" in a barcode.
        foreach (var word in words)
        {
            materialMatches = materialMatches.Where(t => t.Name.ToLower().Contains(word)
                                                         || t.Barcodes.Any(b => b.BarcodeValue.ToLower().Contains(word))
                                                         || t.Properties.Any(p => IdentifierProperties.Contains(p.PropertyName)
                                                                                  && p.PropertyValue != null
                                                                                  && p.PropertyValue.ToLower().Contains(word))
                                                         || (t.IsParentTemplate && t.ChildTemplates.Any(c => !c.IsDeleted && c.Name.ToLower().Contains(word))));
        }

        var materialRows = await materialMatches
            .Select(t => new
            {
                t.Id,
                t.Name
            })
            .ToListAsync(ct);
        // Only Id and Name are loaded for every match. The heavier columns are fetched afterwards,
        // just for the capped rows.
        result.MaterialMatches = materialRows.Count;

        var cappedMaterials = materialRows
            .Select(t => new { t.Id, t.Name, Rank = Rank(t.Name, phrase) })
            .OrderBy(t => t.Rank)
            .ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
            .Take(perTypeCap)
            .ToList();
        // This list may be empty. The details query then returns nothing, and CountOnHandAsync
        // skips its query.
        var cappedIds = cappedMaterials.Select(t => t.Id).ToList();

        // Project the row-specific columns + Props ONLY for the ≤ cap survivors.
        var details = await _context.ItemTemplates.AsNoTracking()
            .Where(t => cappedIds.Contains(t.Id))
            .Select(t => new
            {
                t.Id,
                t.IsParentTemplate,
                t.IsMiscItem,
                CategoryName = t.Category != null ? t.Category.Name : null,
                // Only the price and SKU-display properties are needed for the card.
                Props = t.Properties
                    .Where(p => PriceProperties.Contains(p.PropertyName) || SkuDisplayProperties.Contains(p.PropertyName))
                    .Select(p => new { p.PropertyName, p.PropertyValue })
                    .ToList()
            })
            .ToDictionaryAsync(t => t.Id, ct);

        var stock = await CountOnHandAsync(cappedIds, ct);

        var materialHits = cappedMaterials.Select(t =>
        {
            // A template missing from the details leaves d null. The hit is still returned, with
            // price 0, no category, no SKU and InStock null.
            details.TryGetValue(t.Id, out var d);
            var props = d?.Props.Select(p => (Prop: p.PropertyName, Value: p.PropertyValue)).ToList()
                        ?? new List<(string Prop, string? Value)>();
            var singleSku = d != null && !d.IsParentTemplate && !d.IsMiscItem;
            // The SKU comes from the first non-blank value in SkuDisplayProperties order ("SKU"
            // before "Part Number"). A single template with no countable items gets InStock 0
            // rather than null.
            return new LineItemSearchHit
            {
                Kind = LineItemSearchKind.Material,
                Id = t.Id,
                Name = t.Name,
                Price = ReadPrice(props),
                Category = d?.CategoryName,
                Sku = SkuDisplayProperties
                    .Select(n => props.FirstOrDefault(p => string.Equals(p.Prop, n, StringComparison.OrdinalIgnoreCase)).Value)
                    .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)),
                // On Hand on the combined path: single templates only; null for parent/bundle roots and misc items
                // means "we don't keep a count here".
                InStock = singleSku ? stock.GetValueOrDefault(t.Id) : null,
                IsParent = d?.IsParentTemplate ?? false,
                IsMisc = d?.IsMiscItem ?? false,
                MatchRank = t.Rank
            };
        }).ToList();

        // The merged list can hold up to twice the cap, with materials and labor interleaved by
        // rank and then by name.
        result.Hits = materialHits.Concat(laborHits)
            .OrderBy(h => h.MatchRank)
            .ThenBy(h => h.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(h => h.Kind)                  // Kind breaks a tie — a stable, deterministic mixed channel
            .ToList();
        return result;
    }

    /// <summary>Lower-cased, non-empty search words. Splits on whitespace only (punctuation stays in a word and simply matches nothing).</summary>
    public static List<string> SplitWords(string term) =>
        (term ?? string.Empty)
            .Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(w => w.ToLowerInvariant())
            .ToList();

    /// <summary>0 = exact name match, 1 = name starts with the phrase, 2 = anything else.</summary>
    public static int Rank(string name, string phrase)
    {
        var n = (name ?? string.Empty).Trim();
        // Both sides are compared ignoring case. A trimmed name "Pipe Wrench" ranks 0 for "pipe
        // wrench", and "Pipe Wrench 14in" ranks 1.
        if (n.Equals(phrase, StringComparison.OrdinalIgnoreCase)) return 0;
        if (n.StartsWith(phrase, StringComparison.OrdinalIgnoreCase)) return 1;
        return 2;
    }

    private static decimal ReadPrice(List<(string Prop, string? Value)> props)
    {
        // Only the first price property found in the loaded order is tried. It is parsed with the
        // current culture, and a missing or unparseable value yields 0 even if another price
        // property exists.
        var raw = props.FirstOrDefault(p => PriceProperties.Any(n => n.Equals(p.Prop, StringComparison.OrdinalIgnoreCase))).Value;
        return decimal.TryParse(raw, out var d) ? d : 0m;
    }

    // On-Hand count per template: non-deleted items that are not on an in-flight transfer (an active transfer that is already
    // Completed/Cancelled/Rejected is a leaked reservation and still counts), not already used on a job line, and not sitting
    // at a job-site or inventory-consuming location.
    private async Task<Dictionary<int, int>> CountOnHandAsync(List<int> templateIds, CancellationToken ct)
    {
        // This returns early so that no query is sent for an empty id list.
        if (templateIds.Count == 0) return new Dictionary<int, int>();
        // Items without a template are excluded. Templates with no countable items are absent from
        // the result, and callers read them as 0.
        return await _context.Items.AsNoTracking()
            .Where(i => i.TemplateId.HasValue
                        && templateIds.Contains(i.TemplateId.Value)
                        && !i.IsDeleted
                        && (i.ActiveTransferId == null
                            || !_context.LocationTransferLogs.Any(tl =>
                                tl.Id == i.ActiveTransferId
                                && tl.Status != TransferStatus.Completed
                                && tl.Status != TransferStatus.Cancelled
                                && tl.Status != TransferStatus.Rejected))
                        && !_context.JobItems.Any(ji => ji.ActualItemId == i.Id)
                        && !_context.Locations.Any(l => l.Id == i.LocationId
                                                        && l.LocationType != null
                                                        && (l.LocationType.IsJobSite || l.LocationType.ConsumesInventory)))
            .GroupBy(i => i.TemplateId!.Value)
            .Select(g => new { TemplateId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.TemplateId, x => x.Count, ct);
    }
}
