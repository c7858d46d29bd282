using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using Flex.Data;
using Flex.Models;

namespace Flex.Services
{
    /// <summary>
    /// Which statuses a job can hold before it is completed.
    /// </summary>
    public static class JobLifecycle
    {
        /// <summary>
        /// Cancelled is absent, as is every status at or past completion.
        /// </summary>
        public static bool IsBeforeCompleted(JobStatus status) =>
            status is JobStatus.Draft or JobStatus.InspectionInProgress or JobStatus.Estimated
                   or JobStatus.AwaitingOptionSelection or JobStatus.Scheduled or JobStatus.InProgress
                   or JobStatus.Outstanding;
    }

    /// <summary>
    /// Automatic job-lifecycle behaviors that aren't pricing or transfers.
    /// </summary>
    public class JobLifecycleService : IJobLifecycleService
    {
        private readonly ApplicationDbContext _context;
        private readonly IJobStatusService _jobStatusService;
        private readonly ILogger<JobLifecycleService> _logger;

        public JobLifecycleService(ApplicationDbContext context,
            IJobStatusService jobStatusService, ILogger<JobLifecycleService> logger)
        {
            _context = context;
            _jobStatusService = jobStatusService;
            _logger = logger;
        }

        /// <summary>
        /// Moves a job to InProgress when material or labor is added to a job that's still
        /// Estimated or Scheduled. Caller saves.
        /// </summary>
        /// <returns>True when the job was moved.</returns>
        public async Task<bool> AutoStartJobAsync(Job job, string createdBy, string createdByName, string trigger)
        {
            // Only Estimated and Scheduled jobs start; any other status, including Pending, OnHold
            // and already InProgress, returns false, so repeated calls add no second status-change
            // update.
            if (job.Status != JobStatus.Estimated && job.Status != JobStatus.Scheduled) return false;

            // Job status is only tracked in Full Operation mode. In Counter Sales the job
            // exists only to hold the customer's parts — no scheduling, no status management,
            // nothing to start.
            if (await IsCounterSalesModeAsync(job.OrganizationId)) return false;

            var oldStatus = job.Status;
            // The custom status definition is switched only for jobs that already use one, and is
            // left as is when the organization has no system InProgress definition, while Status
            // still becomes InProgress.
            if (job.JobStatusDefinitionId != null)
            {
                var inProgressDefinition = await _jobStatusService.GetSystemStatusDefinitionAsync(
                    job.OrganizationId, JobStatus.InProgress);
                if (inProgressDefinition != null)
                    job.JobStatusDefinitionId = inProgressDefinition.Id;
            }

            job.Status = JobStatus.InProgress;
            // An existing start date is kept, so a job that had been started earlier keeps its
            // first date.
            job.StartDate ??= DateTime.UtcNow;
            job.ModifiedBy = createdBy;

            // The update is only added to the context; nothing is saved here, so a caller that
            // never saves loses both the status change and this entry.
            _context.JobUpdates.Add(new JobUpdate
            {
                JobId = job.Id,
                UpdateType = JobUpdateType.StatusChange,
                Description = $"Job started — {trigger}",
                IsInternal = false,
                CreatedDate = DateTime.UtcNow,
                CreatedBy = createdBy,
                CreatedByName = createdByName,
                OldStatus = oldStatus,
                NewStatus = JobStatus.InProgress
            });

            _logger.LogInformation("Job {JobNumber} auto-started ({OldStatus} -> InProgress) — {Trigger}",
                job.JobNumber, oldStatus, trigger);
            return true;
        }

        private async Task<bool> IsCounterSalesModeAsync(int organizationId)
        {
            var settings = await _context.OrganizationSettings
                .AsNoTracking()
                .Where(s => s.OrganizationId == organizationId)
                .Select(s => new { s.CounterSalesMode })
                .FirstOrDefaultAsync();

            // A missing settings row counts as Counter Sales, so an organization with no settings
            // never has its jobs auto-started.
            return settings?.CounterSalesMode ?? true;
        }
    }
}
