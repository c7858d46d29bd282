/*
 * Defines an organization's labor rate: the price charged per hour, an optional employee cost and
 * an overhead factor. The overhead-adjusted cost, profit margin and gross profit are computed from
 * these on each read. Rates can be marked inactive and are linked to task templates.
 */
using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// Represents a labor rate for job tasks.
/// Used to track employee costs and customer pricing for job labor.
/// </summary>
public class LaborRate: ISyncable
{
    public int Id { get; set; }

    [Required]
    [Display(Name = "Rate Name")]
    [StringLength(100)]
    public string Name { get; set; }

    [Display(Name = "Description")]
    [StringLength(500)]
    public string? Description { get; set; }

    [Display(Name = "Rate Type")]
    public LaborRateType RateType { get; set; } = LaborRateType.Flat;

    [Display(Name = "Hourly Rate")]
    [Range(0, 9999.99, ErrorMessage = "Rate must be between $0.00 and $9,999.99")]
    [DataType(DataType.Currency)]
    public decimal HourlyRate { get; set; }

    [Display(Name = "Employee Cost")]
    [Range(0.01, 9999.99, ErrorMessage = "Cost must be between $0.01 and $9,999.99")]
    [DataType(DataType.Currency)]
    public decimal? EmployeeCost { get; set; }

    /// <summary>
    /// Returns 0 when no employee cost is set. A factor of zero or below is replaced by 1.0 in this
    /// calculation.
    /// </summary>
    [Display(Name = "Total Employee Cost")]
    public decimal TotalEmployeeCost => EmployeeCost.HasValue
        ? EmployeeCost.Value * (OverheadFactor > 0 ? OverheadFactor : 1.0m)
        : 0;

    /// <summary>
    /// Overhead factor applied to employee cost for true labor cost.
    /// E.g., 1.35 means 35% overhead. Default 1.0 = no overhead.
    /// </summary>
    [Display(Name = "Overhead Factor")]
    [Range(1.0, 5.0, ErrorMessage = "Overhead factor must be between 1.0 and 5.0")]
    public decimal OverheadFactor { get; set; } = 1.0m;

    /// <summary>
    /// Gives the margin as a percentage of the hourly rate, and returns 0 unless both the cost and
    /// the rate are positive. Example: rate 60, cost 30 and factor 1.35 give a total cost of 40.5,
    /// and (60 − 40.5) / 60 × 100 = 32.5.
    /// </summary>
    [Display(Name = "Profit Margin")]
    public decimal ProfitMargin => EmployeeCost.HasValue && EmployeeCost.Value > 0 && HourlyRate > 0
        ? ((HourlyRate - TotalEmployeeCost) / HourlyRate) * 100
        : 0;

    /// <summary>
    /// Without an employee cost this equals the full hourly rate, because the total cost is then 0.
    /// </summary>
    [Display(Name = "Gross Profit")]
    public decimal GrossProfit => HourlyRate - TotalEmployeeCost;

    [Display(Name = "Is Active")]
    public bool IsActive { get; set; } = true;

    // Organization scoping
    [Required]
    public int OrganizationId { get; set; }
    public Organization Organization { get; set; }

    // Audit fields
    public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
    public string? CreatedBy { get; set; }
    public DateTime? ModifiedDate { get; set; }
    public string? ModifiedBy { get; set; }

    // Navigation properties
    public ICollection<TaskTemplate> TaskTemplates { get; set; } = new List<TaskTemplate>();
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
