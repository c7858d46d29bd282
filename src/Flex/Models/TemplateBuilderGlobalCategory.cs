using System;

namespace Flex.Models
{
    /// <summary>
    /// Represents an additional global category that applies to all ItemTemplates generated from a TemplateBuilder
    /// Works like an additional list where users can add categories that apply to all generated templates
    /// </summary>
    public class TemplateBuilderGlobalCategory : ISyncable
    {
        /// <summary>
        /// Unique identifier for the global category
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Foreign key to the TemplateBuilder
        /// </summary>
        public int TemplateBuilderId { get; set; }

        /// <summary>
        /// Navigation property for the template builder
        /// </summary>
        public virtual TemplateBuilder TemplateBuilder { get; set; } = null!;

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
        /// Template builder sync ID - used for sync system serialization instead of integer IDs (required)
        /// </summary>
        public Guid TemplateBuilderSyncId { get; set; }

        /// <summary>
        /// Category sync ID - used for sync system serialization instead of integer IDs (required)
        /// </summary>
        public Guid CategorySyncId { get; set; }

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
