using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// Records a hard-deleted row (by table and SyncId) so the delete can be pushed to other devices.
/// </summary>
public class SyncDeletionLog : ISyncable
{
    public int Id { get; set; }

    [Required]
    [StringLength(100)]
    public string TableName { get; set; } = string.Empty;

    public Guid DeletedEntitySyncId { get; set; }

    public DateTime DeletedAt { get; set; }

    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
