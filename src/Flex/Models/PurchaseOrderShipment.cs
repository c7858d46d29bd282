/*
 * Tracks one carrier shipment for a purchase order: carrier and tracking, ship and delivery dates,
 * status, cost, weight and the order lines it carries. PurchaseOrder.CalculateStatus reads the
 * Status of every non-deleted shipment to derive the order's status, so changing a shipment's
 * Status or deleting it can change the order's computed status. Shipments are soft deleted and
 * carry sync fields for cross-database sync.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models;

public class PurchaseOrderShipment : ISyncable
{
    public int Id { get; set; }
    
    // Parent Reference
    public int PurchaseOrderId { get; set; }
    public Guid? PurchaseOrderSyncId { get; set; }  // Sync identifier for FK
    public virtual PurchaseOrder PurchaseOrder { get; set; } = null!;
    
    // Carrier Information
    [StringLength(100)]
    public string? ShippingCompany { get; set; }
    
    [StringLength(100)]
    public string? TrackingNumber { get; set; }
    
    [StringLength(500)]
    public string? TrackingUrl { get; set; }

    // Dates
    public DateTime? ShipDate { get; set; }
    public DateTime? EstimatedDeliveryDate { get; set; }
    /// <summary>
    /// CalculateStatus looks only at Status, not at this date, so setting a delivery date alone
    /// does not make the order Delivered.
    /// </summary>
    public DateTime? ActualDeliveryDate { get; set; }

    // Status Tracking
    public ShipmentStatus Status { get; set; } = ShipmentStatus.Pending;
    [StringLength(200)]
    public string? LastStatusUpdate { get; set; }
    public DateTime? LastStatusCheckDate { get; set; }

    // Shipping Costs
    [Column(TypeName = "decimal(18,2)")]
    public decimal? ShippingCost { get; set; }
    
    /// <summary>
    /// Defaults to Manual until another allocation method is chosen.
    /// </summary>
    public ShippingCostAllocationMethod ShippingCostAllocationMethod { get; set; } = ShippingCostAllocationMethod.Manual;
    
    [Column(TypeName = "decimal(18,2)")]
    public decimal? Weight { get; set; }

    // Shipment Items
    public virtual ICollection<PurchaseOrderItem> Items { get; set; } = new List<PurchaseOrderItem>();

    // Notes
    public string? Notes { get; set; }

    // Audit
    public DateTime CreatedAt { get; set; }
    public string? CreatedById { get; set; }
    public Guid? CreatedBySyncId { get; set; }  // Sync identifier for FK
    public virtual ApplicationUser? CreatedBy { get; set; }
    
    public DateTime? UpdatedAt { get; set; }
    
    /// <summary>
    /// Deleted shipments drop out of CalculateStatus; DeletedAt and DeletedById record when and by
    /// whom.
    /// </summary>
    public bool IsDeleted { get; set; } = false;
    public DateTime? DeletedAt { get; set; }
    public string? DeletedById { get; set; }
    public Guid? DeletedBySyncId { get; set; }  // Sync identifier for FK
    public virtual ApplicationUser? DeletedBy { get; set; }

    // ISyncable implementation
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
