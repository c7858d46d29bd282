/*
 * Holds one line of materials on a job. Each line has a required template, an optional actual
 * item, quantities, pricing and dates, and its cost and price totals are computed from the stored
 * fields rather than persisted. Each integer reference has a nullable Guid SyncId counterpart. The
 * preferred location and preferred item lists each keep a parallel SyncId string, so references
 * exist in both forms.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models;

public class JobItem : ISyncable
{
    public int Id { get; set; }
    
    [Required]
    public int JobId { get; set; }

    // ISyncable: parent reference by SyncId for cross-instance sync
    public Guid? JobSyncId { get; set; }

    /// <summary>
    /// Initialized with null! so the compiler treats it as non-null; it only holds an object once
    /// one has been assigned or loaded.
    /// </summary>
    public Job Job { get; set; } = null!;
    
    [Required]
    [Display(Name = "Item Template")]
    public int ItemTemplateId { get; set; }

    // ISyncable: item template reference by SyncId
    public Guid? ItemTemplateSyncId { get; set; }

    public ItemTemplate ItemTemplate { get; set; } = null!;
    
    [Display(Name = "Actual Item")]
    public int? ActualItemId { get; set; }

    // ISyncable: actual item reference by SyncId
    public Guid? ActualItemSyncId { get; set; }

    public Item? ActualItem { get; set; }
    
    /// <summary>
    /// Kept as one plain string rather than a relation, and the SyncIds string beside it is a
    /// separate value that nothing in this class keeps in step.
    /// </summary>
    public string? PreferredSourceLocationIds { get; set; }
    public string? PreferredSourceLocationSyncIds { get; set; } // Resolved SyncIds for sync
    
    public string? PreferredItemIds { get; set; }
    public string? PreferredItemSyncIds { get; set; } // Resolved SyncIds for sync
    
    [Required]
    [Display(Name = "Quantity")]
    [Range(1, int.MaxValue, ErrorMessage = "Quantity must be at least 1")]
    public int Quantity { get; set; } = 1;
    
    /// <summary>
    /// Validated only as non-negative; nothing here relates it to Quantity.
    /// </summary>
    [Display(Name = "Delivered Quantity")]
    [Range(0, int.MaxValue, ErrorMessage = "Delivered quantity cannot be negative")]
    public int DeliveredQuantity { get; set; } = 0;
    
    [Display(Name = "Unit Cost")]
    [DataType(DataType.Currency)]
    public decimal UnitCost { get; set; }

    [Display(Name = "Unit Price")]
    [DataType(DataType.Currency)]
    public decimal UnitPrice { get; set; }

    // Per-line discount
    [Display(Name = "Discount")]
    [Range(0, 100, ErrorMessage = "Discount must be between 0 and 100")]
    public decimal DiscountPercent { get; set; }

    [Display(Name = "Discount Amount")]
    [Range(0, double.MaxValue, ErrorMessage = "Discount amount cannot be negative")]
    public decimal DiscountAmount { get; set; }

    // True when the user manually edited the unit price.
    public bool IsPriceOverridden { get; set; }

    public bool IsMemberPrice { get; set; }

    [Display(Name = "Total Cost")]
    public decimal TotalCost => Quantity * UnitCost;

    /// <summary>
    /// The percent discount is applied first, then the flat amount, and the result is clamped at
    /// zero. Example: 3 × 10.00 = 30.00, less 10% = 27.00, less 5.00 = 22.00; with a 40.00 flat
    /// discount the result is 0, not -13.00.
    /// </summary>
    [Display(Name = "Total Price")]
    public decimal TotalPrice => Math.Max(0m, Quantity * UnitPrice * (1 - DiscountPercent / 100m) - DiscountAmount);
    
    [Display(Name = "Status")]
    public JobItemStatus Status { get; set; }
    
    [Display(Name = "Notes")]
    [StringLength(500)]
    public string? Notes { get; set; }
    
    [Display(Name = "Reserved Date")]
    public DateTime? ReservedDate { get; set; }
    
    [Display(Name = "Used Date")]
    public DateTime? UsedDate { get; set; }

    /// <summary>
    /// Soft-delete flag kept on the row instead of removing it.
    /// </summary>
    public bool IsDeleted { get; set; } = false;
    
    // ISyncable implementation
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; } = 0;
    public bool IsPendingSync { get; set; } = false;
}
