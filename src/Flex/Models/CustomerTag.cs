namespace Flex.Models;

/// <summary>
/// Applies a tag to a customer. Hard-deleted; deletions are logged for sync.
/// </summary>
public class CustomerTag : ISyncable
{
    public int Id { get; set; }
    public int OrganizationId { get; set; }

    public int CustomerId { get; set; }
    public Guid? CustomerSyncId { get; set; }
    public virtual Customer Customer { get; set; } = null!;

    public int TagId { get; set; }
    public Guid? TagSyncId { get; set; }
    public virtual Tag Tag { get; set; } = null!;

    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
