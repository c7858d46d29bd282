using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// A work request that lives in the owning company's Flex inbox. Leads originate from a linked
/// lead network account's lead pull (<see cref="Source"/>) or are created manually
/// (<see cref="Source"/> = "manual"). On conversion a lead becomes a <see cref="Customer"/> and a
/// <see cref="Job"/> inside that same organization.
/// </summary>
public class Lead : ISyncable
{
    #region Properties

    public int Id { get; set; }

    /// <summary>The owning organization — the tenant boundary.</summary>
    public int OrganizationId { get; set; }
    /// <summary>
    /// Navigation for OrganizationId, the tenant boundary every lead read is scoped by.
    /// </summary>
    public Organization? Organization { get; set; }

    /// <summary>Identifier this lead carries in the lead network (the pull de-duplication key).</summary>
    [StringLength(64)]
    public string? ExternalId { get; set; }

    /// <summary>The lead network account that owns this lead — part of its natural identity.</summary>
    [StringLength(32)]
    public string? ExternalAccountId { get; set; }

    /// <summary>The capture channel of the lead ("manual" unless pulled from a network).</summary>
    [Required]
    [StringLength(40)]
    public string Source { get; set; } = "manual";

    /// <summary>When the lead arrived in the inbox.</summary>
    public DateTime ReceivedUtc { get; set; } = DateTime.UtcNow;

    public LeadType LeadType { get; set; }

    /// <summary>The network's own status word for this lead ("New", "Sent", …). Free text on our
    /// side too, so a new upstream status name is never discarded.</summary>
    [StringLength(40)]
    public string? ExternalStatus { get; set; }

    [StringLength(200)]
    public string? ContactName { get; set; }

    /// <summary>
    /// Raw phone as entered or received. Duplicate checks use ContactPhoneNormalized, so update
    /// both when the number changes.
    /// </summary>
    [StringLength(32)]
    public string? ContactPhone { get; set; }

    /// <summary>E.164-ish normalized phone, used by the duplicate guard.</summary>
    [StringLength(20)]
    public string? ContactPhoneNormalized { get; set; }

    [StringLength(256)]
    public string? ContactEmail { get; set; }

    /// <summary>Profession / trade id inside the service catalog.</summary>
    [StringLength(100)]
    public string? CategoryId { get; set; }

    /// <summary>Service id within the category.</summary>
    [StringLength(100)]
    public string? ServiceId { get; set; }

    /// <summary>Display labels resolved from the two-level catalog — plain text, render encoded.</summary>
    [StringLength(200)]
    public string? ServiceLabel { get; set; }

    [StringLength(4000)]
    public string? Summary { get; set; }

    /// <summary>The note travelling in with the lead — for network leads the customer's own
    /// job note, which no other field carries. Distinct from this company's internal
    /// <see cref="Notes"/>; plain text, display encoded.</summary>
    [StringLength(4000)]
    public string? ExternalNote { get; set; }

    /// <summary>Whether the network charged for this lead.</summary>
    public bool? Charged { get; set; }

    /// <summary>How this lead stands with the sending network — distinct from <see cref="Status"/>,
    /// which is the receiving company's own workflow.</summary>
    [StringLength(40)]
    public string? CreditState { get; set; }

    /// <summary>This company's own workflow status for the lead.</summary>
    public LeadStatus Status { get; set; }

    /// <summary>The assigned seat, if any.</summary>
    [StringLength(450)]
    public string? AssignedUserId { get; set; }

    /// <summary>Internal scratch notes.</summary>
    [StringLength(4000)]
    public string? Notes { get; set; }

    /// <summary>The contacts (calls, texts, emails) belonging to this lead.</summary>
    public ICollection<LeadMessage> Messages { get; set; } = new List<LeadMessage>();

    #region Conversion targets

    /// <summary>The customer this lead resolved to (new or existing) at conversion.</summary>
    public int? CustomerId { get; set; }

    /// <summary>Stable identity of <see cref="CustomerId"/> (the sync-wins rule).</summary>
    public Guid? CustomerSyncId { get; set; }
    /// <summary>
    /// Navigation for CustomerId. Integer ids are local to each database and get remapped on sync,
    /// while CustomerSyncId holds the same link as a Guid. Set or clear the pair together.
    /// </summary>
    public Customer? Customer { get; set; }

    /// <summary>The job the lead produced at conversion.</summary>
    public int? JobId { get; set; }

    /// <summary>Stable identity of <see cref="JobId"/> (the sync-wins rule).</summary>
    public Guid? JobSyncId { get; set; }
    /// <summary>
    /// Same pairing as Customer: JobId and JobSyncId must name the same job.
    /// </summary>
    public Job? Job { get; set; }

    public DateTime? ConvertedUtc { get; set; }

    /// <summary>
    /// 450 matches the key length ASP.NET Core Identity uses for user ids, as on the other user-id
    /// columns here.
    /// </summary>
    [StringLength(450)]
    public string? ConvertedByUserId { get; set; }

    #endregion

    #region Sent feedback (write-back mirror)

    /// <summary>Whether feedback has been pushed for this lead.</summary>
    public bool? ExternalFeedbackSubmitted { get; set; }

    /// <summary>Good / Neutral / Bad (<see cref="Integrations.LeadAccounts.LeadFeedbackAnswers"/>).</summary>
    [StringLength(40)]
    public string? FeedbackAnswer { get; set; }

    /// <summary>The picked "not sold because" value.</summary>
    [StringLength(40)]
    public string? FeedbackReason { get; set; }

    /// <summary>Optional free text typed with the answer.</summary>
    [StringLength(1000)]
    public string? FeedbackComment { get; set; }

    /// <summary>
    /// Null means no feedback send has been attempted. Otherwise it is pending, sent or failed,
    /// with FeedbackError carrying the failure text.
    /// </summary>
    public LeadWriteBackStatus? FeedbackStatus { get; set; }

    /// <summary>
    /// Capped at 500 characters. Trim a longer upstream error before saving, because on PostgreSQL
    /// the column is length-limited and an over-long value is rejected.
    /// </summary>
    [StringLength(500)]
    public string? FeedbackError { get; set; }

    public DateTime? FeedbackSentUtc { get; set; }

    /// <summary>The derived credit decision recorded locally at send time (null before that).</summary>
    [StringLength(40)]
    public string? FeedbackCreditDecision { get; set; }

    /// <summary>Who recorded the answer.</summary>
    [StringLength(450)]
    public string? FeedbackByUserId { get; set; }

    #endregion

    #endregion

    #region ISyncable Implementation
    public string? CreatedBy { get; set; }
    /// <summary>
    /// UtcNow is only the default for a new instance. EF overwrites it with the stored value when
    /// loading.
    /// </summary>
    public System.DateTime CreatedDate { get; set; } = System.DateTime.UtcNow;
    public System.DateTime? ModifiedDate { get; set; }
    public string? ModifiedBy { get; set; }
    /// <summary>
    /// Rows are flagged rather than removed, so the deletion can replicate. DeletedDate records
    /// when it happened.
    /// </summary>
    public bool IsDeleted { get; set; }
    public System.DateTime? DeletedDate { get; set; }
    /// <summary>
    /// Cross-database identity of this lead. LeadMessage.LeadSyncId and the other *SyncId columns
    /// refer to it.
    /// </summary>
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
    #endregion
}
