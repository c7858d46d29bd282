using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models;

/// <summary>
/// Tracks individual items being transferred in a location transfer
/// </summary>
public class LocationTransferItem : ISyncable
{
    /// <summary>
    /// Quantity is the target, QuantityPicked is what initiate allocated, and QuantityDelivered is
    /// what arrived. For example: 10 requested, 8 picked, 7 delivered. QuantityPicked and
    /// QuantityDelivered are nullable, so null (step not recorded) differs from 0.
    /// </summary>
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// The owning transfer. Like every *Id link here, it has a *SyncId twin. Set both, since the
    /// receiving database resolves links from the Guid.
    /// </summary>
    [Required]
    public int LocationTransferLogId { get; set; }
    /// <summary>Stable identity of <see cref="LocationTransferLogId"/> — the sync-wins pairing.</summary>
    public Guid? TransferSyncId { get; set; }

    /// <summary>
    /// For items with ItemTemplate.TrackByItem = true
    /// </summary>
    public int? ItemId { get; set; }
    /// <summary>Stable identity of <see cref="ItemId"/> — the sync-wins pairing.</summary>
    public Guid? ItemSyncId { get; set; }

    /// <summary>
    /// For items with ItemTemplate.TrackByItem = false
    /// </summary>
    public int? ItemTemplateId { get; set; }
    /// <summary>Stable identity of <see cref="ItemTemplateId"/> — the sync-wins pairing.</summary>
    public Guid? ItemTemplateSyncId { get; set; }

    /// <summary>
    /// Quantity of the item being transferred
    /// - For serial numbered items: always 1
    /// - For non-serialized items: can be any quantity
    /// </summary>
    public int Quantity { get; set; } = 1;

    /// <summary>
    /// Quantity actually delivered to destination
    /// Can differ from Quantity if there's a discrepancy during transit
    /// </summary>
    public int? QuantityDelivered { get; set; }

    /// <summary>
    /// Quantity returned to source location
    /// Typically used when a job is cancelled
    /// </summary>
    public int QuantityReturned { get; set; } = 0;

    /// <summary>
    /// Notes about this specific item transfer
    /// </summary>
    public string? Notes { get; set; }

    /// <summary>
    /// Quantity physically allocated from source at initiate. Null until initiate runs.
    /// A transfer row's <see cref="Quantity"/> is the target; the allocation can differ from it.
    /// </summary>
    public int? QuantityPicked { get; set; }

    /// <summary>
    /// Comma-separated IDs of additional Items that were also allocated from source to fulfill this
    /// line at initiate. <see cref="ItemId"/> stays the primary allocated item.
    /// </summary>
    public string? GroupedItemIds { get; set; }

    /// <summary>
    /// JSON record of expendable sub-unit containers drawn apart at initiate.
    /// Empty/null = single-source.
    /// </summary>
    public string? SubUnitDrawsJson { get; set; }

    /// <summary>
    /// Units of this allocation no sub-unit group could supply at initiate. 0 when fully
    /// sub-unit-satisfied.
    /// </summary>
    public int SubUnitShortfallUnits { get; set; }

    /// <summary>
    /// Stable identities of <see cref="GroupedItemIds"/> (same order, same count) — the sync layer
    /// remaps these to ids on the receiving DB, so the grouped allocation crosses sync intact.
    /// </summary>
    public string? GroupedItemSyncIds { get; set; }

    /// <summary>
    /// Installation-only destination override. Ordinary destination
    /// resolution remains on LocationTransferLog's existing fields.
    /// </summary>
    public int? DestinationLocationId { get; set; }
    /// <summary>Stable identity of <see cref="DestinationLocationId"/> — the sync-wins pairing.</summary>
    public Guid? DestinationLocationSyncId { get; set; }
    /// <summary>
    /// Together with DestinationLocationId, this overrides the transfer's destination for this line
    /// only. Leave both null on ordinary lines.
    /// </summary>
    public int? DestinationWaypointId { get; set; }
    /// <summary>Stable identity of <see cref="DestinationWaypointId"/> — the sync-wins pairing.</summary>
    public Guid? DestinationWaypointSyncId { get; set; }

    /// <summary>
    /// Per-item fulfillment status. Refused = this unit could not be supplied; carries
    /// <see cref="FailureReason"/> plus who/when.
    /// </summary>
    public TransferItemStatus Status { get; set; }

    /// <summary>The fulfillment failure reason.</summary>
    public string? FailureReason { get; set; }
    public DateTime? FailedAt { get; set; }
    /// <summary>
    /// FailedAt, FailedById and FailureReason accompany a Refused Status. The id is a string
    /// because Identity user keys are strings.
    /// </summary>
    public string? FailedById { get; set; }
    /// <summary>Stable identity of <see cref="FailedById"/> — the sync-wins pairing.</summary>
    public Guid? FailedBySyncId { get; set; }

    /// <summary>
    /// Per-unit scan evidence: whether, when and by whom this line was scanned.
    /// </summary>
    public bool Scanned { get; set; }
    public DateTime? ScannedAt { get; set; }
    /// <summary>
    /// ScannedAt and ScannedById accompany Scanned being true.
    /// </summary>
    public string? ScannedById { get; set; }
    /// <summary>Stable identity of <see cref="ScannedById"/> — the sync-wins pairing.</summary>
    public Guid? ScannedBySyncId { get; set; }

    /// <summary>
    /// Sales-order demand binding: the sales order line this request line was taken from.
    /// Null on every other transfer line.
    /// </summary>
    public int? SalesOrderItemId { get; set; }
    /// <summary>Stable identity of <see cref="SalesOrderItemId"/> — the sync-wins pairing.</summary>
    public Guid? SalesOrderItemSyncId { get; set; }

    /// <summary>
    /// Installation staging binding: the specific job line whose stock this line moves.
    /// Null on every ordinary transfer line.
    /// </summary>
    public int? JobItemId { get; set; }
    /// <summary>Stable identity of <see cref="JobItemId"/> — the sync-wins pairing.</summary>
    public Guid? JobItemSyncId { get; set; }

    [ForeignKey(nameof(LocationTransferLogId))]
    public virtual LocationTransferLog Transfer { get; set; }

    /// <summary>
    /// The primary allocated unit. Further units sit in GroupedItemIds: for example, ItemId 12 with
    /// GroupedItemIds "15,16", and GroupedItemSyncIds listing those two items' Guids in the same
    /// order. Changing one list without the other breaks the remap on the receiving database.
    /// </summary>
    [ForeignKey(nameof(ItemId))]
    public virtual Item Item { get; set; }

    /// <summary>
    /// Used by template-tracked lines, where ItemId stays null and Quantity can exceed 1.
    /// </summary>
    [ForeignKey(nameof(ItemTemplateId))]
    public virtual ItemTemplate ItemTemplate { get; set; }

    [ForeignKey(nameof(DestinationLocationId))]
    public virtual Location DestinationLocation { get; set; }

    [ForeignKey(nameof(DestinationWaypointId))]
    public virtual TransferWaypoint DestinationWaypoint { get; set; }

    [ForeignKey(nameof(FailedById))]
    public virtual ApplicationUser? FailedBy { get; set; }

    [ForeignKey(nameof(ScannedById))]
    public virtual ApplicationUser? ScannedBy { get; set; }

    [ForeignKey(nameof(SalesOrderItemId))]
    public virtual SalesOrderItem? SalesOrderItem { get; set; }

    /// <summary>
    /// SalesOrderItem and JobItem stay null on ordinary transfer lines. Each is set only by its own
    /// workflow.
    /// </summary>
    [ForeignKey(nameof(JobItemId))]
    public virtual JobItem? JobItem { get; set; }

    #region ISyncable Implementation
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
    #endregion
}
