/*
 * Sets a unit price for an item template that is tied to a minimum quantity, with soft deletion
 * through IsDeleted.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models
{
    public class ItemTemplatePriceTier : ISyncable
    {
        public int Id { get; set; }
        public int ItemTemplateId { get; set; }
        public Guid? ItemTemplateSyncId { get; set; }
        public virtual ItemTemplate ItemTemplate { get; set; } = null!;

        /// <summary>
        /// Validation rejects a MinQuantity below 2, so a value of 1 fails the range check.
        /// </summary>
        [Range(2, int.MaxValue)]
        public int MinQuantity { get; set; }

        public decimal UnitPrice { get; set; }

        public bool IsDeleted { get; set; }

        // ISyncable
        public Guid SyncId { get; set; }
        public DateTime? LastSyncedUtc { get; set; }
        public int SyncVersion { get; set; }
        public bool IsPendingSync { get; set; }
    }
}
