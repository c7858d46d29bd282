/*
 * Manages per-organization job status definitions in an EF Core context. It reads the definitions
 * that are not soft-deleted, seeds nine built-in system statuses, creates, edits and soft-deletes
 * custom ones, and applies a chosen definition to a job. Seeding runs only when the organization
 * has no rows at all. Seeding is also skipped in direct-writer mode, or when sync is on and the
 * sync tracker reports no finished pull. Create and update pass the entity through
 * JobStatusTransitionSyncIds.ApplyAsync before saving. The display helpers prefer a job's loaded
 * definition and otherwise fall back to the JobStatus enum, using the same colors as the seeded
 * rows.
 */
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Flex.Services
{
    public class JobStatusService : IJobStatusService
    {
        private readonly ApplicationDbContext _context;
        private readonly ILogger<JobStatusService> _logger;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Used only to ask whether a pull has finished for an organization, which gates local
        /// seeding.
        /// </summary>
        private readonly IOrganizationSyncTracker _syncTracker;

        public JobStatusService(
            ApplicationDbContext context,
            ILogger<JobStatusService> logger,
            IConfiguration configuration,
            IOrganizationSyncTracker syncTracker)
        {
            _context = context;
            _logger = logger;
            _configuration = configuration;
            _syncTracker = syncTracker;
        }

        /// <summary>
        /// Returns the organization's live definitions sorted by DisplayOrder, so seeded rows come
        /// out 0, 10, 20 … 80 with any custom rows placed between them. Returns an empty list when
        /// nothing matches.
        /// </summary>
        public async Task<List<JobStatusDefinition>> GetStatusDefinitionsAsync(int organizationId)
        {
            return await _context.JobStatusDefinitions
                .Where(s => s.OrganizationId == organizationId && !s.IsDeleted)
                .OrderBy(s => s.DisplayOrder)
                .ToListAsync();
        }

        /// <summary>
        /// Matches on id alone, not on organization, and returns null for soft-deleted rows.
        /// UpdateJobStatusAsync relies on that null to reject deleted definitions.
        /// </summary>
        public async Task<JobStatusDefinition?> GetStatusDefinitionAsync(int id)
        {
            return await _context.JobStatusDefinitions
                .FirstOrDefaultAsync(s => s.Id == id && !s.IsDeleted);
        }

        /// <summary>
        /// Returns the live system row mapped to the given enum value, or null when the
        /// organization has not been seeded.
        /// </summary>
        public async Task<JobStatusDefinition?> GetSystemStatusDefinitionAsync(int organizationId, JobStatus systemStatus)
        {
            return await _context.JobStatusDefinitions
                .FirstOrDefaultAsync(s => s.OrganizationId == organizationId &&
                                         s.IsSystemStatus &&
                                         s.SystemStatusType == systemStatus &&
                                         !s.IsDeleted);
        }

        /// <summary>
        /// The existence check below has no IsDeleted filter, so an organization whose rows are all
        /// soft-deleted is treated as already seeded and gets nothing new.
        /// </summary>
        public async Task InitializeDefaultStatusesAsync(int organizationId, string userId)
        {
            // Nothing to seed when this organization already has status definitions
            if (await _context.JobStatusDefinitions.AnyAsync(s => s.OrganizationId == organizationId))
            {
                return;
            }

            // In direct-writer mode the server seeds the defaults per organization.
            if (ApplicationDbContext.DirectWriterMode)
            {
                _logger.LogInformation(
                    "Skipping default job status seeding for org {OrganizationId}: Database:DirectWriter is on (server seeds per org)",
                    organizationId);
                return;
            }

            // With sync enabled, wait until a first pull for this organization has completed
            // before seeding locally.
            var syncEnabled = _configuration.GetValue<bool>("Sync:Enabled");
            // GetLastSyncTime returning null means no pull is recorded. Once a pull is recorded,
            // seeding goes ahead only if that pull brought no rows, because otherwise the first
            // check has already returned.
            if (syncEnabled && _syncTracker.GetLastSyncTime(organizationId) == null)
            {
                _logger.LogInformation(
                    "Skipping local default job status seeding for org {OrganizationId}: sync is enabled and no pull has completed yet",
                    organizationId);
                return;
            }

            // DisplayOrder steps by 10 to leave gaps, so a custom status given order 15 sorts
            // between Published and Scheduled. Across the nine rows, AllowsInvoicing is true only
            // for Completed and RequiresScheduleDate only for Scheduled. CountsAsActive covers
            // Published, Scheduled and In Progress. Completed, Invoiced, Paid and Outstanding both
            // count as completed and require completion fields.
            var defaultStatuses = new List<JobStatusDefinition>
            {
                new JobStatusDefinition
                {
                    // The user-facing name can differ from the enum value. The row named
                    // "Published" maps to JobStatus.Estimated.
                    Name = "Draft",
                    Description = "Job is being drafted",
                    DisplayOrder = 0,
                    ColorHex = "#6c757d",
                    IsSystemStatus = true,
                    SystemStatusType = JobStatus.Draft,
                    RequiresCompletionFields = false,
                    RequiresScheduleDate = false,
                    AllowsInvoicing = false,
                    CountsAsActive = false,
                    CountsAsCompleted = false,
                    OrganizationId = organizationId,
                    CreatedBy = userId
                },
                new JobStatusDefinition
                {
                    Name = "Published",
                    Description = "Estimate has been published to customer",
                    DisplayOrder = 10,
                    ColorHex = "#17a2b8",
                    IsSystemStatus = true,
                    SystemStatusType = JobStatus.Estimated,
                    RequiresCompletionFields = false,
                    RequiresScheduleDate = false,
                    AllowsInvoicing = false,
                    CountsAsActive = true,
                    CountsAsCompleted = false,
                    OrganizationId = organizationId,
                    CreatedBy = userId
                },
                new JobStatusDefinition
                {
                    Name = "Scheduled",
                    Description = "Job has been scheduled",
                    DisplayOrder = 20,
                    ColorHex = "#007bff",
                    IsSystemStatus = true,
                    SystemStatusType = JobStatus.Scheduled,
                    RequiresCompletionFields = false,
                    RequiresScheduleDate = true,
                    AllowsInvoicing = false,
                    CountsAsActive = true,
                    CountsAsCompleted = false,
                    OrganizationId = organizationId,
                    CreatedBy = userId
                },
                new JobStatusDefinition
                {
                    Name = "In Progress",
                    Description = "Work is currently being performed",
                    DisplayOrder = 30,
                    ColorHex = "#ffc107",
                    IsSystemStatus = true,
                    SystemStatusType = JobStatus.InProgress,
                    RequiresCompletionFields = false,
                    RequiresScheduleDate = false,
                    AllowsInvoicing = false,
                    CountsAsActive = true,
                    CountsAsCompleted = false,
                    OrganizationId = organizationId,
                    CreatedBy = userId
                },
                new JobStatusDefinition
                {
                    Name = "Completed",
                    Description = "Work has been completed",
                    DisplayOrder = 40,
                    ColorHex = "#28a745",
                    IsSystemStatus = true,
                    SystemStatusType = JobStatus.Completed,
                    RequiresCompletionFields = true,
                    RequiresScheduleDate = false,
                    AllowsInvoicing = true,
                    CountsAsActive = false,
                    CountsAsCompleted = true,
                    OrganizationId = organizationId,
                    CreatedBy = userId
                },
                new JobStatusDefinition
                {
                    Name = "Invoiced",
                    Description = "Invoice has been sent",
                    DisplayOrder = 50,
                    ColorHex = "#20c997",
                    IsSystemStatus = true,
                    SystemStatusType = JobStatus.Invoiced,
                    RequiresCompletionFields = true,
                    RequiresScheduleDate = false,
                    AllowsInvoicing = false,
                    CountsAsActive = false,
                    CountsAsCompleted = true,
                    OrganizationId = organizationId,
                    CreatedBy = userId
                },
                new JobStatusDefinition
                {
                    Name = "Paid",
                    Description = "Payment has been received",
                    DisplayOrder = 60,
                    ColorHex = "#198754",
                    IsSystemStatus = true,
                    SystemStatusType = JobStatus.Paid,
                    RequiresCompletionFields = true,
                    RequiresScheduleDate = false,
                    AllowsInvoicing = false,
                    CountsAsActive = false,
                    CountsAsCompleted = true,
                    OrganizationId = organizationId,
                    CreatedBy = userId
                },
                new JobStatusDefinition
                {
                    Name = "Cancelled",
                    Description = "Job has been cancelled",
                    DisplayOrder = 70,
                    ColorHex = "#dc3545",
                    IsSystemStatus = true,
                    SystemStatusType = JobStatus.Cancelled,
                    RequiresCompletionFields = false,
                    RequiresScheduleDate = false,
                    AllowsInvoicing = false,
                    CountsAsActive = false,
                    CountsAsCompleted = false,
                    OrganizationId = organizationId,
                    CreatedBy = userId
                },
                new JobStatusDefinition
                {
                    Name = "Outstanding",
                    Description = "Payment is overdue",
                    DisplayOrder = 80,
                    ColorHex = "#fd7e14",
                    IsSystemStatus = true,
                    SystemStatusType = JobStatus.Outstanding,
                    RequiresCompletionFields = true,
                    RequiresScheduleDate = false,
                    AllowsInvoicing = false,
                    CountsAsActive = false,
                    CountsAsCompleted = true,
                    OrganizationId = organizationId,
                    CreatedBy = userId
                }
            };

            // All nine rows go in with one SaveChangesAsync, so the seed is saved as a batch
            // rather than row by row.
            _context.JobStatusDefinitions.AddRange(defaultStatuses);
            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Any system fields the caller set are overwritten, so a custom status can never claim a
        /// JobStatus mapping. That keeps GetSystemStatusDefinitionAsync and the enum sync in
        /// UpdateJobStatusAsync limited to seeded rows.
        /// </summary>
        public async Task<JobStatusDefinition> CreateCustomStatusAsync(JobStatusDefinition status)
        {
            status.IsSystemStatus = false;
            status.SystemStatusType = null;
            // Runs before Add and SaveChangesAsync, so anything it sets on the entity is part of
            // the same insert.
            await JobStatusTransitionSyncIds.ApplyAsync(_context, status);

            _context.JobStatusDefinitions.Add(status);
            await _context.SaveChangesAsync();
            return status;
        }

        public async Task<JobStatusDefinition> UpdateStatusDefinitionAsync(JobStatusDefinition status)
        {
            // Unlike GetStatusDefinitionAsync, this lookup ignores IsDeleted, so a soft-deleted
            // definition can still be found and edited here.
            var existing = await _context.JobStatusDefinitions
                .FirstOrDefaultAsync(s => s.Id == status.Id);

            if (existing == null)
            {
                throw new ArgumentException("Status definition not found");
            }

            // Lock down built-in workflow semantics; allow rename so each org can use
            // its own wording (e.g. "Estimated" → "Quote Sent") without changing the
            // reporting/automation purpose.
            if (existing.IsSystemStatus)
            {
                // The copy block below never touches IsSystemStatus or SystemStatusType on the
                // stored row, so both stay as stored for every definition. These two assignments
                // only make the caller's object match. The behavior flags such as AllowsInvoicing
                // are still copied for system rows.
                status.SystemStatusType = existing.SystemStatusType;
                status.IsSystemStatus = true;
            }

            // Only these display and behavior fields are copied. OrganizationId, CreatedBy and the
            // soft-delete flag keep their stored values.
            existing.Name = status.Name;
            existing.Description = status.Description;
            existing.DisplayOrder = status.DisplayOrder;
            existing.ColorHex = status.ColorHex;
            existing.RequiresCompletionFields = status.RequiresCompletionFields;
            existing.RequiresScheduleDate = status.RequiresScheduleDate;
            existing.AllowsInvoicing = status.AllowsInvoicing;
            existing.CountsAsActive = status.CountsAsActive;
            existing.CountsAsCompleted = status.CountsAsCompleted;
            existing.ModifiedBy = status.ModifiedBy;
            // Applied to the tracked row after the copy, so it sees the new values before the
            // single save.
            await JobStatusTransitionSyncIds.ApplyAsync(_context, existing);

            await _context.SaveChangesAsync();
            return existing;
        }

        /// <summary>
        /// Returns false without changes for a missing row, a system row, or a row any job still
        /// points to. Otherwise it soft-deletes the row and returns true.
        /// </summary>
        public async Task<bool> DeleteStatusAsync(int id)
        {
            var status = await _context.JobStatusDefinitions
                .FirstOrDefaultAsync(s => s.Id == id);

            if (status == null || status.IsSystemStatus)
            {
                return false;
            }

            // Any job row referencing the id counts, whatever that job's own state is.
            var inUse = await _context.Jobs
                .AnyAsync(j => j.JobStatusDefinitionId == id);

            if (inUse)
            {
                return false;
            }

            // The row stays in the table. The get methods hide it through their IsDeleted filters,
            // but the seeding existence check still counts it.
            status.IsDeleted = true;
            await _context.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// The order of steps matters. The definition id and enum status are written onto the job
        /// before the schedule-date check can throw. If the job is tracked by this context, those
        /// edits stay pending, and a later save on the same context would persist them.
        /// </summary>
        public async Task UpdateJobStatusAsync(Job job, int statusDefinitionId, string userId)
        {
            // Goes through the filtered lookup, so a soft-deleted definition id throws here just
            // like an unknown id.
            var statusDef = await GetStatusDefinitionAsync(statusDefinitionId);
            if (statusDef == null)
            {
                throw new ArgumentException("Invalid status definition");
            }

            job.JobStatusDefinitionId = statusDefinitionId;

            // Custom definitions leave job.Status unchanged, so the job keeps the enum value of
            // the last system status it held.
            if (statusDef.IsSystemStatus && statusDef.SystemStatusType.HasValue)
            {
                job.Status = statusDef.SystemStatusType.Value;
            }

            if (statusDef.RequiresScheduleDate && !job.ScheduledDate.HasValue)
            {
                throw new InvalidOperationException("This status requires a scheduled date");
            }

            // Stamps the completion time only when none is set. For example, moving a job from
            // Completed to Invoiced keeps the original completion time instead of resetting it.
            if (statusDef.RequiresCompletionFields && !job.CompletedDate.HasValue)
            {
                job.CompletedDate = DateTime.UtcNow;
            }

            job.ModifiedBy = userId;
            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Falls back to the enum name, such as "InProgress" rather than "In Progress", whenever
        /// the navigation is null, including when it was not loaded by the query.
        /// </summary>
        public string GetStatusDisplayName(Job job)
        {
            if (job.JobStatusDefinition != null)
            {
                return job.JobStatusDefinition.Name;
            }

            return job.Status.ToString();
        }

        /// <summary>
        /// Returns the definition's color, or the Draft grey when that color is null. Without a
        /// loaded definition, the switch repeats the seeded colors per enum value, and any unlisted
        /// value also gets the grey.
        /// </summary>
        public string GetStatusColor(Job job)
        {
            if (job.JobStatusDefinition != null)
            {
                return job.JobStatusDefinition.ColorHex ?? "#6c757d";
            }

            return job.Status switch
            {
                JobStatus.Draft => "#6c757d",
                JobStatus.Estimated => "#17a2b8",
                JobStatus.Scheduled => "#007bff",
                JobStatus.InProgress => "#ffc107",
                JobStatus.Completed => "#28a745",
                JobStatus.Invoiced => "#20c997",
                JobStatus.Paid => "#198754",
                JobStatus.Cancelled => "#dc3545",
                JobStatus.Outstanding => "#fd7e14",
                _ => "#6c757d"
            };
        }
    }
}
