using Flex.ViewModels.Jobs;

namespace Flex.Services;

/// <summary>
/// Case-insensitive "is this item on the job already?" search. Shared by
/// the single-job mutation pages (Receiving/Checkout/Consolidate/Returns /
/// actions-menu Add) and the Collect-by-Box substitution — the one place
/// this EF round trip lives. Org-scoped via the parent orders.
/// </summary>
public interface IJobLineSearchService
{
    /// <summary>
    /// perTypeCap limits results for each line type (default 25). Matching ignores case and is
    /// scoped to the organization.
    /// </summary>
    Task<LineItemSearchResult> SearchAsync(int jobId, int organizationId, string term,
        int perTypeCap = 25,
        CancellationToken ct = default);
}
