using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// A named group of checklist items within a pre-inspection template.
/// </summary>
public class EstimatePreInspectionTemplateSection : ISyncable
{
    public int Id { get; set; }

    public int TemplateId { get; set; }
    public virtual EstimatePreInspectionTemplate Template { get; set; } = null!;

    [Required]
    [StringLength(200)]
    public string Name { get; set; } = string.Empty;

    public int DisplayOrder { get; set; }

    /// <summary>The section offers a free-text notes field.</summary>
    public bool HasSectionNotes { get; set; }

    public virtual ICollection<EstimatePreInspectionTemplateItem> Items { get; set; } = new List<EstimatePreInspectionTemplateItem>();

    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
