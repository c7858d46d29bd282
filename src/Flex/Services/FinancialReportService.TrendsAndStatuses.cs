/*
 * Builds month-by-month revenue and profit series for jobs and sales orders, counts records per
 * status over a date range, and recomputes stored payment statuses, all for one organization. The
 * two trend methods walk calendar months from startDate's month to endDate's month, clip the first
 * and last month to the range, and query the context once per month. The status counts load the
 * matching rows and tally them in memory, leaving out zero counts. The recalculation changes
 * tracked entities and persists them all with one SaveChangesAsync at the end.
 */
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;

namespace Flex.Services;

public partial class FinancialReportService : IFinancialReportService
{
    /// <summary>
    /// Returns one entry per calendar month in the range, including months with no jobs, which get
    /// zero revenue, profit and count. JobRevenueRecognition.InPeriod decides which jobs fall in a
    /// month, using the counter-sales flag looked up once before the loop.
    /// </summary>
    public async Task<List<MonthlyRevenueTrend>> GetJobsRevenueTrendAsync(int organizationId, DateTime startDate, DateTime endDate)
    {
        var result = new List<MonthlyRevenueTrend>();
        var counterSalesMode = await IsCounterSalesModeAsync(organizationId);
        
        // Both bounds are cut to the first of their month so the loop steps by whole months; start
        // 15 Mar and end 10 May give Mar, Apr and May.
        var current = new DateTime(startDate.Year, startDate.Month, 1);
        var endMonth = new DateTime(endDate.Year, endDate.Month, 1);

        while (current <= endMonth)
        {
            var monthStart = current;
            var monthEnd = current.AddMonths(1);

            // Clips each month to the range, with endDate plus one day as the exclusive upper
            // bound; for the example above, March covers 15 Mar up to 1 Apr and May covers 1 May
            // up to 11 May.
            var effectiveStart = monthStart < startDate ? startDate : monthStart;
            var effectiveEnd = monthEnd > endDate.AddDays(1) ? endDate.AddDays(1) : monthEnd;

            // Items, labor items and custom charges are included because the sums below read them
            // in memory.
            var jobs = await _context.Jobs
                .Include(j => j.Items)
                .Include(j => j.LaborItems)
                .Include(j => j.CustomCharges)
                .Where(j => j.OrganizationId == organizationId)
                .Where(JobRevenueRecognition.InPeriod(effectiveStart, effectiveEnd, counterSalesMode))
                .ToListAsync();

            decimal monthRevenue = 0;
            decimal monthProfit = 0;
            foreach (var job in jobs)
            {
                var itemRevenue = job.Items?.Sum(i => i.TotalPrice) ?? 0;
                var laborRevenue = job.LaborItems?.Sum(l => l.CustomerTotal) ?? 0;
                var chargeRevenue = job.CustomCharges?.Sum(c => c.EffectivePrice) ?? 0;
                var jobRevenue = itemRevenue + laborRevenue + chargeRevenue;
                monthRevenue += jobRevenue;

                // Labor cost is the actual cost once any actual hours are recorded, otherwise the
                // estimate; custom charges carry no cost. Items priced 500 costing 300, labor
                // billed 200 costing 120 and a 50 charge give revenue 750 and profit 330.
                var itemCost = job.Items?.Sum(i => i.TotalCost) ?? 0;
                var laborCost = job.LaborItems?.Sum(l => l.ActualHours > 0 ? l.ActualCost : l.EstimatedCost) ?? 0;
                monthProfit += jobRevenue - itemCost - laborCost;
            }

            // Month is the abbreviated month name in the current culture, so Year is kept beside
            // it for ranges that cross a year.
            result.Add(new MonthlyRevenueTrend
            {
                Month = monthStart.ToString("MMM"),
                Year = monthStart.Year,
                Revenue = monthRevenue,
                Profit = monthProfit,
                Count = jobs.Count
            });

            current = current.AddMonths(1);
        }

        return result;
    }

    /// <summary>
    /// Only Complete or Delivered orders count; each falls in the month of its actual delivery
    /// date, or of its order date when none is set.
    /// </summary>
    public async Task<List<MonthlyRevenueTrend>> GetSalesOrdersRevenueTrendAsync(int organizationId, DateTime startDate, DateTime endDate)
    {
        var result = new List<MonthlyRevenueTrend>();
        
        var current = new DateTime(startDate.Year, startDate.Month, 1);
        var endMonth = new DateTime(endDate.Year, endDate.Month, 1);

        while (current <= endMonth)
        {
            var monthStart = current;
            var monthEnd = current.AddMonths(1);

            var effectiveStart = monthStart < startDate ? startDate : monthStart;
            var effectiveEnd = monthEnd > endDate.AddDays(1) ? endDate.AddDays(1) : monthEnd;

            var salesOrders = await _context.SalesOrders
                .Include(so => so.Items)
                .Where(so => so.OrganizationId == organizationId &&
                            (so.Status == "Complete" || so.Status == "Delivered") &&
                            ((so.ActualDeliveryDate != null && so.ActualDeliveryDate >= effectiveStart && so.ActualDeliveryDate < effectiveEnd) ||
                             (so.ActualDeliveryDate == null && so.OrderDate >= effectiveStart && so.OrderDate < effectiveEnd)))
                .ToListAsync();

            decimal monthRevenue = 0;
            decimal monthProfit = 0;
            foreach (var order in salesOrders)
            {
                monthRevenue += order.SubTotal;
                // Cost is unit cost times quantity ordered; SubTotal 1000 with items 10 × 30 and 5
                // × 40 gives cost 500 and profit 500.
                var itemCost = order.Items.Sum(item => item.UnitCost * item.QuantityOrdered);
                monthProfit += order.SubTotal - itemCost;
            }

            result.Add(new MonthlyRevenueTrend
            {
                Month = monthStart.ToString("MMM"),
                Year = monthStart.Year,
                Revenue = monthRevenue,
                Profit = monthProfit,
                Count = salesOrders.Count
            });

            current = current.AddMonths(1);
        }

        return result;
    }

    /// <summary>
    /// Counts jobs created in the range for each JobStatus value, keyed by the enum name; statuses
    /// with no jobs get no key, so an empty range yields an empty dictionary.
    /// </summary>
    public async Task<Dictionary<string, int>> GetJobsByStatusAsync(int organizationId, DateTime startDate, DateTime endDate)
    {
        // The whole of endDate's day is counted, so any time of day on endDate is dropped.
        var endExclusive = endDate.Date.AddDays(1);
        var jobs = await _context.Jobs
            .Where(j => j.OrganizationId == organizationId && 
                       j.CreatedDate >= startDate && 
                       j.CreatedDate < endExclusive)
            .ToListAsync();

        var result = new Dictionary<string, int>();
        
        foreach (JobStatus status in Enum.GetValues(typeof(JobStatus)))
        {
            var count = jobs.Count(j => j.Status == status);
            if (count > 0)
            {
                result[status.ToString()] = count;
            }
        }

        return result;
    }

    /// <summary>
    /// Uses six fixed keys, with Complete folded into Delivered. Orders with any other status
    /// string are not counted.
    /// </summary>
    public async Task<Dictionary<string, int>> GetSalesOrdersByStatusAsync(int organizationId, DateTime startDate, DateTime endDate)
    {
        var salesOrders = await _context.SalesOrders
            .Where(so => so.OrganizationId == organizationId && 
                        so.OrderDate >= startDate && 
                        so.OrderDate < endDate.Date.AddDays(1))
            .ToListAsync();

        var result = new Dictionary<string, int>
        {
            ["Pending"] = salesOrders.Count(so => so.Status == "Pending"),
            ["Picking"] = salesOrders.Count(so => so.Status == "Picking"),
            ["Packed"] = salesOrders.Count(so => so.Status == "Packed"),
            ["Shipped"] = salesOrders.Count(so => so.Status == "Shipped"),
            ["Delivered"] = salesOrders.Count(so => so.Status == "Delivered" || so.Status == "Complete"),
            ["Cancelled"] = salesOrders.Count(so => so.Status == "Cancelled")
        };

        // The keys are copied with ToList first so that entries can be removed without changing
        // the dictionary while it is being enumerated.
        foreach (var key in result.Where(kvp => kvp.Value == 0).Select(kvp => kvp.Key).ToList())
        {
            result.Remove(key);
        }

        return result;
    }

    /// <summary>
    /// Returns how many jobs and orders got a new payment status. Changes to an order's AmountPaid
    /// are saved but not counted.
    /// </summary>
    public async Task<(int jobsUpdated, int salesOrdersUpdated)> RecalculateAllPaymentStatusesAsync(int organizationId)
    {
        int jobsUpdated = 0;
        int salesOrdersUpdated = 0;

        var jobs = await _context.Jobs
            .Include(j => j.Invoices)
            .Where(j => j.OrganizationId == organizationId)
            .ToListAsync();

        foreach (var job in jobs)
        {
            // The amount paid is cash plus store credit over all invoices.
            var totalPaid = job.Invoices.Sum(inv => inv.AmountPaid + inv.StoreCreditApplied);
            var jobTotal = job.TotalPrice;
            
            string newStatus;
            // For a total of 100, paying 120 gives Overpaid, 100 gives Paid, 40 gives Partial and
            // 0 gives Unpaid. A job whose total is zero or less is never Paid or Overpaid; with
            // any payment it is Partial.
            if (totalPaid > jobTotal && jobTotal > 0)
            {
                newStatus = "Overpaid";
            }
            else if (totalPaid >= jobTotal && jobTotal > 0)
            {
                newStatus = "Paid";
            }
            else if (totalPaid > 0)
            {
                newStatus = "Partial";
            }
            else
            {
                newStatus = "Unpaid";
            }

            if (job.PaymentStatus != newStatus)
            {
                job.PaymentStatus = newStatus;
                jobsUpdated++;
            }
        }

        var salesOrders = await _context.SalesOrders
            .Include(so => so.Invoices)
            .Where(so => so.OrganizationId == organizationId)
            .ToListAsync();

        foreach (var order in salesOrders)
        {
            var totalPaid = order.Invoices.Sum(inv => inv.AmountPaid + inv.StoreCreditApplied);
            var orderTotal = order.TotalAmount;
            
            if (order.AmountPaid != totalPaid)
            {
                order.AmountPaid = totalPaid;
            }

            string newStatus;
            // Any payment outranks Cancelled and Invoiced, which are kept only while nothing is
            // paid. Orders have no Overpaid state, so paying more than the total still gives Paid.
            if (totalPaid >= orderTotal && orderTotal > 0)
            {
                newStatus = "Paid";
            }
            else if (totalPaid > 0)
            {
                newStatus = "Partial";
            }
            else if (order.PaymentStatus == "Cancelled")
            {
                newStatus = "Cancelled";
            }
            else if (order.PaymentStatus == "Invoiced")
            {
                newStatus = "Invoiced";
            }
            else
            {
                newStatus = "Pending";
            }

            if (order.PaymentStatus != newStatus)
            {
                order.PaymentStatus = newStatus;
                salesOrdersUpdated++;
            }
        }

        // One call persists the changes to both jobs and orders; nothing is written before this
        // point.
        await _context.SaveChangesAsync();

        return (jobsUpdated, salesOrdersUpdated);
    }
}
