using Flex.ViewModels;

namespace Flex.Services;

/// <summary>
/// Resolves and runs the ad-hoc report quick-filter templates that don't pass through the per-page report cores.
/// </summary>
public interface IReportQuickFilterService
{
    /// <summary>
    /// The full template set. Find returns null for an unknown key, and GetResultsAsync reports
    /// that case as null too.
    /// </summary>
    IReadOnlyList<ReportQuickFilterDefinition> Filters { get; }
    ReportQuickFilterDefinition? Find(string key);

    /// <summary>Counts + links for every applicable template; templates with no rows are omitted. Views may wrap each in their own dropdown entry (dividers between). Narrow with <paramref name="include"/> (e.g. hide catalog dictionaries).</summary>
    Task<List<ReportQuickFilterCount>> GetCountsAsync(int organizationId, DateTime startDate, DateTime endDate, DateTime? asOf = null, Func<ReportQuickFilterDefinition, bool>? include = null);

    /// <summary>The matching rows; null when the key is unknown (caller redirects to the reports landing).</summary>
    Task<ReportQuickFilterResult?> GetResultsAsync(int organizationId, string key, DateTime startDate, DateTime endDate, DateTime? asOf = null);
}
