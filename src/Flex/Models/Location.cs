using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models;

/// <summary>
/// A warehouse, transport vehicle, or job site where inventory is stored - supports hierarchical structure
/// </summary>
public class Location : ISyncable
{
    public int Id { get; set; }

    [Required]
    public string Name { get; set; }

    public string? Address { get; set; }

    // Hierarchy
    public int? ParentLocationId { get; set; }
    /// <summary>Stable identity of <see cref="ParentLocationId"/> — the sync-wins pairing.</summary>
    public Guid? ParentLocationSyncId { get; set; }

    /// <summary>
    /// A null ParentLocationId makes this a top-level location. Set ParentLocationSyncId with it so
    /// the hierarchy survives sync.
    /// </summary>
    [ForeignKey(nameof(ParentLocationId))]
    public virtual Location ParentLocation { get; set; }

    public virtual ICollection<Location> ChildLocations { get; set; }

    // Location type relationship
    public int LocationTypeId { get; set; }
    /// <summary>Stable identity of <see cref="LocationTypeId"/> — the sync-wins pairing.</summary>
    public Guid? LocationTypeSyncId { get; set; }

    /// <summary>
    /// Locations have no kind field of their own. Vehicle, job-site and inventory-consuming
    /// behaviour come from this type's flags.
    /// </summary>
    public virtual LocationType LocationType { get; set; }
    
    // Job relationship
    public int? JobId { get; set; }
    /// <summary>Stable identity of <see cref="JobId"/> — the sync-wins pairing.</summary>
    public Guid? JobSyncId { get; set; }

    [ForeignKey(nameof(JobId))]
    public virtual Job Job { get; set; }
    
    /// <summary>
    /// Full path to this location (display only)
    /// </summary>
    [NotMapped]
    public string Path { get; set; }

    public int OrganizationId { get; set; }
    public virtual Organization Organization { get; set; }

    public virtual ICollection<Item> Items { get; set; }
    public virtual ICollection<LocationTransferLog> SourceTransfers { get; set; }
    /// <summary>
    /// Transfers leaving and arriving here. LocationTransferLog also points at a Location as
    /// TransportVehicle, but that link has no matching collection on this side.
    /// </summary>
    public virtual ICollection<LocationTransferLog> DestinationTransfers { get; set; }

    /// <summary>
    /// Lifecycle of this location. Active is the normal state.
    /// </summary>
    public LocationStatus Status { get; set; } = LocationStatus.Active;

    public bool IsSystemLocation { get; set; } = false; // e.g., "Sold to Customer", "Consignment Out"

    public bool IsDeleted { get; set; } = false;

    /// <summary>
    /// Unlike LocationTransferLog.CreatedAt, this has no initializer, so it stays DateTime.MinValue
    /// unless the creating code sets it.
    /// </summary>
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }

    /// <summary>
    /// Row version for concurrency control to prevent race conditions during transfers.
    /// EF Core will automatically throw DbUpdateConcurrencyException if this value changes
    /// between read and save operations.
    /// </summary>
    [Timestamp]
    [Required]
    public byte[] RowVersion { get; set; }

    /// <summary>
    /// Collections start empty so children, items and transfers can be added before anything is
    /// loaded.
    /// </summary>
    public Location()
    {
        ChildLocations = new HashSet<Location>();
        Items = new HashSet<Item>();
        SourceTransfers = new HashSet<LocationTransferLog>();
        DestinationTransfers = new HashSet<LocationTransferLog>();
        Status = LocationStatus.Active;
    }

    #region ISyncable Implementation
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
    #endregion ISyncable Implementation
}
