using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;

namespace Flex.Models;

public class TransferTemplate : ISyncable
{
    public int Id { get; set; }

    [Required]
    [StringLength(100)]
    public string Name { get; set; }

    public string? Description { get; set; }

    // Source location
    public int? SourceLocationId { get; set; }

    public Guid? SourceLocationSyncId { get; set; } // For sync compatibility
    public virtual Location? SourceLocation { get; set; }

    // Destination location (for direct transfers or last waypoint)
    public int? DestinationLocationId { get; set; }

    public Guid? DestinationLocationSyncId { get; set; } // For sync compatibility
    public virtual Location? DestinationLocation { get; set; }

    // Organization this template belongs to
    [Required]
    public int OrganizationId { get; set; }
    public virtual Organization Organization { get; set; } = null!;

    // Whether this template uses waypoints or direct transfer
    public bool HasWaypoints { get; set; } = false;

    // Bundle template that becomes the moved item set
    public int? BundleTemplateId { get; set; }

    public Guid? BundleTemplateSyncId { get; set; } // For sync compatibility
    public virtual BundleTemplate? BundleTemplate { get; set; }

    // Kit that becomes the moved item set
    public int? KitId { get; set; }

    public Guid? KitSyncId { get; set; } // For sync compatibility
    public virtual Kit? Kit { get; set; }

    // Kind of transfer this template performs
    public TransferTemplateType TemplateType { get; set; } = TransferTemplateType.Bundle;

    // Metadata
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }

    // Waypoints collection (if HasWaypoints is true)
    public virtual ICollection<TransferTemplateWaypoint> Waypoints { get; set; } = new List<TransferTemplateWaypoint>();

    // V2 Sync Properties
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }

    /// <summary>
    /// Item filters stored as a JSON object
    /// </summary>
    public string? ItemFilters { get; set; }

    /// <summary>
    /// Returns null for a null or empty string and also for malformed JSON, so callers cannot tell
    /// a missing filter from a corrupt one. Values deserialize as JsonElement, not as CLR
    /// primitives.
    /// </summary>
    public Dictionary<string, object>? GetItemFilters()
    {
        if (string.IsNullOrEmpty(ItemFilters))
            return null;
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(ItemFilters);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Passing null clears the column instead of storing the text "null".
    /// </summary>
    public void SetItemFilters(Dictionary<string, object>? filters)
    {
        if (filters == null)
        {
            ItemFilters = null;
            return;
        }
        ItemFilters = System.Text.Json.JsonSerializer.Serialize(filters);
    }

}
