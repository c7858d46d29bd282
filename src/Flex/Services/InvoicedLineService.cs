using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

/// <summary>
/// What a job's finalized invoices (every status but Draft and Cancelled) already bill: the job
/// lines they stamp, the unit price and quantity each material line was billed at, and the tier
/// price adjustments already issued per job item.
/// </summary>
public class BilledLineSets
{
    public HashSet<int> JobItemIds { get; } = new();
    public HashSet<Guid> JobItemSyncIds { get; } = new();
    public HashSet<Guid> LaborItemSyncIds { get; } = new();
    public HashSet<Guid> CustomChargeSyncIds { get; } = new();

    /// <summary>
    /// Labor or charge lines billed without a stamp (older invoices): every labor line and charge
    /// then counts as billed, since none can be shown to be unbilled.
    /// </summary>
    public bool HasUnstampedLaborOrCharges { get; set; }

    /// <summary>Billed quantity and pre-discount unit price per job item id.</summary>
    public Dictionary<int, (decimal Quantity, decimal UnitPrice)> BilledMaterials { get; } = new();

    /// <summary>Tier price adjustments already issued per job item id (a credit is positive).</summary>
    public Dictionary<int, decimal> IssuedTierCredits { get; } = new();

    public bool IsBilled(JobItem item) =>
        JobItemIds.Contains(item.Id) || (item.SyncId != Guid.Empty && JobItemSyncIds.Contains(item.SyncId));

    public bool IsBilled(LaborItem labor) =>
        HasUnstampedLaborOrCharges || LaborItemSyncIds.Contains(labor.SyncId);

    public bool IsBilled(CustomCharge charge) =>
        HasUnstampedLaborOrCharges || CustomChargeSyncIds.Contains(charge.SyncId);
}

/// <summary>A tier price adjustment owed on a billed job item (a reversal takes one back).</summary>
public class TierCredit
{
    public int JobItemId { get; init; }
    public Guid? JobItemSyncId { get; init; }
    public string ItemName { get; init; } = "";
    public decimal Quantity { get; init; }
    /// <summary>Credit per unit; negative for a reversal.</summary>
    public decimal PerUnitCredit { get; init; }
    public bool IsReversal => PerUnitCredit < 0;
    public decimal Total => Quantity * PerUnitCredit;
}

/// <summary>The job's live lines not yet billed, the pending tier credits, and their totals.</summary>
public class UnbilledDelta
{
    public List<JobItem> Materials { get; init; } = new();
    public List<LaborItem> Labor { get; init; } = new();
    public List<CustomCharge> Charges { get; init; } = new();
    public List<TierCredit> TierCredits { get; init; } = new();
    public bool HasUnbilledLines => Materials.Count > 0 || Labor.Count > 0 || Charges.Count > 0;
    public decimal TierCreditTotal => TierCredits.Sum(c => c.Total);
    public decimal IssuedTierAdjustmentTotal { get; init; }
    /// <summary>Factor of the job's percent discount alone, as a supplemental invoice applies it.</summary>
    public decimal DeltaDiscountFactor { get; init; } = 1m;
    public decimal Subtotal { get; init; }
    public decimal TaxableSubtotal { get; init; }
}

public class InvoicedLineService : IInvoicedLineService
{
    private readonly ApplicationDbContext _context;

    public InvoicedLineService(ApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<BilledLineSets> GetBilledLineSetsAsync(int jobId, CancellationToken cancellationToken = default)
    {
        var lines = await _context.InvoiceLineItems.AsNoTracking()
            .Where(li => li.Invoice!.JobId == jobId
                && li.Invoice.Status != InvoiceStatus.Draft && li.Invoice.Status != InvoiceStatus.Cancelled)
            .Select(li => new { li.JobItemId, li.JobItemSyncId, li.LaborItemSyncId, li.CustomChargeSyncId, li.ItemType, li.Description, li.Quantity, li.UnitPrice, li.OriginalUnitPrice })
            .ToListAsync(cancellationToken);

        var billed = new BilledLineSets();
        foreach (var li in lines)
        {
            if (li.JobItemId.HasValue) billed.JobItemIds.Add(li.JobItemId.Value);
            if (li.JobItemSyncId.HasValue) billed.JobItemSyncIds.Add(li.JobItemSyncId.Value);
            if (li.LaborItemSyncId.HasValue) billed.LaborItemSyncIds.Add(li.LaborItemSyncId.Value);
            if (li.CustomChargeSyncId.HasValue) billed.CustomChargeSyncIds.Add(li.CustomChargeSyncId.Value);
            if ((li.ItemType == InvoiceLineItemType.Labor && li.LaborItemSyncId == null)
                || (li.ItemType == InvoiceLineItemType.Other && li.CustomChargeSyncId == null))
                billed.HasUnstampedLaborOrCharges = true;
            if (!li.JobItemId.HasValue) continue;

            if (li.Description.StartsWith(IInvoicedLineService.TierCreditDescriptionPrefix, StringComparison.Ordinal))
                billed.IssuedTierCredits[li.JobItemId.Value] = billed.IssuedTierCredits.GetValueOrDefault(li.JobItemId.Value) - li.Quantity * li.UnitPrice;
            else
            {
                var (quantity, _) = billed.BilledMaterials.GetValueOrDefault(li.JobItemId.Value);
                billed.BilledMaterials[li.JobItemId.Value] = (quantity + li.Quantity, li.OriginalUnitPrice ?? li.UnitPrice);
            }
        }
        return billed;
    }

    public UnbilledDelta ComputeUnbilledDelta(Job job, BilledLineSets billed) =>
        Compute(job, billed, new Dictionary<int, decimal?>());

    public Task<UnbilledDelta> ComputeUnbilledDeltaAsync(Job job, BilledLineSets billed,
        IReadOnlyDictionary<int, decimal?> resolvedPrices, CancellationToken cancellationToken = default) =>
        Task.FromResult(Compute(job, billed, resolvedPrices));

    /// <summary>
    /// Unbilled lines are priced as the invoice will bill them (their stored price). A tier credit
    /// is owed on a billed, not manually priced item whose resolved tier price has fallen below
    /// the price it was billed at, less what earlier invoices already credited; when the tier
    /// price rises again the credit already issued is reversed.
    /// </summary>
    private static UnbilledDelta Compute(Job job, BilledLineSets billed, IReadOnlyDictionary<int, decimal?> resolvedPrices)
    {
        var items = (job.Items ?? Enumerable.Empty<JobItem>()).Where(i => !i.IsDeleted).ToList();
        var materials = items.Where(i => !billed.IsBilled(i)).ToList();
        var labor = (job.LaborItems ?? Enumerable.Empty<LaborItem>()).Where(l => !l.IsDeleted && !billed.IsBilled(l)).ToList();
        var charges = (job.CustomCharges ?? Enumerable.Empty<CustomCharge>()).Where(c => !c.IsDeleted && !billed.IsBilled(c)).ToList();

        var credits = new List<TierCredit>();
        foreach (var item in items.Where(i => !i.IsPriceOverridden && billed.BilledMaterials.ContainsKey(i.Id)))
        {
            var (quantity, billedPrice) = billed.BilledMaterials[item.Id];
            var owed = resolvedPrices.TryGetValue(item.Id, out var resolved) && resolved.HasValue && quantity > 0
                ? Math.Max(0m, billedPrice - resolved.Value) * quantity
                : billed.IssuedTierCredits.GetValueOrDefault(item.Id);
            var pending = owed - billed.IssuedTierCredits.GetValueOrDefault(item.Id);
            if (Math.Abs(pending) < 0.01m) continue;
            credits.Add(new TierCredit
            {
                JobItemId = item.Id,
                JobItemSyncId = item.SyncId == Guid.Empty ? null : item.SyncId,
                ItemName = item.ItemTemplate?.Name ?? "Item",
                Quantity = quantity,
                PerUnitCredit = InvoiceService.RoundMoney(pending / quantity)
            });
        }

        var factor = job.DiscountPercent is > 0 ? Math.Max(0m, 1m - job.DiscountPercent.Value / 100m) : 1m;
        var materialTotal = materials.Sum(m => m.TotalPrice) - credits.Sum(c => c.Total);
        var laborTotal = labor.Sum(l => l.ActualHours > 0 ? l.ActualCustomerTotal : l.CustomerTotal);
        var chargeTotal = charges.Sum(c => c.EffectivePrice);
        var total = materialTotal + laborTotal + chargeTotal;
        var taxable = (job.TaxMaterials ? materialTotal : 0m) + (job.TaxLabor ? laborTotal : 0m) + (job.TaxCustomCharges ? chargeTotal : 0m);

        return new UnbilledDelta
        {
            Materials = materials,
            Labor = labor,
            Charges = charges,
            TierCredits = credits,
            IssuedTierAdjustmentTotal = billed.IssuedTierCredits.Values.Sum(),
            DeltaDiscountFactor = factor,
            Subtotal = Math.Max(0m, InvoiceService.RoundMoney(total * factor)),
            TaxableSubtotal = Math.Max(0m, InvoiceService.RoundMoney(taxable * factor))
        };
    }
}
