/*
 * Defines the stored shape of an invoice, its line items and its notes, with data-annotation
 * limits used for validation and display labels. Money is derived rather than stored: TaxAmount
 * comes from an override or from the taxable base times the rate, Total adds it to Subtotal, and
 * BalanceDue subtracts payments and store credit from Total. Each related record is linked both by
 * an integer key and by a Guid sync id, and every type carries the same four sync fields. Line
 * items and notes point back to their invoice, which holds collections of them and of payments.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models
{
    /// <summary>
    /// Invoice entity with line items, notes and payments.
    /// </summary>
    public class Invoice : ISyncable
    {
        public int Id { get; set; }

        [Required]
        [StringLength(50)]
        [Display(Name = "Invoice Number")]
        public string? InvoiceNumber { get; set; }

        /// <summary>
        /// The UtcNow default is read when the object is constructed, so a new invoice is dated at
        /// its creation time in UTC unless a caller sets another value.
        /// </summary>
        [Required]
        [Display(Name = "Invoice Date")]
        public DateTime InvoiceDate { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// The default is 30 days after construction, not 30 days after InvoiceDate, so changing
        /// InvoiceDate later leaves DueDate where it was.
        /// </summary>
        [Display(Name = "Due Date")]
        public DateTime DueDate { get; set; } = DateTime.UtcNow.AddDays(30);

        // Invoice linking
        [Display(Name = "Job")]
        public int? JobId { get; set; }
        /// <summary>
        /// The integer key and the Guid sync id are separate columns; nothing in this class keeps
        /// them in step, so setting one leaves the other as it was.
        /// </summary>
        public Guid? JobSyncId { get; set; }
        public Job? Job { get; set; }

        [Display(Name = "Sales Order")]
        public int? SalesOrderId { get; set; }
        public Guid? SalesOrderSyncId { get; set; }
        public SalesOrder? SalesOrder { get; set; }

        [Display(Name = "Invoice Sequence")]
        public int? InvoiceSequenceNumber { get; set; }

        // Customer information
        [Display(Name = "Customer")]
        public int? CustomerId { get; set; }
        public Guid? CustomerSyncId { get; set; }
        public Customer? Customer { get; set; }

        [Display(Name = "Service Address")]
        public int? CustomerAddressId { get; set; }
        public Guid? CustomerAddressSyncId { get; set; }
        public CustomerAddress? CustomerAddress { get; set; }

        // Invoice details
        [Display(Name = "Description")]
        [StringLength(2000)]
        public string? Description { get; set; }

        [Display(Name = "Is Standalone Invoice")]
        public bool IsStandalone { get; set; } = false;

        /// <summary>
        /// Picks the customer to show. A standalone invoice with its own Customer uses it.
        /// Otherwise the job's customer wins, then the sales order's, then the invoice's own. For
        /// example, a non-standalone invoice with both a Job and a Customer shows Job.Customer. A
        /// Job that was not loaded reads as null, and the choice falls through to the next source.
        /// </summary>
        public Customer? DisplayCustomer =>
            (IsStandalone && Customer != null)
                ? Customer
                : (Job?.Customer ?? SalesOrder?.Customer ?? Customer);

        /// <summary>
        /// Null when DisplayCustomer resolves to no customer.
        /// </summary>
        public string? DisplayCustomerName => DisplayCustomer?.Name;

        // Consolidation fields
        [Display(Name = "Consolidated Into")]
        public int? ConsolidatedIntoInvoiceId { get; set; }
        /// <summary>
        /// A source invoice can point up to the invoice it was consolidated into here. The
        /// consolidated invoice lists its sources as JSON text in the fields below. The two
        /// directions are stored separately.
        /// </summary>
        public Invoice? ConsolidatedIntoInvoice { get; set; }
        public Guid? ConsolidatedIntoInvoiceSyncId { get; set; }

        [Display(Name = "Source Invoices")]
        [StringLength(4000)]
        public string? SourceInvoiceIds { get; set; } // JSON array of invoice IDs that were consolidated into this one
        /// <summary>
        /// The 4000-character cap on each JSON string bounds how many ids can be listed.
        /// </summary>
        [StringLength(4000)]
        public string? SourceInvoiceSyncIds { get; set; } // JSON array of invoice SyncIds that were consolidated into this one

        [Display(Name = "Is Consolidated Invoice")]
        public bool IsConsolidatedInvoice { get; set; } = false;

        // Invoice status and management
        [Display(Name = "Status")]
        public InvoiceStatus Status { get; set; } = InvoiceStatus.Draft;

        // Financial details with enhanced discount support
        [Display(Name = "Subtotal")]
        [DataType(DataType.Currency)]
        public decimal Subtotal { get; set; }

        /// <summary>
        /// The rate is a percentage from 0 to 100, so 8.25 means 8.25 percent; TaxAmount divides it
        /// by 100.
        /// </summary>
        [Display(Name = "Tax Rate")]
        [System.ComponentModel.DataAnnotations.Range(0, 100)]
        public decimal TaxRate { get; set; }

        /// <summary>
        /// Taxable base for this invoice (already discounted / inventory-consumed).
        /// When NULL, tax is computed from Subtotal.
        /// </summary>
        [Display(Name = "Taxable Subtotal")]
        [DataType(DataType.Currency)]
        public decimal? TaxableSubtotal { get; set; }

        /// <summary>
        /// Exact tax total that replaces the computed tax when set.
        /// When NULL, tax is derived from TaxableSubtotal/Subtotal × TaxRate.
        /// </summary>
        [Display(Name = "Tax Amount Override")]
        [DataType(DataType.Currency)]
        public decimal? TaxAmountOverride { get; set; }

        [Display(Name = "Job Discount Percent")]
        public decimal? JobDiscountPercent { get; set; }

        [Display(Name = "Job Discount Note")]
        [StringLength(500)]
        public string? JobDiscountNote { get; set; }

        // Invoice-level discount factor for applying discounts to all line items
        [Display(Name = "Job Discount Factor")]
        public decimal JobDiscountFactor { get; set; } = 1.0m;

        /// <summary>
        /// An override wins outright. Otherwise tax is the taxable base (TaxableSubtotal, or
        /// Subtotal when that is null) times the rate, rounded to cents with halves away from zero.
        /// For example, a TaxableSubtotal of 90 at 8.25 gives 7.425, which rounds to 7.43.
        /// </summary>
        [Display(Name = "Tax Amount")]
        [DataType(DataType.Currency)]
        public decimal TaxAmount => TaxAmountOverride ?? Math.Round((TaxableSubtotal ?? Subtotal) * (TaxRate / 100m), 2, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Subtotal is taken as it stands and the discount fields are not used here. For example, a
        /// Subtotal of 100 with 7.43 tax gives 107.43.
        /// </summary>
        [Display(Name = "Total")]
        [DataType(DataType.Currency)]
        public decimal Total => Subtotal + TaxAmount;

        [Display(Name = "Amount Paid")]
        [DataType(DataType.Currency)]
        public decimal AmountPaid { get; set; } = 0;

        [Display(Name = "Store Credit Applied")]
        [DataType(DataType.Currency)]
        public decimal StoreCreditApplied { get; set; } = 0;

        /// <summary>
        /// For example, a Total of 107.43 with 50 paid and 10 of store credit leaves 47.43. Nothing
        /// clamps the result, so overpayment shows as a negative balance.
        /// </summary>
        [Display(Name = "Balance Due")]
        [DataType(DataType.Currency)]
        public decimal BalanceDue => Total - AmountPaid - StoreCreditApplied;

        // Additional information
        [Display(Name = "Notes")]
        public string? Notes { get; set; }

        [Display(Name = "Payment Terms")]
        [StringLength(500)]
        public string? Terms { get; set; } = "Due on Receipt";

        [Display(Name = "Payment Instructions")]
        public string? PaymentInstructions { get; set; }

        // Line items and components
        public ICollection<InvoiceLineItem> LineItems { get; set; } = new List<InvoiceLineItem>();
        public ICollection<InvoiceNote> InvoiceNotes { get; set; } = new List<InvoiceNote>();
        public ICollection<InvoicePayment> Payments { get; set; } = new List<InvoicePayment>();

        // Tracking fields
        [Display(Name = "Sent Date")]
        public DateTime? SentDate { get; set; }

        [Display(Name = "Paid Date")]
        public DateTime? PaidDate { get; set; }

        [StringLength(200)]
        public string? PaymentLinkId { get; set; }

        [StringLength(500)]
        public string? PaymentLinkUrl { get; set; }

        [Display(Name = "Payment Link Created")]
        public DateTime? PaymentLinkCreatedAt { get; set; }

        // The balance the payment link charges; a link whose amount no longer matches BalanceDue is made again.
        [Display(Name = "Payment Link Amount")]
        public decimal? PaymentLinkAmount { get; set; }

        [Display(Name = "Invoice Emailed At")]
        public DateTime? EmailedAt { get; set; }

        [Display(Name = "Invoice Emailed To")]
        [EmailAddress]
        [StringLength(200)]
        public string? EmailedTo { get; set; }

        // Organization and audit fields
        [Required]
        public int OrganizationId { get; set; }
        public Organization? Organization { get; set; }

        /// <summary>
        /// Defaults to the construction time in UTC. ModifiedDate and ModifiedBy stay null until a
        /// caller sets them.
        /// </summary>
        public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
        public string? CreatedBy { get; set; }
        public DateTime? ModifiedDate { get; set; }
        public string? ModifiedBy { get; set; }

        // Optimistic concurrency control
        [Timestamp]
        public byte[]? RowVersion { get; set; }

        // Sync properties
        public Guid SyncId { get; set; }
        /// <summary>
        /// These sync fields repeat in every syncable type here. No property setter in this class
        /// changes them.
        /// </summary>
        public DateTime? LastSyncedUtc { get; set; }
        public int SyncVersion { get; set; }
        public bool IsPendingSync { get; set; }
    }

    /// <summary>
    /// Individual line items within an invoice with support for discounts and detailed tracking.
    /// </summary>
    public class InvoiceLineItem : ISyncable
    {
        public int Id { get; set; }

        [Required]
        public int InvoiceId { get; set; }
        public Guid? InvoiceSyncId { get; set; }
        public Invoice? Invoice { get; set; }

        [Required]
        [StringLength(500)]
        [Display(Name = "Description")]
        public string Description { get; set; }

        [Display(Name = "Item Type")]
        public InvoiceLineItemType ItemType { get; set; } = InvoiceLineItemType.Service;

        [Display(Name = "Unit of Measure")]
        [StringLength(50)]
        public string? UnitOfMeasure { get; set; }

        /// <summary>
        /// The range is enforced only when the model is validated, not by the setter. The default
        /// quantity is 1.
        /// </summary>
        [Required]
        [Display(Name = "Quantity")]
        [System.ComponentModel.DataAnnotations.Range(0.01, double.MaxValue, ErrorMessage = "Quantity must be greater than 0")]
        public decimal Quantity { get; set; } = 1;

        [Required]
        [Display(Name = "Unit Price")]
        [DataType(DataType.Currency)]
        [System.ComponentModel.DataAnnotations.Range(0, double.MaxValue)]
        public decimal UnitPrice { get; set; }

        /// <summary>
        /// Computed as Quantity times UnitPrice with no rounding. DiscountPercent and
        /// DiscountAmount are not used, so 2.5 at 40 gives 100 whatever discount is recorded.
        /// </summary>
        [Display(Name = "Total")]
        [DataType(DataType.Currency)]
        public decimal Total => Quantity * UnitPrice;

        // Discount support
        [Display(Name = "Original Unit Price")]
        [DataType(DataType.Currency)]
        public decimal? OriginalUnitPrice { get; set; }

        /// <summary>
        /// Both discount fields are stored values only. No member of this class applies them to
        /// UnitPrice or Total.
        /// </summary>
        [Display(Name = "Discount %")]
        public decimal DiscountPercent { get; set; } = 0;

        [Display(Name = "Discount Amount")]
        public decimal DiscountAmount { get; set; } = 0;

        [Display(Name = "Line Note")]
        [StringLength(1000)]
        public string? Notes { get; set; }

        [Display(Name = "Configuration")]
        [StringLength(1000)]
        public string? ConfigurationSummary { get; set; }

        /// <summary>
        /// LineItems is a plain collection with no order of its own, so SortOrder is the field
        /// available for ordering lines.
        /// </summary>
        [Display(Name = "Sort Order")]
        public int SortOrder { get; set; }

        // Enhanced tracking - reference original job/order items
        public int? JobItemId { get; set; } // Reference to original JobItem
        public Guid? JobItemSyncId { get; set; } // Sync ID for JobItem reference
        public int? SalesOrderItemId { get; set; } // Reference to original SalesOrderItem
        public Guid? SalesOrderItemSyncId { get; set; } // Sync ID for SalesOrderItem reference
        public Guid? LaborItemSyncId { get; set; } // Reference to original LaborItem
        public Guid? CustomChargeSyncId { get; set; } // Reference to original CustomCharge

        // Sync properties
        public Guid SyncId { get; set; }
        public DateTime? LastSyncedUtc { get; set; }
        public int SyncVersion { get; set; }
        public bool IsPendingSync { get; set; }
    }

    /// <summary>
    /// Holds a free-text note attached to an invoice by both integer key and sync id.
    /// </summary>
    public class InvoiceNote : ISyncable
    {
        public int Id { get; set; }

        [Required]
        public int InvoiceId { get; set; }
        public Guid? InvoiceSyncId { get; set; }
        public Invoice? Invoice { get; set; }

        [Required]
        [Display(Name = "Note")]
        public string NoteText { get; set; }

        /// <summary>
        /// When true, the note is labelled to be hidden from the customer.
        /// </summary>
        [Display(Name = "Hide from Customer")]
        public bool IsInternal { get; set; } = false;

        [Display(Name = "Note Type")]
        public InvoiceNoteType NoteType { get; set; } = InvoiceNoteType.General;

        // Audit fields
        public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
        public string? CreatedBy { get; set; }
        public string? ModifiedBy { get; set; }
        public DateTime? ModifiedDate { get; set; }
        public Guid SyncId { get; set; }
        public DateTime? LastSyncedUtc { get; set; }
        public int SyncVersion { get; set; }
        public bool IsPendingSync { get; set; }
    }
}
