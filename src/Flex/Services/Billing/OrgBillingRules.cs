using Flex.Models;

namespace Flex.Services.Billing;

/// <summary>
/// The platform↔organization billing contract, as one tested pure policy. Everything here is a
/// stateless function of a small snapshot and "now", so the gates, the banners, and the per-seat
/// math are one source of truth instead of checks scattered through controllers and Razor pages.
///
/// The lifecycle: an organization starts on a free Trial; once payment is past due it is PastDue
/// (still working, but warned and counting down the grace period); past the grace it becomes
/// Suspended — read-only until billing is fixed. Comped organizations don't pay at all.
/// </summary>
public static class OrgBillingRules
{
    /// <summary>Users included in a fresh organization's plan before per-seat cost kicks in.</summary>
    public const int DefaultIncludedSeats = 3;

    /// <summary>Length of a fresh organization's free trial.</summary>
    public const int DefaultTrialDays = 30;

    /// <summary>Days an organization stays PastDue before it becomes read-only.</summary>
    public const int DefaultGraceDays = 14;

    /// <summary>The error code the API returns for a write blocked by billing state.</summary>
    public const string SuspendedErrorCode = "org_suspended";

    /// <summary>True when the organization is suspended and every write should be refused (read-only).</summary>
    public static bool IsReadOnly(OrganizationBillingStatus status) => status == OrganizationBillingStatus.Suspended;

    /// <summary>True when the organization doesn't pay this platform at all.</summary>
    public static bool IsExemptFromBilling(OrganizationBillingStatus status) => status == OrganizationBillingStatus.Comped;

    /// <summary>
    /// Users beyond the plan's included seats — what the per-seat charge is based on. Inactive
    /// users don't count (only an Active user occupies a seat).
    /// </summary>
    public static int ExtraSeats(int activeUsers, int includedSeats) => Math.Max(0, activeUsers - Math.Max(0, includedSeats));

    /// <summary>
    /// Whole days from <paramref name="nowUtc"/> until <paramref name="untilUtc"/> (rounded up; 0
    /// once it has passed). Used for the trial / grace countdowns.
    /// </summary>
    public static int DaysUntil(DateTime? untilUtc, DateTime nowUtc)
    {
        if (untilUtc is null) return 0;
        // TimeSpan.TotalDays keeps the fraction, so a partial day still counts as a whole one
        // below.
        double days = (untilUtc.Value - nowUtc).TotalDays;
        // Ceiling rounds any remaining time up: 0.1 days left shows as 1, and only a passed
        // deadline gives 0.
        return days <= 0 ? 0 : (int)Math.Ceiling(days);
    }

    /// <summary>
    /// The banner to show at the top of the app for this organization, or null when there's
    /// nothing worth flagging (Active / Comped). <paramref name="graceDays"/> is the PastDue →
    /// Suspended window (defaults to the platform's 14).
    /// </summary>
    public static BillingBanner? Banner(OrganizationBillingStatus status, DateTime? trialEndsUtc, DateTime? pastDueSinceUtc, DateTime nowUtc, int graceDays = DefaultGraceDays)
    {
        switch (status)
        {
            case OrganizationBillingStatus.Trial:
                // No end date means no countdown to show, only a generic trial notice.
                if (trialEndsUtc is null)
                    return new BillingBanner("info", "Free trial.");
                int trialLeft = DaysUntil(trialEndsUtc, nowUtc);
                // Zero covers both "ends right now" and "already ended", so an expired trial that
                // is still Trial gets the ended message.
                return trialLeft == 0
                    ? new BillingBanner("warning", "Your free trial has ended. Start a subscription to keep full access.")
                    : new BillingBanner(trialLeft <= 7 ? "warning" : "info", trialLeft == 1 ? "Free trial — 1 day left." : $"Free trial — {trialLeft} days left.");

            case OrganizationBillingStatus.PastDue:
                // Without a recorded start the grace counts from now, so the full window is shown
                // instead of zero.
                DateTime startUtc = pastDueSinceUtc ?? nowUtc;
                // Example: past due since the 1st with 14 grace days, checked on the 10th at the
                // same hour, gives 5 days.
                int left = DaysUntil(startUtc.AddDays(graceDays), nowUtc);
                // Zero means the grace has run out but the status has not yet changed to
                // Suspended.
                string text = left == 0
                    ? "Payment past due — your organization will become read-only."
                    : $"Payment past due — read-only in {left} day{(left == 1 ? "" : "s")}.";
                return new BillingBanner("danger", text);

            case OrganizationBillingStatus.Suspended:
                return new BillingBanner("danger", "Read-only: your subscription is suspended. Update billing to restore full access.");

            default:
                // Active / Comped: nothing to warn about.
                return null;
        }
    }

    /// <summary>Human label for a status, for the admin UI.</summary>
    public static string Label(OrganizationBillingStatus status) => status switch
    {
        OrganizationBillingStatus.Trial => "Trial",
        OrganizationBillingStatus.Active => "Active",
        OrganizationBillingStatus.PastDue => "Past due",
        OrganizationBillingStatus.Suspended => "Suspended (read-only)",
        OrganizationBillingStatus.Comped => "Complimentary",
        _ => status.ToString(),
    };
}

/// <summary>The message shown at the top of the app; <c>Level</c> is a Bootstrap alert tone.</summary>
public sealed record BillingBanner(string Level, string Text);

/// <summary>The billing-relevant slice of an organization, for <see cref="OrgBillingRules"/>.</summary>
public sealed record OrgBillingSnapshot(
    OrganizationBillingStatus Status,
    DateTime? TrialEndsUtc,
    DateTime? PastDueSinceUtc,
    int IncludedSeats)
{
    /// <summary>
    /// Mirrors the rules class so callers holding a snapshot use the same read-only check.
    /// </summary>
    public bool IsReadOnly => OrgBillingRules.IsReadOnly(Status);
}
