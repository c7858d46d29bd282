/*
 * Builds the profit-and-loss pieces of the financial report for one organization over a date
 * range: revenue split by source, losses from cancelled work, and profit per job. Every query
 * filters by organization and turns the end date into an exclusive bound at the midnight after it.
 * Job revenue and job profit both select jobs through JobRevenueRecognition.InPeriod with the
 * counter-sales flag. Both price a job as item TotalPrice plus labor CustomerTotal plus custom
 * charge EffectivePrice. The public wrappers look that flag up with IsCounterSalesModeAsync before
 * calling their core methods, and all totals are summed in memory after loading.
 */
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

public partial class FinancialReportService : IFinancialReportService
{
    // Gross sales: revenue generated from jobs/sales orders/standalone invoices, regardless of collection.
    private async Task<List<RevenueBreakdown>> GetRevenueBreakdownCoreAsync(
        int organizationId,
        DateTime startDate,
        DateTime endDate,
        bool counterSalesMode)
    {
        var breakdown = new List<RevenueBreakdown>();
        // The date part plus one day gives an exclusive upper bound: an end of day 31 at 15:00
        // becomes 00:00 of day 32, so every record on day 31 passes the < test. The start date is
        // used as given, time included.
        var endDateInclusive = endDate.Date.AddDays(1);

        // 1. Job revenue
        var jobs = await _context.Jobs
            .Include(j => j.Items)
            .Include(j => j.LaborItems)
            .Include(j => j.CustomCharges)
            .Include(j => j.Invoices)
            .Where(j => j.OrganizationId == organizationId)
            .Where(JobRevenueRecognition.InPeriod(startDate, endDateInclusive, counterSalesMode))
            .ToListAsync();

        // Collected is the full job total; outstanding is the balance still due on the
        // job's non-consolidated invoices.
        decimal collectedJobsAmount = 0;
        decimal outstandingJobsAmount = 0;

        // Items, labor and charges were loaded with Include, so these sums run in memory rather
        // than as separate queries.
        foreach (var job in jobs)
        {
            // Revenue is job charges only; shipping is not included.
            var materials = job.Items ==  null ? decimal.Zero : job.Items.Sum(i => i.TotalPrice);
            // A null collection counts as zero, so a job with no labor still contributes its
            // materials.
            var laborAmount = job.LaborItems ==  null ? decimal.Zero : job.LaborItems.Sum(l => l.CustomerTotal);
            var customCharges = job.CustomCharges == null ? decimal.Zero : job.CustomCharges.Sum(c => c.EffectivePrice);

            // For example, items 100 plus labor 50 plus charges 20 gives 170, which is added to
            // CollectedAmount whether or not the job has been paid.
            var jobTotal = materials + laborAmount + customCharges;
            collectedJobsAmount += jobTotal;

            // Consolidated invoices are skipped, so only the balance due on the job's own invoices
            // counts as outstanding.
            var outstanding = job.Invoices == null ? decimal.Zero : job.Invoices.Where(i => !i.IsConsolidatedInvoice).Sum(i => i.BalanceDue);
            outstandingJobsAmount += outstanding;
        }

        // The counts read the job's PaymentStatus string, and any value other than exactly "Paid",
        // null included, counts as outstanding.
        breakdown.Add(new RevenueBreakdown
        {
            Source = "Jobs",
            CollectedAmount = collectedJobsAmount,
            OutstandingAmount = outstandingJobsAmount,
            PaidInvoiceCount = jobs.Count(j => j.PaymentStatus == "Paid"),
            OutstandingInvoiceCount = jobs.Count(j => j.PaymentStatus != "Paid"),
        });

        // 2. Sales Orders - revenue is the SubTotal; outstanding is SubTotal - AmountPaid.
        var salesOrders = await _context.SalesOrders
            .Where(so => so.OrganizationId == organizationId)
            .Where(so => (so.Status == "Complete" || so.Status == "Delivered") &&
                        ((so.ActualDeliveryDate != null && so.ActualDeliveryDate >= startDate && so.ActualDeliveryDate < endDateInclusive) ||
                         (so.ActualDeliveryDate == null && so.OrderDate >= startDate && so.OrderDate < endDateInclusive)))
            .ToListAsync();

        // Only Complete or Delivered orders are loaded, dated by ActualDeliveryDate when it is set
        // and by OrderDate otherwise.
        var soSubtotalAmount = salesOrders.Sum(so => so.SubTotal);
        var soCollectedAmount = salesOrders.Sum(so => so.AmountPaid);
        // Outstanding is SubTotal minus AmountPaid: a subtotal of 500 with 200 paid reports 500
        // collected and 300 outstanding.
        breakdown.Add(new RevenueBreakdown
        {
            Source = "Sales Orders",
            CollectedAmount = soSubtotalAmount,
            OutstandingAmount = soSubtotalAmount - soCollectedAmount,
            PaidInvoiceCount = salesOrders.Count(so => so.PaymentStatus == "Paid"),
            OutstandingInvoiceCount = salesOrders.Count(so => so.PaymentStatus != "Paid"),
        });

        // 3. Standalone Invoices - invoices not tied to a job or sales order and not part of
        // a consolidation.
        var standaloneInvoices = await _context.Invoices
            .Where(i => i.OrganizationId == organizationId
                     && i.IsStandalone && !i.IsConsolidatedInvoice
                     && i.ConsolidatedIntoInvoiceId == null
                     && i.JobId == null && i.SalesOrderId == null
                     && i.Status != InvoiceStatus.Cancelled
                     && i.InvoiceDate >= startDate && i.InvoiceDate < endDateInclusive)
            .ToListAsync();

        // Total is reported as collected and BalanceDue as outstanding; cancelled invoices were
        // already excluded by the query.
        var soiAmount = standaloneInvoices.Sum(i => i.Total);
        var soiBalance = standaloneInvoices.Sum(i => i.BalanceDue);
        breakdown.Add(new RevenueBreakdown
        {
            Source = "Standalone",
            CollectedAmount = soiAmount,
            OutstandingAmount = soiBalance,
            PaidInvoiceCount = standaloneInvoices.Count(i => i.Status == InvoiceStatus.Paid),
            OutstandingInvoiceCount = standaloneInvoices.Count(i => i.Status != InvoiceStatus.Paid && i.Status != InvoiceStatus.Cancelled),
        });

        // The list always holds exactly three entries, Jobs, Sales Orders and Standalone, even
        // when their amounts are zero.
        return breakdown;
    }

    public async Task<List<ProfitByCustomer>> GetProfitByCustomerAsync(int organizationId, DateTime startDate, DateTime endDate, int top = 10)
    {
        // The counter-sales flag is resolved once here and passed down, so the core query only
        // needs it as a parameter.
        var counterSalesMode = await IsCounterSalesModeAsync(organizationId);
        return await GetProfitByCustomerCoreAsync(organizationId, startDate, endDate, top, counterSalesMode);
    }

    public async Task<List<LossBreakdown>> GetLossBreakdownAsync(int organizationId, DateTime startDate, DateTime endDate)
    {
        var breakdown = new List<LossBreakdown>();
        var endDateInclusive = endDate.Date.AddDays(1);

        // Cancelled jobs
        var cancelledJobs = await _context.Jobs
            .Where(j => j.OrganizationId == organizationId)
            .Where(j => j.Status == JobStatus.Cancelled && j.ModifiedDate >= startDate && j.ModifiedDate < endDateInclusive)
            .ToListAsync();

        // The loss uses the job's stored MaterialPrice and LaborPrice rather than summing its
        // items, and the cancellation is dated by ModifiedDate.
        var jobLoss = cancelledJobs.Sum(j => j.MaterialPrice + j.LaborPrice);

        // Cancelled sales orders
        var cancelledOrders = await _context.SalesOrders
            .Where(so => so.OrganizationId == organizationId)
            .Where(so => so.Status == "Cancelled" &&
                        so.OrderDate >= startDate &&
                        so.OrderDate < endDateInclusive)
            .ToListAsync();

        // Cancelled orders are dated by OrderDate and lose their full TotalAmount.
        var orderLoss = cancelledOrders.Sum(so => so.TotalAmount);

        // Cancelled invoices, excluding those consolidated into another invoice. The loss is
        // the subtotal plus tax (the override when set, otherwise computed from the rate).
        var cancelledInvoices = await _context.Invoices
            .Where(i => i.Status == InvoiceStatus.Cancelled
                     && i.ConsolidatedIntoInvoiceId == null
                     && i.InvoiceDate >= startDate && i.InvoiceDate < endDateInclusive
                     && (
                           (i.Job != null && i.Job.OrganizationId == organizationId)
                        || (i.SalesOrder != null && i.SalesOrder.OrganizationId == organizationId)
                        || (i.IsStandalone && i.OrganizationId == organizationId)
                     ))
            .ToListAsync();

        // The organization is matched through the invoice's job, its sales order, or its own id
        // when standalone. For example, subtotal 200, no override, no taxable subtotal and rate 8
        // give 200 + 16 = 216, while an override of 10 gives 210.
        var invoiceLoss = cancelledInvoices.Sum(i =>
            i.Subtotal + (i.TaxAmountOverride ?? ((i.TaxableSubtotal ?? i.Subtotal) * (i.TaxRate / 100m))));

        var totalLoss = jobLoss + orderLoss + invoiceLoss;

        // A category appears when it has any records, even at zero value. Percentages are guarded
        // against a zero total: losses of 300 on jobs and 100 on invoices give 75 and 25.
        if (jobLoss > 0 || cancelledJobs.Any())
        {
            breakdown.Add(new LossBreakdown
            {
                LossType = "Cancelled Jobs",
                Amount = jobLoss,
                Count = cancelledJobs.Count,
                Percentage = totalLoss > 0 ? (jobLoss / totalLoss) * 100 : 0
            });
        }

        if (orderLoss > 0 || cancelledOrders.Any())
        {
            breakdown.Add(new LossBreakdown
            {
                LossType = "Cancelled Sales Orders",
                Amount = orderLoss,
                Count = cancelledOrders.Count,
                Percentage = totalLoss > 0 ? (orderLoss / totalLoss) * 100 : 0
            });
        }

        if (invoiceLoss > 0 || cancelledInvoices.Any())
        {
            breakdown.Add(new LossBreakdown
            {
                LossType = "Cancelled Invoices",
                Amount = invoiceLoss,
                Count = cancelledInvoices.Count,
                Percentage = totalLoss > 0 ? (invoiceLoss / totalLoss) * 100 : 0
            });
        }

        // The list holds up to three categories, sorted largest loss first.
        return breakdown.OrderByDescending(b => b.Amount).ToList();
    }

    public async Task<List<ProfitByJob>> GetTopProfitableJobsAsync(int organizationId, DateTime startDate, DateTime endDate, int top = 10)
    {
        // Same wrapper pattern as the customer report: look up the mode, then delegate to the core
        // method.
        var counterSalesMode = await IsCounterSalesModeAsync(organizationId);
        return await GetTopProfitableJobsCoreAsync(organizationId, startDate, endDate, top, counterSalesMode);
    }

    private async Task<List<ProfitByJob>> GetTopProfitableJobsCoreAsync(int organizationId, DateTime startDate, DateTime endDate, int top, bool counterSalesMode)
    {
        var jobProfits = new List<ProfitByJob>();
        var endDateInclusive = endDate.Date.AddDays(1);

        // Customer and each item's catalog entry with its Properties are included, so the cost
        // helpers can read them without further queries.
        var jobs = await _context.Jobs
            .Include(j => j.Customer)
            .Include(j => j.Items)
            .ThenInclude(ji => ji.ActualItem)
            .ThenInclude(i => i!.Properties)
            .Include(j => j.LaborItems)
            .Include(j => j.CustomCharges)
            .Where(j => j.OrganizationId == organizationId)
            .Where(JobRevenueRecognition.InPeriod(startDate, endDateInclusive, counterSalesMode))
            .ToListAsync();

        foreach (var job in jobs)
        {
            var materials = job.Items == null ? decimal.Zero : job.Items.Sum(i => i.TotalPrice);
            var laborAmount = job.LaborItems == null ? decimal.Zero : job.LaborItems.Sum(l => l.CustomerTotal);
            var customCharges = job.CustomCharges == null ? decimal.Zero : job.CustomCharges.Sum(c => c.EffectivePrice);
            // Revenue uses the same formula as the Jobs revenue breakdown, so a job's revenue
            // matches across both reports.
            var revenue = materials + laborAmount + customCharges;

            decimal materialCost = 0;
            decimal shippingCost = 0;
            foreach (var jobItem in job.Items!)
            {
                // A linked, non-deleted catalog item supplies both cost and shipping through the
                // helpers.
                if (jobItem.ActualItem != null && !jobItem.ActualItem.IsDeleted)
                {
                    materialCost += GetItemCost(jobItem.ActualItem);
                    shippingCost += GetItemShippingCost(jobItem.ActualItem);
                }
                else
                {
                    // Without a usable catalog item, the line's stored TotalCost is used and no
                    // shipping cost is added.
                    materialCost += jobItem.TotalCost;
                }
            }

            // Labor cost prefers actual hours when they exist, otherwise the estimate.
            decimal laborCost = job.LaborItems?.Sum(l => l.ActualHours > 0 ? l.ActualCost : l.EstimatedCost) ?? 0;

            // CustomCharges here holds the charges' Cost, while their EffectivePrice is already
            // inside Revenue.
            jobProfits.Add(new ProfitByJob
            {
                JobId = job.Id,
                JobNumber = job.JobNumber,
                CustomerId = job.CustomerId,
                CustomerName = job.Customer?.Name ?? "Unknown",
                CompletedDate = job.CompletedDate,
                Revenue = revenue,
                MaterialCost = materialCost,
                ShippingCost = shippingCost,
                LaborCost = laborCost,
                CustomCharges = job.CustomCharges?.Sum(c => c.Cost) ?? 0
            });
        }

        // Ranking uses the model's Profit property and keeps the first top entries; a top of 0
        // returns an empty list.
        return jobProfits.OrderByDescending(j => j.Profit).Take(top).ToList();
    }
}
