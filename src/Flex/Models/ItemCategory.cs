using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System;
using System.Collections.Generic;

namespace Flex.Models
{
    /// <summary>
    /// Category for a tenant. It may be nested under a parent, and it is soft-deleted through
    /// IsDeleted rather than removed.
    /// </summary>
    public class ItemCategory : ISyncable
    {
        public int Id { get; set; }

        /// <summary>
        /// The 100-character limit is checked by validation and also shapes the column, so longer
        /// names fail before they are saved.
        /// </summary>
        [Required]
        [StringLength(100)]
        public string Name { get; set; }

        public string? Description { get; set; }

        // Multi-tenant support
        public int OrganizationId { get; set; }
        public virtual Organization? Organization { get; set; }

        // Self-referencing for hierarchical categories
        public int? ParentCategoryId { get; set; }
        // SyncId of the parent category (for sync serialization)
        public Guid? ParentCategorySyncId { get; set; }
        /// <summary>
        /// The foreign key is named explicitly so that EF Core pairs ParentCategory with
        /// ParentCategoryId and not with the sync column.
        /// </summary>
        [ForeignKey("ParentCategoryId")]
        public virtual ItemCategory? ParentCategory { get; set; }
        /// <summary>
        /// This starts as an empty list, so code that walks the tree can loop over children without
        /// a null check.
        /// </summary>
        public virtual ICollection<ItemCategory> ChildCategories { get; set; } = new List<ItemCategory>();

        // Category properties - simplified approach
        public virtual ICollection<CategoryProperty> Properties { get; set; } = new List<CategoryProperty>();

        // Items in this category
        public virtual ICollection<Item> Items { get; set; } = new List<Item>();
        public virtual ICollection<ItemTemplate> ItemTemplates { get; set; } = new List<ItemTemplate>();
        
        public bool IsSystemCategory { get; set; } = false;
        public bool IsDeleted { get; set; } = false;
        
        // Template Builder integration - nullable, defaults to org's primary template
        public int? TemplateBuilderId { get; set; }
        /// <summary>
        /// This is null when TemplateBuilderId is null. It carries the link across devices, where
        /// integer ids differ.
        /// </summary>
        public Guid? TemplateBuilderSyncId { get; set; }
        public virtual TemplateBuilder? TemplateBuilder { get; set; }

        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        
        // Row version for optimistic concurrency
        [System.ComponentModel.DataAnnotations.Timestamp]
        public byte[]? RowVersion { get; set; }

        /// <summary>
        /// Every collection is set where it is declared, so a new category never holds a null
        /// collection.
        /// </summary>
        public ItemCategory()
        {
            // Collections are initialized directly
        }
        
        // ISyncable implementation - skip OrganizationId (use NameBasedSyncIdGenerator instead)
        public Guid SyncId { get; set; }
        /// <summary>
        /// The sync fields are filled by the sync layer. SyncVersion goes up with each change, and
        /// IsPendingSync marks changes that have not been sent yet.
        /// </summary>
        public DateTime? LastSyncedUtc { get; set; }
        public int SyncVersion { get; set; }
        public bool IsPendingSync { get; set; }
    }
}
