/*
 * One stop on an actual location transfer, tied to a LocationTransferLog. It records the planned
 * arrival, the actual arrival, the departure time and a status that starts at Pending.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

public class TransferWaypoint : ISyncable
{
    [Key]
    public int Id { get; set; }

    [Required]
    public int LocationTransferLogId { get; set; }

    /// <summary>
    /// Refers to the same transfer as LocationTransferLogId, but by sync GUID.
    /// </summary>
    public Guid? TransferSyncId { get; set; } // For sync compatibility

    [Required]
    public int LocationId { get; set; }

    public Guid? LocationSyncId { get; set; } // For sync compatibility

    [Required]
    public int WaypointOrder { get; set; }

    /// <summary>
    /// All three times are nullable: EstimatedArrivalTime is the planned value, while
    /// ActualArrivalTime and DepartureTime record what happened at this stop.
    /// </summary>
    public DateTime? EstimatedArrivalTime { get; set; }
    public DateTime? ActualArrivalTime { get; set; }
    public DateTime? DepartureTime { get; set; }

    [Required]
    public WaypointStatus Status { get; set; } = WaypointStatus.Pending;

    public string? Notes { get; set; }

    // Navigation properties
    [System.ComponentModel.DataAnnotations.Schema.ForeignKey("LocationTransferLogId")]
    public virtual LocationTransferLog Transfer { get; set; } = null!;

    [System.ComponentModel.DataAnnotations.Schema.ForeignKey("LocationId")]
    public virtual Location Location { get; set; } = null!;

    // V2 Sync Properties
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
