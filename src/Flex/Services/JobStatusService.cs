/*
 * Manages per-organization job status definitions: reading the non-deleted ones, seeding nine
 * system statuses for an organization that has none, creating, editing and soft-deleting custom
 * ones, and moving a job to a status. A system definition carries a SystemStatusType matching a
 * JobStatus enum value, and assigning such a definition to a job also sets the job's enum Status.
 * The display helpers prefer the job's loaded definition and fall back to the enum. Methods that
 * change data end with SaveChangesAsync on the injected context.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

/// <summary>
/// Seeding depends on the DirectWriter mode flag, the Sync:Enabled setting and the sync tracker,
/// checked in that order after the existence check.
/// </summary>
public class JobStatusService : IJobStatusService
{
    private readonly ApplicationDbContext _context;
    private readonly ILogger<JobStatusService> _logger;
    /// <summary>
    /// Read only for the Sync:Enabled flag during seeding.
    /// </summary>
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Used only to learn whether the organization has completed a sync pull.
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
    /// Returns the organization's non-deleted definitions ordered by DisplayOrder.
    /// </summary>
    public async Task<List<JobStatusDefinition>> GetStatusDefinitionsAsync(int organizationId)
    {
        return await _context.JobStatusDefinitions
            .Where(s => s.OrganizationId == organizationId && !s.IsDeleted)
            .OrderBy(s => s.DisplayOrder)
            .ToListAsync();
    }

    /// <summary>
    /// Looks up by id alone, not scoped to an organization; a soft-deleted row yields null.
    /// </summary>
    public async Task<JobStatusDefinition?> GetStatusDefinitionAsync(int id)
    {
        return await _context.JobStatusDefinitions
            .FirstOrDefaultAsync(s => s.Id == id && !s.IsDeleted);
    }

    /// <summary>
    /// Finds the organization's non-deleted system definition for one enum value, or null when none
    /// exists.
    /// </summary>
    public async Task<JobStatusDefinition?> GetSystemStatusDefinitionAsync(int organizationId, JobStatus systemStatus)
    {
        return await _context.JobStatusDefinitions
            .FirstOrDefaultAsync(s =>
                s.OrganizationId == organizationId &&
                s.IsSystemStatus &&
                s.SystemStatusType == systemStatus &&
                !s.IsDeleted);
    }

    /// <summary>
    /// The existence check counts soft-deleted rows too, so an organization whose statuses were all
    /// soft-deleted is never reseeded.
    /// </summary>
    public async Task InitializeDefaultStatusesAsync(int organizationId, string userId)
    {
        // Check if statuses already exist
        var existingStatuses = await _context.JobStatusDefinitions
            .AnyAsync(s => s.OrganizationId == organizationId);

        if (existingStatuses)
            return;

        // With Database:DirectWriter on, the server seeds default statuses per organization;
        // seeding locally as well would insert duplicate rows.
        if (ApplicationDbContext.DirectWriterMode)
        {
            _logger.LogInformation(
                "Skipping default job status seeding for org {OrganizationId}: Database:DirectWriter is on (server seeds per org)",
                organizationId);
            return;
        }

        // A missing Sync:Enabled key reads as false, so seeding goes ahead locally.
        var syncEnabled = _configuration.GetValue<bool>("Sync:Enabled");
        if (syncEnabled)
        {
            // Until a first pull has completed nothing is seeded. A later call seeds only if the
            // pull brought no rows, because the existence check runs first.
            var hadFirstPull = _syncTracker.GetLastSyncTime(organizationId).HasValue;
            if (!hadFirstPull)
            {
                _logger.LogInformation(
                    "Skipping local default job status seeding for org {OrganizationId}: sync is enabled and no pull has completed yet",
                    organizationId);
                return;
            }
        }

        // Nine definitions, one per JobStatus value, with DisplayOrder 0 to 80 in steps of 10 and
        // the same colors as the fallback in GetStatusColor. Only Completed allows invoicing and
        // only Scheduled requires a schedule date. Completed, Invoiced, Paid and Outstanding
        // require completion fields and count as completed. Estimate sent, Scheduled and In
        // Progress count as active.
        var defaultStatuses = new List<JobStatusDefinition>
        {
            new JobStatusDefinition
            {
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
                Name = "Estimate sent",
                Description = "Estimate has been sent to the customer",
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

        // All nine rows are inserted in a single save.
        _context.JobStatusDefinitions.AddRange(defaultStatuses);
        await _context.SaveChangesAsync();
    }

    public async Task<JobStatusDefinition> CreateCustomStatusAsync(JobStatusDefinition status)
    {
        // Whatever the caller passed, a created status is always custom with no enum mapping.
        status.IsSystemStatus = false;
        status.SystemStatusType = null;

        // Runs on the entity before it is added and saved; UpdateStatusDefinitionAsync makes the
        // same call before its save.
        await JobStatusTransitionSyncIds.ApplyAsync(_context, status);
        _context.JobStatusDefinitions.Add(status);
        await _context.SaveChangesAsync();
        return status;
    }

    public async Task<JobStatusDefinition> UpdateStatusDefinitionAsync(JobStatusDefinition status)
    {
        // This lookup does not filter IsDeleted, so a soft-deleted definition can still be edited;
        // an unknown id throws.
        var existingStatus = await _context.JobStatusDefinitions
            .FirstOrDefaultAsync(s => s.Id == status.Id);

        if (existingStatus == null)
            throw new ArgumentException("Status definition not found");

        // Preserve system status flags
        if (existingStatus.IsSystemStatus)
        {
            status.SystemStatusType = existingStatus.SystemStatusType;
            status.IsSystemStatus = true;
        }

        // Only these fields are copied. The stored row's OrganizationId, IsSystemStatus,
        // SystemStatusType, IsDeleted and CreatedBy keep their existing values.
        existingStatus.Name = status.Name;
        existingStatus.Description = status.Description;
        existingStatus.DisplayOrder = status.DisplayOrder;
        existingStatus.ColorHex = status.ColorHex;
        existingStatus.RequiresCompletionFields = status.RequiresCompletionFields;
        existingStatus.RequiresScheduleDate = status.RequiresScheduleDate;
        existingStatus.AllowsInvoicing = status.AllowsInvoicing;
        existingStatus.CountsAsActive = status.CountsAsActive;
        existingStatus.CountsAsCompleted = status.CountsAsCompleted;
        existingStatus.ModifiedBy = status.ModifiedBy;

        await JobStatusTransitionSyncIds.ApplyAsync(_context, existingStatus);
        await _context.SaveChangesAsync();
        return existingStatus;
    }

    /// <summary>
    /// Returns false for an unknown id, for a system status, and for a status still referenced by
    /// any job. Otherwise the row is kept and marked IsDeleted, which hides it from the read
    /// methods.
    /// </summary>
    public async Task<bool> DeleteStatusAsync(int id)
    {
        var status = await _context.JobStatusDefinitions
            .FirstOrDefaultAsync(s => s.Id == id);

        if (status == null || status.IsSystemStatus)
            return false;

        // Check if status is in use
        var inUse = await _context.Jobs
            .AnyAsync(j => j.JobStatusDefinitionId == id);

        if (inUse)
            return false;

        status.IsDeleted = true;
        await _context.SaveChangesAsync();
        return true;
    }

    public async Task UpdateJobStatusAsync(Job job, int statusDefinitionId, string userId)
    {
        // Soft-deleted ids are rejected here because GetStatusDefinitionAsync excludes them. The
        // definition is not checked against the job's organization.
        var newStatus = await GetStatusDefinitionAsync(statusDefinitionId);
        if (newStatus == null)
            throw new ArgumentException("Invalid status definition");

        job.JobStatusDefinitionId = statusDefinitionId;

        // Sync enum for compatibility
        if (newStatus.IsSystemStatus && newStatus.SystemStatusType.HasValue)
            job.Status = newStatus.SystemStatusType.Value;

        // Update timestamps based on status requirements
        if (newStatus.RequiresScheduleDate && !job.ScheduledDate.HasValue)
            throw new InvalidOperationException("This status requires a scheduled date");

        // CompletedDate is set only the first time. For example, moving Completed to Invoiced
        // keeps the date stamped at Completed.
        if (newStatus.RequiresCompletionFields && job.CompletedDate == null)
            job.CompletedDate = DateTime.UtcNow;

        job.ModifiedBy = userId;
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Uses the navigation property only when it is loaded; otherwise it returns the enum name, so
    /// InProgress shows as "InProgress" rather than "In Progress".
    /// </summary>
    public string GetStatusDisplayName(Job job)
    {
        if (job.JobStatusDefinition != null)
            return job.JobStatusDefinition.Name;
        
        return job.Status.ToString();
    }

    /// <summary>
    /// A loaded definition with a null ColorHex falls back to the Draft gray. Without a definition,
    /// the enum maps to the same hex values the seeded defaults use.
    /// </summary>
    public string GetStatusColor(Job job)
    {
        if (job.JobStatusDefinition != null)
            return job.JobStatusDefinition.ColorHex ?? "#6c757d";
        
        // Fallback colors for enum-based statuses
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
