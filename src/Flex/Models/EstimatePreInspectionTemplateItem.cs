using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// One question of a pre-inspection template section. The overrides replace the template's answer
/// type and options for this item.
/// </summary>
public class EstimatePreInspectionTemplateItem : ISyncable
{
    public int Id { get; set; }

    public int SectionId { get; set; }
    public virtual EstimatePreInspectionTemplateSection Section { get; set; } = null!;

    [Required]
    [StringLength(500)]
    public string ItemText { get; set; } = string.Empty;

    public int DisplayOrder { get; set; }

    public bool IsRequired { get; set; }

    /// <summary>The item offers a free-text notes field.</summary>
    public bool HasItemNotes { get; set; }

    public InspectionStatusFieldType? StatusFieldTypeOverride { get; set; }
    public string? CustomStatusOptionsOverride { get; set; }

    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
