/*
 * Holds a reusable import set-up for one organization. It stores an optional vendor and default
 * category, four JSON text settings, an update-existing flag with a matching field, an active
 * flag, and who created or last updated it.
 */
using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// A saved import set-up for a vendor's spreadsheets: the column mapping and the name and value
/// transformations to apply.
/// </summary>
public class ImportTemplate : ISyncable
{
    public int Id { get; set; }
    public int OrganizationId { get; set; }

    [Required]
    [StringLength(200)]
    public string Name { get; set; } = string.Empty;

    [StringLength(1000)]
    public string? Description { get; set; }

    public int? VendorId { get; set; }
    public virtual Vendor? Vendor { get; set; }

    public int? DefaultCategoryId { get; set; }
    public virtual ItemCategory? DefaultCategory { get; set; }

    public string? ColumnMappingJson { get; set; }
    public string? GlobalTransformationsJson { get; set; }
    public string? ItemOverridesJson { get; set; }
    public string? NameTransformationsJson { get; set; }

    public bool UpdateExistingItems { get; set; }

    [StringLength(100)]
    public string? MatchingField { get; set; }

    public bool IsActive { get; set; } = true;

    public string? CreatedBy { get; set; }
    public string? UpdatedBy { get; set; }

    /// <summary>
    /// The jobs that reference this template through ImportJob.ImportTemplateId. The list starts
    /// empty, so it is not null on a new instance.
    /// </summary>
    public virtual ICollection<ImportJob> ImportJobs { get; set; } = new List<ImportJob>();

    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
