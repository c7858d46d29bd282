using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models
{
    /// <summary>
    /// Join row linking a template to a category. It is soft-deleted so the removal can sync.
    /// </summary>
    public class ItemTemplateCategoryAssignment : ISyncable
    {
        [Key]
        public int Id { get; set; }

        [Required]
        public int ItemTemplateId { get; set; }
        // SyncId of the item template (for sync serialization)
        public Guid? ItemTemplateSyncId { get; set; }
        /// <summary>
        /// The foreign key is named explicitly because the class also has the CategorySyncId
        /// column.
        /// </summary>
        [ForeignKey("ItemTemplateId")]
        public virtual ItemTemplate ItemTemplate { get; set; }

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
