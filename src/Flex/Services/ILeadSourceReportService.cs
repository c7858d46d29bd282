using Flex.ViewModels.Reports;

namespace Flex.Services;

/// <summary>
/// The lead-source half of the Marketing report — one source's detail report
/// and its per-source CSV.
///
/// Core and returns the shared view models rather than an HTTP status:
/// the report and the CSV are reads Admin and the API both need, and the CSV is the same
/// `LeadCsvExporter.Stream` write both clients already get for the lead list.
/// </summary>
public interface ILeadSourceReportService
{
    /// <summary>
    /// One source's pipeline flow, referral cost, action mix and acquired jobs for the
    /// requested window.
    /// </summary>
    Task<LeadSourceReport> GetReportAsync(int organizationId, DateTime startDate, DateTime endDate, CancellationToken ct = default);

    /// <summary>The CSV the report screen's Export button downloads, built from the report already on screen.</summary>
    string ToCsv(LeadSourceReport report);
}
