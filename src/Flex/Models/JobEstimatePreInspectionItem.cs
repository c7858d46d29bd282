using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// One answered question of a job's pre-inspection. Section name and item text are copied from
/// the template so the answer keeps its wording when the template changes.
/// </summary>
public class JobEstimatePreInspectionItem : ISyncable
{
    public int Id { get; set; }

    public int JobInspectionId { get; set; }
    public virtual JobEstimatePreInspection JobInspection { get; set; } = null!;

    public int? TemplateSectionId { get; set; }
    public virtual EstimatePreInspectionTemplateSection? TemplateSection { get; set; }

    public int? TemplateItemId { get; set; }
    public virtual EstimatePreInspectionTemplateItem? TemplateItem { get; set; }

    [StringLength(200)]
    public string? SectionName { get; set; }

    [Required]
    [StringLength(500)]
    public string ItemText { get; set; } = string.Empty;

    public int DisplayOrder { get; set; }
    public bool IsRequired { get; set; }

    /// <summary>The answer; null or blank until answered.</summary>
    [StringLength(100)]
    public string? StatusValue { get; set; }

    public string? Notes { get; set; }
    /// <summary>Notes for the whole section, kept on its items.</summary>
    public string? SectionNotes { get; set; }

    public DateTime? CompletedDate { get; set; }
    public string? CompletedById { get; set; }
    public virtual ApplicationUser? CompletedBy { get; set; }

    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
