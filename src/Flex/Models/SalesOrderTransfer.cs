using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// Links a sales order to a location transfer that fulfils it; TransferType holds a
/// SalesOrderTransferType constant.
/// </summary>
public class SalesOrderTransfer : ISyncable
{
    public int Id { get; set; }

    public int SalesOrderId { get; set; }
    public virtual SalesOrder SalesOrder { get; set; } = null!;

    public int TransferId { get; set; }
    public virtual LocationTransferLog Transfer { get; set; } = null!;

    [StringLength(50)]
    public string TransferType { get; set; } = SalesOrderTransferType.Shipment;

    /// <summary>
    /// The transfer was marked shipped without a tracking number.
    /// </summary>
    public bool ShippedWithoutTracking { get; set; }

    public string? Notes { get; set; }

    // ISyncable implementation
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
