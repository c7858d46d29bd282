/*
 * A reusable bundle definition for one organization. It holds a tree of BundleTemplateItem entries
 * and the default vendor and purchase details that a Bundle refers back to by BundleTemplateId,
 * along with audit stamps and ISyncable sync metadata.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Flex.Models;

namespace Flex.Models;

public class BundleTemplate : ISyncable
{
    public int Id { get; set; }

    [Required]
    public string Name { get; set; }

    public string? Description { get; set; }

    // Organization
    public int OrganizationId { get; set; }
    public virtual Organization? Organization { get; set; }

    // Default Vendor
    public int? VendorId { get; set; }
    /// <summary>
    /// The default vendor is optional; when it is set, VendorSyncId identifies the same vendor by
    /// Guid for sync.
    /// </summary>
    public Guid? VendorSyncId { get; set; }
    public virtual Vendor? Vendor { get; set; }

    // Default Purchase Information
    [Column(TypeName = "decimal(18,2)")]
    public decimal? WholesalePrice { get; set; }

    [StringLength(100)]
    public string? VendorPartNumber { get; set; }

    // Timestamps
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public string? UpdatedBy { get; set; }

    // Navigation
    public virtual ICollection<BundleTemplateItem> Items { get; set; }
    public virtual ICollection<VendorBundleTemplate> VendorAssociations { get; set; }

    // Sync metadata
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }

    /// <summary>
    /// The constructor fills both collections so that items and vendor links can be added to a new
    /// template before it is ever loaded from the database.
    /// </summary>
    public BundleTemplate()
    {
        Items = new List<BundleTemplateItem>();
        VendorAssociations = new List<VendorBundleTemplate>();
    }
}
