using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models
{
    /// <summary>
    /// Represents a relationship between two item templates that are similar.
    /// This is a user-managed relationship (not inferred from attributes).
    /// </summary>
    public class ItemTemplateSimilarity : ISyncable
    {
        /// <summary>
        /// A one-way link, so a link from A to B and a link from B to A are two separate rows.
        /// </summary>
        public int Id { get; set; }

        public int ItemTemplateId { get; set; }
        // SyncId of the first item template (for sync serialization)
        public Guid? ItemTemplateSyncId { get; set; }

        /// <summary>
        /// Both navigations point to ItemTemplate, so the foreign keys must be named for EF Core to
        /// tell them apart.
        /// </summary>
        [ForeignKey("ItemTemplateId")]
        public virtual ItemTemplate ItemTemplate { get; set; }

        public int SimilarItemTemplateId { get; set; }
        // SyncId of the similar item template (for sync serialization)
        public Guid? SimilarItemTemplateSyncId { get; set; }

        [ForeignKey("SimilarItemTemplateId")]
        public virtual ItemTemplate SimilarItemTemplate { get; set; }
        /// <summary>
        /// This is a free-text string. No enum limits it to particular values.
        /// </summary>
        [Required]
        [StringLength(50)]
        public string SimilarityType { get; set; } // "hard" or "soft"

        /// <summary>
        /// The default of 0.5 applies when no score is given. Validation rejects scores outside 0
        /// to 1.
        /// </summary>
        [Range(0.0, 1.0)]
        public decimal SimilarityScore { get; set; } = 0.5m; // 0.0 to 1.0

        [StringLength(500)]
        public string? Notes { get; set; }

        /// <summary>
        /// The 450-character limit matches user id columns and is longer than CreatedBy on
        /// thresholds.
        /// </summary>
        [Required]
        [StringLength(450)]
        public string CreatedBy { get; set; } // User ID who created this relationship

        public DateTime CreatedDate { get; set; }

        [StringLength(450)]
        public string? UpdatedBy { get; set; } // User ID who last updated
        
        // ISyncable implementation - skip OrganizationId (use NameBasedSyncIdGenerator instead)
        public Guid SyncId { get; set; }
        public DateTime? LastSyncedUtc { get; set; }
        public int SyncVersion { get; set; }
        public bool IsPendingSync { get; set; }
        
        /// <summary>
        /// This is null until the link is first edited.
        /// </summary>
        public DateTime? UpdatedDate { get; set; }
    }
}
