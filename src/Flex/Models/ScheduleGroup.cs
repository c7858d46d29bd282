/*
 * Entity for one schedule group in an organization. It has an optional parent group, its child
 * groups and its member rows. Fields are validated through data annotations, and a group is
 * flagged by IsDeleted rather than removed.
 */
using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// A crew or team on the schedule. Groups nest one level under a parent group and hold their
/// members through ScheduleGroupMember. Soft-deleted.
/// </summary>
public class ScheduleGroup : ISyncable
{
    [Key]
    public int Id { get; set; }

    public int OrganizationId { get; set; }
    public virtual Organization? Organization { get; set; }

    [Required]
    [StringLength(100)]
    public string Name { get; set; } = string.Empty;

    [StringLength(500)]
    public string? Description { get; set; }

    /// <summary>
    /// Seven characters is exactly the length of a "#rrggbb" color.
    /// </summary>
    [StringLength(7)]
    public string? ColorHex { get; set; }

    /// <summary>
    /// The parent is referenced both by key and by ParentGroupSyncId. Both are null for a top-level
    /// group.
    /// </summary>
    public int? ParentGroupId { get; set; }
    public Guid? ParentGroupSyncId { get; set; }
    public virtual ScheduleGroup? ParentGroup { get; set; }
    public virtual ICollection<ScheduleGroup> ChildGroups { get; set; } = new List<ScheduleGroup>();

    public int DisplayOrder { get; set; }

    public bool IsDeleted { get; set; } = false;

    /// <summary>
    /// This default is the UTC time the object is constructed, which values read from the database
    /// replace.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }

    public virtual ICollection<ScheduleGroupMember> Members { get; set; } = new List<ScheduleGroupMember>();

    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
