using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models;

/// <summary>
/// One ordered line. It references either an item template or a bundle template, which the shown
/// code does not enforce.
/// </summary>
public class PurchaseOrderItem : ISyncable
{
    public int Id { get; set; }
    
    // Parent Reference
    public int PurchaseOrderId { get; set; }
    public Guid? PurchaseOrderSyncId { get; set; }  // Sync identifier for FK
    public virtual PurchaseOrder PurchaseOrder { get; set; } = null!;

    // Template Reference (one of these is required)
    public int? ItemTemplateId { get; set; }
    public Guid? ItemTemplateSyncId { get; set; }  // Sync identifier for FK
    public virtual ItemTemplate? ItemTemplate { get; set; }

    public int? BundleTemplateId { get; set; }
    public Guid? BundleTemplateSyncId { get; set; }  // Sync identifier for FK
    public virtual BundleTemplate? BundleTemplate { get; set; }

    // Line Details
    [Required]
    [StringLength(500)]
    public string Description { get; set; } = null!;
    
    [StringLength(100)]
    public string? VendorPartNumber { get; set; }

    // Quantities
    [Required]
    [Range(1, int.MaxValue)]
    public int QuantityOrdered { get; set; }
    
    /// <summary>
    /// QuantityShipped and QuantityReceived start at zero and are compared with QuantityOrdered by
    /// PurchaseOrder.CalculateStatus.
    /// </summary>
    [Range(0, int.MaxValue)]
    public int QuantityShipped { get; set; } = 0;
    
    [Range(0, int.MaxValue)]
    public int QuantityReceived { get; set; } = 0;

    // Pricing
    [Column(TypeName = "decimal(18,2)")]
    public decimal? UnitPrice { get; set; }
    
    /// <summary>
    /// LineTotal is stored, not computed from UnitPrice and QuantityOrdered. Both are nullable and
    /// may be left unset.
    /// </summary>
    [Column(TypeName = "decimal(18,2)")]
    public decimal? LineTotal { get; set; }

    // Shipment Reference
    public int? ShipmentId { get; set; }
    public Guid? ShipmentSyncId { get; set; }  // Sync identifier for FK
    public virtual PurchaseOrderShipment? Shipment { get; set; }

    // Status Tracking
    public ItemReceivingStatus Status { get; set; } = ItemReceivingStatus.Pending;
    public DateTime? ReceivedDate { get; set; }

    // Notes
    public string? Notes { get; set; }

    // Line entry on the purchase-order edit screen: position, category and unit as entered, the
    // vendor's unit cost (LineTotal = QuantityOrdered x UnitCost) and who added the line.
    public int DisplayOrder { get; set; }

    [StringLength(200)]
    public string? CategoryName { get; set; }

    [StringLength(50)]
    public string? UnitOfMeasure { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal UnitCost { get; set; }

    public string? CreatedById { get; set; }

    // Audit
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }

    // ISyncable implementation
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
