namespace Flex.Models;

/// <summary>
/// A location a sales order may be picked from; a lower Priority is tried first.
/// </summary>
public class SalesOrderSourceLocation : ISyncable
{
    public int Id { get; set; }

    public int SalesOrderId { get; set; }
    public virtual SalesOrder SalesOrder { get; set; } = null!;

    public int LocationId { get; set; }
    public virtual Location Location { get; set; } = null!;

    public int Priority { get; set; }

    // ISyncable implementation
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
