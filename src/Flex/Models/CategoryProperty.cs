using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Flex.Models;

namespace Flex.Models;

/// <summary>
/// Property templates for different categories (e.g., "Length", "Pivot", "Swing", "Handing")
/// Properties are inherited down the hierarchy
/// </summary>
public class CategoryProperty : ISyncable
{
    /// <summary>
    /// A property definition on one category; child categories inherit it unless their own
    /// definition overrides it.
    /// </summary>
    public int Id { get; set; }

    public int CategoryId { get; set; }
    public Guid? CategorySyncId { get; set; }
    public virtual ItemCategory? Category { get; set; }

    [Required]
    [StringLength(100)]
    public string PropertyName { get; set; }

    public string? DefaultValue { get; set; }

    public bool IsRequired { get; set; }
    public string? ValidationPattern { get; set; }

    // Property behavior
    public bool OverridesParentProperty { get; set; } // If true, replaces parent property with same name

    // Data type for the property  
    public PropertyDataType DataType { get; set; }

    // Options for this property (for Select, MultiSelect types)
    public string? Options { get; set; }

    public int DisplayOrder { get; set; }
    /// <summary>
    /// Soft-delete flag; the definition stays so items that already hold the value still resolve
    /// it.
    /// </summary>
    public bool IsDeleted { get; set; }

    // Sync metadata
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
