/*
 * Shapes job finance data for a custom charges panel and an estimate options panel.
 * EstimateOptionsViewModel holds EstimateOptionDetailViewModel entries, each with cost, price,
 * profit and margin figures beside its material, labor and charge lines. None of these figures are
 * computed here, so whoever builds the model must fill them consistently. SelectedOptionId and
 * each option's IsSelected are set independently of each other.
 */
using System.ComponentModel.DataAnnotations;
using Flex.Models;

namespace Flex.ViewModels.Jobs.Details;

/// <summary>
/// View model for the Custom Charges panel.
/// </summary>
public class CustomChargesViewModel
{
    public int JobId { get; set; }
    public List<CustomCharge> CustomCharges { get; set; } = new();
    /// <summary>
    /// Stored, not summed from CustomCharges, so it keeps whatever value the builder set even if
    /// the list changes.
    /// </summary>
    public decimal TotalCharges { get; set; }
    /// <summary>
    /// A set, so duplicate ids collapse to one and membership tests take constant time.
    /// </summary>
    public HashSet<int> BilledLineIds { get; set; } = new(); // Line IDs that have been invoiced
    public bool CanEditCharges { get; set; }
}

/// <summary>
/// Simplified view of an estimate option for the overview panel.
/// </summary>
public class EstimateOptionDetailViewModel
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsRecommended { get; set; }
    public bool IsSelected { get; set; }
    public int DisplayOrder { get; set; }

    public decimal MaterialCost { get; set; }
    public decimal MaterialPrice { get; set; }
    public decimal LaborCost { get; set; }
    public decimal LaborPrice { get; set; }
    public decimal CustomChargesTotal { get; set; }
    public decimal TotalCost { get; set; }
    public decimal TotalPrice { get; set; }
    /// <summary>
    /// Profit and margin are plain stored values; no relation to TotalCost and TotalPrice is
    /// enforced, and this class does not fix whether the margin is a fraction or a percent.
    /// </summary>
    public decimal EstimatedProfit { get; set; }
    public decimal EstimatedMargin { get; set; }

    public List<OptionMaterialViewModel> Materials { get; set; } = new();
    public List<OptionLaborViewModel> LaborItems { get; set; } = new();
    public List<OptionChargeViewModel> CustomCharges { get; set; } = new();
}

public class OptionMaterialViewModel
{
    public int Id { get; set; }
    public int? ItemTemplateId { get; set; }
    public string? ItemTemplateName { get; set; }
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// An int, so only whole quantities can be held.
    /// </summary>
    public int Quantity { get; set; }
    public decimal UnitCost { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal DiscountPercent { get; set; }
    public decimal TotalCost { get; set; }
    /// <summary>
    /// TotalCost and TotalPrice are not recomputed here from the unit values, Quantity and
    /// DiscountPercent.
    /// </summary>
    public decimal TotalPrice { get; set; }
    public string? Notes { get; set; }
}

/// <summary>
/// View model for the Estimate Options panel showing all options.
/// </summary>
public class EstimateOptionsViewModel
{
    public int JobId { get; set; }
    public List<EstimateOptionDetailViewModel> Options { get; set; } = new();
    /// <summary>
    /// A stored flag, not derived from Options.Count.
    /// </summary>
    public bool HasMultipleOptions { get; set; }
    public int? SelectedOptionId { get; set; }
    public bool CanManageOptions { get; set; }
    public JobStatus JobStatus { get; set; }
}
