using Flex.Models;
using Flex.ViewModels.Jobs;

namespace Flex.Services;

/// <summary>
/// The job aggregate's own rules — availability, assignment/status validation and the
/// audit trail. Completion notes, the stamps, the cancellation credit.
///
/// Put in Flex.Core so the JSON API and the Blazor app resolve
/// ONE implementation: the logic was extracted out of the two workflow
/// handlers verbatim, which is what was keeping the API 0.6% behind Blazor. Clock-in,
/// sync and start-job are not workflow in this sense and stay where they argued.
///
/// **Extracted verbatim from the two workflow handlers** and the snapshot
/// delta re-read. The only change is where each body lives, so the API and the
/// Blazor app resolve one implementation rather than being 0.6% apart.
/// </summary>
/// <remarks>
/// Lives in Flex.Core and never returns an HTTP status. It shipped into
/// Flex.API; the MAUI client deserializes the wire records, not this
/// interface, so that move was free.
/// </remarks>
public interface IJobWorkflowService
{
    // -- Calendar -----------------------------------------------------------

    /// <summary>
    /// The organization's jobs as calendar events for the range.
    /// Was CalendarEntries in Flex.API/ApiEndpoints.cs — the same
    /// logic the Blazor page's CalendarEntries runs now that both read this: exclude
    /// hidden statuses, predict a window from schedule-group settings when the job has
    /// no real one, and treat an open-ended event as running to the end of that day.
    /// No HTTP status for this family.
    /// </summary>
    Task<List<CalendarEventDto>> GetCalendarEventsAsync(int organizationId, DateTime start, DateTime end, Func<int, string> detailsUrl, Func<int, string>? taskDetailsUrl = null);

    /// <summary>
    /// Assign a job. Extracted out of the
    /// JSON API (Flex.API/ApiEndpoints.cs) so the API and the Blazor
    /// page share one implementation, which Blazor Server proves by calling it across the
    /// isolation boundary. Never returns an HTTP status.
    /// </summary>
    Task<JobWorkflowResult> AssignAsync(int jobId, ApplicationUser actor, IEnumerable<string> assigneeTokens);

    /// <summary>
    /// Schedule a job. Extracted out of the JSON API so the API
    /// and the Blazor page share one implementation (like <see cref="AssignAsync"/>).
    /// Never returns an HTTP status.
    /// </summary>
    Task<JobWorkflowResult> ScheduleAsync(int jobId, ApplicationUser actor, DateTime scheduledDate, int? durationMinutes, IEnumerable<string> assigneeTokens);

    /// <summary>
    /// Reschedule a job. Extracted out of the JSON API so the API and
    /// the Blazor page share one
    /// implementation (like <see cref="AssignAsync"/>). Never returns an HTTP status.
    /// </summary>
    Task<JobWorkflowResult> RescheduleAsync(int jobId, ApplicationUser actor, DateTime scheduledDate, string? reason, int? durationMinutes);

    /// <summary>
    /// Set the job's status. Extracted out of the JSON API so the
    /// API and the Blazor page share one
    /// implementation (like <see cref="AssignAsync"/>). Never returns an HTTP status.
    /// </summary>
    Task<JobWorkflowResult> SetStatusAsync(int jobId, ApplicationUser actor, int statusDefinitionId, string? note = null, string? auditSuffix = null, bool systemInitiated = false);

    /// <summary>
    /// Completion-notes gate for the system-status machine — returns the failure detail,
    /// or null when the transition may proceed. A custom status is never a system status,
    /// so `ToSystemStatus` returns `Cancelled` for any custom — which is what
    /// stopped the API setting a custom status from stamping `CompletedDate`/`CancelledDate`.
    /// </summary>
    Task<string?> CheckCompletionNotesAsync(int organizationId, JobStatus fromStatus, JobStatus toStatus, string? completionNotes);

    /// <summary>Is a completion note required for this organization's "Outstanding" system status? Null when the status is absent.</summary>
    Task<bool> RequiresCompletionNotesAsync(int organizationId);

    /// <summary>
    /// Cancel a job. Extracted out of the JSON API so the
    /// API and the Blazor page share one
    /// implementation (like <see cref="AssignAsync"/>). Never returns an HTTP status.
    /// </summary>
    /// <param name="issueStoreCredit">Admin's Cancel modal checkbox.</param>
    Task<JobWorkflowResult> CancelAsync(int jobId, ApplicationUser actor, string reason, bool issueStoreCredit, bool canIssueStoreCredit);

    /// <summary>
    /// Finalize a fixed estimate. Extracted out of the JSON API so
    /// the API and the Blazor page share
    /// one implementation (like <see cref="AssignAsync"/>). Never returns an HTTP status.
    /// </summary>
    Task<JobWorkflowResult> FinalizeEstimateAsync(int jobId, ApplicationUser actor);


    /// <summary>
    /// Create a job from the mobile client's payload — the API's POST /api/jobs.
    /// Resolves (never creates) the Customer and staff by email, enforces the
    /// trade tiers, generates/uniquifies the job number, renders the default description
    /// and pushes the job's items onto the schedule.
    ///
    /// **Not re-checks availability.** POST /api/jobs never ran the check (a quoting client
    /// has no idea if stock is free), and adding it would be a behaviour change, not a
    /// refactor.
    /// </summary>
    /// <remarks>
    /// Never returns an HTTP status — because this service is shared with
    /// Admin, and a web page acting on an HTTP-flavoured result would eventually ship one.
    /// `detailsUrl` was an ASP.NET route (`/jobs/{id}`), so the client bounced straight off
    /// it. The API's own Id-based URL travels as `PushResult.DetailsUrl`, which this
    /// payload carries but the response model dropped on the floor.
    /// </remarks>
    Task<JobWorkflowResult> CreateAsync(CreateJobRequest request, ApplicationUser actor);

    /// <summary>
    /// Next job number for an org: prefix + gap-filled sequence.
    /// Moved here from the Blazor Server component,
    /// which resolved JobSequenceService out of the request scope inside every API call.
    /// </summary>
    Task<string> GenerateNextJobNumberAsync(int organizationId);

    /// <summary>
    /// The number the caller asked for, or — if it is taken — that number with a
    /// numeric suffix. The service owns the method; the JSON API duplicated it privately.
    /// </summary>
    Task<string> EnsureUniqueJobNumberAsync(string requested, int organizationId);

    /// <summary>
    /// Schedule groups plus the *detached* per-group job counts the job creation window
    /// needs, in one call. The API asked for the two separately:
    /// `ScheduleGroups` was their scope's own `scheduleGroupService.GetAllActiveAsync`,
    /// and the group picker binds `SelectedGroupId` from `ScheduleGroups.FirstOrDefault(...)?.Id`
    /// — which is `0` for exactly the orgs that have no groups, and would bind a
    /// `name` containing a comma and a percent sign from a free-text trail mix.
    /// </summary>
    Task<(List<ScheduleGroup> Groups, Dictionary<string, int> PrimaryGroupByUser)> LoadScheduleGroupContextAsync(int organizationId);

    /// <summary>
    /// Inserts a <c>JobUpdateType.StatusUpdate</c> row describing a status change or a
    /// schedule change. Moved here from Blazor Server's JobDetails.razor: that copy
    /// resolved its own `ApplicationDbContext` out of the request scope, so the API's
    /// status and reschedule endpoints never got one.
    /// Lives in Core because that is where `JobUpdate` lives. The older, Blazor-only
    /// `Jobs.razor.cs:1066` got the same treatment (the
    /// per-call scope move). This is the last of
    /// the three: `JobFile.razor.cs:1136` is a Blazor-to-Blazor delegation with no scoping.
    /// </summary>
    void AddJobUpdateEntry(int jobId, JobUpdateType type, string description, string userEmail, string userName, JobStatus? oldStatus = null, JobStatus? newStatus = null);

    /// <summary>
    /// The attachment variant of <see cref="AddJobUpdateEntry"/>. Returns the saved
    /// row because the caller renames the stored file afterward to carry the new
    /// entry's Id — saving it here in the same call, which Admin did, spent an Id
    /// that the caller's re-fetch then threw away, and left every such file under
    /// an Id that restarting the app could hand to the next entry. Carried into the
    /// service.
    /// </summary>
    JobUpdate AddJobUpdateAttachmentEntry(int jobId, JobUpdateType type, string description, string userEmail, string userName, Guid syncId, string attachmentUrl, string attachmentName);

    /// <summary>Counter Sales mode (migration 024). The create flow reads it for `&amp;counter=1`.</summary>
    Task<bool> IsCounterSalesModeAsync(int organizationId);

    /// <summary>
    /// Pricing at the point of entry. Whether the posted unit price
    /// overrides the template's price when the line is added.
    /// </summary>
    Task<bool> IsAddTimeOverrideAsync(int itemTemplateId, decimal postedUnitPrice);

    /// <summary>
    /// The resolved base price for a template along the organization's pricing tree,
    /// ignoring contact (counter-sales pricing needs no contact). Same rule the job
    /// screen applies to a matrix template: `PriceBaseType` seeds the value.
    /// </summary>
    Task<decimal?> GetTemplateBasePriceAsync(int itemTemplateId);
}
