using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// An entry in a sales order's activity history: notes, status changes, payments and returns.
/// </summary>
public class SalesOrderUpdate : ISyncable
{
    public int Id { get; set; }

    public int SalesOrderId { get; set; }
    public virtual SalesOrder SalesOrder { get; set; } = null!;

    public SalesOrderUpdateType UpdateType { get; set; } = SalesOrderUpdateType.GeneralNote;

    [Required]
    public string Description { get; set; } = string.Empty;

    [StringLength(50)]
    public string? OldStatus { get; set; }

    [StringLength(50)]
    public string? NewStatus { get; set; }

    /// <summary>
    /// Internal entries are for staff only.
    /// </summary>
    public bool IsInternal { get; set; }

    public DateTime CreatedDate { get; set; }

    [StringLength(256)]
    public string? CreatedBy { get; set; }

    [StringLength(256)]
    public string? CreatedByName { get; set; }

    // ISyncable implementation
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
