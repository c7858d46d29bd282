/*
 * One stop on a transfer template's route, giving the location, its position in the route, an
 * optional time estimate in minutes and notes. It is keyed to its template both by integer id and
 * by an optional sync GUID.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

public class TransferTemplateWaypoint : ISyncable
{

    [Key]
    public int Id { get; set; }

    [Required]
    public int TransferTemplateId { get; set; }

    public Guid? TransferTemplateSyncId { get; set; } // For sync compatibility

    [Required]
    public int LocationId { get; set; }

    public Guid? LocationSyncId { get; set; } // For sync compatibility

    /// <summary>
    /// Position of this stop within its template's route; nothing here requires the values to be
    /// unique or contiguous.
    /// </summary>
    [Required]
    public int WaypointOrder { get; set; }

    public int? EstimatedTimeMinutes { get; set; }

    public string? Notes { get; set; }

    [ForeignKey("TransferTemplateId")]
    public virtual TransferTemplate TransferTemplate { get; set; } = null!;

    [ForeignKey("LocationId")]
    public virtual Location Location { get; set; } = null!;

    // V2 Sync Properties
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
