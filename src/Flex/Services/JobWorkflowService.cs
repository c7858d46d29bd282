/*
 * Runs a job through its lifecycle inside one organization: creation with a job-site location,
 * checklist snapshot and priced lines; estimate finalization; assignment, scheduling and
 * rescheduling; status changes; and cancellation with down-payment handling. It also turns jobs
 * and reminder tasks into calendar event DTOs. Each operation loads the job filtered by the
 * actor's organization id, changes tracked entities on the shared ApplicationDbContext, queues
 * JobUpdate audit rows and then saves. Most operations emit a webhook after a successful save when
 * an emitter was injected. Assignment syncing, window clamping, job numbering and status mapping
 * are shared helpers, and the helpers that only add entities depend on a later SaveChangesAsync to
 * persist them.
 */
using System.Text.RegularExpressions;
using Flex.Data;
using Flex.Extensions;
using Flex.Models;
using Flex.ViewModels.Jobs;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// Holds no state beyond the injected dependencies. Every method works through the one injected
/// DbContext, so entities that one helper adds or changes are written by whatever SaveChangesAsync
/// call runs next on that context.
/// </summary>
public class JobWorkflowService : IJobWorkflowService
{
    /// <summary>
    /// The single unit of work for every query and save here; the methods depend on its change
    /// tracking to persist edits made to loaded entities.
    /// </summary>
    private readonly ApplicationDbContext _context;
    /// <summary>
    /// Resolves status definitions by id or by system type, and applies a definition to a job in
    /// SetStatusAsync.
    /// </summary>
    private readonly IJobStatusService _jobStatusService;
    /// <summary>
    /// Used only by CancelAsync to return delivered items and cancel transfers before the job is
    /// marked cancelled.
    /// </summary>
    private readonly IItemReturnService _itemReturnService;
    /// <summary>
    /// Used only by CreateAsync to consume new material items at once when the organization is in
    /// counter sales mode.
    /// </summary>
    private readonly IJobTransferService _jobTransferService;
    private readonly ILogger<JobWorkflowService> _logger;
    /// <summary>
    /// Optional; when it is null no webhook is emitted, and every emission below checks for null
    /// first.
    /// </summary>
    private readonly IWebhookEmitter? _webhooks;
    /// <summary>
    /// Color used for a reminder task whose own ColorHex is null, empty or whitespace.
    /// </summary>
    private const string DefaultReminderColor = "#0d6efd";

    /// <summary>
    /// The webhook emitter defaults to null, so the service can be built without one and then skips
    /// all webhook events.
    /// </summary>
    public JobWorkflowService(
        ApplicationDbContext context,
        IJobStatusService jobStatusService,
        IItemReturnService itemReturnService,
        IJobTransferService jobTransferService,
        ILogger<JobWorkflowService> logger,
        IWebhookEmitter? webhooks = null)
    {
        _context = context;
        _jobStatusService = jobStatusService;
        _itemReturnService = itemReturnService;
        _jobTransferService = jobTransferService;
        _logger = logger;
        _webhooks = webhooks;
    }

    #region Webhooks

    /// <summary>
    /// Builds the webhook payload from the job as it stands in memory, so callers pass it the job
    /// after their changes. PreviousStatus is filled only when a caller passes one. ScheduledEnd
    /// comes from ScheduleWindow.EndOf with the job's stored duration and is null for an
    /// unscheduled job.
    /// </summary>
    private static JobWebhookData BuildJobWebhookData(Job job, JobStatus? previousStatus = null)
    {
        return new JobWebhookData
        {
            Id = job.Id,
            JobNumber = job.JobNumber,
            CustomerId = job.CustomerId,
            Status = job.Status.ToString(),
            PreviousStatus = previousStatus?.ToString(),
            ScheduledDate = job.ScheduledDate,
            ScheduledEnd = job.ScheduledDate.HasValue
                ? Scheduling.ScheduleWindow.EndOf(job.ScheduledDate.Value, job.ScheduledDurationMinutes)
                : null
        };
    }

    #endregion

    #region Calendar projection

    /// <summary>
    /// Returns calendar events for jobs whose arrival window overlaps [start, end], and appends
    /// reminder tasks only when taskDetailsUrl is given. The two callbacks turn a job id or task id
    /// into the event's link, so URL building stays with the caller. Both kinds share the
    /// CalendarEventDto shape, and task events are marked by Kind.
    /// </summary>
    public async Task<List<CalendarEventDto>> GetCalendarEventsAsync(int organizationId, DateTime start, DateTime end, Func<int, string> detailsUrl, Func<int, string>? taskDetailsUrl = null)
    {
        // Calendar range parameters are DateTimeKind.Local (unspecified), matching the stored schedule
        // values. Normalize a UTC input back to local so it compares against the stored values.
        if (start.Kind == DateTimeKind.Utc) start = start.ToLocalTime();
        // Without this conversion a UTC bound would be compared as if it were local wall-clock
        // time and would shift the range by the server's offset.
        if (end.Kind == DateTimeKind.Utc) end = end.ToLocalTime();

        // Pull back far enough to catch a job whose arrival window began before the visible range
        // started but still extends into it (a job arriving 10 min before the calendar view opens
        // must still appear) — bounded by the platform's cap on any single arrival window.
        var earliest = Scheduling.ScheduleWindow.EarliestOverlappingStart(start);
        // AsSplitQuery loads the included assignments in a separate SQL query instead of one
        // joined result. The filter keeps only scheduled jobs of this organization that start
        // between the widened lower bound and end.
        var jobs = await _context.Jobs
            .Include(j => j.Customer)
            .Include(j => j.Assignments).ThenInclude(a => a.User)
            .AsSplitQuery()
            .Where(j => j.OrganizationId == organizationId
                        && j.ScheduledDate.HasValue
                        && j.ScheduledDate >= earliest
                        && j.ScheduledDate <= end)
            .ToListAsync();

        // Drop jobs whose arrival window doesn't actually overlap the calendar range: the query above
        // uses the duration cap as a coarse bound, but a job's real window can be shorter (e.g. 60
        // minutes) and end well inside that cap before `start`.
        jobs = jobs
            .Where(j => j.ScheduledDate!.Value >= start
                        || Scheduling.ScheduleWindow.EndOf(j.ScheduledDate!.Value, j.ScheduledDurationMinutes) > start)
            .ToList();

        // Group context (defaults, colors) for the personal-schedule dots.
        var (groups, primaryGroupByUser) = await LoadScheduleGroupContextAsync(organizationId);
        // Lookup used to turn each assignee's attributed or primary group id into name, color and
        // display order.
        var groupById = groups.ToDictionary(g => g.Id);

        // The job events keep the order in which the query returned them; the calendar client
        // places them by their Start and End.
        var events = jobs.Select(j =>
        {
            var scheduledStart = j.ScheduledDate!.Value;
            // A job with no stored window is shown as 120 minutes. For example, a 9:00 start with
            // a null duration produces an event that ends at 11:00.
            var duration = j.ScheduledDurationMinutes ?? 120;
            var assignees = j.Assignments
                .Select(a =>
                {
                    // Attributed group, otherwise the user's primary group.
                    int? groupId = a.ScheduleGroupId ?? (primaryGroupByUser.TryGetValue(a.UserId, out var primaryId) ? primaryId : (int?)null);
                    // The group resolves to null when no group id was found or the id is not among
                    // this organization's groups. The assignee then has no group name or color and
                    // sorts last, because GroupOrder falls back to int.MaxValue.
                    var group = groupId.HasValue && groupById.TryGetValue(groupId.Value, out var grp) ? grp : null;
                    return new CalendarEventAssigneeDto
                    {
                        UserId = a.UserId,
                        Name = UserDisplayName(a.User),
                        GroupId = groupId,
                        GroupName = group?.Name,
                        GroupColor = group?.ColorHex,
                        GroupOrder = group?.DisplayOrder ?? int.MaxValue
                    };
                })
                .OrderBy(a => a.GroupOrder)
                .ThenBy(a => a.Name)
                .ToList();

            // Start and End are written without a zone designator, which matches the
            // unspecified-kind values stored on the job. Background and border both use the status
            // color, and GroupColor in the extended props is the first non-empty color among the
            // sorted assignees.
            return new CalendarEventDto
            {
                Id = j.Id,
                Title = j.JobNumber + " - " + j.Customer.Name + (string.IsNullOrEmpty(j.Description) ? "" : "\n" + j.Description),
                Start = scheduledStart.ToString("yyyy-MM-ddTHH:mm:ss"),
                End = scheduledStart.AddMinutes(duration).ToString("yyyy-MM-ddTHH:mm:ss"),
                Url = detailsUrl(j.Id),
                BackgroundColor = GetJobStatusColor(j.Status),
                BorderColor = GetJobStatusColor(j.Status),
                DisplayTime = scheduledStart.ToString("h:mm tt"),
                ExtendedProps = new CalendarEventPropsDto
                {
                    JobNumber = j.JobNumber,
                    CustomerName = j.Customer.Name,
                    JobType = j.JobType,
                    Status = j.Status.ToString(),
                    TotalPrice = j.TotalPrice,
                    Description = j.Description ?? "",
                    ScheduledTime = scheduledStart.ToString("h:mm tt"),
                    ScheduledWindow = Scheduling.ScheduleWindow.FormatForDay(scheduledStart, duration, scheduledStart.Date),
                    DurationMinutes = duration,
                    DurationText = FormatDuration(duration),
                    Assignees = assignees,
                    AssigneeNames = string.Join(", ", assignees.Select(a => a.Name)),
                    // Distinct schedule GROUPS the job is assigned to (for the group dots);
                    // first group's color tints the event.
                    GroupIds = assignees
                        .Where(a => a.GroupId.HasValue)
                        .Select(a => a.GroupId!.Value)
                        .Distinct()
                        .ToList(),
                    GroupColor = assignees.Select(a => a.GroupColor).FirstOrDefault(c => !string.IsNullOrEmpty(c))
                }
            };
        }).ToList();

        // Reminder tasks are first-class calendar items: same shape, like an
        // appointment but for a task.
        if (taskDetailsUrl != null)
        {
            // Unlike the job query, this query does no look-back: a reminder shows only when its
            // start lies inside [start, end], whatever its duration.
            var reminders = await _context.ReminderTasks.AsNoTracking()
                .Where(t => t.OrganizationId == organizationId && t.ScheduledStart >= start && t.ScheduledStart <= end)
                .OrderBy(t => t.ScheduledStart)
                .ToListAsync();
            // Reminders are appended after all job events, sorted by their start.
            foreach (var task in reminders)
            {
                var rs = task.ScheduledStart;
                // A zero or negative stored duration is shown as 60 minutes, so a 14:00 reminder
                // with duration 0 ends at 15:00.
                var rd = task.DurationMinutes > 0 ? task.DurationMinutes : 60;
                // The null-forgiving operator is sound here because the whitespace check just
                // above rules out null.
                var color = !string.IsNullOrWhiteSpace(task.ColorHex) ? task.ColorHex! : DefaultReminderColor;
                // Explicit task details URL; reschedule/delete happen in the drill-in UI
                // (ReminderDetailsCard).
                events.Add(new CalendarEventDto
                {
                    Id = task.Id,
                    Kind = "task",
                    Title = task.Title,
                    Start = rs.ToString("yyyy-MM-ddTHH:mm:ss"),
                    End = rs.AddMinutes(rd).ToString("yyyy-MM-ddTHH:mm:ss"),
                    Url = taskDetailsUrl(task.Id),
                    BackgroundColor = color,
                    BorderColor = color,
                    DisplayTime = rs.ToString("h:mm tt"),
                    ExtendedProps = new CalendarEventPropsDto
                    {
                        Status = "Reminder",
                        Description = task.Notes ?? "",
                        ScheduledTime = rs.ToString("h:mm tt"),
                        DurationMinutes = rd,
                        DurationText = FormatDuration(rd),
                        TaskId = task.Id,
                        IsCompleted = task.IsCompleted,
                        IsAllDay = task.IsAllDay,
                        Notes = task.Notes,
                        AssignedToId = task.AssignedToId
                    }
                });
            }
        }

        // The list holds job events first and then any reminder events; callers get both kinds
        // together.
        return events;
    }

    #endregion

    #region Assign / schedule / reschedule

    // A user assigned to a job, optionally attributed to a schedule GROUP (not a team member)
    // that session was scheduled under. GroupId null (or not one of this org's
    // groups) attributes to the user's primary group in the calendar.
    private sealed record AssigneeRequest(string UserId, int? GroupId);

    /// <summary>
    /// Replaces the job's crew with the given tokens and writes one internal audit row describing
    /// the difference. When the sync reports no change, it returns early without saving or emitting
    /// a webhook.
    /// </summary>
    public async Task<JobWorkflowResult> AssignAsync(int jobId, ApplicationUser actor, IEnumerable<string> assigneeTokens)
    {
        var job = await _context.Jobs.FirstOrDefaultAsync(j => j.Id == jobId && j.OrganizationId == actor.OrganizationId);
        if (job == null) return JobWorkflowResult.NotFoundResult();
        // Each token is a user id with an optional "|groupId". See ParseAssigneeTokens for how
        // duplicates and invalid group ids are dropped.
        var (assigned, unassigned, changed) = await SyncJobAssignmentsAsync(job, ParseAssigneeTokens(assigneeTokens), actor);

        if (!changed)
            return JobWorkflowResult.Ok(job.Id, "Assignments unchanged.");

        var parts = new List<string>();
        if (assigned.Count > 0) parts.Add("Assigned: " + string.Join(", ", assigned));
        if (unassigned.Count > 0) parts.Add("Unassigned: " + string.Join(", ", unassigned));
        // Reached only when the sync changed nothing but group attribution: no one was added or
        // removed, yet a ScheduleGroupId moved.
        if (parts.Count == 0) parts.Add("Group assignments updated");
        var message = string.Join("; ", parts);
        // Set before the save so that the assignment changes and the audit row are written
        // together with the job's modifier.
        job.ModifiedBy = actor.Email;
        _context.JobUpdates.Add(new JobUpdate
        {
            JobId = job.Id,
            UpdateType = JobUpdateType.ScheduleChange,
            Description = message,
            IsInternal = true,
            CreatedBy = actor.Email,
            CreatedByName = (actor.FirstName + " " + actor.LastName).Trim()
        });

        try
        {
            await _context.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error assigning job {JobId}", jobId);
            // Any failure of the save, including the assignment rows added by the sync, is
            // reported as a failed result instead of being thrown.
            return JobWorkflowResult.Fail(job.Id, "An error occurred while updating assignments.", null, true);
        }

        // The webhook fires only after the save succeeded, so subscribers never see an assignment
        // that was not stored.
        if (_webhooks != null)
            await _webhooks.EmitAsync(job.OrganizationId, "job.assigned", BuildJobWebhookData(job));

        return JobWorkflowResult.Ok(job.Id, message);
    }

    /// <summary>
    /// Schedules a job: it sets the arrival window, syncs the crew, moves the job to Scheduled
    /// (enum and, where used, its status definition), writes an audit entry and a progress state,
    /// then saves once. A job that is not in Estimated status is still scheduled; the caller gets a
    /// warning alongside the success.
    /// </summary>
    public async Task<JobWorkflowResult> ScheduleAsync(
        int jobId,
        ApplicationUser actor,
        DateTime scheduledDate,
        int? durationMinutes,
        IEnumerable<string> assigneeTokens)
    {
        var job = await _context.Jobs
            .Include(j => j.JobStatusDefinition)
            .FirstOrDefaultAsync(j => j.Id == jobId && j.OrganizationId == actor.OrganizationId);
        if (job == null) return JobWorkflowResult.NotFoundResult();

        // Arrival window: explicit argument wins; otherwise keep what the job already has
        // (e.g. a portal booking with its window); otherwise the org default.
        if (durationMinutes.HasValue)
            job.ScheduledDurationMinutes = ClampDuration(durationMinutes.Value);
        else if (job.ScheduledDurationMinutes == null)
            job.ScheduledDurationMinutes = await GetOrgDefaultWindowMinutesAsync(job.OrganizationId);

        // Assignment (if provided) — each session picks its own crew.
        // Done BEFORE the status flip so the prerequisite check — which treats assignments as
        // scheduling data — sees the crew the user picked here.
        var (assignedNames, _, _) = await SyncJobAssignmentsAsync(job, ParseAssigneeTokens(assigneeTokens), actor);

        string? warning = null;
        // This is advisory only: a Draft, InProgress or even Completed job still goes through, and
        // the text travels back in the result's warning.
        if (job.Status != JobStatus.Estimated)
            warning = "Note: Scheduling a job that isn't in Estimated status.";

        // Move into the Scheduled status.
        if (job.JobStatusDefinitionId.HasValue)
        {
            var scheduledStatus = await _jobStatusService.GetSystemStatusDefinitionAsync(actor.OrganizationId, JobStatus.Scheduled);
            if (scheduledStatus != null)
                job.JobStatusDefinitionId = scheduledStatus.Id;
        }

        // A UTC input is first converted to server-local time and then stripped of its kind, so
        // the stored value is plain wall-clock time like every other schedule value. For example,
        // a UTC 14:00 input on a server at UTC-5 is stored as 09:00 Unspecified.
        if (scheduledDate.Kind == DateTimeKind.Utc) scheduledDate = scheduledDate.ToLocalTime();
        scheduledDate = DateTime.SpecifyKind(scheduledDate, DateTimeKind.Unspecified);

        // Captured before the overwrite so that the audit entry and the webhook's PreviousStatus
        // show where the job came from.
        var oldStatus = job.Status;
        job.ScheduledDate = scheduledDate;
        job.Status = JobStatus.Scheduled;
        job.ModifiedBy = actor.Email;
        // Scheduling changes the work order output (the visit
        // date on the PDF), so it counts toward the regeneration budget.
        job.IsPendingSync = true;

        var actorName = (actor.FirstName + " " + actor.LastName).Trim();
        // The audit note includes the year and the final window, which at this point is the
        // clamped argument, the kept value or the organization default.
        var note = "Job scheduled for " + Scheduling.ScheduleWindow.Format(scheduledDate, job.ScheduledDurationMinutes, includeYear: true);
        if (assignedNames.Count > 0) note += ". Assigned: " + string.Join(", ", assignedNames);

        // AddJobUpdateEntry only queues the row; it is written by the SaveChangesAsync below, in
        // the same save as the status change.
        AddJobUpdateEntry(job.Id, JobUpdateType.StatusChange, note, actor.Email, actorName, oldStatus, JobStatus.Scheduled);

        // Apply the progress state tied to scheduling.
        await JobProgressAutoApply.ApplyAsync(_context, job, "JobScheduled", actor.Email, actorName);

        try
        {
            await _context.SaveChangesAsync();
            if (_webhooks != null)
            {
                await _webhooks.EmitAsync(job.OrganizationId, "job.scheduled", BuildJobWebhookData(job, oldStatus));
            }

            // The user-facing message leaves out the year, unlike the audit note. The warning from
            // above is passed along even on success.
            return JobWorkflowResult.Ok(job.Id, "Job scheduled successfully for " + Scheduling.ScheduleWindow.Format(scheduledDate, job.ScheduledDurationMinutes) + "!", warning);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error scheduling job {JobId}", jobId);
            // The warning is kept on failure as well, so the caller can show both.
            return JobWorkflowResult.Fail(job.Id, "An error occurred while scheduling the job.", warning);
        }
    }

    /// <summary>
    /// Moves the start and optionally the window of a job that is Scheduled, or of a Draft or
    /// Estimated job that already carries a date. It appends a timestamped line to the job's notes,
    /// saves, and then records a customer-visible update entry.
    /// </summary>
    public async Task<JobWorkflowResult> RescheduleAsync(
        int jobId,
        ApplicationUser actor,
        DateTime scheduledDate,
        string? reason,
        int? durationMinutes)
    {
        var job = await _context.Jobs.FirstOrDefaultAsync(j => j.Id == jobId && j.OrganizationId == actor.OrganizationId);
        if (job == null) return JobWorkflowResult.NotFoundResult();
        // A draft/estimated job may already carry a planning date (set when created or scheduled)
        // without being in the Scheduled status yet — "Reschedule" is the right tool to fix that
        // date too; only block it entirely when there's no date at all.
        if (scheduledDate == default)
            return JobWorkflowResult.Fail(job.Id, "A valid scheduled date and time is required.");
        // Allowed states, checked case by case: Scheduled always passes; Draft or Estimated passes
        // only with an existing ScheduledDate; InProgress, Completed, Cancelled and the rest are
        // refused whatever date they have.
        if (job.Status != JobStatus.Scheduled
            && !((job.Status == JobStatus.Draft || job.Status == JobStatus.Estimated) && job.ScheduledDate.HasValue))
            return JobWorkflowResult.Fail(job.Id, "Only scheduled jobs (or draft/estimated jobs that already have a scheduled date) can be rescheduled.");

        // Same normalization as in ScheduleAsync: UTC is converted to server-local time and the
        // kind is set to Unspecified before the value is compared and stored.
        if (scheduledDate.Kind == DateTimeKind.Utc) scheduledDate = scheduledDate.ToLocalTime();
        scheduledDate = DateTime.SpecifyKind(scheduledDate, DateTimeKind.Unspecified);

        // Capture before overwriting, for the audit note — the window may change without the
        // start time changing at all (shortening/lengthening the same arrival time).
        var oldStart = job.ScheduledDate;
        var oldDuration = job.ScheduledDurationMinutes;

        job.ScheduledDate = scheduledDate;
        // With no duration argument the existing window is kept, so a reschedule that only moves
        // the start does not reset the window to a default.
        if (durationMinutes.HasValue)
            job.ScheduledDurationMinutes = ClampDuration(durationMinutes.Value);
        job.ModifiedBy = actor.Email;
        // Reschedule shows on the work order PDF too (new
        // visit date), so it budgets a regeneration as well.
        job.IsPendingSync = true;

        var newWindow = Scheduling.ScheduleWindow.Format(scheduledDate, job.ScheduledDurationMinutes, includeYear: true);
        // The note depends on what changed. If the start is the same and only the window changed
        // (for example 9:00 for 120 minutes to 9:00 for 60), it reads "Arrival window changed to
        // …". In every other case, including a start that did not change at all, it reads
        // "rescheduled from … to …", and an old null start is shown as "unscheduled".
        var rescheduleNote = oldStart == scheduledDate && oldDuration != job.ScheduledDurationMinutes
            ? "Arrival window changed to " + newWindow
            : "Job rescheduled from " + Scheduling.ScheduleWindow.Format(oldStart, oldDuration, none: "unscheduled", includeYear: true) + " to " + newWindow;
        if (!string.IsNullOrWhiteSpace(reason))
            rescheduleNote += ". Reason: " + reason;

        // Add the reschedule note to the job's notes
        job.Notes = string.IsNullOrWhiteSpace(job.Notes)
            ? rescheduleNote
            : $"{job.Notes}\n\n{DateTime.UtcNow.ToLocalTime():MM/dd/yyyy h:mm tt} - {rescheduleNote}";

        try
        {
            // This first save writes the job's new schedule and notes; the update entry is added
            // and saved by a second save below. If that second save fails, the result is a failure
            // while the new schedule is already stored.
            await _context.SaveChangesAsync();

            // Also add a job update entry
            var jobUpdate = new JobUpdate
            {
                JobId = job.Id,
                UpdateType = JobUpdateType.ScheduleChange,
                Description = rescheduleNote,
                IsInternal = false,
                CreatedBy = actor.Email,
                CreatedByName = (actor.FirstName + " " + actor.LastName).Trim()
            };
            _context.JobUpdates.Add(jobUpdate);
            await _context.SaveChangesAsync();

            if (_webhooks != null)
            {
                // A reschedule emits the same "job.scheduled" event as a first scheduling, but
                // without a PreviousStatus because the status does not change here.
                await _webhooks.EmitAsync(job.OrganizationId, "job.scheduled", BuildJobWebhookData(job));
            }

            return JobWorkflowResult.Ok(job.Id, "Job rescheduled successfully for " + Scheduling.ScheduleWindow.Format(scheduledDate, job.ScheduledDurationMinutes) + "!");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error rescheduling job {JobId}", jobId);
            return JobWorkflowResult.Fail(job.Id, "An error occurred while rescheduling the job.", null, true);
        }
    }

    #endregion

    #region Status

    /// <summary>
    /// Maps a status definition to the built-in enum. A system definition with a type returns that
    /// type. Otherwise a definition that counts as completed maps to Completed, one that needs a
    /// schedule date maps to Scheduled, and any other maps to InProgress. For example, a custom
    /// "Awaiting parts" definition with neither flag becomes InProgress.
    /// </summary>
    public static JobStatus StatusFor(JobStatusDefinition definition)
    {
        if (definition.IsSystemStatus && definition.SystemStatusType.HasValue)
            return definition.SystemStatusType.Value;

        if (definition.CountsAsCompleted)
            return JobStatus.Completed;

        return definition.RequiresScheduleDate ? JobStatus.Scheduled : JobStatus.InProgress;
    }

    /// <summary>
    /// Returns false when the organization has no settings row, so the notes requirement is opt-in.
    /// </summary>
    public async Task<bool> RequiresCompletionNotesAsync(int organizationId)
    {
        // A dedicated, queryable org-settings column.
        return await _context.OrganizationSettings.AsNoTracking()
            .AnyAsync(s => s.OrganizationId == organizationId && s.RequireCompletionNotes);
    }

    /// <summary>
    /// Returns an error message only when three things hold: the move counts as a completion, the
    /// notes don't satisfy JobCompletionNotes, and the organization requires notes. The database is
    /// queried only after the first two checks pass; any other case returns null.
    /// </summary>
    public async Task<string?> CheckCompletionNotesAsync(int organizationId, JobStatus fromStatus, JobStatus toStatus, string? completionNotes)
    {
        if (!JobCompletionNotes.IsCompletion(fromStatus, toStatus)) return null;
        if (JobCompletionNotes.IsSatisfied(completionNotes)) return null;
        return await RequiresCompletionNotesAsync(organizationId)
            ? "Completion notes are required before this job can be marked complete. Describe the work that was done."
            : null;
    }

    /// <summary>
    /// Applies a status definition chosen by id. It checks the definition's organization and the
    /// completion-notes rule, updates the enum and the definition, records a customer-visible
    /// update entry with old and new status, and emits webhooks. The auditSuffix records an
    /// automatic cause, and systemInitiated skips the notes rule for automatic syncs.
    /// </summary>
    public async Task<JobWorkflowResult> SetStatusAsync(int jobId, ApplicationUser actor, int statusDefinitionId, string? note = null, string? auditSuffix = null, bool systemInitiated = false)
    {
        var job = await _context.Jobs
            .Include(j => j.JobStatusDefinition)
            .FirstOrDefaultAsync(j => j.Id == jobId && j.OrganizationId == actor.OrganizationId);
        if (job == null) return JobWorkflowResult.NotFoundResult();

        var targetStatus = await _jobStatusService.GetStatusDefinitionAsync(statusDefinitionId);
        // A definition id from another organization is treated the same as a missing one, so a
        // user cannot apply another tenant's status.
        if (targetStatus == null || targetStatus.OrganizationId != actor.OrganizationId)
            return JobWorkflowResult.Fail(job.Id, "Invalid status selected.");

        // The old name for the audit text prefers the definition's name and falls back to the enum
        // name when the job has no definition.
        var oldStatusName = job.JobStatusDefinition?.Name ?? job.Status.ToString();
        var oldStatus = job.Status;

        // The completion-notes gate binds every manual status
        // change. systemInitiated exempts the automatic status sync (not a person's action).
        if (!systemInitiated)
        {
            var notesError = await CheckCompletionNotesAsync(job.OrganizationId, oldStatus, StatusFor(targetStatus), note);
            // Returned as a field-level validation error against "note" so the form can show it
            // next to the notes input.
            if (notesError != null) return JobWorkflowResult.Invalid(job.Id, notesError, "note");
        }

        // An automatically applied transition passes a fixed reason
        // (e.g. "job scheduled") so the update row records what actually caused it, not a bare note.
        note = ComposeAuditedNote(note, auditSuffix);

        // The enum is set from the definition before the status service runs, so the StartDate
        // rule and the progress step below use the new value.
        job.Status = StatusFor(targetStatus);
        // A status change alters the work order output (new
        // status line on the PDF), so it counts toward the regeneration budget.
        job.IsPendingSync = true;
        // A job moved to In Progress has started, as an automatic start stamps it (JobLifecycleService).
        if (job.Status == JobStatus.InProgress) job.StartDate ??= DateTime.UtcNow;
        // The status service stores the definition, stamps CompletedDate for a status that
        // RequiresCompletionFields and refuses one that needs a schedule date the job lacks.
        try { await _jobStatusService.UpdateJobStatusAsync(job, statusDefinitionId, actor.Email); }
        catch (InvalidOperationException ex) { return JobWorkflowResult.Fail(job.Id, ex.Message); }

        // Progress states are applied only when the enum actually changes, so moving between two
        // definitions that map to the same enum skips this step.
        if (job.Status != oldStatus)
            await JobProgressAutoApply.ApplyForStatusAsync(_context, job, job.Status,
                actor.Email, (actor.FirstName + " " + actor.LastName).Trim());

        try
        {
            // The definition change, the progress state and this audit row are all written by the
            // single save below.
            var jobUpdate = new JobUpdate
            {
                JobId = job.Id,
                UpdateType = JobUpdateType.StatusChange,
                Description = string.IsNullOrWhiteSpace(note)
                    ? $"Status changed from {oldStatusName} to {targetStatus.Name}"
                    : $"Status changed from {oldStatusName} to {targetStatus.Name}. {note.Trim()}",
                IsInternal = false,
                CreatedBy = actor.Email,
                CreatedByName = (actor.FirstName + " " + actor.LastName).Trim(),
                OldStatus = oldStatus,
                NewStatus = job.Status
            };
            _context.JobUpdates.Add(jobUpdate);
            await _context.SaveChangesAsync();

            if (_webhooks != null)
            {
                await _webhooks.EmitAsync(job.OrganizationId, "job.status_changed", BuildJobWebhookData(job, oldStatus));
                // "job.completed" is emitted in addition to "job.status_changed", and only on
                // entry into Completed, not when a job that was already Completed gets another
                // completed definition.
                if (job.Status == JobStatus.Completed && oldStatus != JobStatus.Completed)
                {
                    await _webhooks.EmitAsync(job.OrganizationId, "job.completed", BuildJobWebhookData(job, oldStatus));
                }
            }

            return JobWorkflowResult.Ok(job.Id, "Job status updated to " + targetStatus.Name + ".");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating job status {JobId}", jobId);
            return JobWorkflowResult.Fail(job.Id, "An error occurred while updating the job status.");
        }
    }

    /// <summary>
    /// Appends a system source (e.g. "arrived: crew arrived at job site") to a status change's
    /// note, so the audit row records what caused the transition without a separate note.
    /// </summary>
    private static string? ComposeAuditedNote(string? note, string? auditSuffix)
    {
        // Whitespace-only notes are treated as absent. For example, note " replaced valve " with
        // suffix "arrived" gives "replaced valve (arrived)", a blank note with that suffix gives
        // "arrived", and a blank suffix returns the trimmed note or null.
        var trimmedNote = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        if (string.IsNullOrWhiteSpace(auditSuffix)) return trimmedNote;
        return trimmedNote == null ? auditSuffix : $"{trimmedNote} ({auditSuffix})";
    }

    #endregion

    #region Cancellation

    /// <summary>
    /// Cancels a job while holding a balance lock on the job and its customer. It first backs out
    /// any down payment that was applied to a draft invoice, then refuses when payments or live
    /// invoices remain, returns items and transfers, settles an unapplied down payment as store
    /// credit when allowed, marks the job Cancelled, saves and commits the lock.
    /// </summary>
    public async Task<JobWorkflowResult> CancelAsync(
        int jobId,
        ApplicationUser actor,
        string? reason,
        bool issueStoreCredit,
        bool canIssueStoreCredit)
    {
        // The default text makes sure the item-return request always carries a reason.
        if (string.IsNullOrWhiteSpace(reason)) reason = "No reason provided";

        // Serialize balance-affecting changes for this job and its customer.
        await using var balanceLock = await Payments.BalanceLock.BeginAsync(_context, actor.OrganizationId,
            new Payments.BalanceLockScope { JobIds = new[] { jobId }, IncludeCustomers = true });

        var job = await _context.Jobs
            .Include(j => j.Customer)
            .Include(j => j.Invoices)
            .FirstOrDefaultAsync(j => j.Id == jobId && j.OrganizationId == actor.OrganizationId);
        if (job == null) return JobWorkflowResult.NotFoundResult();
        // A repeat cancel is a warning with no changes, not a failure, so calling this twice is
        // harmless.
        if (job.Status == JobStatus.Cancelled)
            return JobWorkflowResult.Warn(job.Id, "This job is already cancelled.");

        // A down payment that was applied to a draft invoice is reverted first, so the
        // payment guards below judge the job without it.
        if (job.DownPaymentAppliedUtc is not null)
        {
            // Down-payment rows are recognized by their ReferenceNumber text "Down payment" on
            // this job's draft invoices only; payments on sent invoices are left alone.
            var appliedPayments = await _context.InvoicePayments
                .Include(p => p.Invoice)
                .Where(p => p.Invoice.JobId == job.Id
                         && p.Invoice.Status == InvoiceStatus.Draft
                         && p.ReferenceNumber == "Down payment")
                .ToListAsync();
            if (appliedPayments.Any())
            {
                foreach (var applied in appliedPayments)
                {
                    // Reduces the invoice's paid amount by the payment before deleting the row, so
                    // the invoice total matches its remaining payments.
                    applied.Invoice.AmountPaid -= applied.Amount;
                    _context.InvoicePayments.Remove(applied);
                }
                // Clearing the stamp turns the money back into an unapplied down payment, which
                // makes it eligible for the store-credit branch further down.
                job.DownPaymentAppliedUtc = null;
                // Revert the payment status if nothing else has been paid.
                if (job.Invoices?.Any(i => i.Status != InvoiceStatus.Cancelled && i.Status != InvoiceStatus.Consolidated && (i.AmountPaid > 0 || i.StoreCreditApplied > 0)) != true)
                    job.PaymentStatus = "Unpaid";
            }
        }

        // Runs after the revert, so a job whose only payment was the reverted down payment can get
        // past this check.
        if (job.PaymentStatus == "Paid" || job.PaymentStatus == "Partial")
            return JobWorkflowResult.Fail(job.Id, "Cannot cancel a job that has received payment. Please refund the payment first.");

        // Any invoice that is neither Draft nor Cancelled blocks cancellation, including
        // Consolidated ones.
        if (job.Invoices != null && job.Invoices.Any(i => i.Status != InvoiceStatus.Draft && i.Status != InvoiceStatus.Cancelled))
            return JobWorkflowResult.Fail(job.Id, "Cannot cancel a job with sent or paid invoices. Please void the invoices first.");

        try
        {
            // Process returns for all JobSiteHome items and cancel transfers
            var userName = (actor.FirstName + " " + actor.LastName).Trim();
            // Returns every item at this job's site and cancels its transfers under the same user
            // and organization.
            var returnResult = await _itemReturnService.CancelAndReturnAllAsync(new CancelAndReturnRequest
            {
                EntityId = jobId,
                EntityType = "Job",
                Reason = reason,
                UserId = actor.Email,
                UserName = userName,
                OrganizationId = actor.OrganizationId
            });

            // Clearing the tracker discards every pending change in this context, including the
            // down-payment revert above, so a failed return leaves the job exactly as it was
            // stored.
            if (!returnResult.Success)
            {
                // Don't save - transaction rolled back, clear change tracker
                _context.ChangeTracker.Clear();
                return JobWorkflowResult.Fail(jobId, "An error occurred while cancelling the job. Please try again.");
            }

            // Down payment resolution: refund as store credit when requested (and the account
            // allows it) instead of swallowing the customer's money as a silent cancellation.
            decimal storeCreditIssued = 0;
            // Store credit is issued only when all five conditions hold: the caller asked for it,
            // the caller may issue it, there is a positive down payment, it is not applied to an
            // invoice, and the customer is loaded. For example, a 250.00 unapplied down payment
            // with both flags set adds 250.00 to the customer's balance.
            if (issueStoreCredit && job.DownPaymentAmount > 0 && job.DownPaymentAppliedUtc is null && job.Customer != null && canIssueStoreCredit)
            {
                storeCreditIssued = job.DownPaymentAmount!.Value;
                job.Customer.StoreCreditBalance += storeCreditIssued;
                // Each credit entry is one pipe-delimited line (ISO timestamp, amount, actor
                // email, text) appended to the customer's notes.
                var creditEntry = $"{DateTime.UtcNow:O}|{storeCreditIssued}|{actor.Email}|Down payment refunded as store credit on cancellation of job {job.JobNumber}";
                job.Customer.StoreCreditNotes = string.IsNullOrEmpty(job.Customer.StoreCreditNotes)
                    ? creditEntry
                    : job.Customer.StoreCreditNotes + "\n" + creditEntry;
                job.Customer.ModifiedDate = DateTime.UtcNow;
                job.Customer.ModifiedBy = actor.Email;
                AddJobUpdateEntry(job.Id, JobUpdateType.Payment,
                    $"Store credit of {storeCreditIssued:C} issued to {job.Customer.Name} for the unapplied down payment",
                    actor.Email, userName);
                // Clearing the down-payment fields means the closing message below does not also
                // report it as unresolved.
                job.DownPaymentAmount = null;
                job.DownPaymentDate = null;
                job.DownPaymentMethod = null;
                job.DownPaymentNote = null;
            }
            else if (job.DownPaymentAmount > 0 && job.DownPaymentAppliedUtc is null)
            {
                // The money stays recorded on the job; this audit entry flags that no store credit
                // was issued for it.
                AddJobUpdateEntry(job.Id, JobUpdateType.Payment,
                    $"Job cancelled with an UNRESOLVED down payment of {job.DownPaymentAmount!.Value:C} — store credit was not issued",
                    actor.Email, userName);
            }

            // The status definition is cleared instead of mapped, so a cancelled job carries only
            // the enum status.
            job.Status = JobStatus.Cancelled;
            job.JobStatusDefinitionId = null;
            job.ModifiedBy = actor.Email;
            // Cancellation changes the work order output.
            job.IsPendingSync = true;

            // Apply the Cancelled progress state.
            await JobProgressAutoApply.ApplyAsync(_context, job, "JobCancelled", actor.Email, userName);

            // The lock is committed only after this save succeeds. A save exception goes to the
            // catch, and the lock is never committed.
            await _context.SaveChangesAsync();
            if (balanceLock != null)
                await balanceLock.CommitAsync();

            var msg = "Job " + job.JobNumber + " has been cancelled.";
            if (storeCreditIssued > 0)
            {
                msg += $" Down payment of {storeCreditIssued:C} issued as store credit.";
            }
            else if (job.DownPaymentAmount > 0 && job.DownPaymentAppliedUtc is null)
            {
                // Reached only when the down payment was neither credited nor applied, because the
                // store-credit branch clears DownPaymentAmount.
                msg += $" NOTE: the down payment of {job.DownPaymentAmount!.Value:C} was NOT refunded — it remains recorded on the job.";
            }
            if (returnResult.ItemsReturned > 0)
            {
                msg += $" {returnResult.ItemsReturned} delivered item(s) returned to inventory.";
            }
            if (returnResult.TransfersCancelled > 0)
            {
                msg += $" {returnResult.TransfersCancelled} transfer(s) cancelled.";
            }

            // The log records the actor's user id, while the audit rows record the actor's email.
            _logger.LogInformation(
                "Job {JobId} cancelled by user {UserId}. {ItemsReturned} items returned, {TransferCount} transfers cancelled.",
                jobId, actor.Id, returnResult.ItemsReturned, returnResult.TransfersCancelled);

            return JobWorkflowResult.Ok(job.Id, msg);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error cancelling job {JobId}", jobId);
            return JobWorkflowResult.Fail(job.Id, "An error occurred while cancelling the job. Please try again.");
        }
    }

    #endregion

    #region Finalize estimate

    /// <summary>
    /// Publishes a Draft job. It collects every validation error, then moves the job to
    /// AwaitingOptionSelection, Scheduled or Estimated, writes an audit entry, and applies the
    /// scheduling progress state only when the job ends up Scheduled.
    /// </summary>
    public async Task<JobWorkflowResult> FinalizeEstimateAsync(int jobId, ApplicationUser actor)
    {
        var job = await _context.Jobs
            .Include(j => j.Customer)
            .Include(j => j.Items)
            .Include(j => j.LaborItems)
            .Include(j => j.CustomCharges)
            .Include(j => j.JobStatusDefinition)
            .Include(j => j.EstimateOptions)
            .FirstOrDefaultAsync(j => j.Id == jobId && j.OrganizationId == actor.OrganizationId);
        if (job == null) return JobWorkflowResult.NotFoundResult();
        if (job.Status != JobStatus.Draft)
            return JobWorkflowResult.Fail(job.Id, "Only draft estimates can be finalized.");

        // The same workflow serves jobs created as jobs and as estimates; only the wording
        // changes.
        var noun = job.CreatedAs == JobCreationOrigin.Job ? "job" : "estimate";
        var errors = new List<string>();

        // At least one line of any kind is needed: a material item, a labor item or a custom
        // charge.
        if (!job.Items.Any() && !job.LaborItems.Any() && !job.CustomCharges.Any())
            errors.Add($"Please add at least one charge (labor, material, or custom charge) before publishing the {noun}.");

        // A material at zero or a negative price blocks publishing; labor and custom charges are
        // not price-checked here.
        if (job.Items.Any(ji => ji.UnitPrice <= 0))
            errors.Add("All material items must have a unit price.");

        // The checklist check loads this job's estimate pre-inspection with its template and
        // items; the required questions still unanswered come back as a list.
        var missing = JobChecklistService.GetMissingRequired(
            await _context.JobEstimatePreInspections
                .Include(p => p.Template)
                .Include(p => p.Items)
                    .ThenInclude(i => i.TemplateItem)
                .FirstOrDefaultAsync(p => p.JobId == job.Id));
        if (missing.Count > 0) errors.Add(JobChecklistService.FormatMissingRequired(missing));

        if (errors.Any())
        {
            // Built directly instead of through a factory method so the result can carry the
            // missing checklist questions for the UI, next to the combined error text.
            return new JobWorkflowResult
            {
                JobId = job.Id,
                ErrorMessage = $"Cannot finalize {noun}. " + string.Join(" ", errors),
                MissingRequiredChecklistQuestions = missing.Count > 0 ? missing : null
            };
        }

        var oldStatus = job.Status;
        // The branches are tried in order. Multiple options with at least one option present
        // always win, even over a scheduled date. Next, a job with a date goes to Scheduled, and a
        // job with neither goes to Estimated. Each branch changes the definition only for jobs
        // that already use one.
        if (job.HasMultipleOptions && job.EstimateOptions != null && job.EstimateOptions.Any())
        {
            job.Status = JobStatus.AwaitingOptionSelection;
            if (job.JobStatusDefinitionId.HasValue)
            {
                var awaitingStatus = await _jobStatusService.GetSystemStatusDefinitionAsync(actor.OrganizationId, JobStatus.AwaitingOptionSelection);
                if (awaitingStatus != null) job.JobStatusDefinitionId = awaitingStatus.Id;
            }
        }
        else if (job.ScheduledDate.HasValue)
        {
            job.Status = JobStatus.Scheduled;
            if (job.JobStatusDefinitionId.HasValue)
            {
                var scheduledStatus = await _jobStatusService.GetSystemStatusDefinitionAsync(actor.OrganizationId, JobStatus.Scheduled);
                if (scheduledStatus != null) job.JobStatusDefinitionId = scheduledStatus.Id;
            }
        }
        else
        {
            job.Status = JobStatus.Estimated;
            if (job.JobStatusDefinitionId.HasValue)
            {
                var estimatedStatus = await _jobStatusService.GetSystemStatusDefinitionAsync(actor.OrganizationId, JobStatus.Estimated);
                if (estimatedStatus != null) job.JobStatusDefinitionId = estimatedStatus.Id;
            }
        }

        job.ModifiedBy = actor.Email;
        var actorName = (actor.FirstName + " " + actor.LastName).Trim();
        AddJobUpdateEntry(job.Id, JobUpdateType.StatusChange, "Estimate finalized — status changed from " + oldStatus.GetDisplayName() + " to " + job.Status.GetDisplayName(), actor.Email, actorName, oldStatus, job.Status);

        // Only a Scheduled job gets that state. An estimate awaiting option selection or still
        // Estimated must not count as "prepared to work".
        if (job.Status == JobStatus.Scheduled && oldStatus != JobStatus.Scheduled)
            await JobProgressAutoApply.ApplyAsync(_context, job, "JobScheduled", actor.Email, actorName);

        try
        {
            await _context.SaveChangesAsync();

            string successMessage;
            // The same condition as the status branch above, so the message matches the status
            // that was set.
            if (job.HasMultipleOptions && job.EstimateOptions != null && job.EstimateOptions.Any())
            {
                successMessage = $"Estimate published with {job.EstimateOptions.Count} options! The customer needs to select an option before the job can be scheduled.";
            }
            else if (job.Status == JobStatus.Scheduled)
            {
                successMessage = (job.CreatedAs == JobCreationOrigin.Job ? "Job" : "Estimate") +
                    " published and scheduled for " + Scheduling.ScheduleWindow.Format(job.ScheduledDate, job.ScheduledDurationMinutes, none: "Not scheduled", includeYear: true) + ".";
            }
            else
            {
                successMessage = job.CreatedAs == JobCreationOrigin.Job
                    ? "Job published successfully!"
                    : "Estimate published successfully! You can now send it to the customer.";
            }

            return JobWorkflowResult.Ok(job.Id, successMessage);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error finalizing estimate {JobId}", jobId);
            return JobWorkflowResult.Fail(job.Id, "An error occurred while finalizing the estimate.");
        }
    }

    #endregion

    #region Create

    /// <summary>
    /// Creates a job and its dependents through several saves, because each later step needs an id
    /// the database generates: the job id for the site location and lines, the location id written
    /// back onto the job, the inspection id for its items, and the item ids for counter-sale
    /// consumption. It ends by auditing the creation, emitting "job.created" and optionally
    /// publishing at once.
    /// </summary>
    public async Task<JobWorkflowResult> CreateAsync(CreateJobRequest request, ApplicationUser actor)
    {
        // A chosen system status definition overrides the requested status.
        var status = request.Status;
        if (request.JobStatusDefinitionId.HasValue)
        {
            var statusDef = await _jobStatusService.GetStatusDefinitionAsync(request.JobStatusDefinitionId.Value);
            if (statusDef == null || statusDef.OrganizationId != actor.OrganizationId)
                return JobWorkflowResult.Invalid(0, "Invalid status selected.", "jobStatusDefinitionId");
            // Only a system definition with a type replaces the requested status. A custom
            // definition is stored on the job but leaves request.Status unchanged.
            if (statusDef.IsSystemStatus && statusDef.SystemStatusType.HasValue)
                status = statusDef.SystemStatusType.Value;
        }

        // Creating a job straight into a completed status needs completion notes — same gate
        // as SetStatusAsync.
        var notesError = await CheckCompletionNotesAsync(actor.OrganizationId, JobStatus.Draft, status, request.Notes);
        // The check treats creation as a move from Draft, so creating directly into a completed
        // status needs the same notes as changing to it later.
        if (notesError != null) return JobWorkflowResult.Invalid(0, notesError, "notes");

        // May be null; the tax and window defaults below then fall back to their hard-coded
        // values.
        var orgSettings = await _context.OrganizationSettings
            .FirstOrDefaultAsync(s => s.OrganizationId == actor.OrganizationId);

        var customer = await _context.Customers
            .FirstOrDefaultAsync(c => c.Id == request.CustomerId && c.OrganizationId == actor.OrganizationId);
        if (customer == null)
            return JobWorkflowResult.Invalid(0, "Invalid customer selected.", "customerId");

        // The address must belong to the chosen customer, not merely exist.
        if (request.CustomerAddressId.HasValue
            && !await _context.CustomerAddresses.AnyAsync(a => a.Id == request.CustomerAddressId.Value && a.CustomerId == customer.Id))
            return JobWorkflowResult.Invalid(0, "Invalid customer address selected.", "customerAddressId");

        // A null IsTaxExempt counts as not exempt.
        var isTaxExempt = customer.IsTaxExempt == true;

        // A window is set only when there is a scheduled date: an explicit duration is clamped,
        // otherwise the organization default applies, and an unscheduled job gets null. The tax
        // rate and scopes are copied from the organization settings now, so later settings changes
        // do not reprice this job.
        var job = new Job
        {
            JobNumber = await EnsureUniqueJobNumberAsync(request.JobNumber, actor.OrganizationId),
            JobType = request.JobType,
            Status = status,
            CreatedAs = request.CreatedAs,
            JobStatusDefinitionId = request.JobStatusDefinitionId,
            CustomerId = request.CustomerId,
            CustomerAddressId = request.CustomerAddressId,
            Description = request.Description,
            Notes = request.Notes,
            ScheduledDate = request.ScheduledDate,
            ScheduledDurationMinutes = request.ScheduledDate.HasValue
                ? request.ScheduledDurationMinutes.HasValue
                    ? ClampDuration(request.ScheduledDurationMinutes.Value)
                    : Scheduling.ScheduleWindow.ConfiguredDefaultWindowMinutes(orgSettings?.DefaultScheduleWindowMinutes)
                : null,
            OrganizationId = actor.OrganizationId,
            CreatedBy = actor.Email,
            EstimatedMaterialCost = request.TotalMaterialCost,
            EstimatedLaborCost = request.TotalLaborCost,
            MaterialPrice = request.TotalMaterialPrice,
            LaborPrice = request.TotalLaborPrice,
            CustomChargesTotal = request.TotalCustomCharges,
            // Tax is persisted with the job's other determinants: rate source +
            // per-source-type scope, snapshotted from the org defaults at creation.
            TaxRate = isTaxExempt ? 0m : (orgSettings?.DefaultTaxRate ?? 0m),
            TaxMaterials = orgSettings?.TaxMaterials ?? true,
            TaxLabor = orgSettings?.TaxLabor ?? false,
            TaxCustomCharges = orgSettings?.TaxCustomCharges ?? false
        };

        _context.Add(job);
        // This first save produces job.Id, which the site location, checklist and lines below all
        // refer to.
        await _context.SaveChangesAsync();

        // Each organization gets one job-site location type, created on the first job that needs
        // one and reused after that.
        var jobSiteLocationType = await _context.LocationTypes
            .FirstOrDefaultAsync(lt => lt.IsJobSite && lt.OrganizationId == actor.OrganizationId);

        if (jobSiteLocationType == null)
        {
            jobSiteLocationType = new LocationType
            {
                Name = "Job Site",
                Description = "Virtual location for job sites",
                IsJobSite = true,
                ConsumesInventory = true,
                OrganizationId = actor.OrganizationId
            };
            _context.LocationTypes.Add(jobSiteLocationType);
            await _context.SaveChangesAsync();
        }

        // Every job gets its own virtual site location, named after the job number.
        var jobSiteLocation = new Location
        {
            Name = $"Job Site - {job.JobNumber}",
            LocationTypeId = jobSiteLocationType.Id,
            JobId = job.Id,
            OrganizationId = actor.OrganizationId,
            Status = LocationStatus.Active
        };

        if (request.CustomerAddressId.HasValue)
        {
            // The site address is filled only when the customer address is found; otherwise the
            // location has no address.
            var customerAddress = await _context.CustomerAddresses
                .FirstOrDefaultAsync(a => a.Id == request.CustomerAddressId.Value && a.CustomerId == customer.Id);
            if (customerAddress != null)
            {
                jobSiteLocation.Address = $"{customerAddress.Address}, {customerAddress.City}, {customerAddress.State} {customerAddress.PostalCode}";
            }
        }

        _context.Locations.Add(jobSiteLocation);
        await _context.SaveChangesAsync();

        // The location's id exists only after the save above, so linking it to the job takes one
        // more save.
        job.JobSiteLocationId = jobSiteLocation.Id;
        await _context.SaveChangesAsync();

        // Estimate Checklist: snapshot the chosen template into the job's
        // estimate. A missing template is skipped; the checklist stays editable from the
        // estimate page either way.
        if (request.EstimateChecklistTemplateId.HasValue)
        {
            // The template must belong to the actor's organization; a template that is missing or
            // belongs to another organization is skipped without an error.
            var template = await _context.EstimatePreInspectionTemplates
                .Include(t => t.Sections)
                    .ThenInclude(s => s.Items)
                .FirstOrDefaultAsync(t => t.Id == request.EstimateChecklistTemplateId.Value && t.OrganizationId == actor.OrganizationId);
            if (template != null)
            {
                var inspection = new JobEstimatePreInspection
                {
                    JobId = job.Id,
                    TemplateId = template.Id,
                    Status = InspectionCompletionStatus.NotStarted,
                    IncludeInPdf = true,
                    CreatedBy = actor.Id,
                    CreatedDate = DateTime.UtcNow
                };
                _context.JobEstimatePreInspections.Add(inspection);
                // Saved on its own first because the item rows below need inspection.Id.
                await _context.SaveChangesAsync();
                foreach (var estimateItem in JobChecklistService.CreateItemsFromTemplate(template))
                {
                    estimateItem.JobInspectionId = inspection.Id;
                    _context.JobEstimatePreInspectionItems.Add(estimateItem);
                }
                await _context.SaveChangesAsync();
            }
        }

        // Membership is checked once and applied to every material and labor line of this job.
        var isMember = await MemberPricing.IsCustomerActiveMemberAsync(_context, job.CustomerId);
        var items = new List<JobItem>();
        // Rows without a positive template id are dropped. The item counts in the creation summary
        // below still use the full request lists.
        foreach (var i in request.Items.Where(i => i.ItemTemplateId > 0))
        {
            var jobItem = new JobItem
            {
                JobId = job.Id,
                ItemTemplateId = i.ItemTemplateId,
                Quantity = i.Quantity,
                UnitCost = i.UnitCost,
                DiscountPercent = i.DiscountPercent,
                Notes = i.Notes,
                Status = JobItemStatus.Planned
            };
            // Applies the member discount, unless the submitted unit price was overridden
            // to something that matches neither the template price nor the discounted one.
            await MemberPricing.ApplyToNewJobItemAsync(_context, jobItem, isMember, i.UnitPrice);
            _context.Add(jobItem);
            items.Add(jobItem);
        }

        foreach (var l in request.LaborItems.Where(l => !string.IsNullOrEmpty(l.Description)))
        {
            var laborItem = new LaborItem
            {
                JobId = job.Id,
                Description = l.Description,
                TaskTemplateId = l.TaskTemplateId,
                LaborRateId = l.LaborRateId,
                EstimatedHours = l.EstimatedHours,
                EmployeeCost = l.EmployeeCost,
                OverheadFactor = l.OverheadFactor,
                Notes = l.Notes,
                Status = LaborItemStatus.Planned
            };
            // The labor rate is looked up only for a positive id within this organization;
            // otherwise null is passed to the pricing helper.
            var laborRate = l.LaborRateId > 0
                ? await _context.LaborRates.AsNoTracking()
                    .FirstOrDefaultAsync(r => r.Id == l.LaborRateId && r.OrganizationId == job.OrganizationId)
                : null;
            MemberPricing.ApplyToNewLaborItem(laborItem, laborRate, isMember, l.CustomerRate);
            _context.Add(laborItem);
        }

        // Custom charges without a name are dropped.
        foreach (var c in request.CustomCharges.Where(c => !string.IsNullOrEmpty(c.Name)))
        {
            var customCharge = new CustomCharge
            {
                JobId = job.Id,
                Name = c.Name,
                Description = c.Description,
                Price = c.Price,
                Cost = c.Cost,
                CreatedBy = actor.Email
            };
            _context.Add(customCharge);
        }

        // All material, labor and custom-charge lines are written in this one save, which also
        // gives the material items their ids.
        await _context.SaveChangesAsync();

        // In counter sales mode each new material item is consumed right away, with a save after
        // each one; this runs only when at least one material line was created.
        if (items.Any() && await IsCounterSalesModeAsync(actor.OrganizationId))
        {
            var userName = $"{actor.FirstName} {actor.LastName}".Trim();
            foreach (var item in items)
            {
                await _jobTransferService.ConsumeForCounterSaleAsync(job.Id, item.Id, actor.Id, userName);
                await _context.SaveChangesAsync();
            }
        }

        // The summary says "Draft" or "Estimate" based on IsDraft alone, even for a job created as
        // a job.
        var typeDesc = request.IsDraft ? "Draft" : "Estimate";
        var createDescription = $"{typeDesc} created - Total: ${job.TotalPrice:N2}";
        if (request.Items.Any() || request.LaborItems.Any())
        {
            createDescription += $" ({request.Items.Count} material items, {request.LaborItems.Count} labor items)";
        }

        var jobUpdate = new JobUpdate
        {
            JobId = job.Id,
            UpdateType = JobUpdateType.GeneralNote,
            Description = createDescription,
            IsInternal = false,
            CreatedBy = actor.Email,
            CreatedByName = $"{actor.FirstName} {actor.LastName}".Trim()
        };
        _context.JobUpdates.Add(jobUpdate);
        await _context.SaveChangesAsync();

        // Sent after the job and all its lines have been saved.
        if (_webhooks != null)
        {
            await _webhooks.EmitAsync(job.OrganizationId, "job.created", BuildJobWebhookData(job));
        }

        // Publish immediately. If FinalizeEstimateAsync refuses (e.g. a checklist question left
        // unanswered so far), the order stays saved as a draft and the refusal surfaces as a
        // warning so the estimator goes back and fixes it.
        if (request.PublishImmediately && !request.IsDraft && job.Status == JobStatus.Draft)
        {
            // FinalizeEstimateAsync queries the job through the same context, so it sees
            // everything saved above. If it fails, the job stays a saved draft, and the result is
            // a success that carries the refusal as its warning.
            var fin = await FinalizeEstimateAsync(job.Id, actor);
            if (fin.Succeeded)
                return JobWorkflowResult.Ok(job.Id, "Job created. " + fin.SuccessMessage);
            return JobWorkflowResult.Ok(job.Id,
                job.CreatedAs == JobCreationOrigin.Job ? "Job created and saved as a draft." : "Estimate created and saved as a draft.",
                "Not published yet: " + fin.ErrorMessage);
        }

        // Reached when publishing was not requested, or the request was a draft, or the status was
        // not Draft.
        return JobWorkflowResult.Ok(job.Id, request.IsDraft
            ? "Draft saved successfully!"
            : job.CreatedAs == JobCreationOrigin.Job
                ? "Job created successfully!"
                : "Estimate created successfully!");
    }

    #endregion

    #region Job number sequence

    /// <summary>
    /// Next sequential job number for an organization, as "JOB-" followed by the sequence
    /// zero-padded to five digits. Numbers of any other format
    /// (manually typed ones) are ignored for the sequence's purposes.
    /// </summary>
    public async Task<string> GenerateNextJobNumberAsync(int organizationId)
    {
        // Loads every job number of the organization into memory and scans it here; this is not a
        // database sequence.
        var existingNumbers = await _context.Jobs
            .Where(j => j.OrganizationId == organizationId)
            .Select(j => j.JobNumber)
            .ToListAsync();

        var maxNumber = 0;
        foreach (var number in existingNumbers)
        {
            // Only numbers in the form "JOB-" plus digits count. For example, "JOB-00042", "JOB-7"
            // and "J-100" give a maximum of 42 and return "JOB-00043". Digits too long for an int
            // fail to parse and are ignored.
            var match = Regex.Match(number ?? "", @"^JOB-(\d+)$");
            if (match.Success && int.TryParse(match.Groups[1].Value, out var n) && n > maxNumber)
                maxNumber = n;
        }
        // D5 pads to at least five digits and does not truncate: a maximum of 123456 gives
        // "JOB-123457".
        return $"JOB-{maxNumber + 1:D5}";
    }

    /// <summary>
    /// Returns the requested number if it's non-blank and unused in this org, otherwise a fresh
    /// sequence number (manual entry is retained as an override path).
    /// </summary>
    public async Task<string> EnsureUniqueJobNumberAsync(string? requested, int organizationId)
    {
        // A manual number is accepted only when no job in the organization has exactly that
        // string. For example, requesting "JOB-00010" when it already exists falls through to the
        // sequence.
        if (!string.IsNullOrWhiteSpace(requested))
        {
            var taken = await _context.Jobs
                .AnyAsync(j => j.OrganizationId == organizationId && j.JobNumber == requested);
            if (!taken) return requested;
        }
        // Reached for a blank request or a taken number.
        return await GenerateNextJobNumberAsync(organizationId);
    }

    #endregion

    #region Arrival window / assignment helpers

    /// <summary>
    /// Clamps an arrival window duration to the platform's sanity bounds (15 minutes..31 days) —
    /// the old 30/60/90/120 dropdown was dropped for a free-form input; this keeps the
    /// grid readable and guards against a typo producing an absurd event.
    /// </summary>
    public static int ClampDuration(int minutes) => Math.Clamp(minutes, Scheduling.ScheduleWindow.MinMinutes, Scheduling.ScheduleWindow.MaxMinutes);

    /// <summary>Duration in minutes → a short "2h", "45m", "1d", "2d 2h" label.</summary>
    public static string FormatDuration(int minutes) => Scheduling.ScheduleWindow.FormatDuration(minutes);

    /// <summary>
    /// The organization-wide default a brand-new job's arrival window starts at
    /// (stored in OrganizationSettings).
    /// </summary>
    private async Task<int?> GetOrgDefaultWindowMinutesAsync(int organizationId)
    {
        // Reads the first settings row by Id. When the organization has no row, the projection's
        // default value is passed on, and ConfiguredDefaultWindowMinutes decides what that means.
        return Scheduling.ScheduleWindow.ConfiguredDefaultWindowMinutes(await _context.OrganizationSettings.AsNoTracking()
            .Where(s => s.OrganizationId == organizationId)
            .OrderBy(s => s.Id)
            .Select(s => s.DefaultScheduleWindowMinutes)
            .FirstOrDefaultAsync());
    }

    /// <summary>
    /// Falls back from the trimmed full name to the email, then the user name, then "?". For
    /// example, a user with blank first and last names shows as their email.
    /// </summary>
    public static string UserDisplayName(ApplicationUser? u) =>
        u == null ? "?" : ((u.FirstName + " " + u.LastName).Trim() is { Length: > 0 } n ? n : u.Email ?? u.UserName ?? "?");

    /// <summary>
    /// Parses tokens of the form "userId" or "userId|groupId" in order. Blank tokens and tokens
    /// with an empty user id are skipped, a group id counts only if it parses to a positive int,
    /// and for a repeated user the first token wins. For example, "u1|3", "u1|5" and "u2|x" give
    /// (u1, 3) and (u2, null).
    /// </summary>
    private static List<AssigneeRequest> ParseAssigneeTokens(IEnumerable<string>? tokens)
    {
        var list = new List<AssigneeRequest>();
        if (tokens == null) return list;
        foreach (var raw in tokens)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var parts = raw.Split('|', 2);
            var userId = parts[0].Trim();
            int? groupId = parts.Length > 1 && int.TryParse(parts[1], out var g) && g > 0 ? g : null;
            if (userId.Length > 0 && !list.Any(a => a.UserId == userId)) list.Add(new AssigneeRequest(userId, groupId));
        }
        return list;
    }

    /// <summary>
    /// Makes the job's live assignments match the desired list, without saving. It soft-deletes
    /// assignments that are no longer wanted, updates group attribution, revives soft-deleted rows
    /// where it can, and adds new rows only for users never assigned. It returns the display names
    /// added and removed, and whether anything changed.
    /// </summary>
    private async Task<(List<string> Assigned, List<string> Unassigned, bool Changed)> SyncJobAssignmentsAsync(
        Job job, List<AssigneeRequest> desired, ApplicationUser actor)
    {
        var orgId = job.OrganizationId;
        var userIds = desired.Select(d => d.UserId).ToList();
        // Only active users of the job's organization are considered; any other requested id is
        // ignored silently.
        var users = userIds.Count == 0
            ? new Dictionary<string, ApplicationUser>()
            : await _context.Users
                .Where(u => u.OrganizationId == orgId && u.IsActive && userIds.Contains(u.Id))
                .ToDictionaryAsync(u => u.Id);

        // Group ids must belong to this org to be attributable; anything else → ungrouped.
        var groupIds = desired.Where(d => d.GroupId.HasValue).Select(d => d.GroupId!.Value).Distinct().ToList();
        // A group id from another organization, or one that no longer exists, is left out here, so
        // that assignee's attribution becomes null.
        var validGroups = groupIds.Count == 0
            ? new HashSet<int>()
            : (await _context.ScheduleGroups.Where(g => g.OrganizationId == orgId && groupIds.Contains(g.Id))
                .Select(g => g.Id).ToListAsync()).ToHashSet();

        // Ignoring query filters loads the soft-deleted rows used below, whatever filters the
        // model defines, so a returning user's old row is revived instead of duplicated.
        var existing = await _context.JobAssignments.IgnoreQueryFilters()
            .Include(a => a.User)
            .Where(a => a.JobId == job.Id)
            .ToListAsync();

        var assigned = new List<string>();
        var unassigned = new List<string>();
        var changed = false;

        foreach (var a in existing.Where(a => !a.IsDeleted).ToList())
        {
            var d = desired.FirstOrDefault(x => x.UserId == a.UserId);
            // An assignment is removed when its user is no longer wanted or is no longer an active
            // member of the organization.
            if (d == null || !users.ContainsKey(a.UserId))
            {
                a.IsDeleted = true;
                unassigned.Add(UserDisplayName(a.User));
                changed = true;
                continue;
            }
            // Already assigned — just refresh the grouping attribution if it moved.
            var newGroup = d.GroupId.HasValue && validGroups.Contains(d.GroupId.Value) ? d.GroupId : null;
            if (a.ScheduleGroupId != newGroup)
            {
                a.ScheduleGroupId = newGroup;
                changed = true;
            }
        }

        foreach (var d in desired)
        {
            // A desired user who is unknown or inactive is skipped without being reported to the
            // caller.
            if (!users.TryGetValue(d.UserId, out var au)) continue;
            // A user with a live assignment was already handled in the first loop.
            if (existing.Any(a => a.UserId == d.UserId && !a.IsDeleted)) continue;
            var newGroup = d.GroupId.HasValue && validGroups.Contains(d.GroupId.Value) ? d.GroupId : null;
            // Reviving a soft-deleted row keeps at most one row per user and job; the row is
            // restamped as if it were newly created by this actor.
            var resurface = existing.FirstOrDefault(a => a.UserId == d.UserId && a.IsDeleted);
            if (resurface != null)
            {
                resurface.IsDeleted = false;
                resurface.ScheduleGroupId = newGroup;
                resurface.CreatedBy = actor.Email;
                resurface.CreatedAt = DateTime.UtcNow;
            }
            else
            {
                // Only a user who never had a row for this job gets a new JobAssignment.
                _context.JobAssignments.Add(new JobAssignment
                {
                    OrganizationId = orgId,
                    JobId = job.Id,
                    UserId = au.Id,
                    ScheduleGroupId = newGroup,
                    CreatedBy = actor.Email
                });
            }
            assigned.Add(UserDisplayName(au));
            changed = true;
        }

        // Nothing has been saved yet; the caller's SaveChangesAsync writes the removals, revivals
        // and new rows.
        return (assigned, unassigned, changed);
    }

    /// <summary>
    /// Org schedule groups (display order, then name) with their members, plus each user's PRIMARY
    /// group — the group with the lowest display order among the groups they sit in.
    /// </summary>
    public async Task<(List<ScheduleGroup> Groups, Dictionary<string, int> PrimaryGroupByUser)> LoadScheduleGroupContextAsync(int organizationId)
    {
        // The order of the groups matters: PrimaryGroupByUser relies on it to pick each user's
        // primary group.
        var groups = await _context.ScheduleGroups
            .AsSplitQuery()
            .Include(g => g.Members).ThenInclude(m => m.User)
            .Where(g => g.OrganizationId == organizationId)
            .OrderBy(g => g.DisplayOrder).ThenBy(g => g.Name)
            .ToListAsync();
        // The calendar uses both parts: the groups for names, colors and order, and the primary
        // map for assignees with no attributed group.
        return (groups, PrimaryGroupByUser(groups));
    }

    /// <summary>
    /// Expects groups in display order. The first group that lists an active member becomes that
    /// member's primary group, because TryAdd keeps existing keys. For example, a member of groups
    /// with order 2 and 5 maps to the order-2 group. Members whose user is null or inactive are
    /// skipped.
    /// </summary>
    public static Dictionary<string, int> PrimaryGroupByUser(IEnumerable<ScheduleGroup> groups)
    {
        var primary = new Dictionary<string, int>();
        foreach (var g in groups) // ordered by DisplayOrder, then name → first win is the primary
            foreach (var m in g.Members.Where(m => m.User != null && m.User.IsActive))
                primary.TryAdd(m.UserId, g.Id);
        return primary;
    }

    #endregion

    #region Status colors

    /// <summary>
    /// Any status not listed, such as AwaitingOptionSelection, gets the same color as Draft.
    /// </summary>
    public static string GetJobStatusColor(JobStatus status)
    {
        return status switch
        {
            JobStatus.Draft => "#e9ecef",
            JobStatus.Estimated => "#d1ecf1",
            JobStatus.Scheduled => "#fff3cd",
            JobStatus.InProgress => "#d4edda",
            JobStatus.Completed => "#cce5ff",
            JobStatus.Invoiced => "#e2d9f3",
            JobStatus.Paid => "#c3e6cb",
            JobStatus.Cancelled => "#f8d7da",
            _ => "#e9ecef"
        };
    }

    #endregion

    #region Job update entries

    /// <summary>
    /// Only queues the row on the context; it is written by the caller's next SaveChangesAsync. It
    /// sets CreatedDate explicitly to UTC now.
    /// </summary>
    public void AddJobUpdateEntry(
        int jobId,
        JobUpdateType type,
        string description,
        string userEmail,
        string userName,
        JobStatus? oldStatus = null,
        JobStatus? newStatus = null)
    {
        _context.JobUpdates.Add(new JobUpdate
        {
            JobId = jobId,
            UpdateType = type,
            Description = description,
            CreatedDate = DateTime.UtcNow,
            CreatedBy = userEmail,
            CreatedByName = userName,
            OldStatus = oldStatus,
            NewStatus = newStatus
        });
    }

    /// <summary>
    /// Queues an update entry with an attachment and returns it so the caller can use the entity
    /// after saving. An empty SyncId throws before anything is added.
    /// </summary>
    public JobUpdate AddJobUpdateAttachmentEntry(int jobId, JobUpdateType type, string description, string userEmail,
        string userName, Guid syncId, string attachmentUrl, string attachmentName)
    {
        if (syncId == Guid.Empty)
            throw new ArgumentException("SyncId must be set before the attachment URL can be built.", nameof(syncId));

        var entry = new JobUpdate
        {
            JobId = jobId,
            UpdateType = type,
            Description = description,
            CreatedDate = DateTime.UtcNow,
            CreatedBy = userEmail,
            CreatedByName = userName,
            SyncId = syncId,
            AttachmentUrl = attachmentUrl,
            AttachmentName = attachmentName
        };
        _context.JobUpdates.Add(entry);
        return entry;
    }

    #endregion

    #region Counter Sales Mode

    /// <summary>
    /// Counter sales mode is on by default when the organization has no settings row, and otherwise
    /// follows the stored flag.
    /// </summary>
    public async Task<bool> IsCounterSalesModeAsync(int organizationId)
    {
        // Read-only flag check; on when the organization has no settings row.
        return await _context.OrganizationSettings.AsNoTracking()
            .Where(s => s.OrganizationId == organizationId)
            .Select(s => new { s.CounterSalesMode })
            .FirstOrDefaultAsync() is { CounterSalesMode: var mode } ? mode : true;
    }

    /// <summary>
    /// True only when the template has a parsable unit price and the posted price differs from it.
    /// For example, a template price of 12.50 with a posted price of 10.00 returns true, and a
    /// template with no unit price returns false.
    /// </summary>
    public async Task<bool> IsAddTimeOverrideAsync(int itemTemplateId, decimal postedUnitPrice)
    {
        var templatePrice = await GetTemplateBasePriceAsync(itemTemplateId);
        return templatePrice.HasValue && postedUnitPrice != templatePrice.Value;
    }

    public async Task<decimal?> GetTemplateBasePriceAsync(int itemTemplateId)
    {
        // The unit price is stored as a string property row named "Unit Price", so it is read as
        // text and parsed below.
        var base_ = await _context.ItemTemplateProperties
            .Where(p => p.ItemTemplateId == itemTemplateId && p.PropertyName == "Unit Price")
            .Select(p => p.PropertyValue)
            .FirstOrDefaultAsync();

        // decimal.TryParse uses the current culture here, and a value that is missing or does not
        // parse gives null.
        return base_ != null && decimal.TryParse(base_, out var p) ? p : null;
    }

    #endregion
}
