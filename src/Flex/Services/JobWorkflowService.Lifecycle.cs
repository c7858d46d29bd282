using System.Text.RegularExpressions;
using Flex.Data;
using Flex.Extensions;
using Flex.Models;
using Flex.ViewModels.Jobs;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services
{
    /// <summary>
    /// Single owner of job write paths and calendar data. See
    /// IJobWorkflowService.
    /// </summary>
    public class JobWorkflowService : IJobWorkflowService
    {
        /// <summary>
        /// Builds the slim per-job payload carried to webhook endpoints. Null status maps
        /// to null string; present statuses serialise as strings.
        /// </summary>
        private static JobWebhookData BuildJobWebhookData(
            Job job, Models.JobStatus? previousStatus = null) =>
            new()
            {
                Id = job.Id,
                JobNumber = job.JobNumber,
                CustomerId = job.CustomerId,
                Status = job.Status.ToString(),
                PreviousStatus = previousStatus?.ToString(),
                ScheduledDate = job.ScheduledDate
            };

        private readonly ApplicationDbContext _context;
        private readonly IJobStatusService _jobStatusService;
        private readonly IItemReturnService _itemReturnService;
        private readonly IJobTransferService _jobTransferService;
        private readonly ILogger<JobWorkflowService> _logger;
        private readonly IWebhookEmitter? _webhooks;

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

        #region Calendar

        /// <summary>
        /// Builds the scheduled-jobs feed for the calendar: jobs in the requested window
        /// with their customer and assignees. The caller supplies the organization, the
        /// window, and the details-URL factory.
        /// </summary>
        public async Task<List<CalendarEventDto>> GetCalendarEventsAsync(
            int organizationId,
            DateTime start,
            DateTime end,
            Func<int, string> detailsUrl)
        {
            // Convert UTC to local time for database comparison.
            if (start.Kind == DateTimeKind.Utc)
                start = start.ToLocalTime();
            if (end.Kind == DateTimeKind.Utc)
                end = end.ToLocalTime();

            var jobs = await _context.Jobs
                .Include(j => j.Customer)
                .Include(j => j.Assignments).ThenInclude(a => a.User)
                // Split query: Customer and Assignments are separate branches; loading
                // them as one join would multiply the rows.
                .AsSplitQuery()
                .Where(j => j.OrganizationId == organizationId &&
                           j.ScheduledDate.HasValue &&
                           j.ScheduledDate >= start &&
                           j.ScheduledDate <= end)
                .ToListAsync();

            // Schedule groups are loaded once so the per-assignment projection below stays
            // an in-memory pass (no N+1).
            var (colorGroups, primaryGroupByUser) = await LoadScheduleGroupContextAsync(organizationId);

            var groupById = colorGroups.ToDictionary(g => g.Id);

            return jobs.Select(j =>
            {
                var eventStart = j.ScheduledDate!.Value;

                // One duration drives both the block end and the duration label.
                var durationMinutes = j.ScheduledDurationMinutes ?? 120;

                // Every assignee becomes a chip; each carries its schedule group's
                // colour when the user belongs to one.
                var assignees = j.Assignments
                    .Select(a =>
                    {
                        // The assignment's own group first; otherwise the person's primary group.
                        var groupId = a.ScheduleGroupId ?? (primaryGroupByUser.TryGetValue(a.UserId, out var home) ? (int?)home : null);
                        ScheduleGroup? group = groupId.HasValue && groupById.TryGetValue(groupId.Value, out var g) ? g : null;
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

                // The distinct schedule groups this job feeds.
                var groupIds = assignees
                    .Where(a => a.GroupId.HasValue)
                    .Select(a => a.GroupId!.Value)
                    .Distinct()
                    .ToList();

                return new CalendarEventDto
                {
                    Id = j.Id,
                    Title = $"{j.JobNumber} - {j.Customer.Name}" + (string.IsNullOrEmpty(j.Description) ? "" : $"\n{j.Description}"),
                    // Pass the local wall-clock time verbatim (schedules are entered and
                    // displayed in local time); converting to UTC would shift every event
                    // out of its slot by the UTC offset.
                    Start = eventStart.ToString("yyyy-MM-ddTHH:mm:ss"),
                    End = eventStart.AddMinutes(durationMinutes).ToString("yyyy-MM-ddTHH:mm:ss"),
                    Url = detailsUrl.Invoke(j.Id),
                    BackgroundColor = GetJobStatusColor(j.Status),
                    BorderColor = GetJobStatusColor(j.Status),
                    DisplayTime = eventStart.ToString("h:mm tt"),
                    ExtendedProps = new CalendarEventPropsDto
                    {
                        JobNumber = j.JobNumber,
                        CustomerName = j.Customer.Name,
                        JobType = j.JobType,
                        Status = j.Status.ToString(),
                        TotalPrice = j.TotalPrice,
                        Description = j.Description ?? "",
                        ScheduledTime = eventStart.ToString("h:mm tt"),
                        DurationMinutes = durationMinutes,
                        DurationText = FormatDuration(durationMinutes),
                        Assignees = assignees,
                        AssigneeNames = string.Join(", ", assignees.Select(a => a.Name)),
                        GroupIds = groupIds,
                        // First assignee with a group colour paints the event; null when none has one.
                        GroupColor = assignees.Select(a => a.GroupColor).FirstOrDefault(c => !string.IsNullOrEmpty(c))
                    }
                };
            }).ToList();
        }

        #endregion

        #region Assignment & Schedule

        /// <summary>
        /// Sets a job's assignments server-side (diff: add missing, unassign
        /// removed) and audits the change. Tokens may carry a schedule group
        /// (<c>userId|groupId</c>); a null, non-positive, or unknown group leaves
        /// the person ungrouped.
        /// </summary>
        public async Task<JobWorkflowResult> AssignAsync(int jobId, ApplicationUser actor, IEnumerable<string> assigneeTokens)
        {
            var job = await _context.Jobs.FirstOrDefaultAsync(j =>
                j.Id == jobId && j.OrganizationId == actor.OrganizationId);

            if (job == null)
                return JobWorkflowResult.NotFoundResult();

            var (assignedNames, removedNames, changed) =
                await SyncJobAssignmentsAsync(job, ParseAssigneeTokens(assigneeTokens), actor);

            if (!changed)
                return JobWorkflowResult.Ok(job.Id, "Assignments unchanged.");

            var parts = new List<string>();
            if (assignedNames.Count > 0)
                parts.Add($"Assigned: {string.Join(", ", assignedNames)}");
            if (removedNames.Count > 0)
                parts.Add($"Unassigned: {string.Join(", ", removedNames)}");
            if (parts.Count == 0)
                parts.Add("Group assignments updated");
            var description = string.Join("; ", parts);

            job.ModifiedBy = actor.Email;
            _context.JobUpdates.Add(new JobUpdate
            {
                JobId = job.Id,
                UpdateType = JobUpdateType.ScheduleChange,
                Description = description,
                IsInternal = true,
                CreatedBy = actor.Email,
                CreatedByName = $"{actor.FirstName} {actor.LastName}".Trim()
            });

            try
            {
                await _context.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error assigning job {JobId}", jobId);
                return JobWorkflowResult.Fail(job.Id, "An error occurred while updating assignments.", isError: true);
            }

            if (_webhooks != null)
            {
                await _webhooks.EmitAsync(job.OrganizationId, "job.assigned", BuildJobWebhookData(job));
            }

            return JobWorkflowResult.Ok(job.Id, description);
        }

        /// <summary>
        /// Marks a job scheduled and syncs its assignments in one save, with one
        /// audit entry.
        /// </summary>
        public async Task<JobWorkflowResult> ScheduleAsync(int jobId, ApplicationUser actor,
            DateTime scheduledDate, int? durationMinutes, IEnumerable<string> assigneeTokens)
        {
            var job = await _context.Jobs
                .Include(j => j.JobStatusDefinition)
                .FirstOrDefaultAsync(j => j.Id == jobId && j.OrganizationId == actor.OrganizationId);

            if (job == null)
                return JobWorkflowResult.NotFoundResult();

            if (durationMinutes.HasValue)
                job.ScheduledDurationMinutes = ClampDuration(durationMinutes.Value);

            var (assignedNames, _, _) =
                await SyncJobAssignmentsAsync(job, ParseAssigneeTokens(assigneeTokens), actor);

            string? warning = null;
            if (job.Status != JobStatus.Estimated)
                warning = "Note: Scheduling a job that isn't in Estimated status.";

            // Keep the configured status coherent with the system "Scheduled" status this writes.
            if (job.JobStatusDefinitionId.HasValue)
            {
                var scheduledDefinition = await _jobStatusService.GetSystemStatusDefinitionAsync(actor.OrganizationId, JobStatus.Scheduled);
                if (scheduledDefinition != null)
                    job.JobStatusDefinitionId = scheduledDefinition.Id;
            }

            // Stored as local wall-clock time: normalise any UTC instant to local,
            // then mark Unspecified — same convention as RescheduleAsync.
            if (scheduledDate.Kind == DateTimeKind.Utc)
                scheduledDate = scheduledDate.ToLocalTime();
            scheduledDate = DateTime.SpecifyKind(scheduledDate, DateTimeKind.Unspecified);

            var oldStatus = job.Status;
            job.ScheduledDate = scheduledDate;
            job.Status = JobStatus.Scheduled;
            job.ModifiedBy = actor.Email;
            job.IsPendingSync = true;

            var actorName = $"{actor.FirstName} {actor.LastName}".Trim();
            var note = $"Job scheduled for {scheduledDate:MMMM d, yyyy h:mm tt}";
            if (job.ScheduledDurationMinutes.HasValue)
                note += $" ({FormatDuration(job.ScheduledDurationMinutes.Value)})";
            if (assignedNames.Count > 0)
                note += $". Assigned: {string.Join(", ", assignedNames)}";
            AddJobUpdateEntry(job.Id, JobUpdateType.StatusChange, note,
                actor.Email, actorName, oldStatus, JobStatus.Scheduled);

            try
            {
                await _context.SaveChangesAsync();

                // Webhooks fire after the persist, so a failed save never signals an uncommitted state.
                if (_webhooks != null)
                {
                    await _webhooks.EmitAsync(job.OrganizationId, "job.scheduled", BuildJobWebhookData(job, oldStatus));
                }

                return JobWorkflowResult.Ok(job.Id,
                    $"Job scheduled successfully for {scheduledDate:MMMM d, yyyy h:mm tt}!", warning);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error scheduling job {JobId}", jobId);
                return JobWorkflowResult.Fail(job.Id, "An error occurred while scheduling the job.", warning);
            }
        }

        /// <summary>
        /// Moves a scheduled job to a new date/time — and optionally a new
        /// duration — and records a customer-visible audit entry with the optional
        /// reason.
        ///
        /// Strictly distinct from <see cref="ScheduleAsync"/>: it requires the job
        /// to already be Scheduled (or a draft/estimate with a date) and leaves its
        /// status untouched.
        /// </summary>
        public async Task<JobWorkflowResult> RescheduleAsync(int jobId, ApplicationUser actor,
            DateTime scheduledDate, string? reason, int? durationMinutes)
        {
            var job = await _context.Jobs.FirstOrDefaultAsync(j =>
                j.Id == jobId && j.OrganizationId == actor.OrganizationId);

            if (job == null)
                return JobWorkflowResult.NotFoundResult();

            if (scheduledDate == default)
                return JobWorkflowResult.Fail(job.Id, "A valid scheduled date and time is required.");
            var reschedulable = job.Status == JobStatus.Scheduled
                || ((job.Status == JobStatus.Draft || job.Status == JobStatus.Estimated)
                    && job.ScheduledDate != null);
            if (!reschedulable)
                return JobWorkflowResult.Fail(job.Id,
                    "Only scheduled jobs (or draft/estimated jobs that already have a scheduled date) can be rescheduled.");

            // Stored as local wall-clock time: normalise any UTC instant to local,
            // then mark Unspecified.
            if (scheduledDate.Kind == DateTimeKind.Utc)
                scheduledDate = scheduledDate.ToLocalTime();
            scheduledDate = DateTime.SpecifyKind(scheduledDate, DateTimeKind.Unspecified);

            var oldDate = job.ScheduledDate;
            var oldDuration = job.ScheduledDurationMinutes;
            job.ScheduledDate = scheduledDate;
            if (durationMinutes.HasValue)
                job.ScheduledDurationMinutes = ClampDuration(durationMinutes.Value);
            job.ModifiedBy = actor.Email;
            job.IsPendingSync = true;

            var rescheduleNote = oldDate == scheduledDate && oldDuration != job.ScheduledDurationMinutes
                ? $"Job duration changed to {FormatDuration(job.ScheduledDurationMinutes ?? 120)}"
                : $"Job rescheduled from {oldDate:MMMM d, yyyy h:mm tt} to {scheduledDate:MMMM d, yyyy h:mm tt}";
            if (oldDate != scheduledDate && oldDuration != job.ScheduledDurationMinutes
                && job.ScheduledDurationMinutes.HasValue)
                rescheduleNote += $" ({FormatDuration(job.ScheduledDurationMinutes.Value)})";
            if (!string.IsNullOrWhiteSpace(reason))
                rescheduleNote += $". Reason: {reason}";

            job.Notes = !string.IsNullOrWhiteSpace(job.Notes)
                ? $"{job.Notes}\n\n{DateTime.UtcNow.ToLocalTime():MM/dd/yyyy h:mm tt} - {rescheduleNote}"
                : rescheduleNote;

            try
            {
                await _context.SaveChangesAsync();

                var update = new JobUpdate
                {
                    JobId = job.Id,
                    UpdateType = JobUpdateType.ScheduleChange,
                    Description = rescheduleNote,
                    IsInternal = false,  // Show to customer in portal
                    CreatedBy = actor.Email,
                    CreatedByName = $"{actor.FirstName} {actor.LastName}".Trim()
                };
                _context.JobUpdates.Add(update);

                await _context.SaveChangesAsync();

                // A reschedule signals the same change as ScheduleAsync, so it fires the same webhook.
                if (_webhooks != null)
                {
                    await _webhooks.EmitAsync(job.OrganizationId, "job.scheduled", BuildJobWebhookData(job));
                }

                return JobWorkflowResult.Ok(job.Id,
                    $"Job rescheduled successfully for {scheduledDate:MMMM d, yyyy h:mm tt}!");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error rescheduling job {JobId}", jobId);
                return JobWorkflowResult.Fail(job.Id, "An error occurred while rescheduling the job.", isError: true);
            }
        }

        #endregion

        #region Status & Cancellation

        /// <summary>
        /// The job's legacy <see cref="JobStatus"/> for a configured status. A
        /// system-linked status drives the corresponding enum value directly;
        /// a custom status maps to the coarse lifecycle group it counts as.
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
        /// Sets a job's configured status, keeping the legacy <see cref="Job.Status"/>
        /// enum in sync, and audits the change with an optional note.
        /// </summary>
        public async Task<JobWorkflowResult> SetStatusAsync(int jobId, ApplicationUser actor,
            int statusDefinitionId, string? note = null)
        {
            var job = await _context.Jobs
                .Include(j => j.JobStatusDefinition)
                .FirstOrDefaultAsync(j => j.Id == jobId && j.OrganizationId == actor.OrganizationId);

            if (job == null)
                return JobWorkflowResult.NotFoundResult();

            var targetStatus = await _jobStatusService.GetStatusDefinitionAsync(statusDefinitionId);
            if (targetStatus == null || targetStatus.OrganizationId != actor.OrganizationId)
                return JobWorkflowResult.Fail(job.Id, "Invalid status selected.");

            var oldStatusName = job.JobStatusDefinition?.Name ?? job.Status.ToString();
            var oldStatus = job.Status;
            job.JobStatusDefinitionId = statusDefinitionId;
            job.Status = StatusFor(targetStatus);
            job.ModifiedBy = actor.Email;
            job.IsPendingSync = true;

            try
            {
                var update = new JobUpdate
                {
                    JobId = job.Id,
                    UpdateType = JobUpdateType.StatusChange,
                    Description = string.IsNullOrWhiteSpace(note)
                        ? $"Status changed from {oldStatusName} to {targetStatus.Name}"
                        : $"Status changed from {oldStatusName} to {targetStatus.Name}. {note.Trim()}",
                    IsInternal = false,  // Show to customer in portal
                    CreatedBy = actor.Email,
                    CreatedByName = $"{actor.FirstName} {actor.LastName}".Trim(),
                    OldStatus = oldStatus,
                    NewStatus = job.Status
                };
                _context.JobUpdates.Add(update);

                await _context.SaveChangesAsync();

                // Persist-first: webhooks fire after the save, so a failed save never
                // signals a state the database doesn't have.
                if (_webhooks != null)
                {
                    await _webhooks.EmitAsync(job.OrganizationId, "job.status_changed", BuildJobWebhookData(job, oldStatus));
                    if (job.Status == JobStatus.Completed && oldStatus != JobStatus.Completed)
                    {
                        await _webhooks.EmitAsync(job.OrganizationId, "job.completed", BuildJobWebhookData(job, oldStatus));
                    }
                }

                return JobWorkflowResult.Ok(job.Id, $"Job status updated to {targetStatus.Name}.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating job status {JobId}", jobId);
                return JobWorkflowResult.Fail(job.Id, "An error occurred while updating the job status.");
            }
        }

        /// <summary>
        /// Cancels a job and returns its inventory. An unapplied down payment is
        /// refunded as store credit only when <paramref name="issueStoreCredit"/> and
        /// <paramref name="canIssueStoreCredit"/> are both true; otherwise it stays
        /// recorded on the job and an audit note says so.
        /// </summary>
        public async Task<JobWorkflowResult> CancelAsync(int jobId, ApplicationUser actor,
            string reason, bool issueStoreCredit, bool canIssueStoreCredit)
        {
            if (string.IsNullOrWhiteSpace(reason))
                reason = "No reason provided";

            var job = await _context.Jobs
                .Include(j => j.Customer)
                .Include(j => j.Invoices)
                .FirstOrDefaultAsync(j => j.Id == jobId && j.OrganizationId == actor.OrganizationId);

            if (job == null)
                return JobWorkflowResult.NotFoundResult();

            if (job.Status == JobStatus.Cancelled)
                return JobWorkflowResult.Warn(job.Id, "This job is already cancelled.");

            // A down payment applied only to a Draft invoice is unwound here, so its
            // fate can be decided below from DownPaymentAppliedUtc.
            if (job.DownPaymentAppliedUtc.HasValue)
            {
                var unsettled = await _context.InvoicePayments
                    .Include(p => p.Invoice)
                    .Where(p => p.Invoice.JobId == job.Id &&
                                p.Invoice.Status == InvoiceStatus.Draft &&
                                p.ReferenceNumber == "Down payment")
                    .ToListAsync();

                if (unsettled.Any())
                {
                    foreach (var payment in unsettled)
                    {
                        payment.Invoice.AmountPaid -= payment.Amount;
                        _context.InvoicePayments.Remove(payment);
                    }

                    job.DownPaymentAppliedUtc = null;

                    // The unwind lowered an invoice's AmountPaid; the job stays paid only
                    // while another live invoice still carries a payment.
                    var otherInvoices = job.Invoices ?? Enumerable.Empty<Invoice>();
                    if (!otherInvoices.Any(i =>
                            i.Status != InvoiceStatus.Cancelled &&
                            i.Status != InvoiceStatus.Consolidated &&
                            (i.AmountPaid > 0 || i.StoreCreditApplied > 0)))
                    {
                        job.PaymentStatus = "Unpaid";
                    }
                }
            }

            // Block cancellation if the job has payments recorded
            if (job.PaymentStatus == "Paid" || job.PaymentStatus == "Partial")
                return JobWorkflowResult.Fail(job.Id,
                    "Cannot cancel a job that has received payment. Please refund the payment first.");

            // Block if there are sent/paid/partial invoices (draft/cancelled are OK)
            if (job.Invoices != null)
            {
                var activeInvoices = job.Invoices.Where(i =>
                    i.Status != InvoiceStatus.Draft &&
                    i.Status != InvoiceStatus.Cancelled).ToList();

                if (activeInvoices.Any())
                    return JobWorkflowResult.Fail(job.Id,
                        "Cannot cancel a job with sent or paid invoices. Please void the invoices first.");
            }

            try
            {
                var actorName = $"{actor.FirstName} {actor.LastName}".Trim();

                // Cancel all pending transfers and return delivered items
                var returnResult = await _itemReturnService.CancelAndReturnAllAsync(new CancelAndReturnRequest
                {
                    EntityId = jobId,
                    EntityType = "Job",
                    Reason = reason,
                    UserId = actor.Email,
                    UserName = actorName,
                    OrganizationId = actor.OrganizationId
                });

                // Store credit only on request, only when allowed, and only while the
                // down payment has not been applied to an invoice.
                decimal storeCreditIssued = 0m;
                if (issueStoreCredit &&
                    job.DownPaymentAmount is > 0 &&
                    job.DownPaymentAppliedUtc == null &&
                    job.Customer != null &&
                    canIssueStoreCredit)
                {
                    storeCreditIssued = job.DownPaymentAmount.Value;
                    job.Customer.StoreCreditBalance += storeCreditIssued;
                    var ledgerEntry = $"{DateTime.UtcNow:O}|{storeCreditIssued}|{actor.Email}|" +
                        $"Down payment refunded as store credit on cancellation of job {job.JobNumber}";
                    job.Customer.StoreCreditNotes = string.IsNullOrEmpty(job.Customer.StoreCreditNotes)
                        ? ledgerEntry
                        : job.Customer.StoreCreditNotes + "\n" + ledgerEntry;
                    job.Customer.ModifiedDate = DateTime.UtcNow;
                    job.Customer.ModifiedBy = actor.Email;

                    AddJobUpdateEntry(job.Id, JobUpdateType.Payment,
                        $"Store credit of {storeCreditIssued:C} issued to {job.Customer.Name} " +
                        $"for the unapplied down payment",
                        actor.Email, actorName);

                    // The credit now owns the money — clear the annotation so a
                    // re-cancel cannot double-credit it.
                    job.DownPaymentAmount = null;
                    job.DownPaymentDate = null;
                    job.DownPaymentMethod = null;
                    job.DownPaymentNote = null;
                }
                else if (job.DownPaymentAmount is > 0 && job.DownPaymentAppliedUtc == null)
                {
                    // Record that the down payment is still unresolved; the cancel itself succeeds.
                    AddJobUpdateEntry(job.Id, JobUpdateType.GeneralNote,
                        $"Job cancelled with an UNRESOLVED down payment of {job.DownPaymentAmount.Value:C} " +
                        $"— store credit was not issued",
                        actor.Email, actorName);
                }

                job.Status = JobStatus.Cancelled;
                job.JobStatusDefinitionId = null; // Clear to prevent GetEffectiveStatus() from overriding
                job.ModifiedBy = actor.Email;
                job.IsPendingSync = true;

                await _context.SaveChangesAsync();

                var message = $"Job {job.JobNumber} has been cancelled.";
                if (storeCreditIssued > 0)
                {
                    message += $" Down payment of {storeCreditIssued:C} issued as store credit.";
                }
                else if (job.DownPaymentAmount is > 0 && job.DownPaymentAppliedUtc == null)
                {
                    message += $" NOTE: the down payment of {job.DownPaymentAmount.Value:C} was NOT refunded — it remains recorded on the job.";
                }
                if (returnResult.ItemsReturned > 0)
                {
                    message += $" {returnResult.ItemsReturned} delivered item(s) returned to inventory.";
                }
                if (returnResult.TransfersCancelled > 0)
                {
                    message += $" {returnResult.TransfersCancelled} transfer(s) cancelled.";
                }

                _logger.LogInformation(
                    "Job {JobId} cancelled by user {UserId}. {ItemsReturned} items returned, {TransferCount} transfers cancelled.",
                    jobId, actor.Id, returnResult.ItemsReturned, returnResult.TransfersCancelled);

                return JobWorkflowResult.Ok(job.Id, message);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error cancelling job {JobId}", jobId);
                return JobWorkflowResult.Fail(job.Id, "An error occurred while cancelling the job. Please try again.");
            }
        }

        #endregion

        #region Creation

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

            if (job == null)
                return JobWorkflowResult.NotFoundResult();

            // One-shot: an estimate is finalized once. Re-finalizing would reset a
            // live Scheduled job back to Estimated/AwaitingOptionSelection.
            if (job.Status != JobStatus.Draft)
                return JobWorkflowResult.Fail(job.Id, "Only draft estimates can be finalized.");

            var validationErrors = new List<string>();
            if (!job.Items.Any() && !job.LaborItems.Any() && !job.CustomCharges.Any())
                validationErrors.Add("Please add at least one charge (labor, material, or custom charge) before publishing the estimate.");
            if (job.Items.Any(ji => ji.UnitPrice <= 0))
                validationErrors.Add("All material items must have a unit price.");

            if (validationErrors.Any())
                return JobWorkflowResult.Fail(job.Id, "Cannot finalize estimate. " + string.Join(" ", validationErrors));

            var oldStatus = job.Status;
            if (job.HasMultipleOptions && job.EstimateOptions != null && job.EstimateOptions.Any())
            {
                // Multiple options - customer needs to select before scheduling
                job.Status = JobStatus.AwaitingOptionSelection;
                if (job.JobStatusDefinitionId.HasValue)
                {
                    var awaitingDefinition = await _jobStatusService.GetSystemStatusDefinitionAsync(actor.OrganizationId, JobStatus.AwaitingOptionSelection);
                    if (awaitingDefinition != null)
                        job.JobStatusDefinitionId = awaitingDefinition.Id;
                }
            }
            else if (job.ScheduledDate.HasValue)
            {
                // Already has a scheduled date - go directly to Scheduled status
                job.Status = JobStatus.Scheduled;
                if (job.JobStatusDefinitionId.HasValue)
                {
                    var scheduledDefinition = await _jobStatusService.GetSystemStatusDefinitionAsync(actor.OrganizationId, JobStatus.Scheduled);
                    if (scheduledDefinition != null)
                        job.JobStatusDefinitionId = scheduledDefinition.Id;
                }
            }
            else
            {
                // No schedule date yet - publish the estimate, can schedule later
                job.Status = JobStatus.Estimated;
                if (job.JobStatusDefinitionId.HasValue)
                {
                    var estimatedDefinition = await _jobStatusService.GetSystemStatusDefinitionAsync(actor.OrganizationId, JobStatus.Estimated);
                    if (estimatedDefinition != null)
                        job.JobStatusDefinitionId = estimatedDefinition.Id;
                }
            }

            job.ModifiedBy = actor.Email;

            var actorName = $"{actor.FirstName} {actor.LastName}".Trim();
            AddJobUpdateEntry(job.Id, JobUpdateType.StatusChange,
                $"Estimate finalized — status changed from {oldStatus.GetDisplayName()} to {job.Status.GetDisplayName()}",
                actor.Email, actorName, oldStatus, job.Status);

            try
            {
                await _context.SaveChangesAsync();

                string message;
                if (job.HasMultipleOptions && job.EstimateOptions != null && job.EstimateOptions.Any())
                {
                    message = $"Estimate published with {job.EstimateOptions.Count} options! The customer needs to select an option before the job can be scheduled.";
                }
                else if (job.Status == JobStatus.Scheduled)
                {
                    message = $"Estimate published and scheduled for {job.ScheduledDate:MMMM d, yyyy h:mm tt}.";
                }
                else
                {
                    message = "Estimate published successfully! You can now send it to the customer.";
                }

                return JobWorkflowResult.Ok(job.Id, message);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error finalizing estimate {JobId}", jobId);
                return JobWorkflowResult.Fail(job.Id, "An error occurred while finalizing the estimate.");
            }
        }

        /// <summary>
        /// Creates a job with its job-site location, optional pre-inspection checklist,
        /// material, labor and custom-charge lines, and an initial audit entry.
        /// </summary>
        public async Task<JobWorkflowResult> CreateAsync(CreateJobRequest request, ApplicationUser actor)
        {
            // Get initial status from definition or use default
            JobStatus statusValue = request.Status;
            if (request.JobStatusDefinitionId.HasValue)
            {
                var statusDef = await _jobStatusService.GetStatusDefinitionAsync(request.JobStatusDefinitionId.Value);
                if (statusDef == null || statusDef.OrganizationId != actor.OrganizationId)
                    return JobWorkflowResult.Fail(0, "Invalid status selected.");
                if (statusDef.IsSystemStatus && statusDef.SystemStatusType.HasValue)
                    statusValue = statusDef.SystemStatusType.Value;
            }

            var organizationSettings = await _context.OrganizationSettings
                .FirstOrDefaultAsync(s => s.OrganizationId == actor.OrganizationId);

            // Check if customer is tax exempt - if so, set tax rate to 0
            var customer = await _context.Customers
                .FirstOrDefaultAsync(c => c.Id == request.CustomerId && c.OrganizationId == actor.OrganizationId);
            if (customer == null)
                return JobWorkflowResult.NotFoundResult();
            if (request.CustomerAddressId.HasValue &&
                !await _context.CustomerAddresses.AnyAsync(a =>
                    a.Id == request.CustomerAddressId.Value && a.CustomerId == request.CustomerId))
                return JobWorkflowResult.NotFoundResult();
            bool isTaxExempt = customer?.IsTaxExempt == true;

            // Create the job
            var job = new Job
            {
                JobNumber = await EnsureUniqueJobNumberAsync(request.JobNumber, actor.OrganizationId),
                JobType = request.JobType,
                Status = statusValue,
                JobStatusDefinitionId = request.JobStatusDefinitionId,
                CustomerId = request.CustomerId,
                CustomerAddressId = request.CustomerAddressId,
                Description = request.Description,
                Notes = request.Notes,
                ScheduledDate = request.ScheduledDate,
                OrganizationId = actor.OrganizationId,
                CreatedBy = actor.Email,
                // Save estimation data
                EstimatedMaterialCost = request.TotalMaterialCost,
                EstimatedLaborCost = request.TotalLaborCost,
                MaterialPrice = request.TotalMaterialPrice,
                LaborPrice = request.TotalLaborPrice,
                CustomChargesTotal = request.TotalCustomCharges,
                TaxRate = isTaxExempt ? 0 : (organizationSettings?.DefaultTaxRate ?? 0),
                TaxMaterials = organizationSettings?.TaxMaterials ?? true,
                TaxLabor = organizationSettings?.TaxLabor ?? false,
                TaxCustomCharges = organizationSettings?.TaxCustomCharges ?? false,
            };

            _context.Jobs.Add(job);
            await _context.SaveChangesAsync();

            // Auto-create a job site location for every new job.
            var jobSiteType = await _context.LocationTypes
                .FirstOrDefaultAsync(lt => lt.IsJobSite && lt.OrganizationId == actor.OrganizationId);

            if (jobSiteType == null)
            {
                jobSiteType = new LocationType
                {
                    Name = "Job Site",
                    Description = "Virtual location for job sites",
                    IsJobSite = true,
                    ConsumesInventory = true,
                    OrganizationId = actor.OrganizationId,
                };
                _context.LocationTypes.Add(jobSiteType);
                await _context.SaveChangesAsync();
            }

            var jobSiteLocation = new Location
            {
                Name = $"Job Site - {job.JobNumber}",
                LocationTypeId = jobSiteType.Id,
                JobId = job.Id,
                OrganizationId = actor.OrganizationId,
                Status = LocationStatus.Active,
            };

            // Pull site address from the selected customer address if available.
            if (request.CustomerAddressId.HasValue)
            {
                var custAddress = await _context.CustomerAddresses
                    .FirstOrDefaultAsync(a => a.Id == request.CustomerAddressId.Value && a.CustomerId == request.CustomerId);
                if (custAddress != null)
                    jobSiteLocation.Address = $"{custAddress.Address}, {custAddress.City}, {custAddress.State} {custAddress.PostalCode}";
            }

            _context.Locations.Add(jobSiteLocation);
            await _context.SaveChangesAsync();

            job.JobSiteLocationId = jobSiteLocation.Id;
            await _context.SaveChangesAsync();

            // Copy pre-inspection checklist if selected
            if (request.EstimateChecklistTemplateId.HasValue)
            {
                var template = await _context.EstimatePreInspectionTemplates
                    .Include(t => t.Sections)
                    .ThenInclude(s => s.Items)
                    .FirstOrDefaultAsync(t => t.Id == request.EstimateChecklistTemplateId.Value);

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
                    await _context.SaveChangesAsync();

                    // Copy all template items to job inspection items
                    foreach (var section in template.Sections.OrderBy(s => s.DisplayOrder))
                    {
                        foreach (var item in section.Items.OrderBy(i => i.DisplayOrder))
                        {
                            var inspectionItem = new JobEstimatePreInspectionItem
                            {
                                JobInspectionId = inspection.Id,
                                TemplateItemId = item.Id,
                                TemplateSectionId = section.Id,
                                ItemText = item.ItemText,
                                SectionName = section.Name,
                                DisplayOrder = item.DisplayOrder
                            };

                            _context.JobEstimatePreInspectionItems.Add(inspectionItem);
                        }
                    }

                    await _context.SaveChangesAsync();
                }
            }

            // Add items to the job
            var createdItems = new List<JobItem>();
            foreach (var itemRequest in request.Items.Where(i => i.ItemTemplateId > 0))
            {
                var jobItem = new JobItem
                {
                    JobId = job.Id,
                    ItemTemplateId = itemRequest.ItemTemplateId,
                    Quantity = itemRequest.Quantity,
                    UnitCost = itemRequest.UnitCost,
                    UnitPrice = itemRequest.UnitPrice,
                    IsPriceOverridden = await IsAddTimeOverrideAsync(itemRequest.ItemTemplateId, itemRequest.UnitPrice),
                    DiscountPercent = itemRequest.DiscountPercent,
                    Notes = itemRequest.Notes,
                    Status = JobItemStatus.Planned
                };

                _context.Add(jobItem);
                createdItems.Add(jobItem);
            }

            // Add labor items to the job
            foreach (var laborRequest in request.LaborItems.Where(l => !string.IsNullOrEmpty(l.Description)))
            {
                var laborItem = new LaborItem
                {
                    JobId = job.Id,
                    Description = laborRequest.Description,
                    TaskTemplateId = laborRequest.TaskTemplateId,
                    LaborRateId = laborRequest.LaborRateId,
                    EstimatedHours = laborRequest.EstimatedHours,
                    CustomerRate = laborRequest.CustomerRate,
                    EmployeeCost = laborRequest.EmployeeCost,
                    OverheadFactor = laborRequest.OverheadFactor,
                    Notes = laborRequest.Notes,
                    Status = LaborItemStatus.Planned
                };

                _context.Add(laborItem);
            }

            // Add custom charges to the job
            foreach (var chargeRequest in request.CustomCharges.Where(c => !string.IsNullOrEmpty(c.Name)))
            {
                var customCharge = new CustomCharge
                {
                    JobId = job.Id,
                    Name = chargeRequest.Name,
                    Description = chargeRequest.Description,
                    Price = chargeRequest.Price,
                    Cost = chargeRequest.Cost,
                    CreatedBy = actor.Email
                };

                _context.Add(customCharge);
            }

            await _context.SaveChangesAsync();

            // In Counter Sales Mode the material lines are consumed through the
            // transfer service, one item at a time.
            if (createdItems.Any() && await IsCounterSalesModeAsync(actor.OrganizationId))
            {
                var fullActorName = $"{actor.FirstName} {actor.LastName}".Trim();
                foreach (var item in createdItems)
                {
                    await _jobTransferService.ConsumeForCounterSaleAsync(
                        job.Id, item.Id, actor.Id, fullActorName);
                    await _context.SaveChangesAsync();
                }
            }

            // Create initial job update entry
            var description = request.IsDraft
                ? $"Draft created - Total: ${job.TotalPrice:N2}"
                : $"Estimate created - Total: ${job.TotalPrice:N2}";

            if (request.Items.Any() || request.LaborItems.Any())
            {
                description += $" ({request.Items.Count} material items, {request.LaborItems.Count} labor items)";
            }

            var update = new JobUpdate
            {
                JobId = job.Id,
                UpdateType = JobUpdateType.GeneralNote,
                Description = description,
                IsInternal = false,
                CreatedBy = actor.Email,
                CreatedByName = $"{actor.FirstName} {actor.LastName}".Trim()
            };

            _context.JobUpdates.Add(update);
            await _context.SaveChangesAsync();

            // The job is already committed; a webhook failure is logged rather than
            // reported as a creation failure.
            if (_webhooks != null)
            {
                try
                {
                    await _webhooks.EmitAsync(job.OrganizationId, "job.created", BuildJobWebhookData(job));
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex,
                        "Webhook emit for job.created failed after job {JobId} committed; continuing",
                        job.Id);
                }
            }

            return JobWorkflowResult.Ok(job.Id,
                request.IsDraft ? "Draft saved successfully!" : "Job estimate created successfully!");
        }

        /// <summary>Next sequential number as JOB-NNNNN (numeric max of existing numbers).</summary>
        public async Task<string> GenerateNextJobNumberAsync(int organizationId)
        {
            var numbers = await _context.Jobs
                .Where(j => j.OrganizationId == organizationId)
                .Select(j => j.JobNumber)
                .ToListAsync();

            var maxNumber = 0;
            foreach (var n in numbers)
            {
                // JobNumber sorts lexicographically in SQL ("JOB-100000" < "JOB-99999"),
                // so the maximum is computed numerically here.
                var m = Regex.Match(n ?? "", @"^JOB-(\d+)$");
                if (m.Success && int.TryParse(m.Groups[1].Value, out var v) && v > maxNumber)
                    maxNumber = v;
            }

            return $"JOB-{maxNumber + 1:D5}";
        }

        public async Task<string> EnsureUniqueJobNumberAsync(string? requested, int organizationId)
        {
            if (!string.IsNullOrWhiteSpace(requested))
            {
                var exists = await _context.Jobs.AnyAsync(j =>
                    j.OrganizationId == organizationId && j.JobNumber == requested);

                if (!exists)
                    return requested;
            }

            return await GenerateNextJobNumberAsync(organizationId);
        }

        #endregion

        #region Shared helpers

        /// <summary>
        /// Clamps an operator-chosen job length (minutes) to a 15-minute to 14-day range so a
        /// stray value can't make the calendar block absurd.
        /// </summary>
        public static int ClampDuration(int minutes)
        {
            return Math.Clamp(minutes, 15, 20160);
        }

        // Formats a minutes count as "X min" / "X hr" / "X hr Y min".
        public static string FormatDuration(int minutes)
        {
            var hours = minutes / 60;
            var mins = minutes % 60;
            if (hours == 0) return $"{mins} min";
            return mins == 0 ? $"{hours} hr" : $"{hours} hr {mins} min";
        }

        // Display name for an assignee/resource chip: first+last, else email, else username, else a placeholder.
        public static string UserDisplayName(ApplicationUser? u)
        {
            if (u == null) return "?";
            var name = $"{u.FirstName} {u.LastName}".Trim();
            return name.Length > 0 ? name : (u.Email ?? u.UserName ?? "?");
        }

        /// <summary>
        /// One requested job assignment: the user plus the schedule group chosen for it
        /// (null when none was given).
        /// </summary>
        private sealed record AssigneeRequest(string UserId, int? GroupId);

        /// <summary>Resolves the posted assignment tokens into users: trimmed, distinct, non-positive/non-numeric GroupId → null.</summary>
        private static List<AssigneeRequest> ParseAssigneeTokens(IEnumerable<string>? tokens)
        {
            var result = new List<AssigneeRequest>();
            if (tokens == null) return result;

            foreach (var token in tokens)
            {
                if (string.IsNullOrWhiteSpace(token)) continue;

                var parts = token.Split('|', 2);
                var userId = parts[0].Trim();
                var groupId = parts.Length > 1 && int.TryParse(parts[1], out var g) && g > 0
                    ? g
                    : (int?)null;

                if (userId.Length > 0 && !result.Any(a => a.UserId == userId))
                    result.Add(new AssigneeRequest(userId, groupId));
            }

            return result;
        }

        /// <summary>
        /// Reconciles the job to the desired assignment set (tokens optionally carrying a schedule
        /// group): requested users are added if missing (revived if soft-deleted), soft-deleted if
        /// no longer requested, and retained assignments get their group updated. A null, non-positive,
        /// or unknown group becomes null — a job can't point at a group its tenant doesn't have.
        /// Unknown or inactive user ids are ignored.
        /// </summary>
        /// <remarks>Persists via the caller's SaveChanges; call before saving the job it belongs to.</remarks>
        private async Task<(List<string> assignedNames, List<string> removedNames, bool changed)> SyncJobAssignmentsAsync(
            Job job, List<AssigneeRequest> desired, ApplicationUser actor)
        {
            var orgId = job.OrganizationId;
            var userIds = desired.Select(d => d.UserId).ToList();

            var users = userIds.Count == 0
                ? new Dictionary<string, ApplicationUser>()
                : await _context.Users
                    .Where(u => u.OrganizationId == orgId && u.IsActive && userIds.Contains(u.Id))
                    .ToDictionaryAsync(u => u.Id);

            // Only groups of this tenant are valid targets; anything else stores as null (see above).
            var groupIds = desired.Where(d => d.GroupId.HasValue).Select(d => d.GroupId!.Value).Distinct().ToList();
            var validGroups = groupIds.Count == 0
                ? new HashSet<int>()
                : (await _context.ScheduleGroups
                        .Where(g => g.OrganizationId == orgId && groupIds.Contains(g.Id))
                        .Select(g => g.Id)
                        .ToListAsync())
                    .ToHashSet();

            // IgnoreQueryFilters: revive a previously soft-deleted assignment instead of double-inserting.
            var existing = await _context.JobAssignments.IgnoreQueryFilters()
                .Include(a => a.User)
                .Where(a => a.JobId == job.Id)
                .ToListAsync();

            var added = new List<string>();
            var removed = new List<string>();
            var changed = false;

            foreach (var assignment in existing.Where(a => !a.IsDeleted).ToList())
            {
                var request = desired.FirstOrDefault(d => d.UserId == assignment.UserId);
                if (request == null || !users.ContainsKey(assignment.UserId))
                {
                    assignment.IsDeleted = true;
                    removed.Add(UserDisplayName(assignment.User));
                    changed = true;
                    continue;
                }

                // A retained assignment keeps its user; its group follows the selection (null/unknown clears it).
                var groupId = request.GroupId.HasValue && validGroups.Contains(request.GroupId.Value)
                    ? request.GroupId
                    : null;
                if (assignment.ScheduleGroupId != groupId)
                {
                    assignment.ScheduleGroupId = groupId;
                    changed = true;
                }
            }

            foreach (var request in desired)
            {
                if (!users.TryGetValue(request.UserId, out var user)) continue;
                if (existing.Any(a => a.UserId == request.UserId && !a.IsDeleted)) continue;

                var groupId = request.GroupId.HasValue && validGroups.Contains(request.GroupId.Value)
                    ? request.GroupId
                    : null;

                var revived = existing.FirstOrDefault(a => a.UserId == request.UserId && a.IsDeleted);
                if (revived != null)
                {
                    revived.IsDeleted = false;
                    revived.ScheduleGroupId = groupId;
                    revived.CreatedBy = actor.Email;
                    revived.CreatedAt = DateTime.UtcNow;
                }
                else
                {
                    _context.JobAssignments.Add(new JobAssignment
                    {
                        OrganizationId = orgId,
                        JobId = job.Id,
                        UserId = user.Id,
                        ScheduleGroupId = groupId,
                        CreatedBy = actor.Email
                    });
                }

                added.Add(UserDisplayName(user));
                changed = true;
            }

            return (added, removed, changed);
        }

        /// <summary>
        /// Loads the organization's schedule groups with their members, ordered by display order
        /// then name, plus the per-user home group map used when an assignment carries no group.
        /// </summary>
        public async Task<(List<ScheduleGroup> groups, Dictionary<string, int> primaryGroupByUser)> LoadScheduleGroupContextAsync(int organizationId)
        {
            var groups = await _context.ScheduleGroups
                .Include(g => g.Members).ThenInclude(m => m.User)
                .Where(g => g.OrganizationId == organizationId)
                .OrderBy(g => g.DisplayOrder)
                .ThenBy(g => g.Name)
                .AsSplitQuery()
                .ToListAsync();

            return (groups, PrimaryGroupByUser(groups));
        }

        /// <summary>
        /// The group to show for each user when an assignment names none: the FIRST group (in
        /// the given order) that lists the person. Inactive accounts are excluded.
        /// </summary>
        public static Dictionary<string, int> PrimaryGroupByUser(IEnumerable<ScheduleGroup> groups)
        {
            var map = new Dictionary<string, int>();
            foreach (var group in groups)
            {
                foreach (var member in group.Members.Where(m => m.User != null && m.User.IsActive))
                {
                    map.TryAdd(member.UserId, group.Id);
                }
            }
            return map;
        }

        // Job Status Colors for Calendar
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

        public void AddJobUpdateEntry(int jobId, JobUpdateType type, string description, string userEmail, string userName,
            JobStatus? oldStatus = null, JobStatus? newStatus = null)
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
        /// Adds a job update row that carries a file-link attachment. The caller passes a
        /// pre-minted <paramref name="syncId"/>, which must be set.
        /// </summary>
        public JobUpdate AddJobUpdateAttachmentEntry(int jobId, JobUpdateType type, string description,
            string userEmail, string userName, Guid syncId, string attachmentUrl, string attachmentName)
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

        /// <summary>
        /// The organization's Counter Sales Mode, read fresh from the database (no tracking);
        /// true when the organization has no settings row.
        /// </summary>
        public async Task<bool> IsCounterSalesModeAsync(int organizationId)
        {
            var result = await _context.OrganizationSettings
                .AsNoTracking()
                .Where(s => s.OrganizationId == organizationId)
                .Select(s => new { s.CounterSalesMode })
                .FirstOrDefaultAsync();
            return result?.CounterSalesMode ?? true;
        }

        /// <summary>
        /// True when <paramref name="postedUnitPrice"/> differs from the template's
        /// current "Unit Price" property.
        /// </summary>
        public async Task<bool> IsAddTimeOverrideAsync(int itemTemplateId, decimal postedUnitPrice)
        {
            var basePrice = await GetTemplateBasePriceAsync(itemTemplateId);
            return basePrice is not null && postedUnitPrice != basePrice.Value;
        }

        /// <summary>The template's current base price, or null when unset/unparseable.</summary>
        public async Task<decimal?> GetTemplateBasePriceAsync(int itemTemplateId)
        {
            var propertyValue = await _context.ItemTemplateProperties
                .Where(p => p.ItemTemplateId == itemTemplateId && p.PropertyName == "Unit Price")
                .Select(p => p.PropertyValue)
                .FirstOrDefaultAsync();
            return decimal.TryParse(propertyValue, out var price) ? price : null;
        }

        #endregion
    }
}
