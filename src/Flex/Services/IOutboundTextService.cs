using Flex.Models;
using Flex.ViewModels.Jobs;

namespace Flex.Services;

/// <summary>
/// Service for sending SMS text messages to customers
/// </summary>
/// <remarks>
/// `QueueOnMyWayAsync` returns a <see cref="OutboundTextResult"/>.
/// The two calls below it never returned an HTTP status — they answer in domain
/// terms and their callers already branch on the value.
///
/// **Resolves and audits, and nothing else.** What should be on this client's screen at
/// cut time is a decision `DashboardService`, `JobsController` and
/// `OfflineDashboardService` disagree about today (see
/// <see cref="OutstandingJobsReadModel"/>), and a
/// switch arm that chose one of them would hand the mobile app a fourth answer.
/// </remarks>
public interface IOutboundTextService
{
    /// <summary>
    /// Queue an "On My Way" message for a job
    /// </summary>
    /// <param name="jobId">The job ID</param>
    /// <param name="actor">The staff member sending the message (must have PhoneNo)</param>
    /// <param name="etaMinutes">Expected arrival in minutes</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Queued message or error with reason</returns>
    Task<OutboundTextResult> QueueOnMyWayAsync(
        int jobId,
        ApplicationUser actor,
        int etaMinutes,
        CancellationToken ct = default);

    /// <summary>
    /// Preview the On My Way message without sending
    /// </summary>
    Task<string> PreviewOnMyWayAsync(
        int jobId,
        ApplicationUser actor,
        int etaMinutes,
        CancellationToken ct = default);

    /// <summary>
    /// List the outbound text messages queued or sent for a job, newest first — so a client
    /// shows what went out instead of staying silent once the sheet closes.
    /// </summary>
    /// <remarks>
    /// This is the *whole* history display. Both admin list methods
    /// that once carried this name are gone: `ConversationHistoryService` (carrying the three
    /// failed review items and unmatched-inbound rows, with `JobsController` as its one
    /// caller) and `RecentMessagesViewModel.TotalCount` (zero callers).
    ///
    /// Add at use. There is nothing else that can carry the name now, although it was decided that
    /// per-job lookups should return an empty list rather than take one past all callers.
    /// </remarks>
    Task<IReadOnlyList<OutboundTextMessage>> ListForJobAsync(
        int jobId,
        int organizationId,
        CancellationToken ct = default);
}
