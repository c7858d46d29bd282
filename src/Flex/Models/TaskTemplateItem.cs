using System;
using System.ComponentModel.DataAnnotations;

namespace Flex.Models
{
    /// <summary>
    /// Represents an item that belongs to a task template with quantity and optional flag
    /// Join table between TaskTemplate and ItemTemplate
    /// </summary>
    public class TaskTemplateItem : ISyncable
    {
        /// <summary>
        /// Quantity defaults to 1, and validation only accepts values from 0.01 to 9999.99, so zero
        /// or negative quantities fail the Range check.
        /// </summary>
        public int Id { get; set; }

        [Required]
        public int TaskTemplateId { get; set; }
        /// <summary>
        /// Nullable Guid mirror of TaskTemplateId, letting sync payloads refer to the parent by
        /// SyncId instead of a local integer key.
        /// </summary>
        public Guid? TaskTemplateSyncId { get; set; } // For sync compatibility

        public TaskTemplate TaskTemplate { get; set; } = null!;

        [Required]
        public int ItemTemplateId { get; set; }
        public Guid? ItemTemplateSyncId { get; set; } // For sync compatibility

        public ItemTemplate ItemTemplate { get; set; } = null!;

        [Display(Name = "Quantity")]
        [Range(0.01, 9999.99)]
        public decimal Quantity { get; set; } = 1.0m;

        [Display(Name = "Is Optional")]
        public bool IsOptional { get; set; } = false;

        [Display(Name = "Notes")]
        [StringLength(500)]
        public string? Notes { get; set; }

        public Guid SyncId { get; set; }
        public DateTime? LastSyncedUtc { get; set; }
        public int SyncVersion { get; set; } = 0;
        public bool IsPendingSync { get; set; }
    }
}
