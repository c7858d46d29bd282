/*
 * Stores an in-app notice within one organization, aimed at a single user or, when UserId is null,
 * at every user in it. It can point at a job, transfer, invoice or purchase order by both integer
 * id and sync id. Whether it still shows is worked out from its dismissal and expiry dates.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models;

public class Notification : ISyncable
    {
    public int Id { get; set; }

    [Required]
    [StringLength(200)]
    public string Title { get; set; } = string.Empty;

    // Tenant context
    [Required]
    public int OrganizationId { get; set; }
    public virtual Organization Organization { get; set; } = null!;

    // Target user (null = broadcast to all users in org)
    public string? UserId { get; set; }
    public Guid? UserSyncId { get; set; }
    public virtual ApplicationUser? User { get; set; }

    // Content
    [StringLength(500)]
    public string? Message { get; set; }

    public NotificationType Type { get; set; }

    public int Priority { get; set; } // 1=Critical, 2=High, 3=Normal, 4=Low

    // Action
    [StringLength(500)]
    public string? LinkUrl { get; set; }

    public int? RelatedJobId { get; set; }
    public int? RelatedTransferId { get; set; }
    public int? RelatedInvoiceId { get; set; }
    public int? RelatedPurchaseOrderId { get; set; }

    public Guid? RelatedJobSyncId { get; set; }
    public Guid? RelatedTransferSyncId { get; set; }
    public Guid? RelatedInvoiceSyncId { get; set; }
    public Guid? RelatedPurchaseOrderSyncId { get; set; }

    // Timestamp
    public DateTime CreatedDate { get; set; }

    // Dismissal
    public DateTime? DismissedDate { get; set; }
    public string? DismissedByUserId { get; set; }
    public virtual ApplicationUser? DismissedByUser { get; set; }

    // Lifecycle
    public DateTime? ExpiresDate { get; set; }
    /// <summary>
    /// Active means not dismissed, and either no expiry or an expiry still ahead of the UTC clock.
    /// For example, ExpiresDate one minute after now gives true, and one minute before now gives
    /// false. Because the check compares against UtcNow, ExpiresDate has to be stored in UTC.
    /// </summary>
    public bool IsActive => DismissedDate == null && (ExpiresDate == null || ExpiresDate > DateTime.UtcNow);

    // Dismissal audit records (one row per user per dismissal action)
    public virtual ICollection<NotificationDismissal> Dismissals { get; set; } = new List<NotificationDismissal>();

    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
