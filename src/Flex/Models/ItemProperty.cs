/*
 * Holds one named property value that belongs to an item, a bundle template item or a kit item.
 * Alongside the value it stores a data type, optional options text, attached calculations, an
 * overwritten flag and a local-only flag. All three parent keys and their sync Guids are nullable,
 * so any one of the parent kinds can be set.
 */
using System;
using System.Collections.Generic;

namespace Flex.Models
{
    public class ItemProperty : ISyncable
    {
        public int Id { get; set; }
        public int? ItemId { get; set; }
        public Guid? ItemSyncId { get; set; }
        public virtual Item Item { get; set; }

        // Single parent assignment - either Item, BundleTemplateItem, or KitItem
        public int? BundleTemplateItemId { get; set; }
        public Guid? BundleTemplateItemSyncId { get; set; }
        public virtual BundleTemplateItem BundleTemplateItem { get; set; }
        
        public int? KitItemId { get; set; }
        public Guid? KitItemSyncId { get; set; }
        public virtual KitItem KitItem { get; set; }
        
        public string PropertyName { get; set; }
        public string PropertyValue { get; set; }
        
        /// <summary>
        /// A new property is treated as text unless another data type is assigned.
        /// </summary>
        public PropertyDataType DataType { get; set; } = PropertyDataType.Text;
        
        public string? Options { get; set; }

        public virtual ICollection<PropertyCalculation> Calculations { get; set; }
        public bool IsOverwritten { get; set; } = false;

        // Local-only property flag
        public bool IsLocalProperty { get; set; } = false;

        // Row version for optimistic concurrency
        public byte[]? RowVersion { get; set; }

        public ItemProperty()
        {
            // Calculations starts as an empty list, so callers can add to it on a new instance
            // without checking for null.
            Calculations = new List<PropertyCalculation>();
        }
        
        // ISyncable implementation - skip OrganizationId (use NameBasedSyncIdGenerator instead)
        public Guid SyncId { get; set; }
        public DateTime? LastSyncedUtc { get; set; }
        public int SyncVersion { get; set; }
        public bool IsPendingSync { get; set; }
    }
}
