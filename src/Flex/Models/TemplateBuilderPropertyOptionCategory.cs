using System;

namespace Flex.Models
{
    /// <summary>
    /// Represents a category assigned to a TemplateBuilderPropertyOption
    /// Categories assigned to property options are automatically inherited by ItemTemplates that use that option
    /// </summary>
    public class TemplateBuilderPropertyOptionCategory : ISyncable
    {
        /// <summary>
        /// Unique identifier for the option category
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Foreign key to the TemplateBuilderPropertyOption
        /// </summary>
        public int TemplateBuilderPropertyOptionId { get; set; }

        /// <summary>
        /// Navigation property for the property option
        /// </summary>
        public virtual TemplateBuilderPropertyOption TemplateBuilderPropertyOption { get; set; } = null!;

        /// <summary>
        /// Foreign key to the ItemCategory
        /// </summary>
        public int CategoryId { get; set; }

        /// <summary>
        /// Navigation property for the category
        /// </summary>
        public virtual ItemCategory Category { get; set; } = null!;

        // V2 Sync Properties
        /// <summary>
        /// Globally unique identifier for sync
        /// </summary>
        public Guid SyncId { get; set; }

        /// <summary>
        /// Template builder property option sync ID - used for sync system serialization instead of integer IDs (required)
        /// </summary>
        public Guid TemplateBuilderPropertyOptionSyncId { get; set; }

        /// <summary>
        /// Category sync ID - used for sync system serialization instead of integer IDs (required)
        /// </summary>
        public Guid CategorySyncId { get; set; }

        /// <summary>
        /// Indicates whether this item has been marked as deleted (soft delete)
        /// </summary>
        public bool IsDeleted { get; set; }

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
