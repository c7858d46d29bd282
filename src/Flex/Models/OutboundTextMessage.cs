using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models;

/// <summary>
/// One outbound text message (SMS), queued as a row and sent asynchronously.
/// </summary>
public class OutboundTextMessage : ISyncable
{
    public int Id { get; set; }

    /// <summary>
    /// Every message belongs to one tenant; the job and customer links are optional.
    /// </summary>
    public int OrganizationId { get; set; }
    public Organization Organization { get; set; } = null!;

    // Optional context — the job/customer this message is about, if any.
    public int? JobId { get; set; }
    public Guid? JobSyncId { get; set; }
    public Job? Job { get; set; }

    public int? CustomerId { get; set; }
    public Guid? CustomerSyncId { get; set; }
    public Customer? Customer { get; set; }

    public OutboundTextKind Kind { get; set; }

    /// <summary>
    /// At most 20 characters, enough for an international number with a plus sign.
    /// </summary>
    [Required]
    [StringLength(20)]
    public string ToNumber { get; set; } = string.Empty;

    /// <summary>
    /// Capped at 1600 characters, so a long body may go out as several SMS parts.
    /// </summary>
    [Required]
    [StringLength(1600)]
    public string Body { get; set; } = string.Empty;

    /// <summary>
    /// Sending moves Status on; Error holds the latest failure text, up to 500 characters.
    /// </summary>
    public OutboundTextStatus Status { get; set; }

    /// <summary>
    /// Gateway-side message id / correlation token for this send.
    /// </summary>
    [StringLength(100)]
    public string? ProviderMessageId { get; set; }

    [StringLength(500)]
    public string? Error { get; set; }

    /// <summary>
    /// 450 matches the usual identity user key length.
    /// </summary>
    [StringLength(450)]
    public string? RequestedById { get; set; }
    public Guid? RequestedBySyncId { get; set; }

    /// <summary>UI-facing send timestamp — when the gateway confirms a send succeeded.</summary>
    public DateTime? SentUtc { get; set; }

    /// <summary>Reserved for a delivery-receipt timestamp.</summary>
    public DateTime? DeliveredUtc { get; set; }

    /// <summary>
    /// Defaults to enqueue time in UTC; SentUtc stays null until the gateway confirms.
    /// </summary>
    public DateTime RequestedUtc { get; set; } = DateTime.UtcNow;

    /// <summary>Soft-delete marker — rows are never hard-deleted.</summary>
    public bool IsDeleted { get; set; }

    public DateTime? ModifiedDate { get; set; }

    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
