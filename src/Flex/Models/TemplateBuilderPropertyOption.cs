using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Flex.Models
{
    /// <summary>
    /// Represents an option value for a TemplateBuilderProperty
    /// </summary>
    public class TemplateBuilderPropertyOption : ISyncable
    {
        /// <summary>
        /// Unique identifier for the option
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Foreign key to the TemplateBuilderProperty
        /// </summary>
        public int TemplateBuilderPropertyId { get; set; }
        /// <summary>
        /// Nullable Guid mirror of TemplateBuilderPropertyId, letting sync payloads point at the
        /// owning property by SyncId.
        /// </summary>
        public Guid? TemplateBuilderPropertySyncId { get; set; } // For sync compatibility

        /// <summary>
        /// Navigation property for the property
        /// </summary>
        public virtual TemplateBuilderProperty TemplateBuilderProperty { get; set; } = null!;

        /// <summary>
        /// The actual value that will be used in the template
        /// </summary>
        [Required]
        [MaxLength(255)]
        public string Value { get; set; } = string.Empty;

        /// <summary>
        /// Display order within the property
        /// </summary>
        public int DisplayOrder { get; set; } = 0;

        /// <summary>
        /// When true, this option is hidden and not available for use (cannot be hard deleted due to relationships)
        /// </summary>
        public bool IsHidden { get; set; } = false;

        /// <summary>
        /// Date and time when the option was created
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Concurrency control using row version
        /// </summary>
        [Timestamp]
        public byte[] RowVersion { get; set; } = null!;

        /// <summary>
        /// Collection of categories assigned to this option
        /// </summary>
        public virtual ICollection<TemplateBuilderPropertyOptionCategory> OptionCategories { get; set; } = new List<TemplateBuilderPropertyOptionCategory>();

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
