using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models
{
    /// <summary>
    /// Join row linking an item to one of its categories. It is soft-deleted so the removal can
    /// sync to other devices.
    /// </summary>
    public class ItemCategoryAssignment : ISyncable
    {
        [Key]
        public int Id { get; set; }

        [Required]
        public int ItemId { get; set; }
        // SyncId of the item (for sync serialization)
        public Guid? ItemSyncId { get; set; }
        /// <summary>
        /// ItemId is the local key. ItemSyncId identifies the same item on other devices, where the
        /// integer id differs.
        /// </summary>
        [ForeignKey("ItemId")]
        public virtual Item Item { get; set; }

        [Required]
        public int CategoryId { get; set; }
        // SyncId of the category (for sync serialization)
        public Guid? CategorySyncId { get; set; }
        [ForeignKey("CategoryId")]
        public virtual ItemCategory Category { get; set; }

        // Soft delete support
        public bool IsDeleted { get; set; } = false;

        // ISyncable implementation - skip OrganizationId (use NameBasedSyncIdGenerator instead)
        public Guid SyncId { get; set; }
        public DateTime? LastSyncedUtc { get; set; }
        public int SyncVersion { get; set; }
        public bool IsPendingSync { get; set; }
    }
}
