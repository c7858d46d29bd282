using Flex.Models;

namespace Flex.Services;

/// <summary>
/// Applying the pricing engine to existing job lines.
///
/// The engine, its resolver and `JobPricingCalculator` are mature and pure; what this adds
/// is the consumer. `Job.SubTotal/TaxAmount/Total/Balance` and each line's
/// `UnitPrice/LineTotal` are *stored* everywhere, Admin's `JobViewModel.Total`
/// does no arithmetic, and repricing simply was not invoked when lines changed. So
/// every job computed when its lines were written, and never again.
///
/// **Repricing writes nothing unknown.** A line whose price cannot be resolved (no
/// service-type link, no default contact, an empty matrix cell) is *reported* in
/// the result, never zeroed — the flag being the point of the engine's resolved-method
/// cache. That is why `RepriceJobAsync` takes a report rather than raising: one job
/// with one unlinked part cannot break the page that is showing it.
/// </summary>
public interface IJobPricingService
{
    /// <summary>
    /// Reprices every line whose price came from the engine and stores the result and
    /// the recomputed totals.
    ///
    /// Lines with an <b>explicit</b> <c>PriceOverride</c> are left at it, by design: a
    /// pinned price survives. That is what lets a user pin an item to its template
    /// price (one stored `UnitPrice` drives the line and every report), and — since an
    /// explicit override always wins — what makes the stale `PriceOverride` field
    /// harmless once a line is Enforced.
    ///
    /// Shipping is not a line — it is `Job.ShippingCharge`, and this
    /// does not touch it.
    ///
    /// Non-destructive on a line it cannot price: a resolve failure is reported in
    /// <see cref="RepriceResult.Unresolved"/> and that line keeps its stored price.
    /// </summary>
    Task<RepriceResult> RepriceJobAsync(int jobId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The resolved price for every item and extra-party line on the job, without
    /// writing anything.
    ///
    /// The preview half: an unpriceable line maps
    /// to <c>null</c> rather than being reported, because that is what a *display*
    /// wants — show the dash, do not reach for the stored price as though the engine had
    /// priced it. Repricing is the one that writes, and it reports what it leaves alone.
    /// Keyed by JobItem / JobExtraPartyItem Id.
    /// </summary>
    Task<Dictionary<int, decimal?>> GetResolvedPricesAsync(int jobId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Why each item line is priced the way it is — the colour source for the Admin's
    /// ⚠ marker, and like <see cref="GetResolvedPricesAsync"/>, read-only
    /// (there is no stored status to serve, and nothing to serve one from).
    /// Keyed by JobItem Id.
    /// </summary>
    Task<Dictionary<int, LinePricingStatus>> GetPricingStatusAsync(int jobId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Recomputes the stored totals from the job's current lines, creates or revises
    /// the single "Tax" line, and refreshes the deposit required/paid flags.
    ///
    /// **Extracted 2026-12-04** from Admin's `JobsController.RecalculateTotals` — the
    /// port the 4.1 sandbox was *given* — so the mobile API can do what Admin does after
    /// a line edit: the old JS widget rendered totals client-side and never recalculated;
    /// Blazor Server does, and lost the line edit. `LineTotal` is not owned here: the
    /// caller recomputes it per line before calling this, exactly as Admin does.
    /// </summary>
    void RecalculateStoredTotals(Job job);
}
