/*
 * Describes one labor line of an estimate option and derives its cost, customer price, profit and
 * margin from the estimated hours and two rates instead of storing totals. The parent option and
 * optional labor rate are each referenced by numeric id and by sync Guid, and the last four
 * members hold ISyncable state.
 */
using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// Labor line item for an option within a multi-option job estimate
/// </summary>
public class JobEstimateOptionLabor : ISyncable
{
    public int Id { get; set; }

    [Required]
    public int EstimateOptionId { get; set; }
    public Guid? EstimateOptionSyncId { get; set; }
    public JobEstimateOption EstimateOption { get; set; } = null!;

    [Display(Name = "Labor Rate")]
    public int? LaborRateId { get; set; }
    public Guid? LaborRateSyncId { get; set; }
    public LaborRate? LaborRate { get; set; }

    [Required]
    [Display(Name = "Description")]
    [StringLength(200)]
    public string Description { get; set; } = string.Empty;

    [Required]
    [Display(Name = "Estimated Hours")]
    [Range(0.01, 999.99, ErrorMessage = "Hours must be between 0.01 and 999.99")]
    public decimal EstimatedHours { get; set; }

    [Display(Name = "Employee Cost Rate")]
    [DataType(DataType.Currency)]
    public decimal EmployeeCostRate { get; set; }

    [Required]
    [Display(Name = "Customer Rate")]
    [DataType(DataType.Currency)]
    public decimal CustomerRate { get; set; }

    public bool IsMemberPrice { get; set; }

    [Display(Name = "Overhead Factor")]
    public decimal OverheadFactor { get; set; } = 1m;

    /// <summary>
    /// An overhead factor of zero or below is treated as 1, so the cost rate never drops to zero or
    /// turns negative; a rate of 40 with factor 1.25 gives 50.
    /// </summary>
    [Display(Name = "Total Employee Cost Rate")]
    public decimal TotalEmployeeCostRate => EmployeeCostRate * (OverheadFactor > 0 ? OverheadFactor : 1m);

    [Display(Name = "Estimated Cost")]
    public decimal EstimatedCost => EstimatedHours * TotalEmployeeCostRate;

    [Display(Name = "Customer Total")]
    public decimal CustomerTotal => EstimatedHours * CustomerRate;

    [Display(Name = "Estimated Profit")]
    public decimal EstimatedProfit => CustomerTotal - EstimatedCost;

    /// <summary>
    /// Returns 0 instead of dividing by zero when the customer total is not positive. Example: 2
    /// hours at customer rate 100 and cost rate 50 with factor 1.2 gives cost 120, total 200,
    /// profit 80 and margin 40.
    /// </summary>
    [Display(Name = "Estimated Margin")]
    public decimal EstimatedMargin => CustomerTotal > 0 ? (EstimatedProfit / CustomerTotal) * 100 : 0;

    [Display(Name = "Notes")]
    [StringLength(500)]
    public string? Notes { get; set; }

    [Display(Name = "Display Order")]
    public int DisplayOrder { get; set; } = 0;
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
