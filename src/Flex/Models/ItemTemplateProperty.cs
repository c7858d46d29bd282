/*
 * Holds one named property value on an item template, together with its data type, optional
 * options text, attached calculations, an overwritten flag and a local-only flag. Unlike
 * ItemProperty, it always belongs to a template through a non-nullable key. Its row version also
 * carries the Timestamp attribute so it can be used for optimistic concurrency checks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Flex.Models
{
    public class ItemTemplateProperty : ISyncable
    {
        public int Id { get; set; }
        public int ItemTemplateId { get; set; }
        public Guid? ItemTemplateSyncId { get; set; }
        public virtual ItemTemplate ItemTemplate { get; set; }
        /// <summary>
        /// PropertyName is required, and validation limits it to 100 characters.
        /// </summary>
        [Required]
        [StringLength(100)]
        public string PropertyName { get; set; }
        public string PropertyValue { get; set; }
        public PropertyDataType DataType { get; set; } = PropertyDataType.Text;
        public string? Options { get; set; }

        public virtual ICollection<PropertyCalculation> Calculations { get; set; }
        public bool IsOverwritten { get; set; } = false;

        // Local-only property flag
        public bool IsLocalProperty { get; set; } = false;

        // Row version for optimistic concurrency
        [System.ComponentModel.DataAnnotations.Timestamp]
        public byte[]? RowVersion { get; set; }

        public ItemTemplateProperty()
        {
            // Calculations starts as an empty list, so a new instance never holds null in it.
            Calculations = new List<PropertyCalculation>();
        }
        
        // ISyncable implementation - skip OrganizationId (use NameBasedSyncIdGenerator instead)
        public Guid SyncId { get; set; }
        public DateTime? LastSyncedUtc { get; set; }
        public int SyncVersion { get; set; }
        public bool IsPendingSync { get; set; }
    }
}
