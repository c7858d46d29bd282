using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models;

/// <summary>
/// An entry in a kit. Entries can nest through ParentKitItemId; top-level entries have no parent.
/// </summary>
public class KitItem : ISyncable
{
    public KitItem()
    {
        Properties = new List<ItemProperty>();
        ChildItems = new List<KitItem>();
        // Quantity defaults to 1 because the int default of 0 would fail the Range check.
        Quantity = 1; // Default quantity
    }

    public int Id { get; set; }

    [Required]
    public string Name { get; set; } = null!;

    public string? Description { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Quantity must be at least 1")]
    public int Quantity { get; set; }

    // Parent relationship (the kit this item belongs to)
    public int KitId { get; set; }

    // ISyncable: parent reference by SyncId for cross-instance sync
    public Guid? KitSyncId { get; set; }

    /// <summary>
    /// KitId is not nullable, so every entry, nested or not, points at a kit.
    /// </summary>
    public virtual Kit Kit { get; set; } = null!;

    // Hierarchical relationship (for kits within kits)
    public int? ParentKitItemId { get; set; }

    // ISyncable: parent kit item reference by SyncId
    public Guid? ParentKitItemSyncId { get; set; }

    public virtual KitItem? ParentKitItem { get; set; }

    /// <summary>
    /// Entries whose ParentKitItemId points at this one.
    /// </summary>
    public virtual ICollection<KitItem>? ChildItems { get; set; }

    // Category
    public int? CategoryId { get; set; }

    // ISyncable: category reference by SyncId
    public Guid? CategorySyncId { get; set; }

    public virtual ItemCategory? Category { get; set; }

    // Properties (attributes of the item)
    public virtual ICollection<ItemProperty>? Properties { get; set; }
        
    // Flag to indicate if this item has any formula properties that need calculation
    public bool HasCalculatedProperties { get; set; }

    // Item Template
    public int? ItemTemplateId { get; set; }

    // ISyncable: item template reference by SyncId
    public Guid? ItemTemplateSyncId { get; set; }

    /// <summary>
    /// Binds the navigation explicitly to ItemTemplateId.
    /// </summary>
    [ForeignKey("ItemTemplateId")]
    public virtual ItemTemplate? ItemTemplate { get; set; }

    // ISyncable implementation
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; } = 0;
    public bool IsPendingSync { get; set; } = false;
}
