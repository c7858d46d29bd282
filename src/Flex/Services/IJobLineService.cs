using Flex.Models;
using Flex.ViewModels.Jobs;

namespace Flex.Services;

/// <summary>
/// Every write to a job's items, labor, and charges — the three things a job's
/// totals are built from.
///
/// Totals in Flex are stored (Job.Total, plus SubTotal / TaxAmount / Balance) and
/// recalculated by hand after every line change, and that recalc is asymmetric
/// across the three lines: an item add recalculated, an item edit
/// (JobEditItem.cshtml.cs) and an item delete (JobDeleteItem.cshtml.cs) did
/// not — so Job.Total drifted from the sum of its items. Labor and charges are an
/// independent axis left completely alone: the percent line re-bases on the
/// labor subtotal but nothing recalculated that subtotal.
///
/// Every method recalculates, because the stored total has no other way to stay
/// true to its lines. Jobs are small (tens of lines), so the recalc is not
/// measurably expensive.
///
/// **Labor duration.** Labor is priced hourly (LaborRate) across both qty units.
/// In the Hours unit the duration is DurationHours, so it drives the total: cost =
/// rate × hours. In the Days and Half Days units 0.1 has no duration — there is one
/// rate per unit and qty counts the units — so nothing is derived and the total is
/// the cost axis alone. Unit awareness lives in
/// <see cref="JobPricingCalculator.LaborTotal"/>, not at each caller.
/// </summary>
public interface IJobLineService
{
    // --- Items ---
    Task<JobLineResult> AddItemAsync(int jobId, AddJobItemRequest request, ApplicationUser actor, bool actorIsSystemAdmin, CancellationToken ct = default);
    /// <summary>
    /// Keyed by the JobItem Id rather than the job Id, so the owning job comes from the item row.
    /// Like every method here, it must leave the stored totals recalculated, or Job.Total drifts
    /// from its items.
    /// </summary>
    Task<JobLineResult> UpdateItemAsync(int jobItemId, UpdateJobItemRequest request, ApplicationUser actor, bool actorIsSystemAdmin, CancellationToken ct = default);
    /// <summary>
    /// A removal changes the totals as much as an add does, so the same recalculation applies.
    /// </summary>
    Task<JobLineResult> RemoveItemAsync(int jobItemId, ApplicationUser actor, bool actorIsSystemAdmin, CancellationToken ct = default);

    // --- Labor ---
    Task<JobLineResult> AddLaborAsync(int jobId, AddJobLaborRequest request, ApplicationUser actor, bool actorIsSystemAdmin, CancellationToken ct = default);
    /// <summary>
    /// In the Hours unit the duration drives the cost: rate 40 × 2.5 hours = 100. In Days and Half
    /// Days, qty counts units and no duration is derived. JobPricingCalculator.LaborTotal owns that
    /// split.
    /// </summary>
    Task<JobLineResult> UpdateLaborAsync(int laborItemId, UpdateJobLaborRequest request, ApplicationUser actor, bool actorIsSystemAdmin, CancellationToken ct = default);
    /// <summary>
    /// actorIsSystemAdmin is passed beside actor rather than derived from it, so the caller decides
    /// it.
    /// </summary>
    Task<JobLineResult> RemoveLaborAsync(int laborItemId, ApplicationUser actor, bool actorIsSystemAdmin, CancellationToken ct = default);

    // --- Charges ---
    Task<JobLineResult> AddChargeAsync(int jobId, AddJobChargeRequest request, ApplicationUser actor, bool actorIsSystemAdmin, CancellationToken ct = default);
    Task<JobLineResult> UpdateChargeAsync(int chargeId, UpdateJobChargeRequest request, ApplicationUser actor, bool actorIsSystemAdmin, CancellationToken ct = default);
    Task<JobLineResult> RemoveChargeAsync(int chargeId, ApplicationUser actor, bool actorIsSystemAdmin, CancellationToken ct = default);
}
