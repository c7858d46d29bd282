using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// Quantity-tier reprice.
///
/// A template's <c>PriceTierGroup</c> membership decides which tier ladder applies to it. Each
/// job-item line's quantity is summed per tier group across the whole job (so templates of the same
/// group escalate together — the "combined qty" rule), and the evaluator returns the applicable rate
/// and label. Misc items and parent items are never repriced. Manually priced, configured and
/// already-billed lines keep their price.
/// </summary>
public class JobPricingService : IJobPricingService
{
    private const string UnitPricePropertyName = "Unit Price";

    private readonly ApplicationDbContext _context;
    private readonly IInvoicedLineService _invoicedLineService;
    private readonly ILogger<JobPricingService> _logger;

    public JobPricingService(
        ApplicationDbContext context,
        IInvoicedLineService invoicedLineService,
        ILogger<JobPricingService> logger)
    {
        _context = context;
        _invoicedLineService = invoicedLineService;
        _logger = logger;
    }

    public async Task<RepriceResult> RepriceJobAsync(int jobId, CancellationToken cancellationToken = default)
    {
        var result = new RepriceResult();
        var job = await _context.Jobs
            .Include(j => j.Items)
            .Include(j => j.LaborItems)
            .Include(j => j.CustomCharges)
            .FirstOrDefaultAsync(j => j.Id == jobId, cancellationToken);
        if (job == null) return result;

        var isClosed = job.Status == JobStatus.Completed || job.Status == JobStatus.Invoiced ||
                       job.Status == JobStatus.Paid || job.Status == JobStatus.Outstanding;
        // A cancelled job is frozen. A closed job is frozen only when it has no invoice beyond
        // Draft or Cancelled. Either way, totals are still recomputed and saved below.
        result.Frozen = job.Status == JobStatus.Cancelled ||
                        (isClosed && !await _context.Invoices.AnyAsync(i => i.JobId == jobId
                            && i.Status != InvoiceStatus.Draft && i.Status != InvoiceStatus.Cancelled,
                            cancellationToken));

        if (!result.Frozen)
        {
            // Invoiced lines are frozen regardless of invoice status (Invoiced/Paid/Outstanding) —
            // their UnitPrice must stay equal to the invoiced snapshot or the drift reconciliation
            // reports them as phantom drift.
            var billed = await _invoicedLineService.GetBilledLineSetsAsync(jobId, cancellationToken);
            var res = await ResolveAsync(job, cancellationToken);
            foreach (var line in res.EligibleLines)
            {
                if (line.IsPriceOverridden) continue;          // manual price always wins
                if (res.ConfiguredLineIds.Contains(line.Id)) continue; // pricing config provides the price
                if (billed.IsBilled(line)) continue;          // already invoiced — frozen
                // A null resolved price means there is nothing to apply, so the current price is
                // kept.
                if (!res.ResolvedPrices.TryGetValue(line.Id, out var tierPrice) || tierPrice == null) continue;

                // Only real changes are written and recorded, so ChangedJobItemIds lists just the
                // lines whose price moved.
                if (line.UnitPrice != tierPrice.Value)
                {
                    line.UnitPrice = tierPrice.Value;
                    result.ChangedJobItemIds.Add(line.Id);
                }
            }
        }

        // Always keep the stored totals current (covers a manual price edit too).
        RecalculateStoredTotals(job);
        // Save runs even when the job is frozen or nothing was repriced, so a manual edit's totals
        // get persisted.
        await _context.SaveChangesAsync(cancellationToken);

        if (result.LinesRepriced > 0)
            _logger.LogInformation("Tier reprice: job {JobId} — {Count} line(s) repriced", jobId, result.LinesRepriced);
        return result;
    }

    /// <summary>
    /// These are resolved tier prices for all eligible lines, including manual and configured ones.
    /// The values are computed only; nothing is applied or saved.
    /// </summary>
    public async Task<Dictionary<int, decimal?>> GetResolvedPricesAsync(int jobId, CancellationToken cancellationToken = default)
    {
        var job = await _context.Jobs
            .Include(j => j.Items)
            .FirstOrDefaultAsync(j => j.Id == jobId, cancellationToken);
        if (job == null) return new();
        var res = await ResolveAsync(job, cancellationToken);
        return res.ResolvedPrices;
    }

    /// <summary>
    /// Only Items are loaded here, which is enough because statuses do not need totals.
    /// </summary>
    public async Task<Dictionary<int, LinePricingStatus>> GetPricingStatusAsync(int jobId, CancellationToken cancellationToken = default)
    {
        var statuses = new Dictionary<int, LinePricingStatus>();
        var job = await _context.Jobs
            .Include(j => j.Items)
            .FirstOrDefaultAsync(j => j.Id == jobId, cancellationToken);
        if (job == null) return statuses;

        var res = await ResolveAsync(job, cancellationToken);
        foreach (var line in res.EligibleLines)
        {
            var status = new LinePricingStatus
            {
                IsManual = line.IsPriceOverridden,
                IsConfigured = res.ConfiguredLineIds.Contains(line.Id)
            };

            // Elevated badge only when the line's price was actually tier-reproduced:
            // not manual, not config-resolved, a tier was applied (a legacyFallback yields no
            // label), and the line's current price still equals the resolved tier price.
            if (!status.IsManual && !status.IsConfigured &&
                res.AppliedTierLabels.TryGetValue(line.Id, out var label) &&
                res.ResolvedPrices.TryGetValue(line.Id, out var resolved) &&
                resolved != null && line.UnitPrice == resolved.Value)
            {
                status.TierLabel = label;
            }

            statuses[line.Id] = status;
        }
        return statuses;
    }

    /// <summary>
    /// Deleted rows are excluded, and a missing collection counts as empty, which yields a zero
    /// total. Labor uses the actual total once actual hours are recorded and the estimate
    /// otherwise. Each sum is rounded to the cent.
    /// </summary>
    public void RecalculateStoredTotals(Job job)
    {
        var items = job.Items?.Where(i => !i.IsDeleted).ToList() ?? new List<JobItem>();
        var labor = job.LaborItems?.Where(l => !l.IsDeleted).ToList() ?? new List<LaborItem>();
        var charges = job.CustomCharges?.Where(c => !c.IsDeleted).ToList() ?? new List<CustomCharge>();

        job.MaterialPrice = PriceTierFormula.RoundToCent(items.Sum(i => i.TotalPrice));
        job.EstimatedMaterialCost = PriceTierFormula.RoundToCent(items.Sum(i => i.TotalCost));
        job.LaborPrice = PriceTierFormula.RoundToCent(labor.Sum(l => l.ActualHours > 0 ? l.ActualCustomerTotal : l.CustomerTotal));
        job.CustomChargesTotal = PriceTierFormula.RoundToCent(charges.Sum(c => c.EffectivePrice));
    }

    // ---------------------------------------------------------------- //

    /// <summary>Working set produced by a resolution pass.</summary>
    private class Resolution
    {
        /// <summary>Non-deleted, non-cancelled line items considered for the reprice pass.</summary>
        public List<JobItem> EligibleLines { get; set; } = new();
        /// <summary>Eligible lines that have configured upgrades.
        /// The reprice pass must not overwrite their price.</summary>
        public HashSet<int> ConfiguredLineIds { get; set; } = new();
        /// <summary>Resolved tier price per line id (null when not applicable).</summary>
        public Dictionary<int, decimal?> ResolvedPrices { get; } = new();
        /// <summary>Applied tier label per line id — only set for lines that hit a real tier
        /// breakpoint this pass (not legacyFallback), so the price editor can badge them.</summary>
        public Dictionary<int, string> AppliedTierLabels { get; } = new();
    }

    /// <summary>
    /// Resolve every eligible line's tier price. Evaluation is memoized per template per pass: a
    /// tier whose formula references another tier consumes that tier's *resolved* price; reference
    /// 1 is the base price.
    /// </summary>
    private async Task<Resolution> ResolveAsync(Job job, CancellationToken cancellationToken)
    {
        var res = new Resolution();
        var eligible = (job.Items ?? new List<JobItem>()).Where(i => !i.IsDeleted && i.Status != JobItemStatus.Cancelled).ToList();
        res.EligibleLines = eligible;
        if (eligible.Count == 0) return res;

        // Ids of zero or less are left out of the configured-upgrade lookup because they cannot
        // match a stored selection.
        var lineIds = eligible.Select(l => l.Id).Where(id => id > 0).ToList();
        var templateIds = eligible.Select(l => l.ItemTemplateId).Distinct().ToList();

        // Lines with configured upgrades — repricing must skip these.
        res.ConfiguredLineIds = (await _context.JobItemModifierSelections
            .Where(s => lineIds.Contains(s.JobItemId)).Select(s => s.JobItemId).Distinct().ToListAsync(cancellationToken)).ToHashSet();

        // Misc Item and parent items are exempt from the tier feature.
        var templateMeta = await _context.ItemTemplates.IgnoreQueryFilters()
            .Where(t => templateIds.Contains(t.Id) && (t.OrganizationId == job.OrganizationId))
            .Select(t => new { t.Id, t.IsMiscItem, t.IsParentTemplate })
            .ToListAsync(cancellationToken);
        var exempt = templateMeta.Where(t => t.IsMiscItem || t.IsParentTemplate).Select(t => t.Id).ToHashSet();

        var members = await _context.PriceTierGroupMembers
            .Where(m => templateIds.Contains(m.ItemTemplateId) && m.PriceTierGroup!.OrganizationId == job.OrganizationId)
            .Select(m => new { m.Id, m.ItemTemplateId, m.PriceTierGroupId })
            .ToListAsync(cancellationToken);
        // When a template belongs to several groups, the membership with the lowest member Id
        // decides. The lookup stays deterministic.
        var memberByTemplate = members.GroupBy(m => m.ItemTemplateId)
            .ToDictionary(g => g.Key, g => g.OrderBy(m => m.Id).First().PriceTierGroupId);

        var groupIds = memberByTemplate.Values.Distinct().ToList();

        // Every member template of an applicable group.
        var groupMemberTemplates = groupIds.Count == 0 ? new List<int>() : await _context.PriceTierGroupMembers
            .Where(m => groupIds.Contains(m.PriceTierGroupId)).Select(m => m.ItemTemplateId).Distinct().ToListAsync(cancellationToken);

        // Member templates per group.
        var membersByGroup = groupIds.Count == 0 ? new Dictionary<int, List<int>>() : (await _context.PriceTierGroupMembers
            .Where(m => groupIds.Contains(m.PriceTierGroupId))
            .Select(m => new { m.PriceTierGroupId, m.ItemTemplateId })
            .ToListAsync(cancellationToken))
            .GroupBy(m => m.PriceTierGroupId)
            .ToDictionary(g => g.Key, g => g.Select(m => m.ItemTemplateId).Distinct().ToList());

        // Union: line templates plus every member template of an applicable group.
        var tierTemplateIds = templateIds
            .Union(groupMemberTemplates)
            .ToList();

        var tiers = await _context.ItemTemplatePriceTiers
            .Where(t => tierTemplateIds.Contains(t.ItemTemplateId))
            .Select(t => new { t.Id, t.ItemTemplateId, t.MinQuantity, t.UnitPrice })
            .ToListAsync(cancellationToken);
        // Duplicate manual rows at the same MinQuantity collapse to the lowest tier Id, rounded to
        // the cent. The formula lookup below dedupes the same way.
        var manualByTemplate = tiers.GroupBy(t => t.ItemTemplateId).ToDictionary(g => g.Key,
            g => g.GroupBy(t => t.MinQuantity).ToDictionary(g2 => g2.Key, g2 => PriceTierFormula.RoundToCent(g2.OrderBy(t => t.Id).First().UnitPrice)));

        var calcByTemplate = groupIds.Count == 0 ? new List<PriceTierGroupCalculation>() : await _context.PriceTierGroupCalculations
            .Where(c => groupIds.Contains(c.PriceTierGroupId))
            .ToListAsync(cancellationToken);
        var calcByGroup = calcByTemplate.GroupBy(c => c.PriceTierGroupId)
            .ToDictionary(g => g.Key, g => g.GroupBy(c => c.MinQuantity).ToDictionary(g2 => g2.Key, g2 => g2.OrderBy(c => c.Id).First().Formula));

        // The base price for each template is its "Unit Price" template property.
        var unitPriceRows = await _context.ItemTemplateProperties
            .Where(p => templateIds.Contains(p.ItemTemplateId) && p.PropertyName == UnitPricePropertyName)
            .Select(p => new { p.ItemTemplateId, p.PropertyValue })
            .ToListAsync(cancellationToken);
        var basePriceByTemplate = new Dictionary<int, decimal>();
        foreach (var row in unitPriceRows)
        {
            // A "Unit Price" value that fails to parse leaves the template without a base price.
            // Its fallback price is then null and the line is not changed.
            if (decimal.TryParse(row.PropertyValue, out var v))
                basePriceByTemplate[row.ItemTemplateId] = PriceTierFormula.RoundToCent(v);
        }

        // Precompile breakpoints per group (calculated breakpoints plus the manual breakpoints
        // of every template in that group), ascending.
        var breakpointsByGroup = new Dictionary<int, List<int>>();
        foreach (var groupId in groupIds)
        {
            calcByGroup.TryGetValue(groupId, out var calc);
            membersByGroup.TryGetValue(groupId, out var tis);
            // A group's ladder is the union of its formula breakpoints and every member's manual
            // breakpoints, de-duplicated and ascending. Ordinals and labels depend on this order.
            breakpointsByGroup[groupId] = (calc?.Keys ?? Enumerable.Empty<int>())
                .Concat((tis ?? new List<int>()).SelectMany(tid => manualByTemplate.TryGetValue(tid, out var m) ? m.Keys : Enumerable.Empty<int>()))
                .Distinct().OrderBy(x => x).ToList();
        }

        // Per-group aggregate quantity (summed across the job) and per-template total quantity
        // (used for templates outside any group).
        var aggQty = new Dictionary<int, int>();
        var totalByTemplate = new Dictionary<int, int>();
        foreach (var li in eligible)
        {
            // Grouped templates pool quantity per group, so lines of different templates in the
            // same group escalate together. For example, 6 of A and 5 of B in one group both price
            // at the 10+ tier.
            if (memberByTemplate.TryGetValue(li.ItemTemplateId, out var gid))
                aggQty[gid] = aggQty.GetValueOrDefault(gid) + li.Quantity;
            // This total is used only for templates outside any group. They are priced on their
            // own quantity summed across the job.
            totalByTemplate[li.ItemTemplateId] = totalByTemplate.GetValueOrDefault(li.ItemTemplateId) + li.Quantity;
        }

        foreach (var li in eligible)
        {
            // Exempt lines get a null price, so the reprice pass skips them and the status report
            // shows no tier.
            if (exempt.Contains(li.ItemTemplateId)) { res.ResolvedPrices[li.Id] = null; continue; }
            var basePrice = basePriceByTemplate.TryGetValue(li.ItemTemplateId, out var bp) ? (decimal?)bp : null;
            var manual = manualByTemplate.GetValueOrDefault(li.ItemTemplateId) ?? new Dictionary<int, decimal>();

            List<int> breakpoints;
            Dictionary<int, string> calcs;
            int aggregateQuantity;
            if (memberByTemplate.TryGetValue(li.ItemTemplateId, out var groupId))
            {
                calcs = calcByGroup.GetValueOrDefault(groupId) ?? new Dictionary<int, string>();
                breakpoints = breakpointsByGroup.GetValueOrDefault(groupId) ?? new List<int>();
                aggregateQuantity = aggQty.GetValueOrDefault(groupId);
            }
            else
            {
                calcs = new Dictionary<int, string>();
                // An ungrouped template has only its own manual breakpoints and no formulas.
                breakpoints = manual.Keys.OrderBy(x => x).ToList();
                aggregateQuantity = totalByTemplate.GetValueOrDefault(li.ItemTemplateId);
            }

            var (resolvedPrice, applied) = ResolveForTemplate(breakpoints, basePrice, manual, calcs, aggregateQuantity);
            res.ResolvedPrices[li.Id] = resolvedPrice;
            if (applied != null) res.AppliedTierLabels[li.Id] = applied;
        }

        return res;
    }

    /// <summary>
    /// Applicable tier for a template aggregate: the highest qualifying breakpoint, walking down;
    /// calculated tiers memoize per pass and consume referenced tiers' *resolved* prices.
    /// Returns the resolved price plus the label of the tier that actually applied — null for
    /// legacyFallback (no breakpoint qualified).
    /// </summary>
    private (decimal? Price, string? Label) ResolveForTemplate(List<int> breakpoints, decimal? basePrice,
        Dictionary<int, decimal> manual, Dictionary<int, string> calcs, int aggregateQuantity)
    {
        // With no breakpoints, the line keeps the template's base price and gets no tier label.
        if (breakpoints.Count == 0) return (basePrice, null);
        var memo = new Dictionary<int, decimal?>();

        decimal? TierPriceAt(int bp)
        {
            if (memo.TryGetValue(bp, out var cached)) return cached;

            decimal? val;
            if (calcs.TryGetValue(bp, out var formula))
            {
                // Seed the memo with null before evaluating, so a formula that reaches back to
                // this same breakpoint reads null instead of recursing forever.
                memo[bp] = null; // cycle guard
                decimal? ResolveN(int n)
                {
                    if (n == 1) return basePrice;
                    // Ordinal: the breakpoint at ordinal (n-2).
                    int o = n - 2;
                    if (o < 0 || o >= breakpoints.Count) return null;
                    return TierPriceAt(breakpoints[o]);
                }
                var eval = PriceTierFormula.Evaluate(formula, ResolveN, out _);
                val = eval.HasValue ? PriceTierFormula.RoundToCent(eval.Value) : null;
                // A negative formula result counts as no price, so the loop falls back to a lower
                // tier.
                if (val is < 0) val = null;
            }
            else
            {
                val = manual.TryGetValue(bp, out var mv) ? mv : null;
            }

            memo[bp] = val;
            return val;
        }

        // Walk breakpoints from highest to lowest and take the first one the aggregate reaches
        // whose price resolves. A qualifying tier with no price, such as a formula that failed,
        // went negative or hit a cycle, falls through to the next lower breakpoint. If nothing
        // qualifies, the base price applies with no label.
        for (int i = breakpoints.Count - 1; i >= 0; i--)
        {
            int bp = breakpoints[i];
            if (bp > aggregateQuantity) continue;
            var p = TierPriceAt(bp);
            // The label ordinal is index + 2 because "Tier 1" is the base price. Index 0 with
            // breakpoint 10 gives "Tier 2 · 10+", which matches the numbering formulas use.
            if (p != null) return (p, $"Tier {i + 2} · {bp}+"); // ordinal = index + 2
        }
        return (basePrice, null);
    }
}
