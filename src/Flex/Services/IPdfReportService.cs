/*
 * Declares asynchronous operations that render reports as PDF byte arrays, plus methods that
 * return report data as model objects instead of a document. Every report method takes an
 * organization id and a start and end date; the invoice method instead takes a single Invoice.
 */
using Flex.Models;
using Flex.ViewModels;

namespace Flex.Services
{
    public interface IPdfReportService
    {
        /// <summary>
        /// periodType is an optional string defaulting to "month"; GetPdfReportDataAsync has the
        /// same parameter and the same default.
        /// </summary>
        Task<byte[]> GenerateFinancialSummaryPdfAsync(
            int organizationId,
            DateTime startDate,
            DateTime endDate,
            string periodType = "month");

        Task<byte[]> GenerateJobBreakdownPdfAsync(
            int organizationId,
            DateTime startDate,
            DateTime endDate);

        Task<byte[]> GenerateCustomerProfitabilityPdfAsync(
            int organizationId,
            DateTime startDate,
            DateTime endDate);

        Task<byte[]> GenerateExpenseAnalysisPdfAsync(
            int organizationId,
            DateTime startDate,
            DateTime endDate);

        Task<byte[]> GenerateSalesOrdersBreakdownPdfAsync(
            int organizationId,
            DateTime startDate,
            DateTime endDate);

        Task<byte[]> GenerateInvoicePdfAsync(Invoice invoice);

        Task<PdfFinancialSummary> GetPdfReportDataAsync(
            int organizationId,
            DateTime startDate,
            DateTime endDate,
            string periodType = "month");

        /// <summary>
        /// Returns per-job detail records as a list rather than rendered PDF bytes.
        /// </summary>
        Task<List<JobDetailedBreakdown>> GetDetailedJobBreakdownAsync(
            int organizationId,
            DateTime startDate,
            DateTime endDate);

        Task<List<SalesOrderDetailedBreakdown>> GetDetailedSalesOrderBreakdownAsync(
            int organizationId,
            DateTime startDate,
            DateTime endDate);
    }
}
