/*
 * Holds one priced alternative of a job estimate and derives all its money figures on read from
 * its own material, labor and charge lines rather than storing them. Each total is a sum over the
 * matching collection, so the figures follow whatever lines are in those collections at the time,
 * and an empty collection contributes 0. Cost and price are kept apart at every level so that
 * profit and margin come from the same lines.
 */
using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// Represents an alternative estimate option for a job
/// Allows customers to choose between different service levels (Good/Better/Best)
/// </summary>
public class JobEstimateOption : ISyncable
{
    public int Id { get; set; }

    [Required]
    public int JobId { get; set; }
    public Guid? JobSyncId { get; set; }
    public Job Job { get; set; } = null!;

    [Required]
    [Display(Name = "Option Name")]
    [StringLength(100)]
    public string Name { get; set; } = string.Empty;

    [Display(Name = "Description")]
    [StringLength(500)]
    public string? Description { get; set; }

    [Display(Name = "Display Order")]
    public int DisplayOrder { get; set; } = 0;

    [Display(Name = "Is Selected")]
    public bool IsSelected { get; set; } = false;

    [Display(Name = "Is Recommended")]
    public bool IsRecommended { get; set; } = false;

    // Material Costs (sum of Materials collection)
    [Display(Name = "Material Cost")]
    public decimal MaterialCost => Materials.Sum(m => m.TotalCost);

    [Display(Name = "Material Price")]
    public decimal MaterialPrice => Materials.Sum(m => m.TotalPrice);

    // Labor Costs (sum of LaborItems collection)
    [Display(Name = "Labor Cost")]
    public decimal LaborCost => LaborItems.Sum(l => l.EstimatedCost);

    /// <summary>
    /// Labor price sums each line's CustomerTotal while LaborCost sums EstimatedCost, so the two
    /// can differ line by line.
    /// </summary>
    [Display(Name = "Labor Price")]
    public decimal LaborPrice => LaborItems.Sum(l => l.CustomerTotal);

    // Custom Charges (sum of CustomCharges collection)
    [Display(Name = "Custom Charges Total")]
    public decimal CustomChargesTotal => CustomCharges.Sum(c => c.Price);

    [Display(Name = "Custom Charges Cost")]
    public decimal CustomChargesCost => CustomCharges.Sum(c => c.Cost);

    // Totals
    [Display(Name = "Total Cost")]
    public decimal TotalCost => MaterialCost + LaborCost + CustomChargesCost;

    /// <summary>
    /// Unlike the job's TotalPrice, no discount factor or tax is applied here; this is the plain
    /// sum of the three price totals.
    /// </summary>
    [Display(Name = "Total Price")]
    public decimal TotalPrice => MaterialPrice + LaborPrice + CustomChargesTotal;

    // Profitability
    [Display(Name = "Estimated Profit")]
    public decimal EstimatedProfit => TotalPrice - TotalCost;

    /// <summary>
    /// Margin is profit as a percentage of price: a price of 1000 and a cost of 750 give a profit
    /// of 250 and a margin of 25, while a price of 0 or less returns 0 instead of dividing.
    /// </summary>
    [Display(Name = "Estimated Margin")]
    public decimal EstimatedMargin => TotalPrice > 0 ? (EstimatedProfit / TotalPrice) * 100 : 0;

    [Display(Name = "Created Date")]
    public DateTime CreatedDate { get; set; } = DateTime.UtcNow;

    // Line Items for this option
    public ICollection<JobEstimateOptionMaterial> Materials { get; set; } = new List<JobEstimateOptionMaterial>();
    public ICollection<JobEstimateOptionLabor> LaborItems { get; set; } = new List<JobEstimateOptionLabor>();
    public ICollection<JobEstimateOptionCharge> CustomCharges { get; set; } = new List<JobEstimateOptionCharge>();
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
