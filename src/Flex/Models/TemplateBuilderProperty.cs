using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models
{
    /// <summary>
    /// Represents a property definition for a TemplateBuilder
    /// This defines what properties can be used to customize name templates
    /// </summary>
    public class TemplateBuilderProperty : ISyncable
    {
        /// <summary>
        /// Unique identifier for the property
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Foreign key to the TemplateBuilder
        /// </summary>
        public int TemplateBuilderId { get; set; }
        /// <summary>
        /// Nullable Guid mirror of TemplateBuilderId, letting sync payloads point at the parent
        /// builder by SyncId.
        /// </summary>
        public Guid? TemplateBuilderSyncId { get; set; } // For sync compatibility

        /// <summary>
        /// Navigation property for the template builder
        /// </summary>
        public virtual TemplateBuilder TemplateBuilder { get; set; } = null!;

        /// <summary>
        /// Name of the property that can be referenced in templates
        /// </summary>
        [Required]
        [MaxLength(255)]
        public string PropertyName { get; set; } = string.Empty;

        /// <summary>
        /// When true, excludes this property from name generation
        /// </summary>
        public bool ExcludeFromName { get; set; } = false;

        /// <summary>
        /// When true, excludes this property from combination explosion
        /// </summary>
        public bool ExcludeFromCombinations { get; set; } = false;

        /// <summary>
        /// Data type of the property for validation and UI rendering
        /// </summary>
        public PropertyDataType DataType { get; set; } = PropertyDataType.Text;

        /// <summary>
        /// Display order for UI rendering
        /// </summary>
        public int DisplayOrder { get; set; } = 0;

        /// <summary>
        /// Default value for the property
        /// </summary>
        [MaxLength(255)]
        public string? DefaultValue { get; set; }

        /// <summary>
        /// Indicates whether this item has been marked as deleted (soft delete)
        /// </summary>
        public bool IsDeleted { get; set; } = false;

        /// <summary>
        /// Timestamp when this item was marked as deleted (UTC timezone)
        /// </summary>
        public DateTime? DeletedAt { get; set; }

        /// <summary>
        /// Date and time when the property was created
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Concurrency control using row version
        /// </summary>
        [Timestamp]
        public byte[] RowVersion { get; set; } = null!;

        /// <summary>
        /// Collection of options available for this property
        /// </summary>
        public virtual ICollection<TemplateBuilderPropertyOption> Options { get; set; } = new List<TemplateBuilderPropertyOption>();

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
