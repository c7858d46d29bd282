/*
 * Entity for a reusable task template in an organization. It holds a name, category, an estimated
 * hour range, instructions and safety notes, a default labor rate and a collection of allowed
 * labor-rate links, plus audit and sync fields.
 */
using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// A reusable labor task: estimated hours, instructions, the labor rates it may be billed at and
/// the materials it uses (TaskTemplateItem).
/// </summary>
public class TaskTemplate : ISyncable
{
    public int Id { get; set; }
    public int OrganizationId { get; set; }

    [Required]
    [StringLength(200)]
    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    [StringLength(100)]
    public string? Category { get; set; }

    /// <summary>
    /// Estimated hours form an optional min–max range, and either bound may be null on its own.
    /// </summary>
    public decimal? EstimatedHoursMin { get; set; }
    public decimal? EstimatedHoursMax { get; set; }

    public string? Instructions { get; set; }
    public string? SafetyNotes { get; set; }

    /// <summary>
    /// The default rate is one optional reference, kept apart from the LaborRates collection.
    /// </summary>
    public int? DefaultLaborRateId { get; set; }
    public virtual LaborRate? DefaultLaborRate { get; set; }

    public bool IsActive { get; set; } = true;

    public string? CreatedBy { get; set; }
    public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
    public string? ModifiedBy { get; set; }
    public DateTime? ModifiedDate { get; set; }

    public virtual ICollection<TaskTemplateLaborRate> LaborRates { get; set; } = new List<TaskTemplateLaborRate>();

    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
