/*
 * Defines a named group of modifier options attached to one item template within an organization.
 * The group has a selection mode, an optional cap on total quantity and a display order. Options
 * point back to the group through their ModifierGroupId, and IsDeleted supports soft removal.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Flex.Models
{
    public class ItemTemplateModifierGroup : ISyncable
    {
        public int Id { get; set; }
        public int OrganizationId { get; set; }
        public virtual Organization Organization { get; set; } = null!;
        public int ItemTemplateId { get; set; }
        public Guid? ItemTemplateSyncId { get; set; }
        public virtual ItemTemplate ItemTemplate { get; set; } = null!;
        [Required]
        [StringLength(100)]
        public string Name { get; set; } = null!;
        public ModifierSelectionMode SelectionMode { get; set; }
        /// <summary>
        /// This value is nullable, so a group can be stored without any quantity cap.
        /// </summary>
        public int? MaxTotalQuantity { get; set; }
        public int DisplayOrder { get; set; }
        public bool IsDeleted { get; set; }
        /// <summary>
        /// Options starts as an empty list, so a new group can take options straight away.
        /// </summary>
        public virtual ICollection<ItemTemplateModifierOption> Options { get; set; } = new List<ItemTemplateModifierOption>();
        
        // ISyncable implementation - skip OrganizationId (use NameBasedSyncIdGenerator instead)
        public Guid SyncId { get; set; }
        public DateTime? LastSyncedUtc { get; set; }
        public int SyncVersion { get; set; }
        public bool IsPendingSync { get; set; }
    }
}
