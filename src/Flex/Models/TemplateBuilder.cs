using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models
{
    /// <summary>
    /// Represents a template builder entity that allows users to create ItemTemplates
    /// with dynamic properties stored as individual database columns rather than JSON
    /// </summary>
    public class TemplateBuilder : ISyncable
    {
        /// <summary>
        /// Unique identifier for the template builder
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Name of the template builder
        /// </summary>
        [Required]
        [MaxLength(255)]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Detailed description of the template builder and its intended use
        /// </summary>
        [MaxLength(1000)]
        public string? Description { get; set; }

        /// <summary>
        /// Organization this template builder belongs to
        /// </summary>
        public int OrganizationId { get; set; }

        /// <summary>
        /// Navigation property for the organization
        /// </summary>
        public virtual Organization Organization { get; set; } = null!;

        /// <summary>
        /// Whether cost information is hidden from regular users (admin only)
        /// </summary>
        public bool AdminOnlyCost { get; set; } = false;

        /// <summary>
        /// Whether price information is hidden from regular users (admin only)
        /// </summary>
        public bool AdminOnlyPrice { get; set; } = false;

        /// <summary>
        /// Cost value from the last use of this template builder (cached for bundle item creation)
        /// </summary>
        [Column(TypeName = "decimal(18,2)")]
        public decimal? LastUsedCost { get; set; }

        /// <summary>
        /// Price value from the last use of this template builder (cached for bundle item creation)
        /// </summary>
        [Column(TypeName = "decimal(18,2)")]
        public decimal? LastUsedPrice { get; set; }

        /// <summary>
        /// The unit its items are issued in (e.g. "each", "box"), shown when picking a child builder
        /// </summary>
        [StringLength(50)]
        public string? UnitOfIssue { get; set; }

        /// <summary>
        /// Optional global category that will be applied to all generated ItemTemplates
        /// </summary>
        public int? CategoryId { get; set; }

        /// <summary>
        /// Sync ID for the category - used for sync system serialization
        /// </summary>
        public Guid? CategorySyncId { get; set; }

        /// <summary>
        /// Navigation property for the category
        /// </summary>
        public virtual ItemCategory? Category { get; set; }

        /// <summary>
        /// Indicates whether this item has been marked as deleted (soft delete)
        /// </summary>
        public bool IsDeleted { get; set; }

        /// <summary>
        /// Timestamp when this item was marked as deleted (UTC timezone)
        /// </summary>
        public DateTime? DeletedAt { get; set; }

        /// <summary>
        /// Concurrency control using row version - a database-generated value that is updated
        /// automatically on every update operation
        /// </summary>
        [Timestamp]
        public byte[] RowVersion { get; set; } = Array.Empty<byte>();

        /// <summary>
        /// Date and time when the template builder was created
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Date and time when the template builder was last updated
        /// </summary>
        public DateTime? UpdatedAt { get; set; }

        /// <summary>
        /// Collection of properties defined for this template builder
        /// </summary>
        public virtual ICollection<TemplateBuilderProperty> Properties { get; set; } = new List<TemplateBuilderProperty>();

        /// <summary>
        /// Collection of ItemTemplates generated from this template builder
        /// </summary>
        public virtual ICollection<ItemTemplate> GeneratedTemplates { get; set; } = new List<ItemTemplate>();

        /// <summary>
        /// Collection of additional global categories assigned to this template builder
        /// Works like an additional list where users can add categories that apply to all generated templates
        /// </summary>
        public virtual ICollection<TemplateBuilderGlobalCategory> GlobalCategories { get; set; } = new List<TemplateBuilderGlobalCategory>();

        // V2 Sync Properties
        /// <summary>
        /// Globally unique identifier for sync
        /// </summary>
        public Guid SyncId { get; set; }

        /// <summary>
        /// Last time this entity was synced with the central server
        /// </summary>
        public DateTime? LastSyncedUtc { get; set; }

        /// <summary>
        /// Version number for conflict detection
        /// </summary>
        public int SyncVersion { get; set; }

        /// <summary>
        /// Indicates if this entity has unsynced changes
        /// </summary>
        public bool IsPendingSync { get; set; }
    }
}
