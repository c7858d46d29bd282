using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// One received quantity of a purchase order line within a session. It records where the stock went
/// and which items or bundle were created from it.
/// </summary>
public class ReceivedItem : ISyncable
{
    public int Id { get; set; }
    
    // Parent Reference
    public int ReceivingSessionId { get; set; }
    public Guid? ReceivingSessionSyncId { get; set; }  // Sync identifier for FK
    public virtual ReceivingSession ReceivingSession { get; set; } = null!;

    // Line Item Reference
    public int PurchaseOrderItemId { get; set; }
    public Guid? PurchaseOrderItemSyncId { get; set; }  // Sync identifier for FK
    public virtual PurchaseOrderItem PurchaseOrderItem { get; set; } = null!;

    // Receiving Details
    [Required]
    [Range(1, int.MaxValue)]
    public int QuantityReceived { get; set; }

    // Destination
    public int DestinationLocationId { get; set; }
    public Guid? DestinationLocationSyncId { get; set; }  // Sync identifier for FK
    public virtual Location DestinationLocation { get; set; } = null!;

    // Created Items/Bundles
    public virtual ICollection<Item> CreatedItems { get; set; } = new List<Item>();
    /// <summary>
    /// CreatedBundleId is optional, and CreatedItems may be empty, depending on whether the line
    /// was an item or a bundle.
    /// </summary>
    public int? CreatedBundleId { get; set; }
    public Guid? CreatedBundleSyncId { get; set; }  // Sync identifier for FK
    public virtual Bundle? CreatedBundle { get; set; }

    // Quality Control
    public bool? PassedQualityCheck { get; set; }
    public string? QualityNotes { get; set; }

    // Timestamps
    public DateTime ReceivedAt { get; set; }

    // General Notes
    public string? Notes { get; set; }

    // ISyncable implementation
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
