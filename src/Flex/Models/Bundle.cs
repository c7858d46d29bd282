/*
 * A bundle is a named group of Items made from a BundleTemplate and held at one Location in one
 * organization. It also tracks transit, active and soft-delete state, plus the ISyncable sync
 * metadata.
 */
using System.ComponentModel.DataAnnotations;
using Flex.Models;

namespace Flex.Models;

public class Bundle : ISyncable
{
    public int Id { get; set; }

    [Required]
    public string Name { get; set; }

    public string? Description { get; set; }

    /// <summary>
    /// Each foreign key has a nullable SyncId twin, so the same relation can also be resolved by
    /// Guid during sync.
    /// </summary>
    public int BundleTemplateId { get; set; }
    public Guid? BundleTemplateSyncId { get; set; }
    public virtual BundleTemplate? BundleTemplate { get; set; }

    public int LocationId { get; set; }
    public Guid? LocationSyncId { get; set; }
    public virtual Location? Location { get; set; }

    public int OrganizationId { get; set; }
    public virtual Organization? Organization { get; set; }

    public DateTime CreatedDate { get; set; }
    public string? CreatedBy { get; set; }

    public bool IsInTransit { get; set; }
    public int? ActiveTransferId { get; set; }
    public Guid? ActiveTransferSyncId { get; set; }

    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Soft delete keeps the row: IsDeleted is set, and the date and user are recorded in the two
    /// fields below.
    /// </summary>
    public bool IsDeleted { get; set; }
    public DateTime? DeletedDate { get; set; }
    public string? DeletedBy { get; set; }

    // Navigation
    public virtual ICollection<Item> Items { get; set; } = new List<Item>();

    // Sync metadata
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
