using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models;

public class Organization : ISyncable
    {
    public int Id { get; set; }
    /// <summary>
    /// Declared non-null; the property carries no length or required annotation.
    /// </summary>
    public string Name { get; set; } = null!;

    // Branding
    public string? LogoPath { get; set; }
    public string? LogoContentType { get; set; }

    // Navigation properties
    public virtual ICollection<ApplicationUser> Users { get; set; } = null!;
    /// <summary>
    /// Initialized to null! rather than an empty collection; use is safe only once loaded.
    /// </summary>
    public virtual ICollection<Location> Locations { get; set; } = null!;
    public virtual ICollection<Item> Items { get; set; } = null!;

    /// <summary>
    /// Purchased seat count. Defaults to 3.
    /// </summary>
    public int IncludedSeats { get; set; } = 3;

    /// <summary>
    /// Cache of the hosted-billing state. See
    /// OrganizationBillingStatus for the state machine.
    /// </summary>
    public OrganizationBillingStatus BillingStatus { get; set; }

    /// <summary>When the free trial ends. Null outside the Trial state.</summary>
    public DateTime? TrialEndsUtc { get; set; }

    /// <summary>When the org entered PastDue.</summary>
    public DateTime? PastDueSinceUtc { get; set; }

    /// <summary>"stripe" / "sandbox". Identifies which provider owns this org's customer id.</summary>
    public string? BillingProvider { get; set; }

    /// <summary>Provider-side customer id.</summary>
    public string? BillingCustomerId { get; set; }

    /// <summary>Provider-side subscription id.</summary>
    public string? BillingSubscriptionId { get; set; }

    /// <summary>Email of the responsible party.</summary>
    public string? BillingEmail { get; set; }

    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    /// <summary>
    /// Billing and seat fields sync like any other field through ISyncable.
    /// </summary>
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
