using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models;

/// <summary>
/// Represents an individual item within a location transfer.
/// Tracks which items were transferred and captures drawdown calculations.
/// </summary>
public class LocationTransferItem : ISyncable
    {
    // Primary Key
    [Key]
    public int Id { get; set; }

    // Transfer Info
    [Required]
    public int LocationTransferLogId { get; set; }
    /// <summary>
    /// Null when the parent transfer's sync id is not yet known; LocationTransferLogId is the
    /// required link.
    /// </summary>
    public Guid? TransferSyncId { get; set; }

    // Item Info
    public int? ItemId { get; set; }
    /// <summary>
    /// Int and Guid pairs let a line reference its item before and after sync assigns database ids.
    /// </summary>
    public Guid? ItemSyncId { get; set; }
    public int? ItemTemplateId { get; set; }
    public Guid? ItemTemplateSyncId { get; set; }
    /// <summary>
    /// Defaults to 1, so a line created without an explicit quantity moves one unit, not zero.
    /// </summary>
    public int Quantity { get; set; } = 1;

    // NEW: Actual quantity available at source (for drawdown reporting)
    public int? QuantityPicked { get; set; }

    // NEW: For rollup transfers - store all item IDs in this group
    public string? GroupedItemIds { get; set; }
    /// <summary>
    /// Parallel to GroupedItemIds, holding sync ids for the same rollup group.
    /// </summary>
    public string? GroupedItemSyncIds { get; set; }

    // NEW: For units containing sub-units - stores detailed drawdown records as JSON
    public string? SubUnitDrawsJson { get; set; }
    /// <summary>
    /// Non-nullable, so zero means no shortfall rather than unknown.
    /// </summary>
    public int SubUnitShortfallUnits { get; set; }

    // For waypoint transfers - specific destination for this item
    public int? DestinationLocationId { get; set; }
    public Guid? DestinationLocationSyncId { get; set; }
    /// <summary>
    /// Set only on waypoint transfers; null means the line follows the transfer's own destination.
    /// </summary>
    public int? DestinationWaypointId { get; set; }
    public Guid? DestinationWaypointSyncId { get; set; }

    // Delivery Tracking - for partial deliveries
    public int? QuantityDelivered { get; set; }
    /// <summary>
    /// Defaults to 0, unlike QuantityDelivered, which stays null until a delivery is recorded.
    /// </summary>
    public int QuantityReturned { get; set; } = 0; // Damaged/rejected items
    public string? Notes { get; set; }

    // Per-line transfer status. A single origin→destination transfer
    // can carry lines that move independently.
    public TransferItemStatus Status { get; set; } = TransferItemStatus.NotStarted;

    // Failure / no-show details.
    public string? FailureReason { get; set; }
    /// <summary>
    /// FailedAt, FailedById and FailedBySyncId stay null unless the line fails.
    /// </summary>
    public DateTime? FailedAt { get; set; }
    public string? FailedById { get; set; }
    public Guid? FailedBySyncId { get; set; }

    // Per-item scan confirmation at delivery.
    public bool Scanned { get; set; }
    /// <summary>
    /// Scanned can be true while ScannedAt stays null; nothing here ties the flag to the audit
    /// fields.
    /// </summary>
    public DateTime? ScannedAt { get; set; }
    public string? ScannedById { get; set; }
    public Guid? ScannedBySyncId { get; set; }

    // Retail: on a SalesOrder-origin direct transfer, links this line to the
    // SalesOrderItem it fulfils. Separate FK so the JobItem link stays untouched.
    public int? SalesOrderItemId { get; set; }
    public Guid? SalesOrderItemSyncId { get; set; }

    // Shop-mode Job materials: links this line to the JobItem it fulfils.
    public int? JobItemId { get; set; }
    public Guid? JobItemSyncId { get; set; }
    
    // Navigation properties
    [ForeignKey("LocationTransferLogId")]
    public virtual LocationTransferLog Transfer { get; set; } = null!;
    
    /// <summary>
    /// Item and ItemTemplate are both optional; a line may point at either one.
    /// </summary>
    [ForeignKey("ItemId")]
    public virtual Item? Item { get; set; }
    
    [ForeignKey("ItemTemplateId")]
    public virtual ItemTemplate? ItemTemplate { get; set; }
    
    [ForeignKey("DestinationLocationId")]
    public virtual Location? DestinationLocation { get; set; }
    
    [ForeignKey("DestinationWaypointId")]
    public virtual TransferWaypoint? DestinationWaypoint { get; set; }

    [ForeignKey("FailedById")]
    public virtual ApplicationUser? FailedBy { get; set; }

    [ForeignKey("ScannedById")]
    public virtual ApplicationUser? ScannedBy { get; set; }

    /// <summary>
    /// SalesOrderItemId and JobItemId are independent nullable links; this model does not stop both
    /// being set.
    /// </summary>
    [ForeignKey("SalesOrderItemId")]
    public virtual SalesOrderItem? SalesOrderItem { get; set; }

    [ForeignKey("JobItemId")]
    public virtual JobItem? JobItem { get; set; }

    // ISyncable implementation
    public Guid SyncId { get; set; }
    /// <summary>
    /// ISyncable state; SyncVersion and IsPendingSync drive the sync of each line separately from
    /// its parent transfer.
    /// </summary>
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
