/*
 * Builds financial figures for one organization over a date range by querying jobs, sales orders
 * and invoices through the EF Core context and summing their amounts into view-model objects.
 * GetFinancialReportAsync reads the organization's counter-sales mode once and hands it to every
 * core helper, so all sections of one report use the same job revenue-recognition rule. The public
 * single-section methods read that mode themselves before calling the same core helpers. Period
 * data is built by splitting the range into periods, then running cost, revenue, profit and loss
 * steps that all write into one FinancialPeriodData per period.
 */
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

public partial class FinancialReportService : IFinancialReportService
{
    /// <summary>
    /// Shared by every query in the service; each call is awaited before the next starts, as a
    /// single DbContext does not allow overlapping operations.
    /// </summary>
    private readonly ApplicationDbContext _context;
    private readonly ILogger<FinancialReportService> _logger;

    public FinancialReportService(ApplicationDbContext context, ILogger<FinancialReportService> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<FinancialReportViewModel> GetFinancialReportAsync(
        int organizationId, 
        DateTime startDate, 
        DateTime endDate)
    {
        // DateRangeLabel shows an abbreviated month, a two-digit day and a four-digit year for
        // each end, formatted with the current culture.
        var report = new FinancialReportViewModel
        {
            StartDate = startDate,
            EndDate = endDate,
            DateRangeLabel = $"{startDate:MMM dd, yyyy} - {endDate:MMM dd, yyyy}"
        };

        // Read once here so the period, revenue, customer, job and summary sections agree on which
        // jobs count as earned.
        var counterSalesMode = await IsCounterSalesModeAsync(organizationId);

        // The full report always groups by month; other groupings are only reachable through
        // GetPeriodDataAsync.
        report.PeriodData = await GetPeriodDataCoreAsync(organizationId, startDate, endDate, "month", counterSalesMode);
        report.ExpensesByCategory = await GetExpenseBreakdownAsync(organizationId, startDate, endDate);
        report.RevenueBySource = await GetRevenueBreakdownCoreAsync(organizationId, startDate, endDate, counterSalesMode);
        // Customer and job rankings are both capped at 10 entries.
        report.ProfitByCustomer = await GetProfitByCustomerCoreAsync(organizationId, startDate, endDate, 10, counterSalesMode);
        report.TopProfitableJobs = await GetTopProfitableJobsCoreAsync(organizationId, startDate, endDate, 10, counterSalesMode);
        report.LossesByType = await GetLossBreakdownAsync(organizationId, startDate, endDate);
        // Must run after PeriodData is filled, because the summary is computed from that list;
        // moving it earlier would pass it an unset value.
        report.Summary = await CalculateSummaryAsync(organizationId, startDate, endDate, report.PeriodData, counterSalesMode);

        return report;
    }

    /// <summary>
    /// Public entry point that looks up the counter-sales mode on each call; periodType defaults to
    /// "month".
    /// </summary>
    public async Task<List<FinancialPeriodData>> GetPeriodDataAsync(
        int organizationId, 
        DateTime startDate, 
        DateTime endDate, 
        string periodType = "month")
    {
        var counterSalesMode = await IsCounterSalesModeAsync(organizationId);
        return await GetPeriodDataCoreAsync(organizationId, startDate, endDate, periodType, counterSalesMode);
    }

    private async Task<List<FinancialPeriodData>> GetPeriodDataCoreAsync(
        int organizationId, 
        DateTime startDate, 
        DateTime endDate, 
        string periodType,
        bool counterSalesMode)
    {
        // Stays empty if GeneratePeriodStarts yields no starts, and the empty list is returned.
        var periods = new List<FinancialPeriodData>();

        // Generate period boundaries
        var periodStarts = GeneratePeriodStarts(startDate, endDate, periodType);

        foreach (var periodStart in periodStarts)
        {
            // Every query below counts the whole of periodEnd's day, so periodEnd is the period's
            // last day, not the next period's start.
            var periodEnd = GetPeriodEnd(periodStart, periodType).AddDays(-1);
            // The last period is cut off at the requested end, so partial months still get a row.
            if (periodEnd > endDate) periodEnd = endDate;

            // PeriodStart is the unclipped start, while PeriodEnd may be clipped to endDate above.
            var periodData = new FinancialPeriodData
            {
                Period = GetPeriodLabel(periodStart, periodType),
                PeriodStart = periodStart,
                PeriodEnd = periodEnd
            };

            // Get Expenses for this period
            await AddPeriodCostsAsync(organizationId, periodStart, periodEnd, periodData);

            // Get Revenue for this period
            await PopulateRevenueDataAsync(organizationId, periodStart, periodEnd, periodData, counterSalesMode);

            // Get Profit for this period
            await PopulateProfitDataAsync(organizationId, periodStart, periodEnd, periodData, counterSalesMode);

            // Get Losses for this period
            await CalculateCancelledAndConsolidatedLossesAsync(organizationId, periodStart, periodEnd, periodData);

            // Rows are added in the order GeneratePeriodStarts produces them.
            periods.Add(periodData);
        }

        return periods;
    }

    /// <summary>
    /// Every figure is added with +=, so the results accumulate onto whatever the passed
    /// FinancialPeriodData already holds rather than replacing it.
    /// </summary>
    private async Task PopulateRevenueDataAsync(
        int organizationId,
        DateTime startDate,
        DateTime endDate,
        FinancialPeriodData data,
        bool counterSalesMode)
    {
        // Revenue queries use an exclusive upper bound of midnight after endDate's calendar day,
        // so anything timestamped on the last day counts. Example: endDate 2024-03-31 14:00 gives
        // a bound of 2024-04-01 00:00. The expense and loss queries use the same bound.
        var endDateInclusive = endDate.Date.AddDays(1);

        // Child collections are loaded with the jobs so the sums below run in memory; which jobs
        // fall in the period is decided by JobRevenueRecognition.InPeriod for the given mode.
        var completedJobs = await _context.Jobs
            .Include(j => j.Items)
            .Include(j => j.LaborItems)
            .Include(j => j.CustomCharges)
            .Where(j => j.OrganizationId == organizationId)
            .Where(JobRevenueRecognition.InPeriod(startDate, endDateInclusive, counterSalesMode))
            .ToListAsync();

        foreach (var job in completedJobs)
        {
            // A null collection counts as zero. Example: items 100, labor 50 and custom charges 25
            // add 175 to JobRevenue.
            var itemRevenue = job.Items?.Sum(i => i.TotalPrice) ?? 0;
            var laborRevenue = job.LaborItems?.Sum(l => l.CustomerTotal) ?? 0;
            var customRevenue = job.CustomCharges?.Sum(c => c.EffectivePrice) ?? 0;

            data.JobRevenue += itemRevenue + laborRevenue + customRevenue;
        }

        // Sales Order Revenue (Book Rule: count after delivery/fulfillment, not order row creation)
        var completedSOs = await _context.SalesOrders
            .Where(so => so.OrganizationId == organizationId &&
                        (so.Status == "Complete" || so.Status == "Delivered") &&
                        ((so.ActualDeliveryDate != null
                          && so.ActualDeliveryDate >= startDate
                          && so.ActualDeliveryDate < endDateInclusive)
                         || (so.ActualDeliveryDate == null
                          && so.OrderDate >= startDate
                          && so.OrderDate < endDateInclusive)))
            .ToListAsync();

        // Sales orders count only when Complete or Delivered, dated by ActualDeliveryDate, or by
        // OrderDate when no delivery date is set, and they contribute their SubTotal.
        data.SalesOrderRevenue += completedSOs.Sum(so => so.SubTotal);

        // Standalone Invoices (not linked to Job, SalesOrder, or consolidated).
        var standaloneInvoices = await _context.Invoices
            .Where(i => i.OrganizationId == organizationId &&
                        i.IsStandalone &&
                        !i.IsConsolidatedInvoice &&
                        i.ConsolidatedIntoInvoiceId == null &&
                        i.JobId == null &&
                        i.SalesOrderId == null &&
                        i.Status != InvoiceStatus.Cancelled &&
                        i.InvoiceDate >= startDate &&
                        i.InvoiceDate < endDateInclusive)
            .ToListAsync();

        // Standalone invoices contribute their Total, while sales orders above contribute
        // SubTotal.
        data.StandaloneRevenue += standaloneInvoices.Sum(i => i.Total);

        // These five statuses define "outstanding" for the job and consolidated invoice queries;
        // the standalone query instead excludes Cancelled and Paid.
        var outstandingStatuses = new[]
        {
            InvoiceStatus.Sent,
            InvoiceStatus.Viewed,
            InvoiceStatus.PartiallyPaid,
            InvoiceStatus.Overdue,
            InvoiceStatus.Outstanding
        };

        // Outstanding Job invoices
        var outstandingJobInvoices = await _context.Invoices
            .Where(i => outstandingStatuses.Contains(i.Status)
                     && i.ConsolidatedIntoInvoiceId == null
                     && !i.IsConsolidatedInvoice
                     && i.JobId != null
                     && i.Job!.OrganizationId == organizationId
                     && i.InvoiceDate >= startDate
                     && i.InvoiceDate < endDateInclusive)
            .ToListAsync();

        // Job invoices are matched to the organization through their job, not through the
        // invoice's own OrganizationId, and invoices merged into a consolidated invoice are left
        // out.
        foreach (var inv in outstandingJobInvoices)
        {
            var baseAmount = inv.Subtotal;
            // An explicit tax override wins; otherwise tax is the taxable subtotal, or the whole
            // subtotal when none is set, times TaxRate / 100. Example: Subtotal 200,
            // TaxableSubtotal 150, TaxRate 8 gives tax 12 and total 212.
            var taxAmount = inv.TaxAmountOverride ?? ((inv.TaxableSubtotal ?? inv.Subtotal) * (inv.TaxRate / 100));
            var total = baseAmount + taxAmount;
            // Continuing the example: paid 100 and store credit 12 leave 100 outstanding. The
            // result is not floored at zero, so an overpaid invoice lowers the sum.
            data.OutstandingJobRevenue += total - inv.AmountPaid - inv.StoreCreditApplied;
        }

        // Outstanding SO revenue
        var outstandingSORevenue = await _context.SalesOrders
            .Where(so => so.OrganizationId == organizationId &&
                        (so.Status == "Complete" || so.Status == "Delivered") &&
                        so.PaymentStatus != "Paid" &&
                        ((so.ActualDeliveryDate != null
                          && so.ActualDeliveryDate >= startDate
                          && so.ActualDeliveryDate < endDateInclusive)
                         || (so.ActualDeliveryDate == null
                          && so.OrderDate >= startDate
                          && so.OrderDate < endDateInclusive)))
            .ToListAsync();

        // Only Complete or Delivered orders whose PaymentStatus is not "Paid" count; each adds
        // SubTotal + TaxAmount - AmountPaid, so store credit plays no part here.
        data.OutstandingSalesOrderRevenue += outstandingSORevenue.Sum(so => so.SubTotal + so.TaxAmount - so.AmountPaid);

        // Outstanding standalone invoices
        var outstandingStandaloneRevenue = await _context.Invoices
            .Where(i => i.OrganizationId == organizationId &&
                        i.IsStandalone &&
                        !i.IsConsolidatedInvoice &&
                        i.ConsolidatedIntoInvoiceId == null &&
                        i.JobId == null &&
                        i.SalesOrderId == null &&
                        i.Status != InvoiceStatus.Cancelled &&
                        i.Status != InvoiceStatus.Paid &&
                        i.InvoiceDate >= startDate &&
                        i.InvoiceDate < endDateInclusive)
            .ToListAsync();

        // Uses the invoice's stored BalanceDue instead of rebuilding the total from subtotal and
        // tax.
        data.OutstandingStandaloneRevenue += outstandingStandaloneRevenue.Sum(i => i.BalanceDue);

        // Outstanding consolidated invoices
        var outstandingConsolidatedInvoices = await _context.Invoices
            .Where(i => i.OrganizationId == organizationId
                     && outstandingStatuses.Contains(i.Status)
                     && i.IsConsolidatedInvoice
                     && i.ConsolidatedIntoInvoiceId == null
                     && i.InvoiceDate >= startDate
                     && i.InvoiceDate < endDateInclusive)
            .ToListAsync();

        // Only top-level consolidated invoices are summed, and the job query excludes invoices
        // merged into them, so a merged balance is counted here and not also as a job invoice.
        foreach (var inv in outstandingConsolidatedInvoices)
        {
            var baseAmount = inv.Subtotal;
            // Same tax rule as for outstanding job invoices.
            var taxAmount = inv.TaxAmountOverride ?? ((inv.TaxableSubtotal ?? inv.Subtotal) * (inv.TaxRate / 100));
            var total = baseAmount + taxAmount;
            data.OutstandingCombinedRevenue += total - inv.AmountPaid - inv.StoreCreditApplied;
        }
    }

    /// <summary>
    /// Fills attributed costs and per-category revenue using the same job selection as
    /// PopulateRevenueDataAsync, so costs line up with the revenue counted for the period; figures
    /// are added with +=.
    /// </summary>
    private async Task PopulateProfitDataAsync(
        int organizationId, 
        DateTime startDate, 
        DateTime endDate, 
        FinancialPeriodData data,
        bool counterSalesMode)
    {
        // Same exclusive upper bound as the revenue queries: midnight after endDate's calendar
        // day.
        var endDateInclusive = endDate.Date.AddDays(1);

        // Calculate Costs and Revenue from completed Jobs
        var completedJobs = await _context.Jobs
            .Include(j => j.Items)!.ThenInclude(ji => ji.ActualItem)!.ThenInclude(i => i!.Properties)
            .Include(j => j.LaborItems)
            .Include(j => j.CustomCharges)
            .Where(j => j.OrganizationId == organizationId)
            .Where(JobRevenueRecognition.InPeriod(startDate, endDateInclusive, counterSalesMode))
            .ToListAsync();

        // Each job item's ActualItem and that item's Properties are eager-loaded in the query
        // above for the cost lookups below.
        foreach (var job in completedJobs)
        {
            // Materials (Attributed Cost - Actual)
            foreach (var item in job.Items)
            {
                // A linked, non-deleted item supplies cost and shipping through the helper
                // methods; otherwise the job item's stored TotalCost is used and no shipping cost
                // is added.
                if (item.ActualItem != null && !item.ActualItem.IsDeleted)
                {
                    data.AttributedMaterialCosts += GetItemCost(item.ActualItem);
                    data.AttributedShippingCosts += GetItemShippingCost(item.ActualItem);
                }
                else
                {
                    data.AttributedMaterialCosts += item.TotalCost;
                }
            }

            // Labor (Attributed Cost)
            // Match Dashboard logic: actual cost if time logged, else estimate
            data.AttributedLaborCosts += job.LaborItems?.Sum(l => l.ActualHours > 0 ? l.ActualCost : l.EstimatedCost) ?? 0;

            // Custom Charges (Attributed Cost)
            data.AttributedCustomCharges += job.CustomCharges?.Sum(c => c.Cost) ?? 0;

            // Misc / Revenue
            data.MaterialRevenue += job.Items?.Sum(i => i.TotalPrice) ?? 0;
            // Same labor and custom-charge revenue sums as the job revenue in
            // PopulateRevenueDataAsync, kept here split by category.
            data.LaborRevenue += job.LaborItems?.Sum(l => l.CustomerTotal) ?? 0;
            data.CustomChargeRevenue += job.CustomCharges?.Sum(c => c.EffectivePrice) ?? 0;
        }

        // Calculate Material Costs from completed Sales Orders
        var completedSOs = await _context.SalesOrders
            .Include(so => so.Items)
            .Where(so => so.OrganizationId == organizationId &&
                        (so.Status == "Complete" || so.Status == "Delivered") &&
                        ((so.ActualDeliveryDate != null
                          && so.ActualDeliveryDate >= startDate
                          && so.ActualDeliveryDate < endDateInclusive)
                         || (so.ActualDeliveryDate == null
                          && so.OrderDate >= startDate
                          && so.OrderDate < endDateInclusive)))
            .ToListAsync();

        // Sales orders are selected with the same status and date rules as the revenue query.
        foreach (var so in completedSOs)
        {
            foreach (var item in so.Items)
            {
                // Cost uses the ordered quantity. Example: UnitCost 12.50 with QuantityOrdered 4
                // adds 50.
                data.AttributedMaterialCosts += (item.UnitCost * item.QuantityOrdered);
            }
            // Adds the same SubTotal that PopulateRevenueDataAsync adds to SalesOrderRevenue.
            data.SalesOrderItemRevenue += so.SubTotal;
        }
    }

    /// <summary>
    /// Public entry point that reads the counter-sales mode itself before delegating to the core
    /// breakdown.
    /// </summary>
    public async Task<List<RevenueBreakdown>> GetRevenueBreakdownAsync(
        int organizationId, 
        DateTime startDate, 
        DateTime endDate)
    {
        var counterSalesMode = await IsCounterSalesModeAsync(organizationId);
        return await GetRevenueBreakdownCoreAsync(organizationId, startDate, endDate, counterSalesMode);
    }
}
