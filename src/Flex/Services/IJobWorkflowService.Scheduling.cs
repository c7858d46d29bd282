using Flex.Models;
using Flex.ViewModels.Jobs;

namespace Flex.Services
{
    /// <summary>
    /// Job lifecycle operations; every mutating call takes the acting user and reports its outcome
    /// through JobWorkflowResult.
    /// </summary>
    public interface IJobWorkflowService
    {
        /// <summary>Jobs (open + closed) in a date window for a calendar grid.</summary>
        Task<List<CalendarEventDto>> GetCalendarEventsAsync(int organizationId, DateTime start, DateTime end, Func<int, string> detailsUrl);
        /// <summary>
        /// Assignee tokens arrive as strings, so an empty sequence is a valid input.
        /// </summary>
        Task<JobWorkflowResult> AssignAsync(int jobId, ApplicationUser actor, IEnumerable<string> assigneeTokens);
        /// <summary>
        /// A null durationMinutes leaves the duration unset; the tokens assign people in the same
        /// call.
        /// </summary>
        Task<JobWorkflowResult> ScheduleAsync(int jobId, ApplicationUser actor, DateTime scheduledDate, int? durationMinutes, IEnumerable<string> assigneeTokens);
        /// <summary>
        /// Takes a reason but no assignees, so rescheduling keeps the current assignees.
        /// </summary>
        Task<JobWorkflowResult> RescheduleAsync(int jobId, ApplicationUser actor, DateTime scheduledDate, string reason, int? durationMinutes);
        /// <summary>
        /// Takes a status definition id, not the JobStatus enum, so organization-defined statuses
        /// can be set.
        /// </summary>
        Task<JobWorkflowResult> SetStatusAsync(int jobId, ApplicationUser actor, int statusDefinitionId, string note = null);
        /// <summary>
        /// issueStoreCredit is the request and canIssueStoreCredit is the caller's permission; both
        /// are passed so the service can weigh the request against the permission.
        /// </summary>
        Task<JobWorkflowResult> CancelAsync(int jobId, ApplicationUser actor, string reason, bool issueStoreCredit, bool canIssueStoreCredit);
        Task<JobWorkflowResult> FinalizeEstimateAsync(int jobId, ApplicationUser actor);

        // New-job creation used by the Create page + Create-from-Location.
        Task<JobWorkflowResult> CreateAsync(CreateJobRequest request, ApplicationUser actor);
        /// <summary>
        /// Next job number in the organization's sequence; the numbering is per organization.
        /// </summary>
        Task<string> GenerateNextJobNumberAsync(int organizationId);
        /// <summary>
        /// Returns the requested number, adjusted when it is already used in the organization.
        /// </summary>
        Task<string> EnsureUniqueJobNumberAsync(string requested, int organizationId);
        Task<(List<ScheduleGroup> Groups, Dictionary<string, int> CustomerDurations)> LoadScheduleGroupContextAsync(int organizationId);

        // Job-update / attachment log + counter-sale-mode helpers used by the Details page + Check In.
        void AddJobUpdateEntry(int jobId, JobUpdateType type, string description, string userEmail, string userName, JobStatus? oldStatus = null, JobStatus? newStatus = null);
        /// <summary>
        /// Returns the created entry so the caller can use it; syncId lets the attachment be
        /// matched across synced instances.
        /// </summary>
        JobUpdate AddJobUpdateAttachmentEntry(int jobId, JobUpdateType type, string description,
            string userEmail, string userName, Guid syncId, string attachmentUrl, string attachmentName);
        /// <summary>
        /// Organization-level switch that changes how the counter handles jobs.
        /// </summary>
        Task<bool> IsCounterSalesModeAsync(int organizationId);
        /// <summary>
        /// Compares the posted unit price against the template to decide whether an add-time line
        /// is being overridden.
        /// </summary>
        Task<bool> IsAddTimeOverrideAsync(int itemTemplateId, decimal postedUnitPrice);
        // Base price of the add-time adjustment item — the counter's add-time line total uses this (qty 1) instead
        // of the client's unit×quantity, so a quantity other than 1 can't inflate an older customer's total
        // (defense-in-depth). Null when the item is missing/inactive.
        Task<decimal?> GetTemplateBasePriceAsync(int itemTemplateId);
    }
}
