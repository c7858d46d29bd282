using System;
using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// Calculation for price tier adjustment. Computes a dollar amount added to the
/// invoice subtotal (before discount) when the user orders qualifying items from
/// the group. Formula variables: qty, prim (primary/highest qty item), sec,
/// each (subsequent items), priceEach (avg price), taxRate.
/// </summary>
public class PriceTierGroupCalculation : ISyncable
{
    /// <summary>
    /// One adjustment rule for a group. It applies only when the total group quantity reaches
    /// MinQuantity.
    /// </summary>
    public int Id { get; set; }

    public int PriceTierGroupId { get; set; }
    public Guid? PriceTierGroupSyncId { get; set; }  // Sync identifier for FK
    public virtual PriceTierGroup PriceTierGroup { get; set; } = null!;

    /// <summary>
    /// Minimum total quantity across all qualifying items before the adjustment applies.
    /// E.g., 2 = adjustment kicks in when user orders 2+ items from the group.
    /// </summary>
    [Range(2, int.MaxValue)]
    public int MinQuantity { get; set; }

    /// <summary>
    /// Expression evaluated by ExpressionService. Available variables:
    /// qty (total qty of group items), prim (qty of highest-qty item),
    /// sec (qty of 2nd highest), each (qty of non-primary items),
    /// priceEach (average unit price of group items), taxRate.
    /// Example: prim * priceEach * 0.2 + (each * priceEach * -0.1) + (sec * priceEach * 0.1)
    /// </summary>
    [Required]
    [StringLength(300)]
    public string Formula { get; set; } = null!;

    /// <summary>
    /// Soft delete, so the deletion propagates through sync like any other change.
    /// </summary>
    public bool IsDeleted { get; set; }

    // ISyncable implementation
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
