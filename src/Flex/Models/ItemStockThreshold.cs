using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models
{
    /// <summary>
    /// Defines minimum stock thresholds and reorder quantities for item templates.
    /// Supports both global thresholds and location-specific thresholds.
    /// </summary>
    public class ItemStockThreshold : ISyncable
    {
        /// <summary>
        /// A threshold row applies to one template, either for a single location or for all
        /// locations when LocationId is null.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// The item template this threshold applies to
        /// </summary>
        [Required]
        public int ItemTemplateId { get; set; }
        /// <summary>
        /// This SyncId pairs with ItemTemplateId for cross-device serialization. The Required check
        /// covers only the integer id.
        /// </summary>
        public Guid? ItemTemplateSyncId { get; set; }

        /// <summary>
        /// The null-forgiving initializer silences nullable warnings. The navigation is filled only
        /// when EF Core loads it.
        /// </summary>
        public virtual ItemTemplate ItemTemplate { get; set; } = null!;

        /// <summary>
        /// Minimum stock level before alerts are triggered
        /// </summary>
        [Required]
        [Range(0, int.MaxValue, ErrorMessage = "Minimum stock must be a positive number")]
        public int MinimumStock { get; set; }

        /// <summary>
        /// Suggested reorder quantity when stock is low
        /// </summary>
        [Range(0, int.MaxValue, ErrorMessage = "Reorder quantity must be a positive number")]
        public int? ReorderQuantity { get; set; }

        /// <summary>
        /// Optional location-specific threshold. If null, this is a global threshold.
        /// </summary>
        public int? LocationId { get; set; }
        /// <summary>
        /// This is null together with LocationId for a global threshold.
        /// </summary>
        public Guid? LocationSyncId { get; set; }

        public virtual Location? Location { get; set; }

        /// <summary>
        /// Whether this threshold is active
        /// </summary>
        public bool IsActive { get; set; } = true;

        /// <summary>
        /// Organization ID for multi-tenant support
        /// </summary>
        public int OrganizationId { get; set; }

        /// <summary>
        /// The stock threshold is scoped to a tenant through OrganizationId, even though sync ids
        /// are not tied to it.
        /// </summary>
        public virtual Organization Organization { get; set; } = null!;

        /// <summary>
        /// Unlike in most models, UpdatedAt here is not nullable, so it has to be set when the row
        /// is created.
        /// </summary>
        public DateTime CreatedAt { get; set; }

        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// Free-text user reference, capped at 100 characters. It is null when the actor is
        /// unknown.
        /// </summary>
        [StringLength(100)]
        public string? CreatedBy { get; set; }

        [StringLength(100)]
        public string? UpdatedBy { get; set; }
        
        // ISyncable implementation - skip OrganizationId (use NameBasedSyncIdGenerator instead)
        public Guid SyncId { get; set; }
        public DateTime? LastSyncedUtc { get; set; }
        public int SyncVersion { get; set; }
        public bool IsPendingSync { get; set; }
    }
}
