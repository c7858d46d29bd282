/*
 * Describes a named hourly labor rate for an organization, with an optional member rate, an
 * optional employee cost and an overhead factor. TotalEmployeeCost loads the employee cost by the
 * factor. ProfitMargin and GrossProfit compare the hourly rate against that loaded cost, and the
 * margin itself is computed by LaborRateMath.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models;

public class LaborRate : ISyncable
{
    public int Id { get; set; }
    
    [Required]
    [Display(Name = "Rate Name")]
    [StringLength(100)]
    public string Name { get; set; } = null!;
    
    [Display(Name = "Description")]
    [StringLength(500)]
    public string? Description { get; set; }
    
    [Display(Name = "Hourly Rate")]
    [Range(0, 9999.99, ErrorMessage = "Rate must be between $0.00 and $9,999.99")]
    [DataType(DataType.Currency)]
    public decimal HourlyRate { get; set; }

    [Display(Name = "Member Rate")]
    [Range(0, 9999.99, ErrorMessage = "Member rate must be between $0.00 and $9,999.99")]
    [DataType(DataType.Currency)]
    public decimal? MemberRate { get; set; }

    [Display(Name = "Rate Type")]
    public LaborRateType RateType { get; set; } = LaborRateType.Flat;

    /// <summary>
    /// Nullable, and when set the validation range starts at 0.01, so a zero cost cannot pass
    /// validation.
    /// </summary>
    [Display(Name = "Employee Cost")]
    [Range(0.01, 9999.99, ErrorMessage = "Cost must be between $0.01 and $9,999.99")]
    [DataType(DataType.Currency)]
    public decimal? EmployeeCost { get; set; }

    [Display(Name = "Overhead Factor")]
    [Range(1.0, 5.0, ErrorMessage = "Overhead factor must be between 1.0 and 5.0")]
    public decimal OverheadFactor { get; set; } = 1.0m;

    /// <summary>
    /// Zero when no employee cost is set; a factor of zero or below counts as 1, though the Range
    /// check would reject such a factor. Example: 40.00 × 1.25 = 50.00.
    /// </summary>
    [Display(Name = "Total Employee Cost")]
    public decimal TotalEmployeeCost => EmployeeCost.HasValue
        ? EmployeeCost.Value * (OverheadFactor > 0 ? OverheadFactor : 1)
        : 0;

    /// <summary>
    /// Null when EmployeeCost is missing or not positive, or when HourlyRate is not positive.
    /// Example: a rate of 100.00 and a loaded cost of 50.00 give (100 − 50) / 100 × 100 = 50.
    /// </summary>
    [Display(Name = "Profit Margin")]
    public decimal? ProfitMargin => LaborRateMath.ProfitMarginPercent(
        HourlyRate, TotalEmployeeCost, EmployeeCost.HasValue && EmployeeCost.Value > 0);

    /// <summary>
    /// Not guarded like ProfitMargin: with no employee cost it equals the full hourly rate, e.g.
    /// 100.00.
    /// </summary>
    [Display(Name = "Gross Profit")]
    public decimal GrossProfit => HourlyRate - TotalEmployeeCost;
    
    [Display(Name = "Is Active")]
    public bool IsActive { get; set; } = true;
    
    [Required]
    public int OrganizationId { get; set; }
    public Organization Organization { get; set; } = null!;
    public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
    public string? CreatedBy { get; set; }
    public DateTime? ModifiedDate { get; set; }
    public string? ModifiedBy { get; set; }
    
    // ISyncable implementation
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; } = 0;
    public bool IsPendingSync { get; set; } = false;
    
    // Navigation property
    public ICollection<TaskTemplate> TaskTemplates { get; set; } = new List<TaskTemplate>();
}

/// <summary>
/// Pure profit-margin math for a labor rate.
/// </summary>
public static class LaborRateMath
{
    /// <summary>
    /// Profit margin % = ((Rate - TotalCost) / Rate) × 100. Null when it can't be
    /// computed: no employee cost set, or a zero/negative rate (guards against /0).
    /// </summary>
    public static decimal? ProfitMarginPercent(decimal rate, decimal totalCost, bool hasCost = true) =>
        hasCost && rate > 0 ? (rate - totalCost) / rate * 100 : (decimal?)null;
}
