/*
 * Records one payment made against an invoice. The payment is linked by both the local InvoiceId
 * and the invoice's SyncId, and carries processor details and its own sync state. The amount after
 * fees is computed from Amount and ProcessorFee, not stored.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models
{
    public class InvoicePayment : ISyncable
    {
        public int Id { get; set; }

        [Required]
        public int InvoiceId { get; set; }
        /// <summary>
        /// Lets the payment find its invoice after sync, where InvoiceId can differ between stores.
        /// </summary>
        public Guid? InvoiceSyncId { get; set; }
        public Invoice? Invoice { get; set; }

        /// <summary>
        /// With the lower bound of 0.01, a zero or negative amount fails model validation.
        /// </summary>
        [Required]
        [Display(Name = "Amount")]
        [DataType(DataType.Currency)]
        [System.ComponentModel.DataAnnotations.Range(0.01, double.MaxValue, ErrorMessage = "Payment amount must be greater than zero")]
        public decimal Amount { get; set; }

        [Required]
        [Display(Name = "Payment Date")]
        [DataType(DataType.Date)]
        public DateTime PaymentDate { get; set; }

        [Display(Name = "Payment Method")]
        [StringLength(50)]
        public string? PaymentMethod { get; set; }

        [Display(Name = "Reference Number")]
        [StringLength(100)]
        public string? ReferenceNumber { get; set; }

        [Display(Name = "Notes")]
        [StringLength(500)]
        public string? Notes { get; set; }

        // Processor tracking fields
        [Display(Name = "Processor")]
        public PaymentProcessor Processor { get; set; }

        [Display(Name = "Processor Name")]
        [StringLength(50)]
        public string? ProcessorName { get; set; }

        [Display(Name = "Processor Transaction")]
        [StringLength(100)]
        public string? ProcessorTransactionId { get; set; }

        /// <summary>
        /// Null means no fee was recorded, which is kept apart from an explicit zero. With a null
        /// fee, NetAmount is null rather than equal to Amount. For example, Amount 100.00 with a
        /// fee of 3.20 gives a NetAmount of 96.80.
        /// </summary>
        [Display(Name = "Processing Fee")]
        [DataType(DataType.Currency)]
        [System.ComponentModel.DataAnnotations.Range(0, double.MaxValue)]
        public decimal? ProcessorFee { get; set; }

        /// <summary>
        /// Defaults to NotApplicable until a processor fee status is set.
        /// </summary>
        [Display(Name = "Fee Status")]
        public PaymentFeeStatus FeeStatus { get; set; } = PaymentFeeStatus.NotApplicable;

        // Computed properties
        public decimal? NetAmount => ProcessorFee.HasValue ? Amount - ProcessorFee.Value : null;

        // Audit fields
        public DateTime CreatedDate { get; set; } = DateTime.UtcNow;

        [StringLength(100)]
        public string? CreatedBy { get; set; }

        [StringLength(100)]
        public string? ModifiedBy { get; set; }

        public DateTime? ModifiedDate { get; set; }

        // Sync properties
        public Guid SyncId { get; set; }
        public DateTime? LastSyncedUtc { get; set; }
        public int SyncVersion { get; set; }
        public bool IsPendingSync { get; set; }
    }
}
