/*
 * Options for one PDF report: a type, a date range, a period setting that defaults to "month", and
 * chart and detail sections that are both on by default.
 */
namespace Flex.ViewModels
{
    /// <summary>
    /// Request model for PDF report generation
    /// </summary>
    public class PdfReportRequest
    {
        public PdfReportType ReportType { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string PeriodType { get; set; } = "month";
        public bool IncludeCharts { get; set; } = true;
        public bool IncludeDetails { get; set; } = true;
    }
}
