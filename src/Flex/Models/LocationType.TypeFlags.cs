/*
 * Defines a per-organization category of location, with flags for whether locations of this type
 * act as transport vehicles, act as job sites or consume inventory, plus the ISyncable sync
 * fields.
 */
using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

public class LocationType : ISyncable
    {
    public int Id { get; set; }

    [Required]
    [StringLength(100)]
    public string Name { get; set; } = null!;

    public string? Description { get; set; }

    public bool IsTransportVehicle { get; set; }
    public bool IsJobSite { get; set; }
    public bool ConsumesInventory { get; set; }
    
    public bool IsSystemType { get; set; } // Prevents deletion of core system types

    // Tenant context
    public int OrganizationId { get; set; }
    public virtual Organization Organization { get; set; } = null!;

    public virtual ICollection<Location> Locations { get; set; }

    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }

    [Timestamp]
    [Required]
    public byte[] RowVersion { get; set; } = null!;

    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }

    /// <summary>
    /// The constructor fills Locations with an empty HashSet, so a new type can have locations
    /// added without a null check first.
    /// </summary>
    public LocationType()
    {
        Locations = new HashSet<Location>();
    }
}
