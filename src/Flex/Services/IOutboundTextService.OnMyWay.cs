using Flex.Models;
using Flex.ViewModels.Jobs;

namespace Flex.Services
{
    /// <summary>
    /// Job-contextual outbound sender. Unlike the settlement receipt path, these resolve context FROM a job and need the
    /// per-recipient phone pick, so they do NOT route through ISmsService/CustomerMessageDispatchService.
    ///
    /// QueueOnMyWayAsync is the single dispatch engine for the canonical "On My Way / ETA" SMS:
    /// given a job the caller is PERMITTED to act on, an ETA, and the actor, it queues a customer-facing
    /// IsModuleOwnedSend OutboundTextMessage (+ an internal-CC job-update note) — correctly gated on the checked
    /// recipient rows, NOT the unconditional cohort the Pending worker renders unchecked. It enforces the ordered outcome
    /// contract: job → valid customer phone → ACTIONABLE recipient (UnchecksAll) → then queue.
    /// No half-re-home: QueueOnMyWayAsync is THE single entry — the awake-branch JobsController.SendOnMyWay is
    /// permission-checked and delegates here (its `new ApplicationDbContext()` torpedo is gone), and the distractor path
    /// (JobCommunicationController.SendOnMyWay) uses PreviewOnMyWayAsync to render the SAME message it persists. No POST
    /// reads a client-supplied rendered message; the JobsController cross-tenant scope
    /// filters are fail-closed separately.
    /// </summary>
    public interface IOutboundTextService
    {
        /// <summary>
        /// Persist + queue the canonical "on my way, ETA" SMS for a job, gated on the checked recipient rows.
        /// </summary>
        Task<OutboundTextResult> QueueOnMyWayAsync(int jobId, ApplicationUser actor, int etaMinutes,
            CancellationToken ct = default);

        /// <summary>
        /// Render the canonical On My Way message for a job — the single <see cref="OnMyWayMessageBuilder"/> text the
        /// <see cref="QueueOnMyWayAsync"/> dispatch engine queues — WITHOUT queuing anything. Never throws: a job it
        /// cannot message resolves to the distractor fallback text. Read-only; no permission re-check (the caller —
        /// the already-gated distractor page — owns that).
        /// </summary>
        Task<string> PreviewOnMyWayAsync(int jobId, ApplicationUser actor, int etaMinutes,
            CancellationToken ct = default);

        /// <summary>The job-scoped communication list (org-scoped, newest-first) the inline UI polls.</summary>
        Task<IReadOnlyList<OutboundTextMessage>> ListForJobAsync(int jobId, int organizationId,
            CancellationToken ct = default);
    }
}
