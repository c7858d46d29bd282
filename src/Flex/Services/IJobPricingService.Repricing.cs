using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services
{
    /// <summary>
    /// Job-level pricing orchestrator. Read-mostly in preview mode; writes JobItem
    /// price fields + recomputes Job.ResultingPrice/ItemsRevenue/Subtotal/SalesTax/Total
    /// when the customer is on a net-term account (with audit trail). No writes for cash
    /// sales.
    /// </summary>
    public interface IJobPricingService
    {
        /// <summary>
        /// Reprices the job's lines and recomputes its stored totals.
        /// </summary>
        Task<RepriceResult> RepriceJobAsync(int jobId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets the resolved unit price per line, keyed by JobItemId. A null value
        /// means no price could be resolved for that line.
        /// </summary>
        Task<Dictionary<int, decimal?>> GetResolvedPricesAsync(int jobId, CancellationToken cancellationToken = default);

        /// <returns>
        /// Per-line pricing status keyed by JobItemId — the shared pricing brick's
        /// output (one read-side tag per line; see LinePricingStatus). Unresolved
        /// lines still appear, flagged Unresolved with a Null basis. Read-only: never
        /// writes JobItems or jobs.
        /// </returns>
        Task<Dictionary<int, LinePricingStatus>> GetPricingStatusAsync(
            int jobId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Symmetric recompute of every job's stored totals — used after a count edit
        /// so the editor and the customer portal read the same price. Writes nothing
        /// but the job row's OWN fields (required-slot unit financials, then the
        /// stored totals), matching RepriceJobAsync's post-write step — and the
        /// recompute owes the same NetTierCredits net on resolution-owed lines that
        /// PreviewRepriceAsync already applies. Ordering invariant:
        /// every caller persists lines and body fields FIRST and
        /// makes this call LAST — the locked request code and the legacy
        /// RepriceLineItemsAsync both do, and the transaction-mode prototype must keep
        /// that order. Still never reprices lines; priceless custom lines keep their
        /// body in the totals.
        /// </summary>
        void RecalculateStoredTotals(Job job);
    }
}
