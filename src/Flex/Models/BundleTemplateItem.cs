/*
 * One entry in a bundle template: a named, counted part that can nest under another entry. It
 * carries its own ItemProperty list, can link to a category and an item template, and has
 * ISyncable sync metadata.
 */
using System.ComponentModel.DataAnnotations;
using Flex.Models;

namespace Flex.Models;

public class BundleTemplateItem : ISyncable
{
    /// <summary>
    /// Quantity starts at 1, the lowest value its Range check accepts, and both collections start
    /// empty so children and properties can be added at once.
    /// </summary>
    public BundleTemplateItem()
    {
        Properties = new List<ItemProperty>();
        ChildItems = new List<BundleTemplateItem>();
        Quantity = 1; // Default quantity
    }

    public int Id { get; set; }

    [Required]
    public string Name { get; set; }

    public string? Description { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Quantity must be at least 1")]
    public int Quantity { get; set; }
    public int BundleTemplateId { get; set; }
    public Guid? BundleTemplateSyncId { get; set; }
    public virtual BundleTemplate? BundleTemplate { get; set; }

    /// <summary>
    /// A null parent marks a top-level entry of the template; otherwise the entry nests under
    /// ParentTemplateItem.
    /// </summary>
    public int? ParentTemplateItemId { get; set; }
    public Guid? ParentTemplateItemSyncId { get; set; }
    public virtual BundleTemplateItem? ParentTemplateItem { get; set; }
    public virtual ICollection<BundleTemplateItem> ChildItems { get; set; }

    public virtual ICollection<ItemProperty> Properties { get; set; }

    public int? CategoryId { get; set; }
    public Guid? CategorySyncId { get; set; }
    public virtual ItemCategory? Category { get; set; }
    public bool HasCalculatedProperties { get; set; }

    public int? ItemTemplateId { get; set; }
    public Guid? ItemTemplateSyncId { get; set; }
    public virtual ItemTemplate? ItemTemplate { get; set; }

    // Sync metadata
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
