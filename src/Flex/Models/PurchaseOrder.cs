/*
 * Models a purchase order sent to a vendor: numbers, vendor details, dates, cost, receiving
 * location, status and audit fields, with its lines, shipments and receiving sessions. Vendor
 * contact text is stored alongside the optional Vendor link. Rows are soft deleted and guarded by
 * a row version. CalculateStatus derives an order status from the non-deleted shipments' statuses
 * and the lines' ordered and received quantities; it returns the status and does not assign
 * Status.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models;

public class PurchaseOrder : ISyncable
{
    public int Id { get; set; }

    [Required]
    [StringLength(50)]
    public string OrderNumber { get; set; } = null!;

    [StringLength(50)]
    public string? ExternalOrderNumber { get; set; }

    // Vendor Information
    public int? VendorId { get; set; }
    public Guid? VendorSyncId { get; set; }  // Sync identifier for FK
    public virtual Vendor? Vendor { get; set; }

    [StringLength(200)]
    public string? VendorName { get; set; }

    [StringLength(100)]
    [EmailAddress]
    public string? VendorContactEmail { get; set; }

    [StringLength(20)]
    public string? VendorContactPhone { get; set; }

    // Order Details
    public DateTime OrderDate { get; set; }
    public DateTime? ExpectedDeliveryDate { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal? TotalCost { get; set; }

    [StringLength(3)]
    public string Currency { get; set; } = "USD";

    // Receiving Information
    public int ReceivingLocationId { get; set; }
    public Guid? ReceivingLocationSyncId { get; set; }  // Sync identifier for FK
    public virtual Location ReceivingLocation { get; set; } = null!;

    // Status Tracking
    public PurchaseOrderStatus Status { get; set; } = PurchaseOrderStatus.Draft;
    public DateTime? ReceivedDate { get; set; }
    public string? ReceivedById { get; set; }
    public Guid? ReceivedBySyncId { get; set; }  // Sync identifier for FK
    public virtual ApplicationUser? ReceivedBy { get; set; }

    // Organization and Audit
    public int OrganizationId { get; set; }
    public virtual Organization Organization { get; set; } = null!;

    // Navigation Collections
    public virtual ICollection<PurchaseOrderItem> Items { get; set; } = new List<PurchaseOrderItem>();
    public virtual ICollection<PurchaseOrderShipment> Shipments { get; set; } = new List<PurchaseOrderShipment>();
    public virtual ICollection<ReceivingSession> ReceivingSessions { get; set; } = new List<ReceivingSession>();

    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? CreatedById { get; set; }
    public Guid? CreatedBySyncId { get; set; }  // Sync identifier for FK
    public virtual ApplicationUser? CreatedBy { get; set; }

    public DateTime? UpdatedAt { get; set; }
    public string? UpdatedById { get; set; }
    public Guid? UpdatedBySyncId { get; set; }  // Sync identifier for FK
    public virtual ApplicationUser? UpdatedBy { get; set; }

    /// <summary>
    /// Soft delete: the row stays and DeletedAt and DeletedById record when and by whom.
    /// </summary>
    public bool IsDeleted { get; set; } = false;
    public DateTime? DeletedAt { get; set; }
    public string? DeletedById { get; set; }
    public Guid? DeletedBySyncId { get; set; }  // Sync identifier for FK
    public virtual ApplicationUser? DeletedBy { get; set; }

    // Optimistic Concurrency Control
    [Timestamp]
    public byte[]? RowVersion { get; set; }

    // ISyncable implementation
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }

    // Helper Methods
    public PurchaseOrderStatus CalculateStatus()
    {
        // With no shipments at all the order counts as Draft, whatever its lines hold.
        if (Shipments == null || !Shipments.Any())
            return PurchaseOrderStatus.Draft;

        // Deleted shipments are ignored, so deleting the only shipment sends the result back to
        // Draft.
        var activeShipments = Shipments.Where(s => !s.IsDeleted).ToList();
        if (!activeShipments.Any())
            return PurchaseOrderStatus.Draft;

        // All flags are computed up front, and the checks below run in order; each later check is
        // reached only when every earlier one failed.
        var allDelivered = activeShipments.All(s => s.Status == ShipmentStatus.Delivered);
        var someDelivered = activeShipments.Any(s => s.Status == ShipmentStatus.Delivered);
        var allShippedOrDelivered = activeShipments.All(s =>
            s.Status == ShipmentStatus.Shipped || s.Status == ShipmentStatus.Delivered);
        var someShipped = activeShipments.Any(s => s.Status == ShipmentStatus.Shipped);
        var allAtLeastShipped = activeShipments.All(s =>
            s.Status == ShipmentStatus.Pending || s.Status == ShipmentStatus.Shipped || s.Status == ShipmentStatus.Delivered);

        // Check received vs delivered
        if (allDelivered)
        {
            // A null Items collection counts as zero ordered and zero received.
            var totalOrdered = Items?.Sum(i => i.QuantityOrdered) ?? 0;
            var totalReceived = Items?.Sum(i => i.QuantityReceived) ?? 0;

            // Example: 10 ordered, 10 received gives Received; 10 ordered, 4 received gives
            // PartialReceived; nothing received gives Delivered. The totalOrdered > 0 test stops
            // an order with no lines from counting as Received.
            if (totalReceived >= totalOrdered && totalOrdered > 0)
                return PurchaseOrderStatus.Received;
            if (totalReceived > 0)
                return PurchaseOrderStatus.PartialReceived;
            return PurchaseOrderStatus.Delivered;
        }

        // Mixed delivery: any line with a received quantity makes it PartialReceived, else
        // Delivered.
        if (someDelivered)
        {
            // Some delivered, check if partial receiving
            var hasPartialReceived = Items?.Any(i => i.QuantityReceived > 0) ?? false;
            return hasPartialReceived
                ? PurchaseOrderStatus.PartialReceived
                : PurchaseOrderStatus.Delivered;
        }

        // Reached only when no shipment is Delivered, so this means every shipment is Shipped.
        if (allShippedOrDelivered)
            return PurchaseOrderStatus.Shipped;

        // At least one Shipped while the rest are Pending.
        if (someShipped)
            return PurchaseOrderStatus.PartialShipped;

        // Here none are Shipped or Delivered, so this means every shipment is Pending.
        if (allAtLeastShipped)
            return PurchaseOrderStatus.Ordered;

        // Reached when any shipment has a status other than Pending, Shipped or Delivered.
        return PurchaseOrderStatus.Draft;
    }
}
