using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models;

/// <summary>
/// Audit record for each user's dismissal of a broadcast notification.
/// Only used for broadcast notifications (UserId == null).
/// </summary>
public class NotificationDismissal : ISyncable
    {
    public int Id { get; set; }

    [Required]
    public int NotificationId { get; set; }
    /// <summary>
    /// Int and Guid links; the Guid resolves the parent during sync before ids match.
    /// </summary>
    public Guid? NotificationSyncId { get; set; }
    public virtual Notification? Notification { get; set; }

    /// <summary>
    /// Nullable here, though each row is meant to record one user's dismissal.
    /// </summary>
    public string? UserId { get; set; }
    public Guid? UserSyncId { get; set; }
    public virtual ApplicationUser? User { get; set; }

    /// <summary>
    /// One row per dismissal action, so the same user may appear more than once.
    /// </summary>
    public DateTime DismissedDate { get; set; }

    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
