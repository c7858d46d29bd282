using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models;

/// <summary>
/// Represents a transfer of items between locations.
/// Tracks the movement and inventory impact of location transfers.
/// ENHANCED: Now supports multi-stop routes with waypoints.
/// </summary>
[Table("LocationTransferLogs")]
public class LocationTransferLog : ISyncable
    {
    // Primary Key
    [Key]
    public int Id { get; set; }

    // Locations (Source is now optional since items can come from any location)
    public int? SourceLocationId { get; set; }
    /// <summary>
    /// Each int foreign key has a Guid twin so records created offline can be linked before server
    /// ids exist.
    /// </summary>
    public Guid? SourceLocationSyncId { get; set; }
    public int? DestinationLocationId { get; set; }
    public Guid? DestinationLocationSyncId { get; set; }
    
    // NEW: Multi-stop route support
    public bool HasWaypoints { get; set; } = false;
    /// <summary>
    /// Only meaningful when HasWaypoints is true; null otherwise.
    /// </summary>
    public int? CurrentWaypointId { get; set; }
    public Guid? CurrentWaypointSyncId { get; set; }
    
    [ForeignKey("CurrentWaypointId")]
    public virtual TransferWaypoint? CurrentWaypoint { get; set; }
    
    // NEW: Links transfer to the vehicle (Transport type Location) carrying the
    // transfer.
    public int? TransportVehicleId { get; set; }
    /// <summary>
    /// A vehicle is stored as a Location, so this relies on that location's type being a transport.
    /// </summary>
    public Guid? TransportVehicleSyncId { get; set; }

    [ForeignKey("TransportVehicleId")]
    public virtual Location? TransportVehicle { get; set; }

    // Transfer Details
    [Required]
    public DateTime TransferDate { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Transfer-level status; each line also carries its own TransferItemStatus and may differ.
    /// </summary>
    public TransferStatus Status { get; set; }
    
    // Tenant and User Context
    [Required]
    public int OrganizationId { get; set; }
    /// <summary>
    /// Non-null by declaration, so every transfer must record who started it.
    /// </summary>
    public string InitiatedById { get; set; } = null!;
    public Guid? InitiatedBySyncId { get; set; }
    /// <summary>
    /// CompletedById stays null until the transfer is completed.
    /// </summary>
    public string? CompletedById { get; set; }
    public Guid? CompletedBySyncId { get; set; }

    // Navigation properties
    [ForeignKey("SourceLocationId")]
    public virtual Location? SourceLocation { get; set; }
    
    [ForeignKey("DestinationLocationId")]
    public virtual Location? DestinationLocation { get; set; }
    
    [ForeignKey("OrganizationId")]
    public virtual Organization Organization { get; set; } = null!;
    
    [ForeignKey("InitiatedById")]
    public virtual ApplicationUser InitiatedBy { get; set; } = null!;
    
    [ForeignKey("CompletedById")]
    public virtual ApplicationUser? CompletedBy { get; set; }

    // Updated timestamp — tracks the last time this transfer's mutable state
    // changed (status, completion fields, delivery flags).
    public DateTime? UpdatedAt { get; set; }

    // Optimistic-concurrency token.
    [Timestamp]
    [Required]
    public byte[] RowVersion { get; set; } = null!;

    // NEW: Approval tracking
    public bool RequiresApproval { get; set; } = false;
    /// <summary>
    /// May be null even when RequiresApproval is true, until an approval row exists.
    /// </summary>
    public virtual TransferApproval? Approval { get; set; }

    // NEW: For waypoint transfers - tracks job context
    public int? JobId { get; set; }
    public Guid? JobSyncId { get; set; }
    [ForeignKey("JobId")]
    public virtual Job? Job { get; set; }

    /// <summary>
    /// The flag is stored apart from JobId; the shown code does not keep them in step.
    /// </summary>
    public bool IsJobTransfer { get; set; } = false;

    // Retail: transfer tied to a customer SalesOrder (direct fulfillment).
    public int? SalesOrderId { get; set; }
    public Guid? SalesOrderSyncId { get; set; }
    [ForeignKey("SalesOrderId")]
    public virtual SalesOrder? SalesOrder { get; set; }

    /// <summary>
    /// The flag is stored apart from SalesOrderId; the shown code does not keep them in step.
    /// </summary>
    public bool IsSalesOrderTransfer { get; set; } = false;

    // Navigation collection for multiple transfer records
    [Required]
    public virtual ICollection<LocationTransferItem> TransferItems { get; set; } = new List<LocationTransferItem>();

    // NEW: Waypoint collection for multi-stop routes
    public virtual ICollection<TransferWaypoint> Waypoints { get; set; } = new List<TransferWaypoint>();

    /// <summary>
    /// Defaults to UTC creation time; UpdatedAt stays null until a later change.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    // ISyncable implementation
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    /// <summary>
    /// Sync fields live beside RowVersion; the row version guards concurrent server edits.
    /// </summary>
    public bool IsPendingSync { get; set; }
}
