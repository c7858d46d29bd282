using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models;

/// <summary>
/// Produces a value for exactly one target. Either ItemPropertyId or ItemTemplatePropertyId is set,
/// never both and never neither.
/// </summary>
public class PropertyCalculation : ISyncable
{
    public int Id { get; set; }
    
    // Which property this calculation generates (exactly one must be set)
    public int? ItemPropertyId { get; set; }
    public Guid? ItemPropertySyncId { get; set; }  // Sync identifier for FK
    /// <summary>
    /// The attribute names the FK column explicitly because the navigation name Property does not
    /// follow the ItemPropertyId convention.
    /// </summary>
    [ForeignKey("ItemPropertyId")]
    public virtual ItemProperty? Property { get; set; }

    public int? ItemTemplatePropertyId { get; set; }
    public Guid? ItemTemplatePropertySyncId { get; set; }  // Sync identifier for FK
    [ForeignKey("ItemTemplatePropertyId")]
    public virtual ItemTemplateProperty? TemplateProperty { get; set; }

    // Friendly name for this calculation
    [Required]
    public string Name { get; set; } = null!;
    
    // Expression to evaluate
    [Required]
    public string Expression { get; set; } = null!;
    
    // Evaluation order
    public int Priority { get; set; }
    
    // Can be disabled without deleting
    public bool IsEnabled { get; set; }
    
    /// <summary>
    /// Calculations are presumably evaluated in Priority order, so a calculation that reads
    /// another's output needs the later Priority. Setting IsEnabled false skips it but keeps the
    /// definition.
    /// </summary>
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    
    // Concurrency control
    public byte[] RowVersion { get; set; } = null!;

    // Property references this calculation uses
    public virtual ICollection<CalculationPropertyReference> PropertyReferences { get; set; } = new List<CalculationPropertyReference>();

    // ISyncable implementation
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
