/*
 * A billing charge added by hand to a job: a name, a price that must be above zero, percent and
 * fixed-amount discounts, a cost and a sort position. It also holds audit stamps, a soft-delete
 * flag and ISyncable sync metadata.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Flex.Models;

namespace Flex.Models;

/// <summary>
/// Represents a custom charge added to a job for billing purposes
/// </summary>
public class CustomCharge : ISyncable
{
    public int Id { get; set; }

    [Required]
    public int JobId { get; set; }
    public Guid? JobSyncId { get; set; }
    public Job Job { get; set; }

    [Required]
    [Display(Name = "Charge Name")]
    [StringLength(200)]
    public string Name { get; set; }

    [Display(Name = "Description")]
    [StringLength(500)]
    public string? Description { get; set; }

    [Required]
    [Display(Name = "Price")]
    [Range(0.01, double.MaxValue, ErrorMessage = "Price must be greater than zero")]
    public decimal Price { get; set; }

    [Display(Name = "Discount")]
    [Range(0, 100, ErrorMessage = "Discount must be between 0 and 100")]
    public decimal DiscountPercent { get; set; } = 0;

    [Display(Name = "Discount Amount")]
    [Range(0, double.MaxValue, ErrorMessage = "Discount amount cannot be negative")]
    public decimal DiscountAmount { get; set; } = 0; // Fixed dollar discount

    /// <summary>
    /// The percent discount applies first, then the fixed amount is subtracted, with a floor at
    /// zero. Example: Price 200, DiscountPercent 10, DiscountAmount 30 gives 200 × 0.9 − 30 = 150,
    /// while DiscountAmount 250 gives 0. The property is read-only and is recomputed on every read.
    /// </summary>
    [Display(Name = "Effective Price")]
    public decimal EffectivePrice => Math.Max(0, (Price * (1 - (DiscountPercent / 100))) - DiscountAmount);

    [Display(Name = "Cost")]
    public decimal Cost { get; set; }

    [Display(Name = "Sort Order")]
    public int SortOrder { get; set; } = 0;

    // Audit fields
    public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
    public string? CreatedBy { get; set; }
    public DateTime? ModifiedDate { get; set; }
    public string? ModifiedBy { get; set; }
    public bool IsDeleted { get; set; } = false;

    // Sync metadata
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
