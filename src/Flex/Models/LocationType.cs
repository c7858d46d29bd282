using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// Types of locations in the inventory system
/// </summary>
public class LocationType : ISyncable
{
    #region Properties
    
    public int Id { get; set; }
    
    [Required]
    [StringLength(100)]
    public string Name { get; set; }
    
    public string Description { get; set; }
    
    /// <summary>
    /// Indicates if locations of this type can have a transport driver assigned
    /// </summary>
    public bool IsTransportVehicle { get; set; }
    
    /// <summary>
    /// Indicates if locations of this type can have jobs assigned
    /// </summary>
    public bool IsJobSite { get; set; }

    /// <summary>
    /// True for the out-of-system location types (Customer, Individual, Sold) — selling stock to
    /// one of these consumes it from inventory rather than moving it to a tracked location.
    /// </summary>
    public bool ConsumesInventory { get; set; }
    
    /// <summary>
    /// Whether this is a system-defined type that cannot be deleted
    /// </summary>
    public bool IsSystemType { get; set; } = false;
    
    /// <summary>
    /// Organizations this type applies to.
    /// </summary>
    public int OrganizationId { get; set; }
    /// <summary>
    /// A single organization owns each type, so system types such as Customer and Sold exist as
    /// separate rows per organization.
    /// </summary>
    public virtual Organization Organization { get; set; }

    // Locations of this type
    public virtual ICollection<Location> Locations { get; set; }
    
    /// <summary>
    /// No initializer, so it stays DateTime.MinValue unless the creating code sets it.
    /// </summary>
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    
    /// <summary>
    /// Row version for concurrency control.
    /// </summary>
    [Timestamp]
    [Required]
    public byte[] RowVersion { get; set; }
    
    #endregion
    
    #region Constructor
    
    /// <summary>
    /// Locations starts empty so new locations can be attached before anything is loaded.
    /// </summary>
    public LocationType()
    {
        Locations = new HashSet<Location>();
    }
    
    #endregion
    
    #region ISyncable Implementation
    
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
    
    #endregion
}
