using Flex.Models;

namespace Flex.Services;

/// <summary>
/// Single source of truth for what a job's live, non-removed lines have already been
/// billed for across ALL its unpaid invoices. Every "what needs to be invoiced"
/// calculation (the generate-invoice dialog, the job viewer's New/Add badges and
/// "Revise Invoice" gate, the created-invoice viewer's delta banner) must go through
/// here so GetNewItems / GetAddedItems / Job.HasAddedItems cannot drift apart.
/// </summary>
public interface IInvoicedLineService
{
    /// <summary>
    /// Description prefix of tier price adjustment credit lines.
    /// </summary>
    public const string TierCreditDescriptionPrefix = "Tier price adjustment";

    /// <summary>
    /// Gathers what the job's live lines were billed for across all its unpaid invoices. Feed the
    /// result to ComputeUnbilledDelta or its async variant so every New/Added/Modified/Removed
    /// split starts from one billed baseline.
    /// </summary>
    Task<BilledLineSets> GetBilledLineSetsAsync(int jobId, CancellationToken cancellationToken = default);

    /// <summary>
    /// billed-aware split of New/Added/Modified/Removed plus the aggregate
    /// needs-invoice deltas (new charges, added quantity, unit-price moves).
    /// </summary>
    UnbilledDelta ComputeUnbilledDelta(Job job, BilledLineSets billed);

    /// <summary>
    /// Price-resolution-injected variant: callers that already resolved each live
    /// job item's unit price pass the map (Dictionary ItemId → nullable price),
    /// so the NEW/ADDED split and the DeltaSubtotal basis cost no extra queries
    /// and project the engine-resolved tier pricing instead of the raw sell
    /// price. Ids missing from the map fall back to the sell price.
    /// </summary>
    Task<UnbilledDelta> ComputeUnbilledDeltaAsync(Job job, BilledLineSets billed,
        IReadOnlyDictionary<int, decimal?> resolvedPrices,
        CancellationToken cancellationToken = default);
}
