/*
 * Models a named kit belonging to an organization, together with its items. Items can nest: a kit
 * item may sit under another kit item through a parent reference, forming a tree within one kit.
 * Kit items can also record a category and the item template they were created from. Both
 * constructors create empty collections, so newly built objects can be filled without null checks.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models;

#region Kit
public class Kit : ISyncable
{
    public Kit()
    {
        Items = new List<KitItem>();
    }

    public int Id { get; set; }

    [Required]
    [Display(Name = "Kit Name")]
    public string Name { get; set; }

    [Display(Name = "Description")]
    public string? Description { get; set; }

    public int OrganizationId { get; set; }
    public virtual Organization Organization { get; set; }

    public virtual ICollection<KitItem> Items { get; set; }

    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }

    /// <summary>
    /// As a timestamp, RowVersion acts as an optimistic concurrency token for Entity Framework
    /// Core. It is nullable here, so a new Kit can exist without a value.
    /// </summary>
    [Timestamp]
    public byte[]? RowVersion { get; set; }

    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
#endregion Kit


#region KitItem
public class KitItem : ISyncable
{
    public KitItem()
    {
        Properties = new List<ItemProperty>();
        ChildItems = new List<KitItem>();
        // Quantity starts at 1, so a freshly constructed item already meets its range rule of at
        // least 1.
        Quantity = 1;
    }

    public int Id { get; set; }

    [Required]
    public string Name { get; set; }

    public string? Description { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Quantity must be at least 1")]
    public int Quantity { get; set; }

    public int KitId { get; set; }
    public Guid? KitSyncId { get; set; }
    public virtual Kit Kit { get; set; }

    /// <summary>
    /// A null parent marks a top-level item of the kit. Otherwise the item belongs in its parent's
    /// ChildItems.
    /// </summary>
    public int? ParentKitItemId { get; set; }
    public Guid? ParentKitItemSyncId { get; set; }
    public virtual KitItem? ParentKitItem { get; set; }

    public virtual ICollection<KitItem> ChildItems { get; set; }
    public virtual ICollection<ItemProperty> Properties { get; set; }

    // Category assignment (determines what properties are shown)
    public int? CategoryId { get; set; }
    public Guid? CategorySyncId { get; set; }
    public virtual ItemCategory? Category { get; set; }

    public bool HasCalculatedProperties { get; set; } = false;

    // ItemTemplate reference (if this kit item was created from a template)
    public int? ItemTemplateId { get; set; }
    public Guid? ItemTemplateSyncId { get; set; }

    [ForeignKey("ItemTemplateId")]
    public virtual ItemTemplate? ItemTemplate { get; set; }

    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
#endregion KitItem
