namespace Flex.Models;

/// <summary>
/// Applies a tag to a job. Hard-deleted; deletions are logged for sync.
/// </summary>
public class JobTag : ISyncable
{
    public int Id { get; set; }
    public int OrganizationId { get; set; }

    public int JobId { get; set; }
    public Guid? JobSyncId { get; set; }
    public virtual Job Job { get; set; } = null!;

    public int TagId { get; set; }
    public Guid? TagSyncId { get; set; }
    public virtual Tag Tag { get; set; } = null!;

    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
