/*
 * Gathers financial figures for one organization over a date range and renders them as PDF reports
 * with QuestPDF. GetPdfReportDataAsync merges the aggregate report from the financial report
 * service with per-job, sales-order and standalone-invoice breakdowns and the organization's name
 * into one PdfFinancialSummary. The job breakdown loads each job with its related rows and adds up
 * cost and revenue line by line. Each Generate method fetches that summary, defines a Letter page
 * with the shared header and footer composers and a report-specific content composer, and returns
 * the finished PDF as bytes.
 */
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Flex.Services
{
    public partial class PdfReportService : IPdfReportService
    {
        /// <summary>
        /// Used directly for the organization lookup, the counter-sales setting and the job query;
        /// the summary totals come from _financialReportService instead.
        /// </summary>
        private readonly ApplicationDbContext _context;
        private readonly IFinancialReportService _financialReportService;
        private readonly ILogger<PdfReportService> _logger;

        /// <summary>
        /// All three dependencies are stored unchanged, so the service does no database work until
        /// a report method is called.
        /// </summary>
        public PdfReportService(
            ApplicationDbContext context,
            IFinancialReportService financialReportService,
            ILogger<PdfReportService> logger)
        {
            _context = context;
            _financialReportService = financialReportService;
            _logger = logger;

            // Configure QuestPDF license
            QuestPDF.Settings.License = LicenseType.Community;
        }

        /// <summary>
        /// Runs four awaited queries in sequence on the same context, then copies the summary
        /// figures into one flat object. The periodType argument is accepted but not passed to any
        /// of the calls below.
        /// </summary>
        public async Task<PdfFinancialSummary> GetPdfReportDataAsync(int organizationId, DateTime startDate, DateTime endDate, string periodType = "month")
        {
            // Supplies the summary totals, period rows and per-customer, per-category and
            // per-source lists used below.
            var report = await _financialReportService.GetFinancialReportAsync(organizationId, startDate, endDate);

            // Get detailed breakdowns
            var jobs = await GetDetailedJobBreakdownAsync(organizationId, startDate, endDate);
            var salesOrders = await GetDetailedSalesOrderBreakdownAsync(organizationId, startDate, endDate);
            var standaloneInvoices = await GetStandaloneInvoiceBreakdownAsync(organizationId, startDate, endDate);

            // FindAsync returns null when no organization has this id, which the OrganizationName
            // fallback covers.
            var org = await _context.Organizations.FindAsync(organizationId);

            // GeneratedAt uses local server time. The three revenue splits are totals over the
            // report's period rows rather than fields of its summary.
            return new PdfFinancialSummary
            {
                ReportTitle = "Financial Summary Report",
                DateRange = $"{startDate:MMM dd, yyyy} - {endDate:MMM dd, yyyy}",
                GeneratedAt = DateTime.Now,
                OrganizationName = org?.Name ?? "Unknown Organization",

                TotalRevenue = report.Summary.TotalCollectedRevenue,
                TotalExpenses = report.Summary.TotalExpenses,
                GrossProfit = report.Summary.GrossProfit,
                GrossMarginPercent = report.Summary.GrossMarginPercent,
                OutstandingRevenue = report.Summary.TotalOutstandingRevenue,

                MaterialCosts = report.Summary.MaterialCosts,
                LaborCosts = report.Summary.LaborCosts,
                ShippingCosts = report.Summary.ShippingCosts,
                CustomCharges = report.Summary.CustomCharges,

                JobRevenue = report.PeriodData.Sum(p => p.JobRevenue),
                SalesOrderRevenue = report.PeriodData.Sum(p => p.SalesOrderRevenue),
                OtherRevenue = report.PeriodData.Sum(p => p.StandaloneRevenue),

                InventoryCount = report.Summary.CurrentInventoryCount,
                InventoryValue = report.Summary.CurrentInventoryValue,

                PreviousPeriodRevenue = report.Summary.PreviousPeriodRevenue,
                PreviousPeriodProfit = report.Summary.PreviousPeriodProfit,
                RevenueChangePercent = report.Summary.RevenueChangePercent,
                ProfitChangePercent = report.Summary.ProfitChangePercent,

                // Detailed breakdowns
                Jobs = jobs,
                SalesOrders = salesOrders,
                StandaloneInvoices = standaloneInvoices,

                // Other breakdowns
                CustomerProfits = report.ProfitByCustomer,
                ExpenseBreakdown = report.ExpensesByCategory,
                RevenueBreakdown = report.RevenueBySource,
                PeriodData = report.PeriodData
            };
        }

        /// <summary>
        /// Loads every job counted as revenue in the period and builds one breakdown per job, with
        /// labor, material and custom-charge lines and their cost and revenue totals. The list
        /// comes back sorted by Profit, highest first.
        /// </summary>
        public async Task<List<JobDetailedBreakdown>> GetDetailedJobBreakdownAsync(int organizationId, DateTime startDate, DateTime endDate)
        {
            // Turns endDate into the midnight that starts the following day, whatever its time of
            // day, so any time on endDate's own day falls before the bound passed to InPeriod. For
            // example, 17:45 on a given day becomes 00:00 on the next day.
            var endDateInclusive = endDate.Date.AddDays(1);

            // Check whether the organization uses counter sales mode (defaults to enabled)
            var counterSalesMode = await _context.OrganizationSettings
                .AsNoTracking()
                .Where(s => s.OrganizationId == organizationId)
                .Select(s => (bool?)s.CounterSalesMode)
                .FirstOrDefaultAsync();
            // Casting to bool? in the projection makes FirstOrDefaultAsync return null when the
            // organization has no settings row, rather than false. A missing row therefore counts
            // as enabled, and only a stored false disables the mode.
            var counterSalesModeEnabled = counterSalesMode ?? true;

            // Eager loading fetches every navigation the loop reads in this one query. ActualItem
            // may be null, which is why its ThenInclude uses the null-forgiving operator.
            var jobs = await _context.Jobs
                .Include(j => j.Customer)
                .Include(j => j.Items)
                    .ThenInclude(ji => ji.ItemTemplate)
                .Include(j => j.Items)
                    .ThenInclude(ji => ji.ActualItem)
                        .ThenInclude(i => i!.Properties)
                .Include(j => j.LaborItems)
                    .ThenInclude(li => li.Technician)
                .Include(j => j.LaborItems)
                    .ThenInclude(li => li.LaborRate)
                .Include(j => j.CustomCharges)
                .Include(j => j.Invoices)
                .Where(j => j.OrganizationId == organizationId)
                .Where(JobRevenueRecognition.InPeriod(startDate, endDateInclusive, counterSalesModeEnabled))
                .ToListAsync();

            var breakdowns = new List<JobDetailedBreakdown>();

            foreach (var job in jobs)
            {
                var breakdown = new JobDetailedBreakdown
                {
                    JobId = job.Id,
                    JobNumber = job.JobNumber,
                    CustomerName = job.Customer?.Name ?? "Unknown",
                    Description = job.Description ?? string.Empty,
                    CompletedDate = job.CompletedDate,
                    Status = job.Status.ToString()
                };

                // Labor breakdown with detailed analytics
                if (job.LaborItems != null)
                {
                    // Labor rows with neither actual nor estimated hours above zero are skipped.
                    // Actual hours win when positive; otherwise the estimate is used. For example,
                    // actual 0 and estimated 3 gives 3 hours, while actual 2.5 and estimated 3
                    // gives 2.5.
                    foreach (var labor in job.LaborItems.Where(l => l.ActualHours > 0 || l.EstimatedHours > 0))
                    {
                        var hours = labor.ActualHours > 0 ? labor.ActualHours : labor.EstimatedHours;
                        // The employee column is filled from the labor row's Description, not from
                        // its Technician. An overhead factor of zero or below is replaced with 1.
                        var laborDetail = new JobLaborDetail
                        {
                            EmployeeName = labor.Description ?? "Labor",
                            LaborRateName = labor.LaborRate?.Name ?? "Standard",
                            Hours = hours,
                            EmployeeCost = labor.EmployeeCost,
                            CustomerRate = labor.CustomerRate,
                            OverheadFactor = labor.OverheadFactor > 0 ? labor.OverheadFactor : 1m,
                            WorkDate = labor.WorkDate
                        };

                        // The job's labor totals are built from the detail's own TotalCost and
                        // TotalRevenue, so they always match the lines shown in the PDF.
                        breakdown.LaborDetails.Add(laborDetail);
                        breakdown.LaborCost += laborDetail.TotalCost;
                        breakdown.LaborRevenue += laborDetail.TotalRevenue;
                    }
                }

                // Material/item breakdown with detailed analytics
                if (job.Items != null)
                {
                    foreach (var item in job.Items)
                    {
                        // Get cost from the item's "Cost" property, otherwise from the job item
                        decimal unitCost = 0;
                        // The template name comes first; the actual item's name, then "Unknown
                        // Item", is used only when there is no template.
                        var itemName = item.ItemTemplate?.Name;

                        if (itemName == null)
                        {
                            itemName = item.ActualItem?.Name ?? "Unknown Item";
                        }

                        // Whenever the actual item has a loaded Properties collection, its name
                        // replaces the template name, and its unit cost comes only from a "Cost"
                        // property, matched without regard to case. Only when the actual item or
                        // its Properties is null is the job item's own UnitCost used.
                        if (item.ActualItem?.Properties != null)
                        {
                            var costProperty = item.ActualItem.Properties
                                .FirstOrDefault(p => p.PropertyName.Equals("Cost", StringComparison.OrdinalIgnoreCase));

                            if (costProperty != null)
                            {
                                // decimal.TryParse uses the current culture and sets unitCost to 0
                                // when parsing fails. For example, "12.50" gives 12.50 and "n/a"
                                // gives 0. A missing Cost property also leaves the cost at 0.
                                decimal.TryParse(costProperty.PropertyValue, out unitCost);
                            }

                            itemName = item.ActualItem.Name;
                        }
                        else
                        {
                            unitCost = item.UnitCost;
                        }

                        var materialDetail = new JobMaterialDetail
                        {
                            ItemName = itemName,
                            Quantity = item.Quantity,
                            UnitCost = unitCost,
                            UnitPrice = item.UnitPrice
                        };

                        // As with labor, the job's material totals are built from each detail's
                        // computed TotalCost and TotalRevenue.
                        breakdown.MaterialDetails.Add(materialDetail);
                        breakdown.MaterialCost += materialDetail.TotalCost;
                        breakdown.MaterialRevenue += materialDetail.TotalRevenue;
                    }
                }

                // Custom charges breakdown with detailed analytics
                if (job.CustomCharges != null)
                {
                    foreach (var charge in job.CustomCharges)
                    {
                        // Revenue is taken from EffectivePrice, and the same Cost and
                        // EffectivePrice values are added to the job totals directly.
                        var chargeDetail = new JobCustomChargeDetail
                        {
                            Description = charge.Description ?? "Custom Charge",
                            Cost = charge.Cost,
                            Price = charge.EffectivePrice
                        };

                        breakdown.CustomChargeDetails.Add(chargeDetail);
                        breakdown.CustomChargeCost += charge.Cost;
                        breakdown.CustomChargeRevenue += charge.EffectivePrice;
                    }
                }

                breakdowns.Add(breakdown);
            }

            // Profit is read from each finished breakdown after all three line types have been
            // added up.
            return breakdowns.OrderByDescending(b => b.Profit).ToList();
        }

        /// <summary>
        /// Builds the summary data first, then lays out one page definition that QuestPDF flows
        /// across as many pages as the content needs. It uses Letter size, a 40-point margin and
        /// 10-point default text. GeneratePdf renders synchronously and returns the whole file in
        /// memory.
        /// </summary>
        public async Task<byte[]> GenerateFinancialSummaryPdfAsync(int organizationId, DateTime startDate, DateTime endDate, string periodType = "month")
        {
            var data = await GetPdfReportDataAsync(organizationId, startDate, endDate, periodType);

            // The composer callbacks capture data and run during GeneratePdf below, not when
            // Create is called.
            var document = QuestPDF.Fluent.Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.Letter);
                    page.Margin(40);
                    page.DefaultTextStyle(x => x.FontSize(10));

                    page.Header().Element(c => ComposeHeader(c, data.OrganizationName, "Financial Summary Report", data.DateRange));
                    page.Content().Element(c => ComposeFinancialSummaryContent(c, data));
                    page.Footer().Element(ComposeFooter);
                });
            });

            return document.GeneratePdf();
        }

        /// <summary>
        /// Same layout as the financial summary, with job-focused content. periodType is left at
        /// its default here.
        /// </summary>
        public async Task<byte[]> GenerateJobBreakdownPdfAsync(int organizationId, DateTime startDate, DateTime endDate)
        {
            var data = await GetPdfReportDataAsync(organizationId, startDate, endDate);

            var document = QuestPDF.Fluent.Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.Letter);
                    page.Margin(40);
                    page.DefaultTextStyle(x => x.FontSize(10));

                    page.Header().Element(c => ComposeHeader(c, data.OrganizationName, "Job Breakdown Report", data.DateRange));
                    page.Content().Element(c => ComposeJobBreakdownContent(c, data));
                    page.Footer().Element(ComposeFooter);
                });
            });

            return document.GeneratePdf();
        }

        /// <summary>
        /// Same page setup; only the title and the content composer differ.
        /// </summary>
        public async Task<byte[]> GenerateCustomerProfitabilityPdfAsync(int organizationId, DateTime startDate, DateTime endDate)
        {
            var data = await GetPdfReportDataAsync(organizationId, startDate, endDate);

            var document = QuestPDF.Fluent.Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.Letter);
                    page.Margin(40);
                    page.DefaultTextStyle(x => x.FontSize(10));

                    page.Header().Element(c => ComposeHeader(c, data.OrganizationName, "Customer Profitability Report", data.DateRange));
                    page.Content().Element(c => ComposeCustomerProfitabilityContent(c, data));
                    page.Footer().Element(ComposeFooter);
                });
            });

            return document.GeneratePdf();
        }

        /// <summary>
        /// Same page setup, with expense-focused content built from the shared summary data.
        /// </summary>
        public async Task<byte[]> GenerateExpenseAnalysisPdfAsync(int organizationId, DateTime startDate, DateTime endDate)
        {
            var data = await GetPdfReportDataAsync(organizationId, startDate, endDate);

            var document = QuestPDF.Fluent.Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.Letter);
                    page.Margin(40);
                    page.DefaultTextStyle(x => x.FontSize(10));

                    page.Header().Element(c => ComposeHeader(c, data.OrganizationName, "Expense Analysis Report", data.DateRange));
                    page.Content().Element(c => ComposeExpenseAnalysisContent(c, data));
                    page.Footer().Element(ComposeFooter);
                });
            });

            return document.GeneratePdf();
        }

        /// <summary>
        /// Also queries sales orders separately after loading the summary. The content uses that
        /// second list, while data supplies only the organization name and date range for the
        /// header.
        /// </summary>
        public async Task<byte[]> GenerateSalesOrdersBreakdownPdfAsync(int organizationId, DateTime startDate, DateTime endDate)
        {
            var data = await GetPdfReportDataAsync(organizationId, startDate, endDate);
            var salesOrders = await GetDetailedSalesOrderBreakdownAsync(organizationId, startDate, endDate);

            var document = QuestPDF.Fluent.Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.Letter);
                    page.Margin(40);
                    page.DefaultTextStyle(x => x.FontSize(10));

                    page.Header().Element(c => ComposeHeader(c, data.OrganizationName, "Sales Orders Report", data.DateRange));
                    page.Content().Element(c => ComposeSalesOrdersBreakdownContent(c, salesOrders));
                    page.Footer().Element(ComposeFooter);
                });
            });

            return document.GeneratePdf();
        }
    }
}
