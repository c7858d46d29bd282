using Flex.ViewModels.Jobs;

namespace Flex.Services
{
    /// <summary>
    /// Merges one job into another within an organization. Candidates are restricted to merges that
    /// cannot lose billed or moved stock, and the source is soft-deleted, not removed.
    /// </summary>
    public interface IJobMergeService
    {
        /// <summary>
        /// Find candidate source jobs whose names contain the target's Base ID and
        /// whose mergeable state allows a non-destructive merge (no invoices/payments,
        /// no transfer/consumption/fulfillment, no completed job updates).
        /// </summary>
        Task<List<MergeCandidate>> GetMergeCandidatesAsync(int targetJobId, int organizationId);

        /// <summary>
        /// Move source job's estimates / materials / labor / charges / attachments /
        /// updates / attributes / measurements / pack / tasks / active hardware locks into
        /// the target, dedupe where data overlaps, then soft-delete the source.
        /// PROPOSALS: proposal
        /// material/charge lines survive a merge by default; DiscardLines=true resolves
        /// them to a redundancy guard check instead (fail-fast — the caller's consent).
        /// </summary>
        Task<JobMergeResult> MergeAsync(int targetJobId, int sourceJobId, int organizationId, string userEmail, string userName);
    }
}
