using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// A pre-inspection checklist template: sections of items a technician answers before an
/// estimate. StatusFieldType is the default answer type for its items.
/// </summary>
public class EstimatePreInspectionTemplate : ISyncable
{
    public int Id { get; set; }
    public int OrganizationId { get; set; }

    [Required]
    [StringLength(200)]
    public string Name { get; set; } = string.Empty;

    [StringLength(1000)]
    public string? Description { get; set; }

    public InspectionStatusFieldType StatusFieldType { get; set; } = InspectionStatusFieldType.PassFail;

    /// <summary>Comma-separated answers for the Custom field type.</summary>
    public string? CustomStatusOptions { get; set; }

    public bool IsDefault { get; set; }
    public bool IsActive { get; set; } = true;

    public string? CreatedBy { get; set; }
    public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
    public string? ModifiedBy { get; set; }
    public DateTime? ModifiedDate { get; set; }

    public virtual ICollection<EstimatePreInspectionTemplateSection> Sections { get; set; } = new List<EstimatePreInspectionTemplateSection>();

    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
