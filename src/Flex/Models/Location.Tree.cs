/*
 * Models a storage location in an organization. A location can nest under a parent to form a tree,
 * has a location type and can be tied to a job. It also holds the items stored there and the
 * transfer logs in which it is the source or the destination. The constructor starts every
 * collection empty and sets the status to active.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models
{
  public class Location : ISyncable
  {
    public int Id { get; set; }

    [Required]
    public string Name { get; set; }

    public string? Address { get; set; }

    /// <summary>
    /// A null ParentLocationId makes this a root location. Its children are reached through
    /// ChildLocations.
    /// </summary>
    public int? ParentLocationId { get; set; }
    public Guid? ParentLocationSyncId { get; set; }

    [ForeignKey("ParentLocationId")]
    public virtual Location? ParentLocation { get; set; }
    public virtual ICollection<Location> ChildLocations { get; set; }

    public int LocationTypeId { get; set; }
    public Guid? LocationTypeSyncId { get; set; }
    public virtual LocationType LocationType { get; set; }
    public int? JobId { get; set; }  // Links location to a job for incoming items
    public Guid? JobSyncId { get; set; }

    [ForeignKey("JobId")]
    public virtual Job? Job { get; set; }

    // Transient optional path for display
    [NotMapped]
    public string? Path { get; set; }

    public int OrganizationId { get; set; }
    public virtual Organization Organization { get; set; }
    public virtual ICollection<Item> Items { get; set; }
    public virtual ICollection<LocationTransferLog> SourceTransfers { get; set; }
    public virtual ICollection<LocationTransferLog> DestinationTransfers { get; set; }

    public LocationStatus Status { get; set; }
    /// <summary>
    /// IsSystemLocation and IsDeleted both default to false for new locations.
    /// </summary>
    public bool IsSystemLocation { get; set; } = false;
    public bool IsDeleted { get; set; } = false;

    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }

    /// <summary>
    /// The timestamp acts as an optimistic concurrency token for Entity Framework Core.
    /// </summary>
    [Timestamp]
    [Required]
    public byte[] RowVersion { get; set; }

    public Location()
    {
      ChildLocations = new HashSet<Location>();
      Items = new HashSet<Item>();
      SourceTransfers = new HashSet<LocationTransferLog>();
      DestinationTransfers = new HashSet<LocationTransferLog>();
      Status = LocationStatus.Active;
    }

    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
  }
}
