using System;
using System.Collections.Generic;

namespace Flex.Services;

// Per-customer facts powering Control's Tenants index + detail. A pure read-side row —
// materialized from EF projections in the Core.Admin service, never persisted — shaped for the operator
// UI. Counts are bounded to the detail window ("recent") unless an AllTime total is labeled as such;
// revenue / MRR / cost remain deferred — these are activity PROXIES, and the
// UI must say so.
public sealed record TenantMetricsRow
{
    public int OrganizationId { get; init; }
    /// <summary>
    /// Defaults to empty, so an unset name is never null.
    /// </summary>
    public string Name { get; init; } = string.Empty;
    public Guid SyncId { get; init; }

    // Billing state as set by the Control billing editor (BillingStatus enum name; string so the
    // Core.Admin model needs no BillingStatus type, which lives in the EF infrastructure assembly).
    public string BillingStatus { get; init; } = string.Empty;
    public int IncludedSeats { get; init; }
    public int ActiveUsers { get; init; }
    public DateTime? TrialEndsUtc { get; init; }
    public bool HasSubscription { get; init; }

    // Commercial (bounded by the in-flight ServiceApproval changesets).
    public int ActiveModules { get; init; }
    public decimal ModuleMonthlyRevenueUsd { get; init; }

    // Activity proxies (products are ServiceApproval-gated global rows; the rest bounded to
    // the window passed in; CustomersTotal is deliberately all-time).
    public int ProductsMovedWindow { get; init; }
    public int JobsWindow { get; init; }
    public int InvoicesWindow { get; init; }
    public int SalesOrdersWindow { get; init; }
    public int CustomersTotal { get; init; }

    // Assistant spend (window uses lifetime-only columns — see the AssistantCost comment).
    public decimal AssistantCostWindowUsd { get; init; }
    /// <summary>
    /// Held as long because token counts can pass int's range.
    /// </summary>
    public long AssistantTokensWindow { get; init; }

    public decimal? AssistantRemainingUsd { get; init; }
    public bool AssistantSuspended { get; init; }

    // Signup origin ("Direct" or a partner label) — joined from the customer's organizer row via the
    // shared ClaimedAccount key; null for customers the Control directory doesn't cover. Shown as-is
    // alongside — never gates capability.
    public string? SignupSource { get; init; }
}

/// <summary>
/// Carries the rows with the window they were counted over and when they were produced, so "recent"
/// figures can be labeled.
/// </summary>
public sealed record TenantMetricsResult
{
    /// <summary>
    /// Defaults to an empty list, so an unset result never exposes null rows.
    /// </summary>
    public IReadOnlyList<TenantMetricsRow> Rows { get; init; } = Array.Empty<TenantMetricsRow>();
    /// <summary>
    /// Length in days of the window that the *Window counts cover.
    /// </summary>
    public int WindowDays { get; init; }
    public DateTime GeneratedUtc { get; init; }
}
