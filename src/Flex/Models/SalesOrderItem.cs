using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models;

/// <summary>
/// One line of a sales order: a quantity of an item template (or of one specific item), with the
/// quantities picked and shipped against it. Lines are soft-deleted.
/// </summary>
public class SalesOrderItem : ISyncable
{
    public int Id { get; set; }

    public int SalesOrderId { get; set; }
    public virtual SalesOrder SalesOrder { get; set; } = null!;

    public int? ItemTemplateId { get; set; }
    public virtual ItemTemplate? ItemTemplate { get; set; }

    /// <summary>
    /// Set when the line orders one specific item rather than any unit of the template.
    /// </summary>
    public int? ItemId { get; set; }
    public virtual Item? Item { get; set; }

    [StringLength(500)]
    public string? Description { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal QuantityOrdered { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal QuantityPicked { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal QuantityShipped { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal UnitCost { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal UnitPrice { get; set; }

    [Column(TypeName = "decimal(5,2)")]
    public decimal DiscountPercent { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal DiscountAmount { get; set; }

    [Column(TypeName = "decimal(18,2)")]
    public decimal LineTotal { get; set; }

    public string? Notes { get; set; }

    /// <summary>
    /// JSON arrays of the preferred source locations and specific items, with their SyncId mirrors.
    /// </summary>
    public string? PreferredSourceLocationIds { get; set; }
    public string? PreferredSourceLocationSyncIds { get; set; }
    public string? PreferredItemIds { get; set; }
    public string? PreferredItemSyncIds { get; set; }


    /// <summary>Transfer lines picked for this order line.</summary>
    public virtual ICollection<LocationTransferItem> LocationTransferItems { get; set; } = new List<LocationTransferItem>();
    public bool IsDeleted { get; set; } = false;

    // ISyncable implementation
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
