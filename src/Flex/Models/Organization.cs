namespace Flex.Models;

/// <summary>
/// The tenant that OrganizationId on other records points to. IncludedSeats defaults to 3 on a new
/// instance, and loading replaces it with the stored value.
/// </summary>
public class Organization : ISyncable
{
    /// <summary>
    /// The reserved name of the seeded system tenant (<see cref="Database.ApplicationDbContextSeeder"/>).
    /// </summary>
    public const string SystemName = "System";

    public int Id { get; set; }
    /// <summary>
    /// IsSystemPlaceholder matches this case-insensitively, so "system" or "SYSTEM" also counts as
    /// the reserved name. A null Name does not.
    /// </summary>
    public string Name { get; set; }

    /// <summary>True for the hidden seed tenant — reject it wherever a normal user could name or claim an org.</summary>
    public bool IsSystemPlaceholder =>
        string.Equals(Name, SystemName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// File path to the uploaded company logo, relative to the web content root
    /// (e.g. "uploads/logos/3/5a1c2f4d.png"). Null when no logo has been uploaded yet.
    /// </summary>
    public string? LogoPath { get; set; }

    /// <summary>
    /// MIME type of the uploaded logo (e.g. "image/png"), set alongside LogoPath at upload.
    /// </summary>
    public string? LogoContentType { get; set; }

    public virtual ICollection<ApplicationUser> Users { get; set; }
    public virtual ICollection<Location> Locations { get; set; }
    /// <summary>
    /// There is no initializer or constructor, so on an instance made with new these collections
    /// are null until assigned or loaded.
    /// </summary>
    public virtual ICollection<Item> Items { get; set; }

    // ==================== Billing & subscription ====================

    /// <summary>Current billing status.</summary>
    public OrganizationBillingStatus BillingStatus { get; set; }

    /// <summary>End of the initial trial; null once the organization has subscribed.</summary>
    public DateTime? TrialEndsUtc { get; set; }

    /// <summary>When an online subscription first went past due (for the grace window); null once current.</summary>
    public DateTime? PastDueSinceUtc { get; set; }

    /// <summary>Platform that holds the subscription: "stripe" or "manual". Null until subscribed.</summary>
    public string? BillingProvider { get; set; }

    /// <summary>The provider's customer identifier (e.g. Stripe "cus_..."). Null until subscribed or for a manual account.</summary>
    public string? BillingCustomerId { get; set; }

    /// <summary>The provider's subscription identifier (e.g. Stripe "sub_..."). Null until subscribed or for a manual account.</summary>
    public string? BillingSubscriptionId { get; set; }

    /// <summary>
    /// The email given at signup, to which billing reminder mail goes.
    /// </summary>
    public string? BillingEmail { get; set; }

    #region Sync Properties
    /// <summary>
    /// Guid identity of the tenant across databases, paired with Id in the same way as the *SyncId
    /// links elsewhere.
    /// </summary>
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
    #endregion

    // ==================== Seat Entitlements ====================

    /// <summary>
    /// Seats included at the organization's tier.
    /// </summary>
    public int IncludedSeats { get; set; } = 3;
}
