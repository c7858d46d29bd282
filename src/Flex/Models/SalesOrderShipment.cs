/*
 * Entity Framework entity for one shipment: a required SalesOrderId ties it to its order, the
 * transfer and the creating user are optional links, and the ISyncable fields let the row take
 * part in sync.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models;

/// <summary>
/// A shipment of a sales order, with its carrier and tracking details and the transfer that
/// carried the goods.
/// </summary>
public class SalesOrderShipment : ISyncable
{
    public int Id { get; set; }

    public int SalesOrderId { get; set; }
    public virtual SalesOrder SalesOrder { get; set; } = null!;

    /// <summary>
    /// Nullable, so a shipment can be recorded with no transfer attached.
    /// </summary>
    public int? TransferId { get; set; }
    public virtual LocationTransferLog? Transfer { get; set; }

    /// <summary>
    /// ShipDate must hold a value, while EstimatedDeliveryDate may stay null.
    /// </summary>
    public DateTime ShipDate { get; set; }
    public DateTime? EstimatedDeliveryDate { get; set; }

    [StringLength(100)]
    public string? Carrier { get; set; }

    [StringLength(100)]
    public string? TrackingNumber { get; set; }

    [StringLength(100)]
    public string? ShippingMethod { get; set; }

    /// <summary>
    /// Nullable and stored with two decimal places.
    /// </summary>
    [Column(TypeName = "decimal(18,2)")]
    public decimal? Weight { get; set; }

    public string? Notes { get; set; }

    public string? CreatedById { get; set; }
    public virtual ApplicationUser? CreatedBy { get; set; }

    // ISyncable implementation
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
