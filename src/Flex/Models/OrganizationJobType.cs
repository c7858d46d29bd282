/*
 * Holds one job type that an organization defines for its own jobs, with a display order, an
 * active switch that starts true, creation and modification audit fields, and the ISyncable sync
 * fields.
 */
using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

public class OrganizationJobType : ISyncable
    {
    public int Id { get; set; }

    [Required]
    [StringLength(100)]
    [Display(Name = "Job Type Name")]
    public string Name { get; set; } = null!;

    [StringLength(500)]
    [Display(Name = "Description")]
    public string? Description { get; set; }

    [Display(Name = "Display Order")]
    public int DisplayOrder { get; set; }

    [Display(Name = "Is Active")]
    public bool IsActive { get; set; } = true;

    [Required]
    public int OrganizationId { get; set; }
    public Organization Organization { get; set; } = null!;

    /// <summary>
    /// CreatedDate starts at the UTC time of construction; ModifiedDate stays null until something
    /// sets it.
    /// </summary>
    public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
    public string? CreatedBy { get; set; }
    public DateTime? ModifiedDate { get; set; }
    public string? ModifiedBy { get; set; }

    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
