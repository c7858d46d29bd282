/*
 * Builds two financial reports for one organization by querying _context with Entity Framework
 * Core: a month-by-month series of invoiced and paid totals, and a ranking of customers by profit.
 * The monthly report filters invoices in the database, then groups and sums them in memory. The
 * profit report runs three grouped queries over jobs, sales orders and invoices billed to a
 * customer other than the job's. It merges them into one dictionary keyed by customer id, then
 * fetches names for those ids before ranking. Both methods return an empty list on any exception.
 */
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services
{
    public partial class FinancialReportService : IFinancialReportService
    {
        /// <summary>
        /// Returns one entry per calendar month that has at least one non-cancelled invoice,
        /// ordered oldest first. Months with no invoices are absent rather than zero-filled, so
        /// callers that chart a continuous range must fill the gaps themselves.
        /// </summary>
        public async Task<List<MonthlyInvoiceTrend>> GetMonthlyInvoiceTrendsAsync(int organizationId, int months = 6)
        {
            // The catch covers both the query and the grouping, so a database failure and a period
            // with no invoices look the same to the caller.
            try
            {
                // 1. Validate parameters
                if (months <= 0 || months > 60)
                    months = 6; // Default to 6 months

                // 2. Calculate date range - use local time consistently
                var endDate = DateOnly.FromDateTime(DateTime.Now);
                // The window is counted back from today's date, not from the first of a month. For
                // example, on 15 March with months = 6 it starts on 15 September. The first month
                // is then partial, and up to months + 1 groups can come back.
                var startDate = endDate.AddMonths(-months);
                // Start is midnight of the first day and end is the last tick of today, so both
                // boundary days are covered in full. Both use local time, so CreatedAt is compared
                // as local time.
                var localStartDate = startDate.ToDateTime(TimeOnly.MinValue);
                var localEndDate = endDate.ToDateTime(TimeOnly.MaxValue);

                // 3. Query invoices with proper organization filtering
                var invoices = await _context.Invoices
                    .Where(i => i.Job.OrganizationId == organizationId)
                    .Where(i => i.CreatedAt >= localStartDate && i.CreatedAt <= localEndDate)
                    .Where(i => i.Status != InvoiceStatus.Cancelled) // Exclude cancelled invoices
                    .Select(i => new
                    {
                        i.CreatedAt,
                        i.Total,
                        i.PaidDate,
                        i.Status
                    })
                    .ToListAsync();

                // Only reached when no invoice matched. Returning early gives the same empty list
                // the grouping would produce.
                if (invoices.Count == 0)
                    return new List<MonthlyInvoiceTrend>();

                // 4. Group by month and calculate totals
                var grouped = invoices.GroupBy(i => new
                {
                    Year = i.CreatedAt.Year,
                    Month = i.CreatedAt.Month
                });

                // 5. Transform into view model
                return grouped.Select(g => new MonthlyInvoiceTrend
                {
                    Month = g.Key.Month,
                    Year = g.Key.Year,
                    InvoicedTotal = g.Sum(i => i.Total),
                    PaidTotal = g.Where(i => i.PaidDate != null).Sum(i => i.Total)
                })
                .OrderBy(t => t.Year)
                .ThenBy(t => t.Month)
                .ToList();
            }
            catch (Exception)
            {
                // Return empty list rather than throwing
                return new List<MonthlyInvoiceTrend>();
            }
        }

        /// <summary>
        /// Profit is TotalPrice minus EstimatedMaterialCost, and only records with a positive
        /// margin are counted, so loss-making work never lowers a customer's total. Date bounds are
        /// inclusive at both ends. When counterSalesMode is true, counter sales are dropped; when
        /// it is false, they are included. The ranking uses TotalProfit only.
        /// </summary>
        public async Task<List<ProfitByCustomer>> GetProfitByCustomerAsync(
            int organizationId,
            DateTime startDate,
            DateTime endDate,
            int top = 10,
            bool counterSalesMode = false)
        {
            // A top outside 1..100 falls back to 10, so callers cannot request more than 100 rows.
            try
            {
                // 1. Validate parameters
                if (top <= 0 || top > 100)
                    top = 10; // Default to top 10

                // 2. Get Job Profit by Customer
                var jobProfitByCustomer = await _context.Jobs
                    .Where(j => j.OrganizationId == organizationId)
                    .Where(j => j.CustomerId != null) // Exclude jobs without customer
                    .Where(j => !counterSalesMode || j.IsCounterSale == false) // Exclude counter sales if needed
                    .Where(j => j.CreatedAt >= startDate && j.CreatedAt <= endDate)
                    .Where(j => (j.TotalPrice - j.EstimatedMaterialCost) > 0)
                    .GroupBy(j => j.CustomerId)
                    .Select(g => new
                    {
                        CustomerId = g.Key ?? 0,
                        JobCount = g.Count(),
                        TotalProfit = g.Sum(j => j.TotalPrice - j.EstimatedMaterialCost)
                    })
                    .ToDictionaryAsync(x => x.CustomerId);

                // 3. Get Sales Order Profit by Customer
                var salesOrderProfitByCustomer = await _context.SalesOrders
                    .Where(so => so.OrganizationId == organizationId)
                    .Where(so => so.CustomerId != null) // Exclude orders without customer
                    .Where(so => !counterSalesMode || so.IsCounterSale == false) // Exclude counter sales if needed
                    .Where(so => so.CreatedAt >= startDate && so.CreatedAt <= endDate)
                    .Where(so => (so.TotalPrice - so.EstimatedMaterialCost) > 0)
                    .GroupBy(so => so.CustomerId)
                    .Select(g => new
                    {
                        CustomerId = g.Key ?? 0,
                        SalesOrderCount = g.Count(),
                        TotalProfit = g.Sum(so => so.TotalPrice - so.EstimatedMaterialCost)
                    })
                    .ToDictionaryAsync(x => x.CustomerId);

                // 4. Get Unattributed Invoice Profit by Customer
                var invoiceProfitByCustomer = await _context.Invoices
                    .Where(i => i.Job.OrganizationId == organizationId)
                    .Where(i => i.Job.CustomerId != i.CustomerId) // Only cross-customer invoices
                    .Where(i => !counterSalesMode || i.Job.IsCounterSale == false) // Exclude counter sales if needed
                    .Where(i => i.CreatedAt >= startDate && i.CreatedAt <= endDate)
                    .Where(i => (i.Total - (i.Job.TotalPrice - i.Job.EstimatedMaterialCost)) > 0)
                    .GroupBy(i => new { JobCustomerId = i.Job.CustomerId ?? 0, InvoiceCustomerId = i.CustomerId ?? 0 })
                    .Select(g => new
                    {
                        JobCustomerId = g.Key.JobCustomerId,
                        InvoiceCustomerId = g.Key.InvoiceCustomerId,
                        InvoiceCount = g.Count(),
                        TotalProfit = g.Sum(i => i.Total - (i.Job.TotalPrice - i.Job.EstimatedMaterialCost))
                    })
                    .ToListAsync();

                // 5. Combine results from all sources
                var consolidatedResults = new Dictionary<int, ProfitByCustomer>();

                // Add job profits
                foreach (var job in jobProfitByCustomer)
                {
                    // SalesOrderCount is left at its default here. The sales-order loop sets it if
                    // the same customer also has orders.
                    var profit = new ProfitByCustomer
                    {
                        CustomerId = job.Key,
                        JobCount = job.Value.JobCount,
                        TotalProfit = job.Value.TotalProfit,
                        UnattributedInvoiceProfit = 0
                    };
                    // Each CustomerId appears once in the job dictionary, so this indexer never
                    // overwrites an earlier entry.
                    consolidatedResults[job.Key] = profit;
                }

                // Add or update with sales order profits
                foreach (var salesOrder in salesOrderProfitByCustomer)
                {
                    // Sales orders are merged after jobs, so a customer with both keeps the job
                    // entry and gains the order figures.
                    if (consolidatedResults.ContainsKey(salesOrder.Key))
                    {
                        // This is assigned rather than added because the grouped query yields one
                        // row per customer, and jobs never set this count.
                        consolidatedResults[salesOrder.Key].SalesOrderCount = salesOrder.Value.SalesOrderCount;
                        // Job and sales-order margins are summed into one figure. For example, a
                        // job profit of 300 plus an order profit of 200 gives a TotalProfit of
                        // 500.
                        consolidatedResults[salesOrder.Key].TotalProfit += salesOrder.Value.TotalProfit;
                    }
                    else
                    {
                        // This entry is for a customer with sales orders but no qualifying jobs.
                        var profit = new ProfitByCustomer
                        {
                            CustomerId = salesOrder.Key,
                            JobCount = 0,
                            SalesOrderCount = salesOrder.Value.SalesOrderCount,
                            TotalProfit = salesOrder.Value.TotalProfit,
                            UnattributedInvoiceProfit = 0
                        };
                        // Later invoice rows for this customer take the update branch, because the
                        // key now exists.
                        consolidatedResults[salesOrder.Key] = profit;
                    }
                }

                // Add unattributed invoice profits
                foreach (var invoice in invoiceProfitByCustomer)
                {
                    // The job's customer takes precedence over the invoice's customer. A group
                    // with both ids equal to 0 matches neither branch and is dropped.
                    if (invoice.JobCustomerId > 0)
                    {
                        // Attribute to job's customer
                        if (consolidatedResults.ContainsKey(invoice.JobCustomerId))
                        {
                            // Several groups can share one job customer, one per distinct invoice
                            // customer, so this accumulates them. It leaves TotalProfit unchanged,
                            // so this amount does not affect the ranking.
                            consolidatedResults[invoice.JobCustomerId].UnattributedInvoiceProfit += invoice.TotalProfit;
                            // Don't add to invoice customer's total profit since it's already accounted for
                        }
                        else
                        {
                            // Create new entry for job's customer
                            var profit = new ProfitByCustomer
                            {
                                CustomerId = invoice.JobCustomerId,
                                JobCount = 0,
                                SalesOrderCount = 0,
                                TotalProfit = 0,
                                UnattributedInvoiceProfit = invoice.TotalProfit
                            };
                            // A customer created here has a TotalProfit of 0 and sorts below every
                            // customer with positive job or order profit.
                            consolidatedResults[invoice.JobCustomerId] = profit;
                        }
                    }
                    else if (invoice.InvoiceCustomerId > 0)
                    {
                        // Walk-in job - attribute to invoice customer
                        if (consolidatedResults.ContainsKey(invoice.InvoiceCustomerId))
                        {
                            // When the job has no customer, the invoice margin is added to
                            // TotalProfit, so it does count toward the ranking.
                            consolidatedResults[invoice.InvoiceCustomerId].TotalProfit += invoice.TotalProfit;
                            // Don't increment invoice count here as it's already counted in jobs
                        }
                        else
                        {
                            // Create new entry for invoice customer
                            var profit = new ProfitByCustomer
                            {
                                CustomerId = invoice.InvoiceCustomerId,
                                JobCount = invoice.InvoiceCount,
                                TotalProfit = invoice.TotalProfit,
                                UnattributedInvoiceProfit = 0
                            };
                            // InvoiceCount is stored as JobCount because this customer has no jobs
                            // of their own.
                            consolidatedResults[invoice.InvoiceCustomerId] = profit;
                        }
                    }
                }

                // 6. Get customer names and create final results
                var customerIds = consolidatedResults.Keys.ToList();
                // Names are fetched for every merged customer, not only the top ones, in a single
                // Contains query. A customer with an empty first or last name still yields a
                // trimmed single name.
                var customerNames = await _context.Customers
                    .Where(c => customerIds.Contains(c.Id))
                    .Select(c => new { c.Id, c.FirstName, c.LastName })
                    .ToDictionaryAsync(x => x.Id, x => $"{x.FirstName} {x.LastName}".Trim());

                // Ranking sorts by TotalProfit alone and then truncates to top. Rows are copied
                // into new objects with the resolved name, and ids missing from Customers get the
                // name "Unknown".
                var results = consolidatedResults
                    .OrderByDescending(p => p.Value.TotalProfit)
                    .Take(top)
                    .Select(p => new ProfitByCustomer
                    {
                        CustomerId = p.Key,
                        CustomerName = customerNames.GetValueOrDefault(p.Key, "Unknown"),
                        JobCount = p.Value.JobCount,
                        SalesOrderCount = p.Value.SalesOrderCount,
                        TotalProfit = p.Value.TotalProfit,
                        UnattributedInvoiceProfit = p.Value.UnattributedInvoiceProfit
                    })
                    .ToList();

                // The list holds at most top rows, in descending TotalProfit order.
                return results;
            }
            catch (Exception)
            {
                // Return empty list rather than throwing
                return new List<ProfitByCustomer>();
            }
        }
    }
}
