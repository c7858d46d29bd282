/*
 * Models one labor line on a job. It holds planned and actual hours, the customer rate, an
 * optional fixed customer price, discounts, and an employee cost with overhead. Every total, cost,
 * profit and margin is a computed property, derived from the stored values on each read. Estimated
 * figures use EstimatedHours and actual figures use ActualHours. Both customer totals share one
 * discount routine, and both cost figures share one overhead-adjusted cost.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models;

/// <summary>
/// Represents labor for a job with customer pricing and employee cost tracking.
/// Similar to Estimate pattern but for job-level labor charges.
/// </summary>
public class LaborItem: ISyncable
{
    public int Id { get; set; }

    [Required]
    public int JobId { get; set; }
    public Guid? JobSyncId { get; set; }
    public Job Job { get; set; }

    [Required]
    [Display(Name = "Description")]
    [StringLength(200)]
    public string Description { get; set; }

    [Display(Name = "Task Template")]
    public int? TaskTemplateId { get; set; }
    public Guid? TaskTemplateSyncId { get; set; }
    public TaskTemplate TaskTemplate { get; set; }

    [Display(Name = "Labor Rate")]
    public int? LaborRateId { get; set; }
    public Guid? LaborRateSyncId { get; set; }
    public LaborRate LaborRate { get; set; }

    // === Estimated/Planned Values ===
    [Required]
    [Display(Name = "Estimated Hours")]
    [Range(0.01, 999.99, ErrorMessage = "Hours must be between 0.01 and 999.99")]
    public decimal EstimatedHours { get; set; }

    [Display(Name = "Actual Hours")]
    [Range(0, 999.9, ErrorMessage = "Hours must be between 0 and 999.9")]
    public decimal ActualHours { get; set; } = 0;

    [Required]
    [Display(Name = "Customer Rate")]
    [DataType(DataType.Currency)]
    public decimal CustomerRate { get; set; }

    [Display(Name = "Customer Price Override")]
    [DataType(DataType.Currency)]
    public decimal? CustomerPriceOverride { get; set; }

    [Display(Name = "Discount")]
    [Range(0, 100, ErrorMessage = "Discount must be between 0 and 100")]
    public decimal DiscountPercent { get; set; } = 0;

    [Display(Name = "Discount Amount")]
    [Range(0, double.MaxValue, ErrorMessage = "Discount amount cannot be negative")]
    public decimal DiscountAmount { get; set; } = 0;

    /// <summary>
    /// When CustomerPriceOverride is set, it replaces hours times rate entirely. Example: 2.5 hours
    /// at 80 is 200, 10% off gives 180, and a discount amount of 20 leaves 160.
    /// </summary>
    [Display(Name = "Customer Total")]
    public decimal CustomerTotal =>
        ApplyDiscount(CustomerPriceOverride ?? (EstimatedHours * CustomerRate));

    /// <summary>
    /// The override takes precedence here too, so a set override makes this equal to CustomerTotal
    /// whatever ActualHours holds.
    /// </summary>
    [Display(Name = "Actual Customer Total")]
    public decimal ActualCustomerTotal =>
        ApplyDiscount(CustomerPriceOverride ?? (ActualHours * CustomerRate));

    /// <summary>
    /// Applies the percentage first and then the flat amount, floored at zero, so a large discount
    /// cannot produce a negative total.
    /// </summary>
    private decimal ApplyDiscount(decimal baseTotal)
        => Math.Max(0m, baseTotal * (1m - DiscountPercent / 100m) - DiscountAmount);

    [Display(Name = "Employee Cost")]
    [DataType(DataType.Currency)]
    public decimal EmployeeCost { get; set; }

    [Display(Name = "Employee Note")]
    [StringLength(2000)]
    public string? EmployeeNote { get; set; }

    /// <summary>
    /// Overhead factor applied to employee cost for true labor cost.
    /// E.g., 1.35 means 35% overhead. Default 1.0 = no overhead.
    /// </summary>
    [Display(Name = "Overhead Factor")]
    public decimal OverheadFactor { get; set; } = 1.0m;

    /// <summary>
    /// A factor of zero or below falls back to 1.0, so the factor can never zero out or negate the
    /// cost. Example: 30 × 1.35 gives 40.5. The estimated and actual costs multiply this by hours,
    /// so EmployeeCost works as a per-hour figure.
    /// </summary>
    [Display(Name = "Total Employee Cost")]
    public decimal TotalEmployeeCost => EmployeeCost * (OverheadFactor > 0 ? OverheadFactor : 1.0m);

    [Display(Name = "Estimated Cost")]
    public decimal EstimatedCost => EstimatedHours * TotalEmployeeCost;

    [Display(Name = "Actual Cost")]
    public decimal ActualCost => ActualHours * TotalEmployeeCost;

    [Display(Name = "Estimated Profit")]
    public decimal EstimatedProfit => CustomerTotal - EstimatedCost;

    /// <summary>
    /// Returns 0 when the customer total is not positive, which avoids dividing by zero. Continuing
    /// the example, 160 − 2.5 × 40.5 = 58.75 profit, a margin of about 36.7%.
    /// </summary>
    [Display(Name = "Estimated Margin")]
    public decimal EstimatedMargin =>
        CustomerTotal > 0 ? (EstimatedProfit / CustomerTotal) * 100 : 0;

    [Display(Name = "Actual Profit")]
    public decimal ActualProfit => ActualCustomerTotal - ActualCost;

    /// <summary>
    /// Uses the same guard as the estimated margin, applied to the actual figures.
    /// </summary>
    [Display(Name = "Actual Margin")]
    public decimal ActualMargin =>
        ActualCustomerTotal > 0 ? (ActualProfit / ActualCustomerTotal) * 100 : 0;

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
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
