/*
 * Entity linking one user to one schedule group within an organization. It carries a lead flag and
 * a position among the group's members, and rows are flagged by IsDeleted rather than removed.
 */
using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// A user's membership of a schedule group; IsLead marks the crew lead. Soft-deleted.
/// </summary>
public class ScheduleGroupMember : ISyncable
{
    [Key]
    public int Id { get; set; }

    public int OrganizationId { get; set; }

    public int ScheduleGroupId { get; set; }
    /// <summary>
    /// null! only silences the nullable warning. The navigation must be loaded or assigned before
    /// it is read.
    /// </summary>
    public virtual ScheduleGroup ScheduleGroup { get; set; } = null!;

    [Required]
    public string UserId { get; set; } = string.Empty;
    public virtual ApplicationUser? User { get; set; }

    public bool IsLead { get; set; }
    public int DisplayOrder { get; set; }

    public bool IsDeleted { get; set; } = false;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
