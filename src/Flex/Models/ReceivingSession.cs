/*
 * Records one receiving pass against a purchase order: when it started and, optionally, completed,
 * who received the goods, its status, which starts as InProgress, and the ReceivedItem rows logged
 * during it. Each foreign key also has a Guid sync id for cross-database sync.
 */
using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

public class ReceivingSession : ISyncable
{
    public int Id { get; set; }
    
    // Parent Reference
    public int PurchaseOrderId { get; set; }
    public Guid? PurchaseOrderSyncId { get; set; }  // Sync identifier for FK
    public virtual PurchaseOrder PurchaseOrder { get; set; } = null!;

    // Session Details
    public DateTime StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    
    /// <summary>
    /// Optional string user id, paired with a Guid sync id so the user can be matched after sync.
    /// </summary>
    public string? ReceivedById { get; set; }
    public Guid? ReceivedBySyncId { get; set; }  // Sync identifier for FK
    public virtual ApplicationUser? ReceivedBy { get; set; }

    // Received Items
    public virtual ICollection<ReceivedItem> ReceivedItems { get; set; } = new List<ReceivedItem>();

    // Status
    public ReceivingStatus Status { get; set; } = ReceivingStatus.InProgress;
    
    // Notes
    public string? Notes { get; set; }

    // Organization for queries
    public int OrganizationId { get; set; }
    public virtual Organization Organization { get; set; } = null!;

    // ISyncable implementation
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
