/*
 * Builds dashboard figures for one organization: revenue and profit for the current month, revenue
 * for the previous month, and the balance still owed. Each figure adds three sources: jobs picked
 * by JobRevenueRecognition.InPeriod, sales orders marked Complete or Delivered, and standalone
 * invoices tied to neither a job nor a sales order. The queries run one after another on the
 * shared _context, and the totals are added up in memory after ToListAsync. Both month windows are
 * half-open ranges, from start inclusive to end exclusive.
 */
using Microsoft.EntityFrameworkCore;
using Flex.Models;
using Flex.ViewModels;

namespace Flex.Services
{
    public partial class FinancialReportService : IFinancialReportService
    {
        /// <summary>
        /// Returns a dashboard summary:
        ///   This month = first day of the month 00:00 to end of today
        ///   Last month = first day of last month to first day of this month
        ///   Outstanding = unpaid job, sales order and standalone invoices
        /// </summary>
        public async Task<DashboardSummary> GetDashboardSummaryAsync(int organizationId)
        {
            // All bounds derive from UTC time, so the month boundary follows UTC rather than the
            // organization's local clock.
            var now = DateTime.UtcNow;
            var thisMonthStart = new DateTime(now.Year, now.Month, 1);
            // AddMonths handles the year rollover, so in January this gives the first of the
            // previous December.
            var lastMonthStart = thisMonthStart.AddMonths(-1);
            // The exclusive end is tomorrow at midnight, so anything dated today is included; if
            // now is the 15th at 14:00, the current window runs from the 1st 00:00 up to but not
            // including the 16th 00:00.
            var endDateInclusive = now.Date.AddDays(1);

            var summary = new DashboardSummary();

            // The same mode flag is passed to InPeriod for both months, so both periods use the
            // same job recognition rule.
            var isCounterSalesMode = await IsCounterSalesModeAsync(organizationId);

            // === THIS MONTH ===

            // Job revenue (recognized jobs in current month)
            var thisMonthJobs = await _context.Jobs
                .Include(j => j.Items)
                .Include(j => j.LaborItems)
                .Where(j => j.OrganizationId == organizationId)
                .Where(JobRevenueRecognition.InPeriod(thisMonthStart, endDateInclusive, isCounterSalesMode))
                .ToListAsync();

            decimal thisMonthJobRevenue = 0;
            decimal thisMonthJobProfit = 0;
            foreach (var job in thisMonthJobs)
            {
                thisMonthJobRevenue += job.TotalPrice;
                var itemsCost = job.Items?.Sum(i => i.TotalCost) ?? 0;
                // Labor is costed at actual cost once any hours are logged, otherwise at the
                // estimate; a null collection adds 0.
                var laborCost = job.LaborItems?.Sum(l => l.ActualHours > 0 ? l.ActualCost : l.EstimatedCost) ?? 0;
                thisMonthJobProfit += job.TotalPrice - itemsCost - laborCost;
            }

            // SalesOrder revenue (completed/delivered in current month)
            var thisMonthOrders = await _context.SalesOrders
                .Include(so => so.Items)
                .Where(so => so.OrganizationId == organizationId
                    && (so.Status == "Complete" || so.Status == "Delivered")
                    && ((so.ActualDeliveryDate != null && so.ActualDeliveryDate >= thisMonthStart && so.ActualDeliveryDate < endDateInclusive)
                        || (so.ActualDeliveryDate == null && so.OrderDate >= thisMonthStart && so.OrderDate < endDateInclusive)))
                .ToListAsync();

            decimal thisMonthOrderRevenue = 0;
            decimal thisMonthOrderProfit = 0;
            // A sales order is dated by its actual delivery date when one is set, otherwise by its
            // order date, so each order falls into exactly one month.
            foreach (var order in thisMonthOrders)
            {
                thisMonthOrderRevenue += order.SubTotal;
                // Cost is unit cost times the quantity ordered, read from Items loaded by the
                // Include above.
                var orderCost = order.Items.Sum(item => item.UnitCost * item.QuantityOrdered);
                thisMonthOrderProfit += order.SubTotal - orderCost;
            }

            // Standalone invoices (time & materials)
            var thisMonthStandalone = await _context.Invoices
                .Where(i => i.IsStandalone
                    && !i.IsConsolidatedInvoice
                    && i.ConsolidatedIntoInvoiceId == null
                    && i.JobId == null
                    && i.SalesOrderId == null
                    && i.OrganizationId == organizationId
                    && i.Status != InvoiceStatus.Cancelled
                    && i.InvoiceDate >= thisMonthStart && i.InvoiceDate < endDateInclusive)
                .Select(i => i.Subtotal)
                .ToListAsync();

            // An empty result sums to 0.
            var thisMonthStandaloneRevenue = thisMonthStandalone.Sum();

            summary.RevenueThisMonth = thisMonthJobRevenue + thisMonthOrderRevenue + thisMonthStandaloneRevenue;
            // Standalone revenue is added to profit in full, because no cost is subtracted for it.
            summary.ProfitThisMonth = thisMonthJobProfit + thisMonthOrderProfit + thisMonthStandaloneRevenue;

            // === LAST MONTH ===
            var lastMonthJobs = await _context.Jobs
                .Include(j => j.Items)
                .Include(j => j.LaborItems)
                .Where(j => j.OrganizationId == organizationId)
                .Where(JobRevenueRecognition.InPeriod(lastMonthStart, thisMonthStart, isCounterSalesMode))
                .ToListAsync();

            // Only revenue is needed for last month, so no job costs are computed here.
            var lastMonthJobRevenue = lastMonthJobs.Sum(j => j.TotalPrice);

            var lastMonthOrders = await _context.SalesOrders
                .Where(so => so.OrganizationId == organizationId
                    && (so.Status == "Complete" || so.Status == "Delivered")
                    && ((so.ActualDeliveryDate != null && so.ActualDeliveryDate >= lastMonthStart && so.ActualDeliveryDate < thisMonthStart)
                        || (so.ActualDeliveryDate == null && so.OrderDate >= lastMonthStart && so.OrderDate < thisMonthStart)))
                .ToListAsync();

            // These orders are loaded without Items because only SubTotal is summed.
            var lastMonthOrderRevenue = lastMonthOrders.Sum(so => so.SubTotal);

            var lastMonthStandalone = await _context.Invoices
                .Where(i => i.IsStandalone
                    && !i.IsConsolidatedInvoice
                    && i.ConsolidatedIntoInvoiceId == null
                    && i.JobId == null
                    && i.SalesOrderId == null
                    && i.OrganizationId == organizationId
                    && i.Status != InvoiceStatus.Cancelled
                    && i.InvoiceDate >= lastMonthStart && i.InvoiceDate < thisMonthStart)
                .Select(i => i.Subtotal)
                .ToListAsync();

            var lastMonthStandaloneRevenue = lastMonthStandalone.Sum();

            summary.RevenueLastMonth = lastMonthJobRevenue + lastMonthOrderRevenue + lastMonthStandaloneRevenue;

            // === OUTSTANDING INVOICES ===
            var outstandingStatuses = new[] { InvoiceStatus.Sent, InvoiceStatus.Viewed, InvoiceStatus.PartiallyPaid, InvoiceStatus.Overdue, InvoiceStatus.Outstanding };

            // Job invoices are matched to the organization through their Job's OrganizationId, not
            // the invoice's own. Total is subtotal plus tax, where an override wins; otherwise the
            // rate is a percentage of TaxableSubtotal, falling back to Subtotal. For example,
            // subtotal 200, taxable 150, rate 8 gives 200 + 12 = 212.
            var orgInvoices = await _context.Invoices
                .Where(i => outstandingStatuses.Contains(i.Status)
                    && !i.IsConsolidatedInvoice
                    && i.ConsolidatedIntoInvoiceId == null
                    && i.Job != null && i.Job.OrganizationId == organizationId)
                .Select(i => new
                {
                    Total = i.Subtotal + (i.TaxAmountOverride ?? ((i.TaxableSubtotal ?? i.Subtotal) * (i.TaxRate / 100))),
                    i.AmountPaid,
                    i.StoreCreditApplied
                })
                .ToListAsync();

            // Balance is total minus cash paid minus store credit; an overpaid invoice gives a
            // negative balance that lowers the sum.
            var outstandingJobs = orgInvoices.Sum(i => i.Total - i.AmountPaid - i.StoreCreditApplied);

            // Sales orders have no separate invoice record here; any Complete or Delivered order
            // whose PaymentStatus is not "Paid" counts, and its balance is SubTotal minus
            // AmountPaid, with no tax added.
            var outstandingOrderInvoices = await _context.SalesOrders
                .Where(so => so.OrganizationId == organizationId
                    && (so.Status == "Complete" || so.Status == "Delivered")
                    && so.PaymentStatus != "Paid")
                .Select(so => new { so.SubTotal, so.AmountPaid })
                .ToListAsync();

            var outstandingOrders = outstandingOrderInvoices.Sum(so => so.SubTotal - so.AmountPaid);

            // Same statuses and tax formula as the job invoices, but here the organization is
            // matched on the invoice itself.
            var standaloneOutstanding = await _context.Invoices
                    .Where(i => outstandingStatuses.Contains(i.Status)
                        && !i.IsConsolidatedInvoice
                        && i.ConsolidatedIntoInvoiceId == null
                        && i.IsStandalone
                        && i.JobId == null
                        && i.SalesOrderId == null
                        && i.OrganizationId == organizationId)
                    .Select(i => new
                    {
                        Total = i.Subtotal + (i.TaxAmountOverride ?? ((i.TaxableSubtotal ?? i.Subtotal) * (i.TaxRate / 100))),
                        i.AmountPaid,
                        i.StoreCreditApplied
                    })
                    .ToListAsync();

            var outstandingStandalone = standaloneOutstanding.Sum(i => i.Total - i.AmountPaid - i.StoreCreditApplied);

            // The three balances are added without netting them against each other, so a negative
            // balance from one source lowers the total.
            summary.OutstandingInvoices = outstandingJobs + outstandingOrders + outstandingStandalone;

            return summary;
        }
    }
}
