using Flex.ViewModels.Reports;

namespace Flex.Services;

/// <summary>
/// Revenue by tag: line revenue (post-tax) attributed to the item's tags with
/// BAT-convention proration, over shipped work orders AND shipped sales
/// orders (net of returns). Filter-preserving and exportable.
/// </summary>
public interface IRevenueByTagService
{
    /// <summary>Report using the caller's saved preference (or factory defaults).</summary>
    Task<RevenueByTagReport> GetReportAsync(int organizationId, string userId, DateTime startDate, DateTime endDate, CancellationToken ct = default);

    /// <summary>Report with an explicit in-memory preference (Apply, unsaved).</summary>
    Task<RevenueByTagReport> GetReportAsync(int organizationId, DateTime startDate, DateTime endDate, RevenueByTagPreferences preferences, CancellationToken ct = default);

    /// <summary>
    /// Returns the caller's saved preference, or factory defaults when none is saved, which is what
    /// GetReportAsync uses.
    /// </summary>
    Task<RevenueByTagPreferences> GetPreferencesAsync(int organizationId, string userId, CancellationToken ct = default);

    /// <summary>Sanitize + persist (clamps top-N to 0..100; clears a cross-org or unknown selected tag).</summary>
    Task<RevenueByTagPreferences> SavePreferencesAsync(int organizationId, string userId, RevenueByTagPreferences preferences, CancellationToken ct = default);

    /// <summary>
    /// Preferences are keyed by organization and user, so a reset affects only this user's choices
    /// in this organization.
    /// </summary>
    Task ResetPreferencesAsync(int organizationId, string userId, CancellationToken ct = default);

    /// <summary>Contract-faithful sections/sub-rows CSV export (built from the rendered report).</summary>
    string ToCsv(RevenueByTagReport report);
}
