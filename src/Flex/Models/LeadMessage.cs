using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// One contact on a lead: a call, an SMS, or an email. Inbound contacts come from the network;
/// outbound ones are sent by this company (<see cref="DeliveryStatus"/>, <see cref="Participant"/>).
/// </summary>
public class LeadMessage : ISyncable
{
    #region Properties

    public int Id { get; set; }

    /// <summary>The owning organization — the tenant boundary (every read filters on it).</summary>
    public int OrganizationId { get; set; }

    /// <summary>The lead this contact belongs to.</summary>
    public int LeadId { get; set; }

    /// <summary>Stable identity of the parent lead for cross-database merge parity.</summary>
    public Guid LeadSyncId { get; set; }
    /// <summary>
    /// LeadId is local to this database. LeadSyncId is non-nullable, so a message cannot be stored
    /// without its parent lead's Guid.
    /// </summary>
    public Lead? Lead { get; set; }

    /// <summary>The network's own id for this contact, when it carries one.</summary>
    [StringLength(64)]
    public string? ExternalId { get; set; }

    public LeadMessageChannel Channel { get; set; }
    /// <summary>
    /// Participant and DeliveryStatus together tell inbound from outbound. An inbound row has
    /// DeliveryStatus null.
    /// </summary>
    public LeadMessageParticipant Participant { get; set; }

    /// <summary>The SMS or email text; a call carries a transcript here when one is asked for.</summary>
    [StringLength(4000)]
    public string? Body { get; set; }

    /// <summary>Length of a received call.</summary>
    public int? CallDurationSeconds { get; set; }

    /// <summary>An addressable URL of the call recording.</summary>
    [StringLength(1000)]
    public string? RecordingUrl { get; set; }

    /// <summary>The received attachments, newline-separated.</summary>
    [StringLength(2000)]
    public string? AttachmentUrls { get; set; }

    /// <summary>This company's own send of the message — the outbound half of the thread, mirroring
    /// <see cref="Lead.FeedbackStatus"/>'s pending/sent/failed semantics. Null on an inbound row
    /// (no send was attempted).</summary>
    public LeadWriteBackStatus? DeliveryStatus { get; set; }

    /// <summary>
    /// Text for a failed send. It is capped at 500 characters, so trim a longer provider error
    /// before saving.
    /// </summary>
    [StringLength(500)]
    public string? DeliveryError { get; set; }

    /// <summary>The app user who sent the message.</summary>
    [StringLength(450)]
    public string? SentByUserId { get; set; }

    // Soft-delete fields.
    public bool IsDeleted { get; set; }
    /// <summary>
    /// Unlike Lead, there is no DeletedDate here. ModifiedDate is the only time recorded when
    /// IsDeleted flips.
    /// </summary>
    public DateTime? ModifiedDate { get; set; }

    #endregion

    #region ISyncable Implementation
    /// <summary>When the contact occurred (the inbound event's timestamp).</summary>
    public DateTime OccurredUtc { get; set; } = DateTime.UtcNow;
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
    #endregion
}
