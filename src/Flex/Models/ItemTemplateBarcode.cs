using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models
{
    /// <summary>
    /// Barcode belonging to a template. A template can have several, and the one marked IsPrimary
    /// supplies PrimaryBarcode.
    /// </summary>
    public class ItemTemplateBarcode : ISyncable
    {
        public int Id { get; set; }

        [Required]
        public int ItemTemplateId { get; set; }
        /// <summary>
        /// This identifies the template across devices, alongside the local ItemTemplateId.
        /// </summary>
        public Guid? ItemTemplateSyncId { get; set; }
        public virtual ItemTemplate ItemTemplate { get; set; }

        /// <summary>
        /// OrganizationId is stored on the barcode itself, so lookups can be limited to a tenant
        /// without joining the template.
        /// </summary>
        [Required]
        public int OrganizationId { get; set; }
        public virtual Organization Organization { get; set; }

        [Required]
        [StringLength(100)]
        public string BarcodeValue { get; set; }

        [Required]
        [StringLength(50)]
        public string Type { get; set; } // "UPC-A", "EAN-13", "QR", "Code128", etc.

        /// <summary>
        /// Nothing here stops more than one barcode from being primary. In that case the template
        /// uses the first one in collection order.
        /// </summary>
        public bool IsPrimary { get; set; }

        /// <summary>
        /// The organization's BarcodeType record for Type, when the barcode was added through the
        /// item page.
        /// </summary>
        public int? BarcodeTypeId { get; set; }

        // Soft delete support
        public bool IsDeleted { get; set; } = false;
        /// <summary>
        /// Set alongside IsDeleted. It stays null for live rows.
        /// </summary>
        public DateTime? DeletedAt { get; set; }

        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }

        // Row version for optimistic concurrency
        [System.ComponentModel.DataAnnotations.Timestamp]
        public byte[]? RowVersion { get; set; }
        
        // ISyncable implementation - skip OrganizationId (use NameBasedSyncIdGenerator instead)
        public Guid SyncId { get; set; }
        public DateTime? LastSyncedUtc { get; set; }
        public int SyncVersion { get; set; }
        public bool IsPendingSync { get; set; }
    }
}
