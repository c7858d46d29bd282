/*
 * Stores one payment or refund from an external card processor: the processor's payment, order and
 * receipt identifiers, amount, currency, status and type, plus who processed it and any error. A
 * payment may point at an invoice, job or sales order, and must belong to one customer and one
 * organization. A refund is another Payment row that points back to its original through
 * RefundedPaymentId. Each foreign key is kept twice: as the local int id and as a Guid sync id
 * that names the same row across synced databases.
 */
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models;

public class Payment : ISyncable
{
    public int Id { get; set; }

    [Required]
    [StringLength(200)]
    public string SquarePaymentId { get; set; } = string.Empty;

    [StringLength(200)]
    public string? SquareOrderId { get; set; }

    [StringLength(500)]
    public string? SquareReceiptUrl { get; set; }

    /// <summary>
    /// Validation rejects zero and negative values, so a refund row also carries a positive Amount,
    /// and IsRefund alone marks it as money going back.
    /// </summary>
    [Required]
    [Range(0.01, 1000000)]
    public decimal Amount { get; set; }

    /// <summary>
    /// Three characters fits an ISO 4217 code such as the "USD" default.
    /// </summary>
    [Required]
    [StringLength(3)]
    public string Currency { get; set; } = "USD";

    [Required]
    public TransactionStatus Status { get; set; }

    [Required]
    public TransactionType Type { get; set; }

    // What this payment is for
    public int? InvoiceId { get; set; }
    public Guid? InvoiceSyncId { get; set; }  // Sync identifier for FK
    public virtual Invoice? Invoice { get; set; }

    public int? JobId { get; set; }
    public Guid? JobSyncId { get; set; }  // Sync identifier for FK
    public virtual Job? Job { get; set; }

    public int? SalesOrderId { get; set; }
    public Guid? SalesOrderSyncId { get; set; }  // Sync identifier for FK
    public virtual SalesOrder? SalesOrder { get; set; }

    // Customer info
    [Required]
    public int CustomerId { get; set; }
    public Guid? CustomerSyncId { get; set; }  // Sync identifier for FK
    public virtual Customer Customer { get; set; } = null!;

    [Required]
    public int OrganizationId { get; set; }
    public virtual Organization Organization { get; set; } = null!;

    // Processing info
    [StringLength(450)]
    public string? ProcessedById { get; set; }
    public Guid? ProcessedBySyncId { get; set; }  // Sync identifier for FK
    public virtual ApplicationUser? ProcessedBy { get; set; }

    [Required]
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    // Notes and metadata
    [StringLength(1000)]
    public string? Notes { get; set; }

    [StringLength(200)]
    [EmailAddress]
    public string? CustomerEmail { get; set; }

    [StringLength(20)]
    [Phone]
    public string? CustomerPhone { get; set; }

    // Refunds
    public bool IsRefund { get; set; } = false;
    /// <summary>
    /// Self-reference: a refund holds its original payment's id here, and the original lists its
    /// refunds in Refunds.
    /// </summary>
    public int? RefundedPaymentId { get; set; }
    public Guid? RefundedPaymentSyncId { get; set; }  // Sync identifier for FK
    public virtual Payment? RefundedPayment { get; set; }
    public virtual ICollection<Payment> Refunds { get; set; } = null!;

    // Error tracking
    [StringLength(2000)]
    public string? ErrorMessage { get; set; }
    public DateTime? FailedAt { get; set; }

    /// <summary>
    /// EF compares this value on update and throws a concurrency exception if another writer
    /// changed the row first.
    /// </summary>
    [Timestamp]
    public byte[]? RowVersion { get; set; }

    // ISyncable implementation
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
