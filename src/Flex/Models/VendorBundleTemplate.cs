using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models;

/// <summary>
/// Represents a many-to-many relationship between vendors and bundle templates, with vendor-specific data
/// </summary>
public class VendorBundleTemplate : ISyncable
{
    public int Id { get; set; }

    public int VendorId { get; set; }

    /// <summary>
    /// Nullable Guid mirror of VendorId, letting sync payloads refer to the vendor by SyncId.
    /// </summary>
    public Guid? VendorSyncId { get; set; } // For sync compatibility

    public virtual Vendor Vendor { get; set; }

    public int BundleTemplateId { get; set; }

    /// <summary>
    /// Nullable Guid mirror of BundleTemplateId, letting sync payloads refer to the bundle by
    /// SyncId.
    /// </summary>
    public Guid? BundleTemplateSyncId { get; set; } // For sync compatibility

    public virtual BundleTemplate BundleTemplate { get; set; }

    /// <summary>
    /// Vendor-specific part number/SKU for this bundle template
    /// </summary>
    [StringLength(100)]
    public string VendorPartNumber { get; set; }

    /// <summary>
    /// Vendor-specific description for this bundle template
    /// </summary>
    [StringLength(500)]
    public string VendorDescription { get; set; }

    /// <summary>
    /// Vendor-specific price for this bundle template
    /// </summary>
    [Column(TypeName = "decimal(18,2)")]
    public decimal? VendorPrice { get; set; }

    /// <summary>
    /// Vendor-specific URL for this bundle template
    /// </summary>
    [StringLength(500)]
    public string VendorUrl { get; set; }

    /// <summary>
    /// Minimum order quantity from this vendor
    /// </summary>
    public int? MinimumOrderQuantity { get; set; }

    /// <summary>
    /// Order multiple from this vendor (must order in multiples of this quantity)
    /// </summary>
    public int? OrderMultiple { get; set; }

    /// <summary>
    /// Whether this vendor bundle template relationship is active
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Stored separately from the vendor's own organization; nothing here checks that the two
    /// agree.
    /// </summary>
    public int OrganizationId { get; set; }

    public virtual Organization Organization { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime? UpdatedAt { get; set; }

    // V2 Sync Properties
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
