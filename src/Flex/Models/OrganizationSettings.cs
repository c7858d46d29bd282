using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

public class OrganizationSettings : ISyncable
    {
    public int Id { get; set; }

    [Required]
    public int OrganizationId { get; set; }
    /// <summary>
    /// One settings row per organization is expected; CreateDefault builds it.
    /// </summary>
    public Organization Organization { get; set; } = null!;

    // Invoice/Document Settings
    [Display(Name = "Default Payment Terms")]
    [StringLength(500)]
    public string DefaultPaymentTerms { get; set; } = "Due on Receipt";

    [Display(Name = "Default Payment Instructions")]
    [DataType(DataType.MultilineText)]
    public string? DefaultPaymentInstructions { get; set; }

    // Default Tax Rate (used for new jobs)
    [Display(Name = "Default Tax Rate (%)")]
    [Range(0, 100)]
    public decimal DefaultTaxRate { get; set; } = 0;

    // Tax Settings
    [Display(Name = "Tax Labor")]
    public bool TaxLabor { get; set; }

    /// <summary>Every member of the organization must sign in with two-factor.</summary>
    public bool RequireTwoFactor { get; set; }

    [Display(Name = "Tax Materials")]
    public bool TaxMaterials { get; set; } = true;

    [Display(Name = "Tax Custom Charges")]
    public bool TaxCustomCharges { get; set; }

    // Blocked States for Delivery
    [Display(Name = "Blocked States")]
    [StringLength(500)]
    public string? BlockedStates { get; set; }

    // Email Settings
    [Display(Name = "Reply-To Email Address")]
    [EmailAddress]
    [StringLength(256)]
    public string? EmailReplyToAddress { get; set; }
    
    // Menu Visibility Settings
    [Display(Name = "Show Jobs Menu")]
    public bool ShowJobsMenu { get; set; } = true;
    
    [Display(Name = "Operation Mode")]
    public BusinessOperationMode OperationMode { get; set; }

    [Display(Name = "Show Sales Orders Menu")]
    public bool ShowSalesOrdersMenu { get; set; }

    [Display(Name = "Allow Negative Inventory")]
    public bool AllowNegativeInventory { get; set; } = true;

    [Display(Name = "Counter-Sales Mode")]
    public bool CounterSalesMode { get; set; } = true;

    [Display(Name = "Jobs Display Name")]
    [StringLength(50)]
    public string JobsDisplayName { get; set; } = "Jobs";

    [Display(Name = "Sales Orders Display Name")]
    [StringLength(50)]
    public string SalesOrdersDisplayName { get; set; } = "Sales Orders";

    [Display(Name = "Require Completion Notes")]
    public bool RequireCompletionNotes { get; set; }

    // Schedule Settings
    /// <summary>
    /// Default arrival-window length in minutes; null or 0 means none is set (two hours is used).
    /// </summary>
    [Display(Name = "Default Schedule Window (minutes)")]
    public int? DefaultScheduleWindowMinutes { get; set; }

    /// <summary>
    /// Extra time slots in their stored form, e.g. "08:00-12:00,13:00-16:00".
    /// </summary>
    [Display(Name = "Schedule Time Slots")]
    [StringLength(500)]
    public string? ScheduleTimeSlots { get; set; }

    // Payment Processing Settings
    [Display(Name = "Enable Payment Processing")]
    public bool PaymentProcessingEnabled { get; set; }

    /// <summary>
    /// Pay Now link on invoices: a pay-page URL template with placeholders, shared by the organization.
    /// </summary>
    [Display(Name = "Show Pay Now Link")]
    public bool PaymentLinkEnabled { get; set; }

    [Display(Name = "Pay Now Link Template")]
    [StringLength(1000)]
    public string? PaymentLinkTemplate { get; set; }

    [Display(Name = "Payment Processor")]
    public PaymentProcessor PaymentProcessor { get; set; } = PaymentProcessor.None;

    [Display(Name = "Square Access Token")]
    [StringLength(500)]
    public string? SquareAccessToken { get; set; }

    [Display(Name = "Square Application ID")]
    [StringLength(200)]
    public string? SquareApplicationId { get; set; }

    [Display(Name = "Square Location ID")]
    [StringLength(200)]
    public string? SquareLocationId { get; set; }

    [Display(Name = "Square Environment")]
    public SquareEnvironment SquareEnvironment { get; set; }

    [Display(Name = "Require Deposit on Orders")]
    public bool RequireDepositOnOrders { get; set; }

    [Display(Name = "Allow Partial Payments")]
    public bool AllowPartialPayments { get; set; } = true;

    [Display(Name = "Default Deposit Percentage")]
    [Range(0, 100)]
    public decimal? DefaultDepositPercentage { get; set; }

    // Payment Receipt Email Template
    [Display(Name = "Payment Receipt Email Template")]
    [DataType(DataType.MultilineText)]
    public string? PaymentReceiptEmailTemplate { get; set; }

    [Display(Name = "Send Payment Receipts")]
    public bool SendPaymentReceipts { get; set; } = true;

    /// <summary>
    /// How long a desktop device's read-only sync lease may run before it must
    /// re-authenticate and be re-validated against the organization's seat count.
    /// Default 30 days.
    /// </summary>
    [Display(Name = "Device Sync Lease (days)")]
    [Range(7, 90)]
    public int DeviceLeaseDays { get; set; } = 30;

    /// <summary>
    /// Null until the shop completes the first-login Welcome setup.
    /// </summary>
    public DateTime? SetupCompletedUtc { get; set; }

    /// <summary>
    /// Industry vertical key.
    /// </summary>
    [StringLength(50)]
    public string? Industry { get; set; }

    // Audit
    public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
    public string? CreatedBy { get; set; }
    public DateTime? ModifiedDate { get; set; }
    public string? ModifiedBy { get; set; }
    /// <summary>
    /// UpdatedDate and UpdatedBy sit next to ModifiedDate and ModifiedBy; both pairs exist.
    /// </summary>
    public DateTime? UpdatedDate { get; set; }
    public string? UpdatedBy { get; set; }

    /// <summary>
    /// Unlike other row versions, this one has no Required annotation.
    /// </summary>
    [Timestamp]
    public byte[] RowVersion { get; set; } = null!;

    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }

    /// <summary>
    /// Creates the tenant's settings row. <see cref="SetupCompletedUtc"/> is
    /// stamped to now only when <paramref name="syncEnabled"/> is <c>true</c>;
    /// otherwise it stays null so the first-login Welcome setup runs.
    /// </summary>
    public static OrganizationSettings CreateDefault(int organizationId, string createdBy, bool syncEnabled) => new()
    {
        OrganizationId             = organizationId,
        BlockedStates              = string.Empty,
        CreatedBy                  = createdBy,
        RowVersion                 = Array.Empty<byte>(),
        SetupCompletedUtc          = syncEnabled ? DateTime.UtcNow : null,
    };
}
