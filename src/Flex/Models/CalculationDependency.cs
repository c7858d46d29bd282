using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Flex.Models;

namespace Flex.Models;

/// <summary>
/// Tracks which properties depend on other properties' values in our directed graph
/// Each dependency represents: DependentItem.DependentProperty -> ReferencedItem.ReferencedProperty
/// </summary>
public class CalculationDependency : ISyncable
{
    /// <summary>
    /// Client-generated Guid key, so rows can be created offline before any database assigns ids.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    [Required]
    public Guid PropertyReferenceId { get; set; }

    // The property that USES the referenced value (downstream node)
    [Required]
    public int DependentItemId { get; set; }
    public Guid? DependentItemSyncId { get; set; }

    // The property that PROVIDES the referenced value (upstream node)  
    [Required]
    public int ReferencedItemId { get; set; }
    public Guid? ReferencedItemSyncId { get; set; }

    // Navigation properties
    public CalculationPropertyReference PropertyReference { get; set; }
    public Item DependentItem { get; set; }
    public Item ReferencedItem { get; set; }

    /// <summary>
    /// Starts at 1; stored per dependency edge.
    /// </summary>
    public int Generation { get; set; } = 1;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }

    // Sync metadata
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
