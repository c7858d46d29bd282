/*
 * Describes one material line on a job: an item template requested in some quantity, optionally
 * tied to a specific actual item, with cost, price, discounts, status and reserved and used dates.
 * Each reference carries an integer key, a nullable Guid sync key and a navigation property.
 * TotalCost and TotalPrice are computed on every read from the stored quantity, unit figures and
 * discounts, so they always match those fields.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models;

public class JobItem : ISyncable
{
    public int Id { get; set; }

    [Required]
    public int JobId { get; set; }
    public Guid? JobSyncId { get; set; }
    public Job Job { get; set; }

    [Required]
    [Display(Name = "Item Template")]
    public int ItemTemplateId { get; set; }
    public Guid? ItemTemplateSyncId { get; set; }
    public ItemTemplate ItemTemplate { get; set; }

    [Display(Name = "Actual Item")]
    public int? ActualItemId { get; set; }
    public Guid? ActualItemSyncId { get; set; }
    public Item ActualItem { get; set; }

    public string PreferredSourceLocationIds { get; set; }
    public string PreferredSourceLocationSyncIds { get; set; }
    public string PreferredItemIds { get; set; }
    public string PreferredItemSyncIds { get; set; }

    [Required]
    [Display(Name = "Quantity")]
    [Range(1, int.MaxValue, ErrorMessage = "Quantity must be at least 1")]
    public int Quantity { get; set; } = 1;

    [Display(Name = "Delivered Quantity")]
    [Range(0, int.MaxValue, ErrorMessage = "Delivered quantity cannot be negative")]
    public int DeliveredQuantity { get; set; }

    [Display(Name = "Unit Cost")]
    [DataType(DataType.Currency)]
    public decimal UnitCost { get; set; }

    [Display(Name = "Unit Price")]
    [DataType(DataType.Currency)]
    public decimal UnitPrice { get; set; }

    [Display(Name = "Discount")]
    [Range(0, 100, ErrorMessage = "Discount must be between 0 and 100")]
    public decimal DiscountPercent { get; set; } = 0;

    [Display(Name = "Discount Amount")]
    [Range(0, double.MaxValue, ErrorMessage = "Discount amount cannot be negative")]
    public decimal DiscountAmount { get; set; } = 0;

    public bool IsPriceOverridden { get; set; }

    [Display(Name = "Total Cost")]
    public decimal TotalCost => Quantity * UnitCost;

    [Display(Name = "Total Price")]
    public decimal TotalPrice => Math.Max(0m, (Quantity * UnitPrice * (1m - DiscountPercent / 100m)) - DiscountAmount);

    [Display(Name = "Status")]
    public JobItemStatus Status { get; set; }

    [Display(Name = "Notes")]
    [StringLength(500)]
    public string Notes { get; set; }

    [Display(Name = "Reserved Date")]
    public DateTime? ReservedDate { get; set; }

    [Display(Name = "Used Date")]
    public DateTime? UsedDate { get; set; }

    public bool IsDeleted { get; set; } = false;
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
