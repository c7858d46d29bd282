using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models;

/// <summary>
/// A customer's order for goods, fulfilled by picking lines into transfers and shipping them.
/// Status, PaymentStatus and FulfillmentStatus hold the text constants of SalesOrderStatus and
/// the payment states ("Pending", "Partial", "Paid", "Cancelled").
/// </summary>
public class SalesOrder : ISyncable
{
    public int Id { get; set; }

    [Required]
    [StringLength(50)]
    public string OrderNumber { get; set; } = null!;

    // Customer
    public int CustomerId { get; set; }
    public virtual Customer Customer { get; set; } = null!;

    [StringLength(100)]
    public string? CustomerPONumber { get; set; }

    public int? DeliveryAddressId { get; set; }
    public virtual CustomerAddress? DeliveryAddress { get; set; }

    public int OrganizationId { get; set; }
    public virtual Organization? Organization { get; set; }

    // Dates
    public DateTime OrderDate { get; set; }
    public DateTime? RequestedDeliveryDate { get; set; }
    public DateTime? ActualDeliveryDate { get; set; }

    public int? DestinationLocationId { get; set; }

    // Status
    [StringLength(50)]
    public string Status { get; set; } = SalesOrderStatus.Pending;

    [StringLength(50)]
    public string PaymentStatus { get; set; } = "Pending";

    [StringLength(50)]
    public string? FulfillmentStatus { get; set; }

    [StringLength(100)]
    public string? PaymentTerms { get; set; }

    public string? Notes { get; set; }

    // Money
    [Column(TypeName = "decimal(18,2)")]
    public decimal SubTotal { get; set; }

    [Column(TypeName = "decimal(5,2)")]
    public decimal TaxRate { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal TaxAmount { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal ShippingCost { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal TotalAmount { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal AmountPaid { get; set; }

    /// <summary>
    /// Store credit applied to the order; counts toward payment together with AmountPaid.
    /// </summary>
    [Column(TypeName = "decimal(18,2)")]
    public decimal StoreCreditApplied { get; set; }

    /// <summary>
    /// What is still owed: the total less payments and applied store credit.
    /// </summary>
    [NotMapped]
    public decimal BalanceDue => TotalAmount - AmountPaid - StoreCreditApplied;

    // Online payment link
    public string? PaymentLinkId { get; set; }
    public string? PaymentLinkUrl { get; set; }
    public DateTime? PaymentLinkCreatedAt { get; set; }
    public decimal? PaymentLinkAmount { get; set; }

    // Last time the order was emailed to the customer
    public DateTime? EmailedAt { get; set; }
    [StringLength(256)]
    public string? EmailedTo { get; set; }

    // Audit
    public DateTime CreatedDate { get; set; }
    public string? CreatedById { get; set; }
    public virtual ApplicationUser? CreatedBy { get; set; }

    public DateTime? UpdatedDate { get; set; }
    public string? UpdatedById { get; set; }
    public virtual ApplicationUser? UpdatedBy { get; set; }

    [Timestamp]
    public byte[]? RowVersion { get; set; }

    // Navigation Collections
    public virtual ICollection<SalesOrderItem> Items { get; set; } = new List<SalesOrderItem>();
    public virtual ICollection<SalesOrderShipment> Shipments { get; set; } = new List<SalesOrderShipment>();
    public virtual ICollection<SalesOrderTransfer> Transfers { get; set; } = new List<SalesOrderTransfer>();
    public virtual ICollection<SalesOrderSourceLocation> SourceLocations { get; set; } = new List<SalesOrderSourceLocation>();
    public virtual ICollection<Invoice> Invoices { get; set; } = new List<Invoice>();
    public virtual ICollection<SalesOrderUpdate> Updates { get; set; } = new List<SalesOrderUpdate>();

    // ISyncable implementation
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
