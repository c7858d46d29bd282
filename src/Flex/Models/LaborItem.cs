/*
 * Describes one labor line on a job, with optional task template, labor rate and technician links.
 * It derives customer totals, costs, profit and margin from stored hours, rates and discounts.
 * Estimated figures use EstimatedHours and actual figures use ActualHours. Customer amounts on
 * both sides pass through the same ApplyDiscount step, and costs on both sides go through
 * TotalEmployeeCost.
 */
using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

public class LaborItem : ISyncable
{
    public int Id { get; set; }
    
    [Required]
    public int JobId { get; set; }

    // ISyncable: parent reference by SyncId for cross-instance sync
    public Guid? JobSyncId { get; set; }

    public Job Job { get; set; } = null!;
    
    [Required]
    [Display(Name = "Description")]
    [StringLength(200)]
    public string Description { get; set; } = null!;
    
    [Display(Name = "Task Template")]
    public int? TaskTemplateId { get; set; }

    // ISyncable: task template reference by SyncId
    public Guid? TaskTemplateSyncId { get; set; }

    public TaskTemplate? TaskTemplate { get; set; }
    
    [Display(Name = "Labor Rate")]
    public int? LaborRateId { get; set; }

    // ISyncable: labor rate reference by SyncId
    public Guid? LaborRateSyncId { get; set; }

    public LaborRate? LaborRate { get; set; }

    [Required]
    [Display(Name = "Estimated Hours")]
    [Range(0.01, 999.99, ErrorMessage = "Hours must be between 0.01 and 999.99")]
    public decimal EstimatedHours { get; set; }

    [Display(Name = "Actual Hours")]
    [Range(0, 999.9, ErrorMessage = "Hours must be between 0 and 999.9")]
    public decimal ActualHours { get; set; }

    [Required]
    [Display(Name = "Customer Rate")]
    [DataType(DataType.Currency)]
    public decimal CustomerRate { get; set; }

    public bool IsMemberPrice { get; set; }

    /// <summary>
    /// When set, this value replaces hours × rate in both CustomerTotal and ActualCustomerTotal, so
    /// the two totals become equal and ActualHours no longer changes the customer side.
    /// </summary>
    [Display(Name = "Customer Price Override")]
    [DataType(DataType.Currency)]
    public decimal? CustomerPriceOverride { get; set; }  // If set, overrides customer rate calculation

    // Per-line discount
    [Display(Name = "Discount")]
    [Range(0, 100, ErrorMessage = "Discount must be between 0 and 100")]
    public decimal DiscountPercent { get; set; }

    [Display(Name = "Discount Amount")]
    [Range(0, double.MaxValue, ErrorMessage = "Discount amount cannot be negative")]
    public decimal DiscountAmount { get; set; }

    [Display(Name = "Customer Total")]
    public decimal CustomerTotal => ApplyDiscount(CustomerPriceOverride ?? (EstimatedHours * CustomerRate));

    [Display(Name = "Actual Customer Total")]
    public decimal ActualCustomerTotal => ApplyDiscount(CustomerPriceOverride ?? (ActualHours * CustomerRate));

    /// <summary>
    /// The percent discount is applied first, then the flat amount, and the result is clamped at
    /// zero. Example: 2 h × 80.00 = 160.00, less 25% = 120.00, less 20.00 = 100.00; with an
    /// override of 150.00 it is 150 × 0.75 − 20 = 92.50.
    /// </summary>
    private decimal ApplyDiscount(decimal baseTotal) =>
        Math.Max(0m, baseTotal * (1 - DiscountPercent / 100m) - DiscountAmount);

    [Display(Name = "Employee Cost")]
    [DataType(DataType.Currency)]
    public decimal EmployeeCost { get; set; }

    // Overhead factor applied to employee cost
    [Display(Name = "Overhead Factor")]
    public decimal OverheadFactor { get; set; } = 1.0m;

    /// <summary>
    /// A zero or negative factor counts as 1. Example: a cost of 30.00 at factor 1.5 gives 45.00,
    /// and at factor 0 gives 30.00.
    /// </summary>
    [Display(Name = "Total Employee Cost")]
    public decimal TotalEmployeeCost => EmployeeCost * (OverheadFactor > 0 ? OverheadFactor : 1);

    /// <summary>
    /// Hours times loaded cost, e.g. 2 h × 45.00 = 90.00.
    /// </summary>
    [Display(Name = "Estimated Cost")]
    public decimal EstimatedCost => EstimatedHours * TotalEmployeeCost;

    [Display(Name = "Actual Cost")]
    public decimal ActualCost => ActualHours * TotalEmployeeCost;

    [Display(Name = "Estimated Profit")]
    public decimal EstimatedProfit => CustomerTotal - EstimatedCost;

    /// <summary>
    /// Profit as a percent of the discounted customer total, returning 0 when that total is 0 to
    /// avoid dividing by zero. Example: a total of 100.00 and a cost of 90.00 give a profit of
    /// 10.00 and a margin of 10.
    /// </summary>
    [Display(Name = "Estimated Margin")]
    public decimal EstimatedMargin => CustomerTotal > 0
        ? (EstimatedProfit / CustomerTotal) * 100
        : 0;

    [Display(Name = "Actual Profit")]
    public decimal ActualProfit => ActualCustomerTotal - ActualCost;

    [Display(Name = "Actual Margin")]
    public decimal ActualMargin => ActualCustomerTotal > 0
        ? (ActualProfit / ActualCustomerTotal) * 100
        : 0;

    [Display(Name = "Technician")]
    public string? TechnicianId { get; set; }
    public ApplicationUser? Technician { get; set; }
    
    [Display(Name = "Work Date")]
    public DateTime? WorkDate { get; set; }
    
    [Display(Name = "Notes")]
    public string? Notes { get; set; }
    
    [Display(Name = "Status")]
    public LaborItemStatus Status { get; set; }
    
    public bool IsDeleted { get; set; } = false;

    // ISyncable implementation
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; } = 0;
    public bool IsPendingSync { get; set; } = false;
}
