/*
 * Holds per-organization mappings from a CSV column name to a named property and its data type,
 * plus a small DTO that carries just the property name and type.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models;

public class PresetMappingDto
{
    public string PropertyName { get; set; } = null!;
    public string DataType { get; set; } = null!;
}

public class PresetProperty : ISyncable
{
    [Key]
    public int Id { get; set; }

    [Required]
    [StringLength(200)]
    public string CsvColumnName { get; set; } = null!;  // e.g., "Category"

    [Required]
    [StringLength(100)]
    public string PropertyName { get; set; } = null!;   // e.g., "ItemCategory"

    [Required]
    [StringLength(20)]
    public string DataType { get; set; } = null!;       // "Text", "Number", "Boolean", "Date"

    /// <summary>
    /// New mappings are active by default, so turning one off means setting this to false rather
    /// than deleting the row.
    /// </summary>
    public bool IsActive { get; set; } = true;

    // Organization scoping - property mappings are configured per organization
    public int OrganizationId { get; set; }

    [StringLength(100)]
    public string? CreatedBy { get; set; }

    public DateTime CreatedAt { get; set; }

    [StringLength(100)]
    public string? UpdatedBy { get; set; }

    public DateTime? UpdatedAt { get; set; }

    /// <summary>
    /// Binds the Organization navigation to OrganizationId, so each mapping belongs to exactly one
    /// organization.
    /// </summary>
    [ForeignKey(nameof(OrganizationId))]
    public virtual Organization Organization { get; set; } = null!;

    // ISyncable implementation
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
