/*
 * Describes one option inside a modifier group: its name, a price type with a price value, a
 * default flag and a display order. The group is referenced both by its integer key and by its
 * sync Guid. OrganizationId is stored on the option as well as on its group.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Flex.Models
{
    public class ItemTemplateModifierOption : ISyncable
    {
        public int Id { get; set; }
        public int OrganizationId { get; set; }
        public virtual Organization Organization { get; set; } = null!;
        public int ModifierGroupId { get; set; }
        public Guid? ModifierGroupSyncId { get; set; }
        public virtual ItemTemplateModifierGroup ModifierGroup { get; set; } = null!;
        /// <summary>
        /// Option names may be up to 150 characters, which is longer than the 100 allowed for a
        /// group name.
        /// </summary>
        [Required]
        [StringLength(150)]
        public string Name { get; set; } = null!;
        public ModifierPriceType PriceType { get; set; }
        public decimal PriceValue { get; set; }
        public bool IsDefault { get; set; }
        public int DisplayOrder { get; set; }
        public bool IsDeleted { get; set; }
        
        // ISyncable implementation - skip OrganizationId (use NameBasedSyncIdGenerator instead)
        public Guid SyncId { get; set; }
        public DateTime? LastSyncedUtc { get; set; }
        public int SyncVersion { get; set; }
        public bool IsPendingSync { get; set; }
    }
}
