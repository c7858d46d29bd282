using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models;

/// <summary>
/// Records movement of items between locations
/// Supports multi-passenger transport vehicles and multi-location jobs
/// Optionally supports multiple waypoints for multi-stop deliveries
/// </summary>
[Table("LocationTransferLogs")]
public class LocationTransferLog : ISyncable
{
    /// <summary>
    /// Every *Id link on this record has a *SyncId twin. Change them together, because the other
    /// database resolves the link from the Guid.
    /// </summary>
    [Key]
    public int Id { get; set; }

    // Origin location (null for initial setup)
    public int? SourceLocationId { get; set; }
    /// <summary>Stable identity of <see cref="SourceLocationId"/> — the sync-wins pairing.</summary>
    public Guid? SourceLocationSyncId { get; set; }

    // Destination location (final destination)
    public int? DestinationLocationId { get; set; }
    /// <summary>Stable identity of <see cref="DestinationLocationId"/> — the sync-wins pairing.</summary>
    public Guid? DestinationLocationSyncId { get; set; }

    /// <summary>
    /// True if this transfer has intermediate waypoints before reaching the final destination(s)
    /// </summary>
    public bool HasWaypoints { get; set; }

    /// <summary>
    /// This is the next waypoint. Or if there is no waypoint, this is the final destination location.
    /// </summary>
    public int? CurrentWaypointId { get; set; }
    /// <summary>Stable identity of <see cref="CurrentWaypointId"/> — the sync-wins pairing.</summary>
    public Guid? CurrentWaypointSyncId { get; set; }

    [ForeignKey(nameof(CurrentWaypointId))]
    public virtual TransferWaypoint CurrentWaypoint { get; set; }

    /// <summary>
    /// OPTIONAL - the transport vehicle that contains items. Not all transfers need a transporter.
    /// </summary>
    public int? TransportVehicleId { get; set; }
    /// <summary>Stable identity of <see cref="TransportVehicleId"/> — the sync-wins pairing.</summary>
    public Guid? TransportVehicleSyncId { get; set; }

    /// <summary>
    /// A vehicle is an ordinary Location whose LocationType has IsTransportVehicle set. This is
    /// null when the transfer has no transporter.
    /// </summary>
    [ForeignKey(nameof(TransportVehicleId))]
    public virtual Location TransportVehicle { get; set; }

    [Required]
    public DateTime TransferDate { get; set; }

    public string? Notes { get; set; }

    public TransferStatus Status { get; set; }
    
    [Required]
    public int OrganizationId { get; set; }

    public string InitiatedById { get; set; }
    /// <summary>Stable identity of <see cref="InitiatedById"/> — the sync-wins pairing.</summary>
    public Guid? InitiatedBySyncId { get; set; }

    public string? CompletedById { get; set; }
    /// <summary>Stable identity of <see cref="CompletedById"/> — the sync-wins pairing.</summary>
    public Guid? CompletedBySyncId { get; set; }

    [ForeignKey(nameof(SourceLocationId))]
    public virtual Location SourceLocation { get; set; }

    /// <summary>
    /// Source, destination and transport vehicle are three separate links to Location. Location
    /// exposes only SourceTransfers and DestinationTransfers as inverses.
    /// </summary>
    [ForeignKey(nameof(DestinationLocationId))]
    public virtual Location DestinationLocation { get; set; }

    [ForeignKey(nameof(OrganizationId))]
    public virtual Organization Organization { get; set; }

    [ForeignKey(nameof(InitiatedById))]
    public virtual ApplicationUser InitiatedBy { get; set; }

    [ForeignKey(nameof(CompletedById))]
    public virtual ApplicationUser? CompletedBy { get; set; }
    
    /// <summary>
    /// Defaults to creation time in UTC on a new instance; loading from the database replaces it.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }

    /// <summary>
    /// Row version for concurrency control to prevent race conditions during transfers.
    /// </summary>
    [Timestamp]
    [Required]
    public byte[] RowVersion { get; set; }

    /// <summary>
    /// True if this transfer requires admin approval before physical movement of equipment is allowed.
    /// </summary>
    public bool RequiresApproval { get; set; } = false;

    /// <summary>
    /// The approval record for this transfer, null if no approval was required.
    /// </summary>
    public virtual TransferApproval? Approval { get; set; }

    /// <summary>
    /// Optional reference to the job this transfer is for.
    /// </summary>
    public int? JobId { get; set; }
    /// <summary>Stable identity of <see cref="JobId"/> — the sync-wins pairing.</summary>
    public Guid? JobSyncId { get; set; }

    /// <summary>
    /// JobId alone does not mark a job-workflow transfer; IsJobTransfer is a separate stored flag.
    /// </summary>
    [ForeignKey(nameof(JobId))]
    public virtual Job? Job { get; set; }

    /// <summary>
    /// True if this transfer was created as part of a job transfer workflow.
    /// </summary>
    public bool IsJobTransfer { get; set; } = false;

    /// <summary>
    /// Optional reference to the sales order this transfer is for.
    /// </summary>
    public int? SalesOrderId { get; set; }
    /// <summary>Stable identity of <see cref="SalesOrderId"/> — the sync-wins pairing.</summary>
    public Guid? SalesOrderSyncId { get; set; }

    /// <summary>
    /// SalesOrderId alone does not mark a sales-order-workflow transfer; IsSalesOrderTransfer is a
    /// separate stored flag.
    /// </summary>
    [ForeignKey(nameof(SalesOrderId))]
    public virtual SalesOrder? SalesOrder { get; set; }

    /// <summary>
    /// True if this transfer was created as part of a sales order transfer workflow.
    /// </summary>
    public bool IsSalesOrderTransfer { get; set; } = false;

    #region ISyncable Implementation
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
    #endregion ISyncable Implementation

    /// <summary>
    /// Items being transferred in this transfer log
    /// </summary>
    [Required]
    public virtual ICollection<LocationTransferItem> TransferItems { get; set; } = new List<LocationTransferItem>();

    /// <summary>
    /// HasWaypoints is stored, not derived from this collection. Code that adds or removes stops
    /// has to keep the two in step.
    /// </summary>
    public virtual ICollection<TransferWaypoint> Waypoints { get; set; } = new List<TransferWaypoint>();
}
