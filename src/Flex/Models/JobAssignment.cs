using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models;

/// <summary>
/// Junction table assigning a user (technician) to a job.
/// Allows multiple technicians per job with optional scheduling group assignment for employee-based dispatch coordination.
/// </summary>
public class JobAssignment : ISyncable
{
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// Not marked Required and has no navigation here, unlike Job.OrganizationId.
    /// </summary>
    public int OrganizationId { get; set; }

    [Required]
    public int JobId { get; set; }

    [ForeignKey("JobId")]
    public virtual Job? Job { get; set; }

    /// <summary>
    /// Required, but the default empty string passes no foreign key; callers must set a real user
    /// id.
    /// </summary>
    [Required]
    public string UserId { get; set; } = string.Empty;

    [ForeignKey("UserId")]
    public virtual ApplicationUser? User { get; set; }

    // Optional: Assign job to a scheduling group for employee-based dispatch coordination
    // If null, job is assigned directly to technician without group
    public int? ScheduleGroupId { get; set; }

    [ForeignKey("ScheduleGroupId")]
    public virtual ScheduleGroup? ScheduleGroup { get; set; }

    // Assignment metadata
    [StringLength(200)]
    public string? Notes { get; set; }

    /// <summary>
    /// Soft delete flag; rows stay in the table so the deletion can sync to other databases.
    /// </summary>
    public bool IsDeleted { get; set; } = false;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    [StringLength(256)]
    public string? CreatedBy { get; set; }

    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
