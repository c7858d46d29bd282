using Flex.Models;
using Flex.ViewModels.Customers;

namespace Flex.Services;

/// <summary>
/// The organization's customer lead-source list — one shared contract, used
/// by Blazor now and by the API when that work needs one. The contract carries the per-call org id;
/// it does NOT carry a scoped DbContext.
///
/// Deliberately returns <see cref="LeadSourceOption"/> rather than `Location`:
/// nobody above this seam should have to know the source lives in the shared
/// location table.
/// </summary>
public interface ILeadSourceService
{
    /// <summary>The org's sources in displayed order — the field's dropdown.</summary>
    Task<IReadOnlyList<LeadSourceOption>> ListAsync(int orgId, bool includeInactive = false, CancellationToken ct = default);

    /// <summary>The org's sources with their row counts — the management window.</summary>
    Task<IReadOnlyList<LeadSourceUsage>> ListWithUsageAsync(int orgId, CancellationToken ct = default);

    /// <summary>
    /// Only create takes actorUserId. Update, move, merge and delete carry no actor through this
    /// contract.
    /// </summary>
    Task<LeadSourceWriteResult> CreateAsync(int orgId, string name, string actorUserId, CancellationToken ct = default);
    /// <summary>
    /// orgId and id are both int with orgId first, so a call with them swapped still compiles.
    /// isActive is nullable.
    /// </summary>
    Task<LeadSourceWriteResult> UpdateAsync(int orgId, int id, string name, bool? isActive, CancellationToken ct = default);
    /// <summary>
    /// delta is a signed int, like the progress-tag move's direction.
    /// </summary>
    Task<LeadSourceWriteResult> MoveAsync(int orgId, int id, int delta, CancellationToken ct = default);
    /// <summary>
    /// sourceId and targetId are both int. Swapping them merges the other way round.
    /// </summary>
    Task<LeadSourceWriteResult> MergeAsync(int orgId, int sourceId, int targetId, CancellationToken ct = default);
    Task<LeadSourceWriteResult> DeleteUnusedAsync(int orgId, int id, CancellationToken ct = default);

    /// <summary>
    /// Resolve + audit-then-apply a requested lead source onto a customer — the
    /// single choke point for this write. The caller
    /// still calls SaveChangesAsync; the `CustomerAudit` row commits in that same
    /// transaction or not at all. Returns the outcome without touching the customer
    /// when the request is a no-op.
    /// </summary>
    Task<LeadSourceResolution> ApplyToCustomerAsync(Customer customer, LeadSourceSelection selection, bool allowCreate, string actorUserId, CancellationToken ct = default);
}
