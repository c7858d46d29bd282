/*
 * Stores one custom charge line of an estimate option; the owning option sums Price into its
 * CustomChargesTotal and Cost into its CustomChargesCost.
 */
using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// Custom charge line item for an option within a multi-option job estimate
/// </summary>
public class JobEstimateOptionCharge : ISyncable
{
    public int Id { get; set; }

    [Required]
    public int EstimateOptionId { get; set; }
    public Guid? EstimateOptionSyncId { get; set; }
    public JobEstimateOption EstimateOption { get; set; } = null!;

    [Required]
    [Display(Name = "Charge Name")]
    [StringLength(200)]
    public string Name { get; set; } = string.Empty;

    [Display(Name = "Description")]
    [StringLength(500)]
    public string? Description { get; set; }

    [Required]
    [Display(Name = "Price")]
    public decimal Price { get; set; }

    /// <summary>
    /// Cost is not Required and defaults to 0, so a charge with no cost set adds its full price to
    /// the option's profit.
    /// </summary>
    [Display(Name = "Cost")]
    public decimal Cost { get; set; }

    [Display(Name = "Display Order")]
    public int DisplayOrder { get; set; } = 0;
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
