/*
 * Serves the financial reports area of the web app. A page action builds a full report model for
 * the signed-in user's organization, JSON actions fetch individual chart and table datasets, and
 * download actions return generated PDFs. Every action first resolves the current user through the
 * identity user manager and scopes each service call by that user's organization id, which is
 * never taken from the request. Data comes from two injected services, one for report figures and
 * one for PDF output, and the controller only passes dates and options through and shapes the HTTP
 * response. Failures are logged and become a 500 JSON body for most data calls, or a redirect back
 * to the report page with a TempData message for downloads.
 */
using Flex.Services;
using Flex.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;

namespace Flex.Controllers
{
    /// <summary>
    /// The policy applies to every action in the class, so each one needs the ViewReports
    /// authorization before its own user lookup runs.
    /// </summary>
    [Authorize(Policy = "ViewReports")]
    public class ReportsController : Controller
    {
        /// <summary>
        /// Supplies all figures for the report page and the JSON endpoints, including the two debug
        /// actions.
        /// </summary>
        private readonly IFinancialReportService _financialReportService;
        /// <summary>
        /// Produces the PDF byte arrays and also the detailed job breakdown returned as JSON.
        /// </summary>
        private readonly IPdfReportService _pdfReportService;
        /// <summary>
        /// Used only to map the request's claims principal to a stored user, so the organization id
        /// can be read from it.
        /// </summary>
        private readonly UserManager<Models.ApplicationUser> _userManager;
        private readonly ILogger<ReportsController> _logger;

        public ReportsController(
            IFinancialReportService financialReportService,
            IPdfReportService pdfReportService,
            UserManager<Models.ApplicationUser> userManager,
            ILogger<ReportsController> logger)
        {
            _financialReportService = financialReportService;
            _pdfReportService = pdfReportService;
            _userManager = userManager;
            _logger = logger;
        }

        /// <summary>
        /// Renders the report page. Both dates are optional, and periodType and quickSelect are not
        /// used for querying; they are only echoed to the view through ViewBag so it can restore
        /// the user's choices.
        /// </summary>
        public async Task<IActionResult> Index(
            DateTime? startDate = null,
            DateTime? endDate = null,
            string periodType = "month",
            string quickSelect = "last6Months")
        {
            var user = await _userManager.GetUserAsync(User);
            // Challenge rather than Unauthorized here because this is a page request, so the
            // authentication scheme decides the response when the principal does not map to a
            // stored user.
            if (user == null) return Challenge();

            // With no dates, the range ends today and starts six months earlier. AddMonths clamps
            // to month length, so an end on the 31st whose earlier month has 30 days starts on the
            // 30th. A given start with no end still ends today.
            var end = endDate ?? DateTime.Today;
            var start = startDate ?? end.AddMonths(-6);

            try
            {
                // The main report must be fetched first because the calls after it assign into its
                // properties. Each call awaits the previous one, and a failure in any of them
                // discards the partial report.
                var report = await _financialReportService.GetFinancialReportAsync(
                    user.OrganizationId, start, end);

                // Load new data separately after main report
                report.JobsByStatus = await _financialReportService.GetJobsByStatusAsync(
                    user.OrganizationId, start, end);
                report.SalesOrdersByStatus = await _financialReportService.GetSalesOrdersByStatusAsync(
                    user.OrganizationId, start, end);
                report.JobsRevenueTrend = await _financialReportService.GetJobsRevenueTrendAsync(
                    user.OrganizationId, start, end);
                report.SalesOrdersRevenueTrend = await _financialReportService.GetSalesOrdersRevenueTrendAsync(
                    user.OrganizationId, start, end);
                report.MonthlyInvoiceTrend = await _financialReportService.GetInvoiceTrendAsync(
                    user.OrganizationId, start, end);

                // Start and end hold the resolved values here, so a defaulted range reaches the
                // view as concrete dates.
                ViewBag.StartDate = start;
                ViewBag.EndDate = end;
                ViewBag.PeriodType = periodType;
                ViewBag.QuickSelect = quickSelect;

                return View(report);
            }
            catch (Exception ex)
            {
                // The catch builds a model carrying only the dates, so the page still renders with
                // the chosen range and the TempData error instead of failing outright.
                _logger.LogError(ex, "Error generating financial report for organization {OrgId}", user.OrganizationId);
                TempData["Error"] = "An error occurred while generating the report.";
                return View(new FinancialReportViewModel { StartDate = start, EndDate = end });
            }
        }

        /// <summary>
        /// The JSON endpoints below share one shape. Each resolves the user, returns 401 if there
        /// is none, calls one service method with the organization id and the request's range, and
        /// maps any exception to a 500 with a short error object. Unlike Index, no fallback range
        /// is applied here.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetPeriodData(DateTime startDate, DateTime endDate, string periodType = "month")
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            try
            {
                // periodType is passed through unchanged; which values it accepts and how periods
                // are grouped is up to the service.
                var data = await _financialReportService.GetPeriodDataAsync(
                    user.OrganizationId, startDate, endDate, periodType);
                return Json(data);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting period data");
                return StatusCode(500, new { error = "Failed to retrieve period data" });
            }
        }

        [HttpGet]
        public async Task<IActionResult> GetExpenseBreakdown(DateTime startDate, DateTime endDate)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            try
            {
                var breakdown = await _financialReportService.GetExpenseBreakdownAsync(
                    user.OrganizationId, startDate, endDate);
                return Json(breakdown);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting expense breakdown");
                return StatusCode(500, new { error = "Failed to retrieve expense breakdown" });
            }
        }

        [HttpGet]
        public async Task<IActionResult> GetRevenueBreakdown(DateTime startDate, DateTime endDate)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            try
            {
                var breakdown = await _financialReportService.GetRevenueBreakdownAsync(
                    user.OrganizationId, startDate, endDate);
                return Json(breakdown);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting revenue breakdown");
                return StatusCode(500, new { error = "Failed to retrieve revenue breakdown" });
            }
        }

        [HttpGet]
        public async Task<IActionResult> GetProfitByCustomer(DateTime startDate, DateTime endDate, int top = 10)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            try
            {
                var profits = await _financialReportService.GetProfitByCustomerAsync(
                    user.OrganizationId, startDate, endDate, top);
                return Json(profits);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting profit by customer");
                return StatusCode(500, new { error = "Failed to retrieve profit by customer" });
            }
        }

        [HttpGet]
        public async Task<IActionResult> GetTopProfitableJobs(DateTime startDate, DateTime endDate, int top = 10)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            try
            {
                var jobs = await _financialReportService.GetTopProfitableJobsAsync(
                    user.OrganizationId, startDate, endDate, top);
                return Json(jobs);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting top profitable jobs");
                return StatusCode(500, new { error = "Failed to retrieve top profitable jobs" });
            }
        }

        [HttpGet]
        public async Task<IActionResult> GetLossBreakdown(DateTime startDate, DateTime endDate)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            try
            {
                var losses = await _financialReportService.GetLossBreakdownAsync(
                    user.OrganizationId, startDate, endDate);
                return Json(losses);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting loss breakdown");
                return StatusCode(500, new { error = "Failed to retrieve loss breakdown" });
            }
        }

        /// <summary>
        /// The two debug actions have no try/catch, so a service exception propagates to the app's
        /// error handling rather than becoming the 500 JSON body the other endpoints return.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> DebugInventoryCounts()
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            // No date range is passed, so this report covers the organization without a period
            // filter.
            var debugInfo = await _financialReportService.GetInventoryValueReport(user.OrganizationId);
            return Json(debugInfo);
        }

        [HttpGet]
        public async Task<IActionResult> DebugExpenseBreakdown(DateTime startDate, DateTime endDate)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            var debugInfo = await _financialReportService.GetExpenseBreakdownDebugAsync(user.OrganizationId, startDate, endDate);
            return Json(debugInfo);
        }

        /// <summary>
        /// Reads from the PDF service rather than the report service, but still returns JSON with
        /// the same error handling as the other data endpoints.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetDetailedJobBreakdown(DateTime startDate, DateTime endDate)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            try
            {
                var breakdown = await _pdfReportService.GetDetailedJobBreakdownAsync(
                    user.OrganizationId, startDate, endDate);
                return Json(breakdown);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting detailed job breakdown");
                return StatusCode(500, new { error = "Failed to retrieve job breakdown" });
            }
        }

        /// <summary>
        /// The download actions return the bytes as a PDF attachment named from the range. On
        /// failure they redirect to Index with the dates as route values, so the page reloads on
        /// the same range and shows the TempData message.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> DownloadFinancialSummary(
            DateTime startDate,
            DateTime endDate,
            string periodType = "month")
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            try
            {
                var pdfBytes = await _pdfReportService.GenerateFinancialSummaryPdfAsync(
                    user.OrganizationId, startDate, endDate, periodType);

                // Dates are formatted as eight-digit year-month-day stamps, so the time of day is
                // dropped from the name.
                var fileName = $"Financial_Summary_{startDate:yyyyMMdd}_{endDate:yyyyMMdd}.pdf";
                return File(pdfBytes, "application/pdf", fileName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error generating financial summary PDF");
                TempData["Error"] = "Failed to generate PDF report.";
                // periodType is carried back here. The other download actions omit it, so Index
                // falls back to its month default, and quickSelect returns to its default on every
                // redirect.
                return RedirectToAction(nameof(Index), new { startDate, endDate, periodType });
            }
        }

        [HttpGet]
        public async Task<IActionResult> DownloadJobBreakdown(DateTime startDate, DateTime endDate)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            try
            {
                var pdfBytes = await _pdfReportService.GenerateJobBreakdownPdfAsync(
                    user.OrganizationId, startDate, endDate);

                var fileName = $"Job_Breakdown_{startDate:yyyyMMdd}_{endDate:yyyyMMdd}.pdf";
                // File sends the byte array as-is with the PDF content type and this name as the
                // download file name.
                return File(pdfBytes, "application/pdf", fileName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error generating job breakdown PDF");
                TempData["Error"] = "Failed to generate PDF report.";
                // Only the range is carried back, so the reloaded page uses Index's defaults for
                // the period options.
                return RedirectToAction(nameof(Index), new { startDate, endDate });
            }
        }

        [HttpGet]
        public async Task<IActionResult> DownloadCustomerProfitability(DateTime startDate, DateTime endDate)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            try
            {
                // Same flow as the other downloads. The service receives no result limit here,
                // unlike the JSON profit-by-customer endpoint, which forwards top.
                var pdfBytes = await _pdfReportService.GenerateCustomerProfitabilityPdfAsync(
                    user.OrganizationId, startDate, endDate);

                var fileName = $"Customer_Profitability_{startDate:yyyyMMdd}_{endDate:yyyyMMdd}.pdf";
                return File(pdfBytes, "application/pdf", fileName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error generating customer profitability PDF");
                TempData["Error"] = "Failed to generate PDF report.";
                return RedirectToAction(nameof(Index), new { startDate, endDate });
            }
        }

        [HttpGet]
        public async Task<IActionResult> DownloadExpenseAnalysis(DateTime startDate, DateTime endDate)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            try
            {
                // The range is forwarded unchanged; neither this action nor the others check that
                // start is before end.
                var pdfBytes = await _pdfReportService.GenerateExpenseAnalysisPdfAsync(
                    user.OrganizationId, startDate, endDate);

                var fileName = $"Expense_Analysis_{startDate:yyyyMMdd}_{endDate:yyyyMMdd}.pdf";
                return File(pdfBytes, "application/pdf", fileName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error generating expense analysis PDF");
                TempData["Error"] = "Failed to generate PDF report.";
                return RedirectToAction(nameof(Index), new { startDate, endDate });
            }
        }

        /// <summary>
        /// Same flow as the other downloads, for the sales orders PDF.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> DownloadSalesOrdersBreakdown(DateTime startDate, DateTime endDate)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            try
            {
                var pdfBytes = await _pdfReportService.GenerateSalesOrdersBreakdownPdfAsync(
                    user.OrganizationId, startDate, endDate);

                var fileName = $"Sales_Orders_Breakdown_{startDate:yyyyMMdd}_{endDate:yyyyMMdd}.pdf";
                return File(pdfBytes, "application/pdf", fileName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error generating sales orders breakdown PDF");
                TempData["Error"] = "Failed to generate PDF report.";
                // A failed download returns the user to the report page for the same range rather
                // than to an error page.
                return RedirectToAction(nameof(Index), new { startDate, endDate });
            }
        }
    }
}
