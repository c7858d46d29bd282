using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// Represents a user notification in the system.
/// Notifications can be organization-wide or user-specific.
/// </summary>
public class Notification : ISyncable
{
    public int Id { get; set; }
    
    /// <summary>
    /// Organization this notification belongs to.
    /// </summary>
    [Required]
    public int OrganizationId { get; set; }
    public virtual Organization Organization { get; set; }
    
    /// <summary>
    /// User this notification is specifically for (null = organization-wide notification).
    /// </summary>
    public string? UserId { get; set; }
    /// <summary>
    /// A null UserId means the notification is organization-wide. Set UserSyncId together with
    /// UserId so the target user survives sync.
    /// </summary>
    public virtual ApplicationUser? User { get; set; }
    /// <summary>Stable identity of <see cref="UserId"/> — the sync-wins pairing.</summary>
    public Guid? UserSyncId { get; set; }

    /// <summary>
    /// The notification title (brief summary).
    /// </summary>
    [Required]
    [StringLength(200)]
    public string Title { get; set; } = string.Empty;
    
    /// <summary>
    /// The full notification message.
    /// </summary>
    [StringLength(500)]
    public string? Message { get; set; }
    
    /// <summary>
    /// The type of notification (determines icon and color).
    /// </summary>
    public NotificationType Type { get; set; }
    
    /// <summary>
    /// Priority level (1 = low, 2 = normal, 3 = high).
    /// </summary>
    public int Priority { get; set; }
    
    /// <summary>
    /// Optional link URL for navigation when clicked.
    /// </summary>
    [StringLength(500)]
    public string? LinkUrl { get; set; }
    
    /// <summary>
    /// Related entity IDs for navigation.
    /// </summary>
    public int? RelatedJobId { get; set; }
    public int? RelatedTransferId { get; set; }
    public int? RelatedInvoiceId { get; set; }
    /// <summary>
    /// These are plain ids with no navigation properties. Each has a matching *SyncId below that
    /// has to change with it.
    /// </summary>
    public int? RelatedPurchaseOrderId { get; set; }
    /// <summary>Stable identity of <see cref="RelatedJobId"/> — the sync-wins pairing.</summary>
    public Guid? RelatedJobSyncId { get; set; }
    /// <summary>Stable identity of <see cref="RelatedTransferId"/> — the sync-wins pairing.</summary>
    public Guid? RelatedTransferSyncId { get; set; }
    /// <summary>Stable identity of <see cref="RelatedInvoiceId"/> — the sync-wins pairing.</summary>
    public Guid? RelatedInvoiceSyncId { get; set; }
    /// <summary>Stable identity of <see cref="RelatedPurchaseOrderId"/> — the sync-wins pairing.</summary>
    public Guid? RelatedPurchaseOrderSyncId { get; set; }
    
    /// <summary>
    /// When this notification was created.
    /// </summary>
    public DateTime CreatedDate { get; set; }
    
    /// <summary>
    /// When this notification expires (null = never).
    /// </summary>
    public DateTime? ExpiresDate { get; set; }
    
    /// <summary>
    /// When the user dismissed this notification (null = not dismissed).
    /// </summary>
    public DateTime? DismissedDate { get; set; }
    
    /// <summary>
    /// User who dismissed this notification (null = not dismissed).
    /// </summary>
    public string? DismissedByUserId { get; set; }
    
    /// <summary>
    /// IsActive checks only this single dismissal; per-user rows in Dismissals never make it false.
    /// It treats an ExpiresDate equal to now as expired (strict &gt;) and compares against UtcNow,
    /// so ExpiresDate must be stored in UTC. Being a computed, getter-only property, it is not
    /// mapped by EF, so database queries must filter on the underlying columns instead.
    /// </summary>
    public virtual ApplicationUser? DismissedByUser { get; set; }
    
    /// <summary>
    /// Tracks dismissals per user - new dismissal record created for each user who dismisses.
    /// This allows each user to manage their own notification visibility independently.
    /// </summary>
    public virtual ICollection<NotificationDismissal> Dismissals { get; set; } = new List<NotificationDismissal>();
    
    /// <summary>
    /// Check if notification is still active (not dismissed and not expired).
    /// </summary>
    public bool IsActive => DismissedDate == null && (ExpiresDate == null || ExpiresDate > DateTime.UtcNow);

    #region ISyncable Implementation
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
    #endregion
}

/// <summary>
/// Tracks that a specific user has dismissed a specific notification.
/// Each user gets their own dismissal record so they can manage their notification visibility independently.
/// </summary>
public class NotificationDismissal : ISyncable
{
    public int Id { get; set; }
    
    /// <summary>
    /// The notification that was dismissed.
    /// </summary>
    [Required]
    public int NotificationId { get; set; }
    /// <summary>Stable identity of <see cref="NotificationId"/> — the sync-wins pairing.</summary>
    public Guid? NotificationSyncId { get; set; }
    /// <summary>
    /// NotificationId and NotificationSyncId name the same notification. There is one row per user
    /// who dismissed it.
    /// </summary>
    public virtual Notification Notification { get; set; }
    
    /// <summary>
    /// The user who dismissed it.
    /// </summary>
    public string? UserId { get; set; }
    /// <summary>Stable identity of <see cref="UserId"/> — the sync-wins pairing.</summary>
    public Guid? UserSyncId { get; set; }
    /// <summary>
    /// UserId and UserSyncId identify whose view hides the notification; other users still see it.
    /// </summary>
    public virtual ApplicationUser? User { get; set; }
    
    /// <summary>
    /// When the notification was dismissed by this user.
    /// </summary>
    public DateTime DismissedDate { get; set; }

    #region ISyncable Implementation
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
    #endregion
}
