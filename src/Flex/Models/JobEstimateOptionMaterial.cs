/*
 * Describes one material line of an estimate option; its cost and price are computed from quantity
 * and unit values rather than stored. The option and optional item template are referenced by both
 * numeric id and sync Guid, and the last four members hold ISyncable state.
 */
using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// Material/product line item for an option within a multi-option job estimate
/// </summary>
public class JobEstimateOptionMaterial : ISyncable
{
    public int Id { get; set; }

    [Required]
    public int EstimateOptionId { get; set; }
    public Guid? EstimateOptionSyncId { get; set; }
    public JobEstimateOption EstimateOption { get; set; } = null!;

    [Display(Name = "Item Template")]
    public int? ItemTemplateId { get; set; }
    public Guid? ItemTemplateSyncId { get; set; }
    public ItemTemplate? ItemTemplate { get; set; }

    [Required]
    [Display(Name = "Description")]
    [StringLength(200)]
    public string Description { get; set; } = string.Empty;

    [Required]
    [Display(Name = "Quantity")]
    [Range(1, int.MaxValue, ErrorMessage = "Quantity must be at least 1")]
    public int Quantity { get; set; } = 1;

    [Display(Name = "Unit Cost")]
    [DataType(DataType.Currency)]
    public decimal UnitCost { get; set; }

    [Display(Name = "Unit Price")]
    [DataType(DataType.Currency)]
    public decimal UnitPrice { get; set; }

    [Display(Name = "Discount %")]
    [Range(0, 100, ErrorMessage = "Discount must be between 0 and 100")]
    public decimal DiscountPercent { get; set; } = 0;

    public bool IsMemberPrice { get; set; }

    /// <summary>
    /// Cost ignores DiscountPercent, so a line discount narrows margin without lowering cost; 3
    /// units at 120 cost 360.
    /// </summary>
    [Display(Name = "Total Cost")]
    public decimal TotalCost => Quantity * UnitCost;

    /// <summary>
    /// The percent is divided by 100 before scaling, so 10 means 10%; 3 units at 200 with 10
    /// percent off gives 600 × 0.9 = 540.
    /// </summary>
    [Display(Name = "Total Price")]
    public decimal TotalPrice => Quantity * UnitPrice * (1 - (DiscountPercent / 100));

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
