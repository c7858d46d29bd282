using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// Represents an HVAC service job/work order
/// </summary>
public class Job : ISyncable
{
    /// <summary>
    /// Fallback length for a scheduled job when ScheduledDurationMinutes is null; 120 minutes gives
    /// a two-hour slot.
    /// </summary>
    public const int DefaultScheduledDurationMinutes = 120;

    public int Id { get; set; }

    [Required]
    [Display(Name = "Job Number")]
    [StringLength(50)]
    public string JobNumber { get; set; } = null!;

    [Display(Name = "Job Type")]
    [StringLength(100)]
    public string JobType { get; set; } = "Installation";  // "Service", "Installation", "Maintenance", "Emergency", etc.

    [Display(Name = "Status")]
    public JobStatus Status { get; set; } = JobStatus.Draft;

    /// <summary>
    /// Custom job status ID (references JobStatusDefinition.Id)
    /// Allows organizations to define their own statuses beyond the built-in enum
    /// </summary>
    [Display(Name = "Custom Status")]
    public int? JobStatusDefinitionId { get; set; }

    /// <summary>
    /// SyncId of the custom job status for cross-database sync.
    /// </summary>
    public Guid? JobStatusDefinitionSyncId { get; set; }

    public JobStatusDefinition? JobStatusDefinition { get; set; }

    /// <summary>
    /// The organization's progress tag on this job (references JobProgressTag.Id); null when none.
    /// </summary>
    [Display(Name = "Progress Tag")]
    public int? ProgressTagId { get; set; }

    /// <summary>
    /// SyncId of the progress tag for cross-database sync.
    /// </summary>
    public Guid? ProgressTagSyncId { get; set; }

    public JobProgressTag? ProgressTag { get; set; }

    /// <summary>
    /// When the progress tag was last set or cleared (UTC).
    /// </summary>
    public DateTime? ProgressTagChangedUtc { get; set; }

    /// <summary>
    /// Whether the record was started as an estimate or as a job.
    /// </summary>
    [Display(Name = "Created As")]
    public JobCreationOrigin CreatedAs { get; set; } = JobCreationOrigin.Estimate;

    [Required]
    [Display(Name = "Customer")]
    public int CustomerId { get; set; }

    /// <summary>
    /// SyncId of the associated customer for cross-database sync.
    /// Remote org can only see their synced customer as an empty placeholder shell — never full customer data.
    /// </summary>
    public Guid? CustomerSyncId { get; set; }

    public Customer Customer { get; set; } = null!;

    [Display(Name = "Service Address")]
    public int? CustomerAddressId { get; set; }

    /// <summary>
    /// SyncId of the customer address for cross-database sync.
    /// </summary>
    public Guid? CustomerAddressSyncId { get; set; }

    public CustomerAddress? CustomerAddress { get; set; }

    // Job Details
    [Display(Name = "Description")]
    [StringLength(500)]
    public string? Description { get; set; }

    [Display(Name = "Notes")]
    public string? Notes { get; set; }

    // Scheduling
    [Display(Name = "Scheduled Date")]
    public DateTime? ScheduledDate { get; set; }

    /// <summary>
    /// Between 15 minutes and 20160 minutes, which is two weeks.
    /// </summary>
    [Display(Name = "Scheduled Duration (minutes)")]
    [Range(15, 20160)]
    public int? ScheduledDurationMinutes { get; set; }

    [Display(Name = "Start Date")]
    public DateTime? StartDate { get; set; }

    [Display(Name = "Completed Date")]
    public DateTime? CompletedDate { get; set; }

    [Display(Name = "Created Date")]
    public DateTime CreatedDate { get; set; } = DateTime.UtcNow;

    // Cost Estimates
    [Display(Name = "Estimated Material Cost")]
    public decimal EstimatedMaterialCost { get; set; } = 0;

    [Display(Name = "Estimated Labor Cost")]
    public decimal EstimatedLaborCost { get; set; } = 0;

    /// <summary>
    /// Cost side only; price lives in MaterialPrice, LaborPrice and CustomChargesTotal and is
    /// unaffected by this sum.
    /// </summary>
    [Display(Name = "Estimated Total")]
    public decimal EstimatedTotal => EstimatedMaterialCost + EstimatedLaborCost;

    // Actual Costs (calculated from line items)
    [Display(Name = "Actual Material Cost")]
    public decimal ActualMaterialCost { get; set; } = 0;

    [Display(Name = "Actual Labor Cost")]
    public decimal ActualLaborCost { get; set; } = 0;

    [Display(Name = "Actual Total")]
    public decimal ActualTotal => ActualMaterialCost + ActualLaborCost;

    // Pricing (for invoice)
    [Display(Name = "Material Price")]
    public decimal MaterialPrice { get; set; } = 0;

    [Display(Name = "Labor Price")]
    public decimal LaborPrice { get; set; } = 0;

    [Display(Name = "Custom Charges Total")]
    public decimal CustomChargesTotal { get; set; } = 0;

    /// <summary>
    /// Entered as a percent, so 8.25 means 8.25%, not 0.0825.
    /// </summary>
    [Display(Name = "Tax Rate (%)")]
    [Range(0, 100)]
    public decimal TaxRate { get; set; } = 0;

    [Display(Name = "Tax Materials")]
    public bool TaxMaterials { get; set; } = true;  // When true, tax applies to materials; labor/charges may be exempt

    [Display(Name = "Tax Labor")]
    public bool TaxLabor { get; set; } = false;

    [Display(Name = "Tax Custom Charges")]
    public bool TaxCustomCharges { get; set; } = false;

    // Discount (applied to invoice total)
    [Display(Name = "Job Discount (%)")]
    [Range(0, 100)]
    public decimal? DiscountPercent { get; set; }
    /// <summary>
    /// Only used when DiscountPercent is null or not positive; see JobDiscountFactor.
    /// </summary>
    [Display(Name = "Job Discount ($)")]
    [Range(0, double.MaxValue)]
    public decimal? DiscountAmount { get; set; }
    [Display(Name = "Discount Note")]
    [StringLength(500)]
    public string? DiscountNote { get; set; }

    // Down payment
    [Display(Name = "Down Payment")]
    [Range(0, double.MaxValue)]
    public decimal? DownPaymentAmount { get; set; }
    [Display(Name = "Down Payment Date")]
    public DateTime? DownPaymentDate { get; set; }
    [Display(Name = "Down Payment Method")]
    [StringLength(50)]
    public string? DownPaymentMethod { get; set; }
    [Display(Name = "Down Payment Note")]
    [StringLength(500)]
    public string? DownPaymentNote { get; set; }
    /// <summary>When set, the down payment has already been applied to a generated invoice and must not be applied again on later invoices.</summary>
    public DateTime? DownPaymentAppliedUtc { get; set; }

    // Calculated fields -- pre-tax
    /// <summary>
    /// Fraction of the subtotal (labor + materials + custom charges) that remains after a job-level
    /// percentage or fixed-amount discount is applied.  Returns 1 when no discount is configured.
    /// Used to pro-rate tax so we never charge tax on the discounted-away portion.
    /// </summary>
    public decimal JobDiscountFactor
    {
        get
        {
            // Percentage wins over a fixed amount: with both set, DiscountAmount is ignored. 15%
            // gives a factor of 0.85; Math.Max keeps the factor at zero or above.
            if (DiscountPercent is > 0)
                return Math.Max(0m, 1m - DiscountPercent.Value / 100m);

            // The fixed amount becomes a fraction of the pre-discount subtotal. Example: 1000
            // subtotal and 250 off gives 1 - 250/1000 = 0.75.
            var subtotal = MaterialPrice + LaborPrice + CustomChargesTotal;
            // A zero subtotal would divide by zero, so a fixed discount on an empty job leaves the
            // factor at 1. An amount larger than the subtotal clamps to 0 rather than going
            // negative.
            if (DiscountAmount is > 0 && subtotal > 0)
                return Math.Max(0m, 1m - DiscountAmount.Value / subtotal);

            // No discount configured, or only a zero or negative value: the full subtotal is kept.
            return 1m;
        }
    }

    /// <summary>The dollar amount removed by the job-level discount.</summary>
    [Display(Name = "Job Discount Applied")]
    public decimal JobDiscountApplied =>
        (MaterialPrice + LaborPrice + CustomChargesTotal) * (1m - JobDiscountFactor);

    /// <summary>
    /// Tax is not included here; this is the discounted pre-tax price. Example: 600 materials, 300
    /// labor, 100 charges at factor 0.9 gives 900.
    /// </summary>
    [Display(Name = "Total Price")]
    public decimal TotalPrice => (MaterialPrice + LaborPrice + CustomChargesTotal) * JobDiscountFactor;
    /// <summary>
    /// Compares the discounted price against estimated cost, so a job discount lowers profit one
    /// for one.
    /// </summary>
    [Display(Name = "Estimated Profit")]
    public decimal EstimatedProfit => TotalPrice - EstimatedTotal;
    /// <summary>
    /// Returns 0 instead of dividing by zero when there is no positive price. Example: price 900,
    /// profit 225 gives 25.
    /// </summary>
    [Display(Name = "Estimated Margin")]
    public decimal EstimatedMargin => TotalPrice > 0 ? (EstimatedProfit / TotalPrice) * 100 : 0;

    [Display(Name = "Actual Profit")]
    public decimal ActualProfit => TotalPrice - ActualTotal;
    [Display(Name = "Actual Margin")]
    public decimal ActualMargin => TotalPrice > 0 ? (ActualProfit / TotalPrice) * 100 : 0;

    // Multiple Options Support
    public JobEstimatePreInspection? PreInspection { get; set; }
    [Display(Name = "Has Multiple Options")]
    public bool HasMultipleOptions { get; set; } = false;

    [Display(Name = "Selected Option")]
    public int? SelectedOptionId { get; set; }

    /// <summary>
    /// SyncId of the selected estimate option for cross-database sync.
    /// </summary>
    public Guid? SelectedOptionSyncId { get; set; }

    public JobEstimateOption? SelectedOption { get; set; }

    // Line Items
    public ICollection<JobItem> Items { get; set; } = [];
    public ICollection<LaborItem> LaborItems { get; set; } = [];
    public ICollection<CustomCharge> CustomCharges { get; set; } = [];
    public ICollection<JobEstimateOption> EstimateOptions { get; set; } = [];
    public ICollection<JobUpdate> Updates { get; set; } = [];
    public ICollection<Invoice> Invoices { get; set; } = [];
    public ICollection<LocationTransferLog> Transfers { get; set; } = [];
    public ICollection<JobAssignment> Assignments { get; set; } = [];
    public ICollection<JobTag> JobTags { get; set; } = [];

    // Job Site Location
    [Display(Name = "Job Site Location")]
    public int? JobSiteLocationId { get; set; }

    /// <summary>
    /// SyncId of the job site location for cross-database sync.
    /// </summary>
    public Guid? JobSiteLocationSyncId { get; set; }

    public virtual Location? JobSiteLocation { get; set; }

    // Payment link
    [StringLength(200)]
    public string? PaymentLinkId { get; set; }

    [StringLength(500)]
    public string? PaymentLinkUrl { get; set; }

    [Display(Name = "Payment Link Created")]
    public DateTime? PaymentLinkCreatedAt { get; set; }

    [Display(Name = "Payment Status")]
    [StringLength(50)]
    public string PaymentStatus { get; set; } = "Unpaid";

    [Display(Name = "Invoice Emailed At")]
    public DateTime? EmailedAt { get; set; }

    [Display(Name = "Invoice Emailed To")]
    [EmailAddress]
    [StringLength(200)]
    public string? EmailedTo { get; set; }

    // Multi-tenancy
    [Required]
    public int OrganizationId { get; set; }
    public Organization Organization { get; set; } = null!;

    // Audit fields
    public string? CreatedBy { get; set; }  // UserId who created
    /// <summary>
    /// Audit user ids are stored as plain strings with no foreign key on this entity.
    /// </summary>
    public DateTime? ModifiedDate { get; set; }
    public string? ModifiedBy { get; set; }  // UserId who last modified

    // Optimistic Concurrency Control
    [System.ComponentModel.DataAnnotations.Timestamp]
    public byte[]? RowVersion { get; set; }

    // Sync
    public Guid SyncId { get; set; }

    /// <summary>Remote database UTC timestamp from last successful push or pull.
    /// Null means never successfully synced — all other orgs will pull this record.</summary>
    public DateTime? LastSyncedUtc { get; set; }

    /// <summary>Monotonic counter incremented on every save (EF Core interceptor).
    /// On push the remote org accepts only if this value is strictly greater than what it holds,
    /// preventing older records from overwriting newer ones.</summary>
    public int SyncVersion { get; set; }

    /// <summary>
    /// Checked by the sync push to pick up locally changed rows.
    /// </summary>
    public bool IsPendingSync { get; set; }
}
