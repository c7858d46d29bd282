using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Flex.Models;

namespace Flex.Models;

/// <summary>
/// Represents a reference to a property (from this item, another item, or a category property) in an item's calculation
/// </summary>
public class CalculationPropertyReference : ISyncable
{
    /// <summary>
    /// The Guid also serves as the formula token through InsertValue, so changing it breaks
    /// formulas that embed it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    [Required]
    public int PropertyCalculationId { get; set; }
    public Guid? PropertyCalculationSyncId { get; set; }
    public virtual PropertyCalculation PropertyCalculation { get; set; }

    // Direction: Upstream (datasource) or Downstream (dependent)
    [Required]
    public PropertyReferenceDirection Direction { get; set; }

    // For direct item property references (Direction determines source/dependent relationship)
    public int? ReferencedPropertyId { get; set; }
    public Guid? ReferencedPropertySyncId { get; set; }
    public virtual ItemProperty? ReferencedProperty { get; set; }

    // For template property references
    public int? ReferencedTemplatePropertyId { get; set; }
    public Guid? ReferencedTemplatePropertySyncId { get; set; }
    public virtual ItemTemplateProperty? ReferencedTemplateProperty { get; set; }
  
    /// <summary>
    /// Position of this reference among the references of one calculation; defaults to 0.
    /// </summary>
    public int OrderIndex { get; set; } = 0;

    // Generation for tracking
    [NotMapped]
    public int Generation { get; set; } = 1;

    // Computed properties
    [NotMapped]
    public string InsertValue => $"{{{Id}}}";

    [NotMapped]
    public bool IsNumeric { get; set; }

    [NotMapped]
    public bool IsFromCategory { get; set; }

    [NotMapped]
    public bool IsCategoryProperty => ItemCategoryPropertyNames.Contains(ReferencedProperty?.PropertyName ?? "");

    [NotMapped]
    public bool IsSaved { get; set; }

    [NotMapped]
    public bool IsUsableInCalculation => (IsNumeric && !IsCategoryProperty) ? !string.IsNullOrEmpty(ReferencedProperty?.PropertyValue) : false;

    // Display helpers (populated from navigation properties)
    [NotMapped]
    public string ItemName { get; set; } = string.Empty;

    [NotMapped]
    public string DisplayName { get; set; } = string.Empty;

    [NotMapped]
    public List<string> ItemCategoryPropertyNames { get; set; } = new List<string>();

    // Hierarchical path showing the nested chain of property references (e.g., "{44}" or "{R29} * {33}")
    [NotMapped]
    public string HierarchyPath { get; set; } = string.Empty;

    [NotMapped]
    public string CurrentValue { get; set; } = string.Empty;

    // Sync metadata
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
