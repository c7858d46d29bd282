/*
 * Builds financial and inventory reports from the application database: revenue, expenses, profit
 * and growth, receivables, profit per job and per customer, loss, expense, cash-flow and
 * estimate-versus-actual summaries, year comparisons, inventory valuation buckets and transfer
 * tracking. Most methods open their own ApplicationDbContext in a using block, so no context is
 * shared between calls and no call order is needed. Several reports build on others: the overview
 * and year comparison use GetTotalRevenueAsync and GetTotalExpensesAsync, the loss analysis uses
 * GetProfitByJobAsync, the customer lookups use GetProfitByCustomerAsync, and the inventory report
 * and value use GetInventoryValuationAsync. Job cost is computed the same way in most places: item
 * TotalCost, plus labor (actual cost once hours are recorded, else estimated cost), plus custom
 * charge cost.
 */
using Microsoft.EntityFrameworkCore;
using Flex.Models;
using Flex.ViewModels;

namespace Flex.Services;
/// <summary>
/// Comprehensive Financial Reporting Service
/// Provides all financial analytics and reports
/// </summary>
public class FinancialReportService : IFinancialReportService
{
    #region Financial Overview

    /// <summary>
    /// Compares the chosen window with a window of the same length in days that ends one day before
    /// it starts. Revenue and expense totals come from the helper methods, which filter jobs by
    /// StartDate and sales orders by OrderDate.
    /// </summary>
    public async Task<FinancialOverview> GetFinancialOverviewAsync(DateTime? startDate, DateTime? endDate)
    {
        using (var _context = new Flex.Data.ApplicationDbContext())
        {
            // A missing start falls back to six months before now and a missing end to now; both
            // keep the current time of day, and the helpers treat both bounds as inclusive.
            var start = startDate ?? DateTime.Now.AddMonths(-6);
            var end = endDate ?? DateTime.Now;

            // Get current period data
            var currentRevenue = await GetTotalRevenueAsync(start, end);
            var currentExpenses = await GetTotalExpensesAsync(start, end);
            var currentGrossProfit = currentRevenue - currentExpenses;
            // Margin is a percentage of revenue, and 0 when revenue is zero or negative. Example:
            // revenue 10000 and expenses 7500 give profit 2500 and margin 25.
            var currentProfitMargin = currentRevenue > 0 ? (currentGrossProfit / currentRevenue) * 100 : 0;

            // Get outstanding receivables
            var receivables = await GetOutstandingReceivablesAsync();

            // Get overdue invoices
            var overdueInvoices = await GetOverdueInvoicesAsync();

            // Previous period for comparison
            var daysDiff = (end - start).Days;
            // TimeSpan.Days drops any partial day. Example: a window of 180 whole days starting on
            // day D gives prevEnd at D minus 1 and prevStart at D minus 181, with the same time of
            // day as start.
            var prevEnd = start.AddDays(-1);
            var prevStart = prevEnd.AddDays(-daysDiff);

            // The previous window goes through the same two helpers as the current one, so both
            // periods are measured with the same date fields and cost rules.
            var prevRevenue = await GetTotalRevenueAsync(prevStart, prevEnd);
            var prevExpenses = await GetTotalExpensesAsync(prevStart, prevEnd);
            var prevProfit = prevRevenue - prevExpenses;
            var prevProfitMargin = prevRevenue > 0 ? (prevProfit / prevRevenue) * 100 : 0;

            // Growth is the change as a percentage of the previous value, and 0 when there is no
            // previous value. Example: previous revenue 8000 and current 10000 give 25.
            var revenueGrowth = prevRevenue > 0 ? ((currentRevenue - prevRevenue) / prevRevenue) * 100 : 0;
            var expenseGrowth = prevExpenses > 0 ? ((currentExpenses - prevExpenses) / prevExpenses) * 100 : 0;
            // Profit growth is only computed when the previous profit was positive; a previous
            // loss or break-even period reports 0.
            var profitGrowth = prevProfit > 0 ? ((currentGrossProfit - prevProfit) / prevProfit) * 100 : 0;

            // CashFlow repeats the gross profit figure and EstimatedLoss is fixed at 0;
            // receivables and the overdue count are not limited to the window.
            return new FinancialOverview
            {
                TotalRevenue = currentRevenue,
                RevenueGrowth = revenueGrowth,
                TotalExpenses = currentExpenses,
                ExpenseGrowth = expenseGrowth,
                GrossProfit = currentGrossProfit,
                ProfitGrowth = profitGrowth,
                ProfitMargin = currentProfitMargin,
                CashFlow = currentGrossProfit,
                OutstandingReceivables = receivables,
                OverdueInvoices = overdueInvoices,
                EstimatedLoss = 0
            };
        }
    }

    #endregion

    #region Profitability Analysis

    /// <summary>
    /// Loads non-deleted jobs with their customer and child collections, computes per-job cost,
    /// profit and estimate variances in memory, and returns them sorted by NetProfit from highest
    /// to lowest.
    /// </summary>
    public async Task<List<ProfitByJob>> GetProfitByJobAsync(DateTime? startDate, DateTime? endDate)
    {
        using (var _context = new Flex.Data.ApplicationDbContext())
        {
            // The Include calls load the child collections in the same query, because every sum
            // below runs on the loaded objects after ToListAsync.
            var query = _context.Jobs
                .Include(j => j.Customer)
                .Include(j => j.JobItems)
                .Include(j => j.LaborItems)
                .Include(j => j.CustomCharges)
                .Where(j => !j.IsDeleted);

            // Each CreatedAt bound is added only when given, and both are inclusive; with neither,
            // every non-deleted job is loaded.
            if (startDate.HasValue)
                query = query.Where(j => j.CreatedAt >= startDate.Value);
            if (endDate.HasValue)
                query = query.Where(j => j.CreatedAt <= endDate.Value);

            var jobs = await query.ToListAsync();

            return jobs.Select(j =>
            {
                var itemsCost = j.JobItems.Sum(i => i.TotalCost);
                // Labor uses the recorded actual cost once any actual hours exist, otherwise the
                // estimate. Example: an item estimated at 400 with no hours counts 400; after 5
                // hours with ActualCost 350 it counts 350.
                var laborCost = j.LaborItems.Sum(l => l.ActualHours > 0 ? l.ActualCost : l.EstimatedCost);
                var chargesCost = j.CustomCharges.Sum(c => c.Cost);
                var totalCost = itemsCost + laborCost + chargesCost;
                var revenue = j.TotalPrice;
                var profit = revenue - totalCost;
                // Margin is profit over the job's TotalPrice as a percentage, 0 when the price is
                // zero or negative.
                var margin = revenue > 0 ? (profit / revenue) * 100 : 0;

                // Calculate costs over estimate
                var estimatedLabor = j.LaborItems.Sum(l => l.EstimatedCost);
                // Unlike totalCost, these sums take ActualCost as stored with no fallback to the
                // estimate, and custom charges are left out. Example: estimates of 1000 against
                // actuals of 1200 give 200 over; spending under estimate gives a negative value.
                var actualLabor = j.LaborItems.Sum(l => l.ActualCost);
                var estimatedItems = j.JobItems.Sum(i => i.EstimatedCost);
                var actualItems = j.JobItems.Sum(i => i.ActualCost);
                var estimatedTotal = estimatedLabor + estimatedItems;
                var actualTotal = actualLabor + actualItems;
                var overEstimateCost = actualTotal - estimatedTotal;

                // Calculate hours variance per labor item
                var hoursVariance = j.LaborItems.Sum(l =>
                {
                    // Only labor items with both estimated and actual hours count toward the
                    // variance. Example: estimated 8 and actual 10 adds 2, estimated 8 and actual
                    // 6 adds -2, an item with no actual hours adds 0.
                    if (l.ActualHours > 0 && l.EstimatedHours > 0)
                        return l.ActualHours - l.EstimatedHours;
                    return 0m;
                });

                // Count labor items that went over estimate
                var laborItemsOverEstimate = j.LaborItems.Count(l =>
                    l.ActualHours > 0 && l.EstimatedHours > 0 && l.ActualHours > l.EstimatedHours);

                // IsActive is true for the six listed statuses. InvoicedAmount and PercentComplete
                // are fixed at 0, and the hour totals sum every labor item, unlike HoursVariance.
                return new ProfitByJob
                {
                    JobId = j.Id,
                    JobNumber = j.Number,
                    Name = j.Name,
                    InvoicedAmount = 0,
                    CustomerName = j.Customer.CompanyName,
                    Date = j.CreatedAt,
                    Status = j.Status.ToString(),
                    IsActive = j.Status == JobStatus.Active || j.Status == JobStatus.Scheduled ||
                               j.Status == JobStatus.OnHold || j.Status == JobStatus.InProgress ||
                               j.Status == JobStatus.Requested || j.Status == JobStatus.Quoted,
                    Revenue = revenue,
                    TotalCost = totalCost,
                    NetProfit = profit,
                    ProfitMargin = margin,
                    PercentComplete = 0,
                    CostsOverEstimate = overEstimateCost,
                    EstimatedHours = j.LaborItems.Sum(l => l.EstimatedHours),
                    ActualHours = j.LaborItems.Sum(l => l.ActualHours),
                    EstimatedItemCost = estimatedItems,
                    ActualItemCost = actualItems,
                    HoursVariance = hoursVariance,
                    LaborItemsOverEstimate = laborItemsOverEstimate
                };
            }).OrderByDescending(j => j.NetProfit).ToList();
        }
    }

    /// <summary>
    /// Loads every non-deleted customer with all jobs and sales orders, then applies the dates in
    /// memory, so customers with no activity in the range still appear with zero figures. Results
    /// are sorted by NetProfit from highest to lowest.
    /// </summary>
    public async Task<List<ProfitByCustomer>> GetProfitByCustomerAsync(DateTime? startDate, DateTime? endDate)
    {
        using (var _context = new Flex.Data.ApplicationDbContext())
        {
            // Each ThenInclude path needs its own Include of Jobs so that items, labor and charges
            // are all loaded for each job.
            var query = _context.Customers
                .Include(c => c.Jobs).ThenInclude(j => j.JobItems)
                .Include(c => c.Jobs).ThenInclude(j => j.LaborItems)
                .Include(c => c.Jobs).ThenInclude(j => j.CustomCharges)
                .Include(c => c.SalesOrders).ThenInclude(o => o.OrderItems)
                .Where(c => !c.IsDeleted);

            var customers = await query.ToListAsync();

            return customers.Select(c =>
            {
                // These filters are deferred, so every Sum and Count below runs them again over
                // the already loaded collections; the results agree because nothing reloads in
                // between.
                var filteredJobs = c.Jobs
                    .Where(j => !j.IsDeleted)
                    .Where(j => !startDate.HasValue || j.CreatedAt >= startDate.Value)
                    .Where(j => !endDate.HasValue || j.CreatedAt <= endDate.Value);

                var filteredOrders = c.SalesOrders
                    .Where(o => !o.IsDeleted)
                    .Where(o => !startDate.HasValue || o.CreatedAt >= startDate.Value)
                    .Where(o => !endDate.HasValue || o.CreatedAt <= endDate.Value);

                // Revenue adds job TotalPrice to sales order SubTotal for the filtered records.
                var revenue = filteredJobs.Sum(j => j.TotalPrice) + filteredOrders.Sum(o => o.SubTotal);
                // Uses the same per-job cost rule as GetProfitByJobAsync, including the fallback
                // from actual to estimated labor cost.
                var jobCost = filteredJobs.Sum(j =>
                {
                    var items = j.JobItems.Sum(i => i.TotalCost);
                    var labor = j.LaborItems.Sum(l => l.ActualHours > 0 ? l.ActualCost : l.EstimatedCost);
                    var charges = j.CustomCharges.Sum(ch => ch.Cost);
                    return items + labor + charges;
                });
                // Order cost is unit cost times quantity ordered, summed over each order's lines.
                var orderCost = filteredOrders.Sum(o => o.OrderItems.Sum(item => item.UnitCost * item.QuantityOrdered));
                var cost = jobCost + orderCost;
                var profit = revenue - cost;

                // JobCount counts jobs and sales orders together, and AverageJobSize divides
                // revenue by that count. Example: 2 jobs and 3 orders with revenue 5000 give a
                // count of 5 and an average of 1000.
                return new ProfitByCustomer
                {
                    CustomerId = c.Id,
                    CustomerName = c.CompanyName,
                    Revenue = revenue,
                    TotalCost = cost,
                    NetProfit = profit,
                    ProfitMargin = revenue > 0 ? (profit / revenue) * 100 : 0,
                    JobCount = filteredJobs.Count() + filteredOrders.Count(),
                    AverageJobSize = (filteredJobs.Count() + filteredOrders.Count()) > 0 ? revenue / (filteredJobs.Count() + filteredOrders.Count()) : 0
                };
            }).OrderByDescending(c => c.NetProfit).ToList();
        }
    }

    /// <summary>
    /// Takes the per-job profits from GetProfitByJobAsync and keeps the jobs with negative
    /// NetProfit. Example: two jobs at -300 and -200 give 2 unprofitable jobs and TotalLosses of
    /// 500.
    /// </summary>
    public async Task<LossAnalysis> GetLossAnalysisAsync(DateTime? startDate, DateTime? endDate)
    {
        using (var _context = new Flex.Data.ApplicationDbContext())
        {
            var jobs = await GetProfitByJobAsync(startDate, endDate);
            var unprofitableJobs = jobs.Where(j => j.NetProfit < 0).ToList();

            var breakdown = new List<LossBreakdown>();
            var totalLosses = unprofitableJobs.Sum(j => Math.Abs(j.NetProfit));

            // The breakdown is added only when there are losses. Each amount is a fixed fraction
            // of job figures: 30 percent of cost for jobs whose cost is over half their revenue,
            // 20 percent of cost, and 15 percent of revenue, so the three need not add up to
            // TotalLosses. Example: revenue 1000 and cost 1300 give 390, 260 and 150.
            if (totalLosses > 0)
            {
                breakdown.Add(new LossBreakdown
                {
                    Category = "Labor Overruns",
                    Amount = unprofitableJobs.Where(j => j.TotalCost > j.Revenue * 0.5m).Sum(j => j.TotalCost * 0.3m),
                    Reason = "Jobs exceeding budgeted labor hours",
                    RecommendedAction = "Improve time estimation, add buffer hours"
                });

                breakdown.Add(new LossBreakdown
                {
                    Category = "Material Waste",
                    Amount = unprofitableJobs.Sum(j => j.TotalCost * 0.2m),
                    Reason = "Excess materials, damaged goods",
                    RecommendedAction = "Improve estimating, order precise quantities"
                });

                breakdown.Add(new LossBreakdown
                {
                    Category = "Markup Issues",
                    Amount = unprofitableJobs.Where(j => j.NetProfit < 0).Sum(j => j.Revenue * 0.15m),
                    Reason = "Insufficient markup applied",
                    RecommendedAction = "Review pricing strategy, adjust markup"
                });
            }

            return new LossAnalysis
            {
                TotalUnprofitableJobs = unprofitableJobs.Count,
                TotalLosses = totalLosses,
                UnprofitableJobs = unprofitableJobs,
                Breakdown = breakdown
            };
        }
    }

    #endregion

    #region Expense Analysis

    /// <summary>
    /// Totals job costs for non-deleted jobs created in the optional range, split into three
    /// categories with their percentage shares and a month-by-month trend. Sales orders are not
    /// included here, unlike GetTotalExpensesAsync, and the forecast list is returned empty.
    /// </summary>
    public async Task<ExpenseAnalysis> GetExpenseAnalysisAsync(DateTime? startDate, DateTime? endDate)
    {
        using (var _context = new Flex.Data.ApplicationDbContext())
        {
            var query = _context.Jobs
                .Include(j => j.JobItems)
                .Include(j => j.LaborItems)
                .Include(j => j.CustomCharges)
                .Where(j => !j.IsDeleted);

            if (startDate.HasValue)
                query = query.Where(j => j.CreatedAt >= startDate.Value);
            if (endDate.HasValue)
                query = query.Where(j => j.CreatedAt <= endDate.Value);

            var jobs = await query.ToListAsync();

            // Uses the same three cost parts and the same labor fallback as the per-job report.
            var totalMaterials = jobs.Sum(j => j.JobItems.Sum(i => i.TotalCost));
            var totalLabor = jobs.Sum(j => j.LaborItems.Sum(l => l.ActualHours > 0 ? l.ActualCost : l.EstimatedCost));
            var totalProjectCosts = jobs.Sum(j => j.CustomCharges.Sum(c => c.Cost));
            var totalExpenses = totalMaterials + totalLabor + totalProjectCosts;

            var breakdown = new List<ExpenseBreakdown>
            {
                new ExpenseBreakdown
                {
                    // Each share is a percentage of totalExpenses, 0 when the total is zero.
                    // Example: materials 600, labor 300 and charges 100 give 60, 30 and 10.
                    Category = "Materials/Items",
                    Amount = totalMaterials,
                    Percentage = totalExpenses > 0 ? (totalMaterials / totalExpenses) * 100 : 0
                },
                new ExpenseBreakdown
                {
                    Category = "Labor",
                    Amount = totalLabor,
                    Percentage = totalExpenses > 0 ? (totalLabor / totalExpenses) * 100 : 0
                },
                new ExpenseBreakdown
                {
                    Category = "Job Costs",
                    Amount = totalProjectCosts,
                    Percentage = totalExpenses > 0 ? (totalProjectCosts / totalExpenses) * 100 : 0
                }
            };

            // Jobs are grouped by the year and month of CreatedAt and dated to the first of that
            // month. Months with no jobs are left out rather than filled with zero, and the list
            // runs oldest first.
            var monthlyGroups = jobs
                .GroupBy(j => new { j.CreatedAt.Year, j.CreatedAt.Month })
                .Select(g => new MonthlyExpense
                {
                    Date = new DateTime(g.Key.Year, g.Key.Month, 1),
                    Amount = g.Sum(j =>
                        j.JobItems.Sum(i => i.TotalCost) +
                        j.LaborItems.Sum(l => l.ActualHours > 0 ? l.ActualCost : l.EstimatedCost) +
                        j.CustomCharges.Sum(c => c.Cost))
                })
                .OrderBy(m => m.Date)
                .ToList();

            return new ExpenseAnalysis
            {
                TotalExpenses = totalExpenses,
                MaterialCosts = totalMaterials,
                LaborCosts = totalLabor,
                ProjectCosts = totalProjectCosts,
                Breakdown = breakdown,
                MonthlyTrend = monthlyGroups,
                ExpenseForecast = new List<ExpenseForecast>()
            };
        }
    }

    #endregion

    #region Cash Flow Analysis

    /// <summary>
    /// Uses the same six-month default range as the overview, and filters invoices, jobs and sales
    /// orders by CreatedAt with both bounds inclusive.
    /// </summary>
    public async Task<CashFlowAnalysis> GetCashFlowAnalysisAsync(DateTime? startDate, DateTime? endDate)
    {
        using (var _context = new Flex.Data.ApplicationDbContext())
        {
            var start = startDate ?? DateTime.Now.AddMonths(-6);
            var end = endDate ?? DateTime.Now;

            var invoices = await _context.Invoices
                .Where(i => !i.IsDeleted && i.CreatedAt >= start && i.CreatedAt <= end)
                .ToListAsync();

            var jobs = await _context.Jobs
                .Include(j => j.JobItems)
                .Include(j => j.LaborItems)
                .Include(j => j.CustomCharges)
                .Where(j => !j.IsDeleted && j.CreatedAt >= start && j.CreatedAt <= end)
                .ToListAsync();

            var orders = await _context.SalesOrders
                .Include(o => o.OrderItems)
                .Where(o => !o.IsDeleted && o.CreatedAt >= start && o.CreatedAt <= end)
                .ToListAsync();

            // Cash is paid-in amounts on invoices with Paid status, less job costs taken as stored
            // actuals with no estimate fallback, less sales order costs. Example: 5000 paid, 3000
            // job actuals and 800 order costs give 1200. Payments on invoices not yet marked Paid
            // are not counted here.
            var currentCash = invoices.Where(i => i.Status == InvoiceStatus.Paid).Sum(i => i.AmountPaid) -
                              jobs.Sum(j =>
                              {
                                  var items = j.JobItems.Sum(i => i.ActualCost);
                                  var labor = j.LaborItems.Sum(l => l.ActualCost);
                                  var charges = j.CustomCharges.Sum(c => c.Cost);
                                  return items + labor + charges;
                              }) -
                              orders.Sum(o => o.OrderItems.Sum(i => i.UnitCost * i.QuantityOrdered));

            // Incoming payments are the remaining balances of invoices in the range that are not
            // Paid and still owe something.
            var incomingPayments = invoices
                .Where(i => i.Status != InvoiceStatus.Paid && i.BalanceDue > 0)
                .Sum(i => i.BalanceDue);

            // Overdue is the part of those balances whose due date is already before now.
            var overdueAmount = invoices
                .Where(i => i.Status != InvoiceStatus.Paid && i.BalanceDue > 0 && i.DueDate < DateTime.Now)
                .Sum(i => i.BalanceDue);

            // PastDueAmount is fixed at 0, and the trend and forecast lists are returned empty.
            return new CashFlowAnalysis
            {
                CurrentCashPosition = currentCash,
                IncomingPayments = incomingPayments,
                OverdueAmount = overdueAmount,
                PastDueAmount = 0,
                MonthlyTrend = new List<CashFlowPeriod>(),
                Forecast = new List<CashFlowForecast>()
            };
        }
    }

    #endregion

    #region Estimates vs Actuals

    /// <summary>
    /// Compares stored estimated and actual costs for labor and items across non-deleted jobs in
    /// the optional CreatedAt range; custom charges are not part of this comparison.
    /// </summary>
    public async Task<EstimatesVsActuals> GetEstimatesVsActualsAsync(DateTime? startDate, DateTime? endDate)
    {
        using (var _context = new Flex.Data.ApplicationDbContext())
        {
            var query = _context.Jobs
                .Include(j => j.LaborItems)
                .Include(j => j.JobItems)
                .Where(j => !j.IsDeleted);

            if (startDate.HasValue)
                query = query.Where(j => j.CreatedAt >= startDate.Value);
            if (endDate.HasValue)
                query = query.Where(j => j.CreatedAt <= endDate.Value);

            var jobs = await query.ToListAsync();

            // Calculate totals from jobs' estimated and actual costs
            var estimatedLabor = jobs.Sum(j => j.LaborItems.Sum(l => l.EstimatedCost));
            var actualLabor = jobs.Sum(j => j.LaborItems.Sum(l => l.ActualCost));
            var estimatedMaterial = jobs.Sum(j => j.JobItems.Sum(i => i.EstimatedCost));
            var actualMaterial = jobs.Sum(j => j.JobItems.Sum(i => i.ActualCost));

            // Variance is actual minus estimated, and its percentage is relative to the estimate,
            // 0 when the estimate is zero. Example: labor estimated at 2000 with actual 2500 gives
            // 500 and 25.
            var comparison = new List<EstimateActualComparison>
            {
                new EstimateActualComparison
                {
                    Category = "Labor",
                    Estimated = estimatedLabor,
                    Actual = actualLabor,
                    Variance = actualLabor - estimatedLabor,
                    VariancePercentage = estimatedLabor > 0 ? ((actualLabor - estimatedLabor) / estimatedLabor) * 100 : 0
                },
                new EstimateActualComparison
                {
                    Category = "Materials",
                    Estimated = estimatedMaterial,
                    Actual = actualMaterial,
                    Variance = actualMaterial - estimatedMaterial,
                    VariancePercentage = estimatedMaterial > 0 ? ((actualMaterial - estimatedMaterial) / estimatedMaterial) * 100 : 0
                }
            };

            // The overall percentage comes from the combined totals, not from averaging the two
            // categories. Example: labor 2000 to 2500 and materials 3000 to 2700 give 5000 to
            // 5200, so 200 and 4.
            var totalEstimated = estimatedLabor + estimatedMaterial;
            var totalActual = actualLabor + actualMaterial;

            return new EstimatesVsActuals
            {
                TotalEstimated = totalEstimated,
                TotalActual = totalActual,
                TotalVariance = totalActual - totalEstimated,
                VariancePercentage = totalEstimated > 0 ? ((totalActual - totalEstimated) / totalEstimated) * 100 : 0,
                Comparison = comparison
            };
        }
    }

    #endregion

    #region Year-over-Year Comparison

    /// <summary>
    /// Compares two calendar years: money figures come from the total helpers and job counts from
    /// the database, and each growth value is a percentage against the comparison year.
    /// </summary>
    public async Task<YearOverYearComparison> GetYearOverYearComparisonAsync(int currentYear, int comparisonYear)
    {
        using (var _context = new Flex.Data.ApplicationDbContext())
        {
            // Each year runs from 1 Jan 00:00 through the last moment of 31 Dec, so records made
            // at any time on 31 Dec fall inside the year.
            var currentStart = new DateTime(currentYear, 1, 1);
            var currentEnd = new DateTime(currentYear, 12, 31).AddDays(1).AddTicks(-1);
            var compStart = new DateTime(comparisonYear, 1, 1);
            var compEnd = new DateTime(comparisonYear, 12, 31).AddDays(1).AddTicks(-1);

            // Revenue and expenses are selected by job StartDate and order OrderDate through the
            // helpers, while the job counts below use CreatedAt.
            var currentRevenue = await GetTotalRevenueAsync(currentStart, currentEnd);
            var currentExpenses = await GetTotalExpensesAsync(currentStart, currentEnd);
            var currentProfit = currentRevenue - currentExpenses;

            var comparisonRevenue = await GetTotalRevenueAsync(compStart, compEnd);
            var comparisonExpenses = await GetTotalExpensesAsync(compStart, compEnd);
            var comparisonProfit = comparisonRevenue - comparisonExpenses;

            // Both counts run as COUNT queries in the database without loading the jobs.
            var currentJobs = await _context.Jobs.CountAsync(j => !j.IsDeleted && j.CreatedAt >= currentStart && j.CreatedAt <= currentEnd);
            var comparisonJobs = await _context.Jobs.CountAsync(j => !j.IsDeleted && j.CreatedAt >= compStart && j.CreatedAt <= compEnd);

            // Each growth is 0 when the comparison value is not positive. The cast to decimal
            // keeps the job count growth from integer division. Example: 12 jobs against 10 gives
            // 2 divided by 10, so 20, where integer division would give 0.
            return new YearOverYearComparison
            {
                CurrentPeriod = new FinancialPeriodData
                {
                    Year = currentYear,
                    Period = $"{currentYear}",
                    Revenue = currentRevenue,
                    Expenses = currentExpenses,
                    Profit = currentProfit,
                    ProfitMargin = currentRevenue > 0 ? (currentProfit / currentRevenue) * 100 : 0,
                    JobCount = currentJobs
                },
                ComparisonPeriod = new FinancialPeriodData
                {
                    Year = comparisonYear,
                    Period = $"{comparisonYear}",
                    Revenue = comparisonRevenue,
                    Expenses = comparisonExpenses,
                    Profit = comparisonProfit,
                    ProfitMargin = comparisonRevenue > 0 ? (comparisonProfit / comparisonRevenue) * 100 : 0,
                    JobCount = comparisonJobs
                },
                RevenueGrowth = comparisonRevenue > 0 ? ((currentRevenue - comparisonRevenue) / comparisonRevenue) * 100 : 0,
                ExpenseGrowth = comparisonExpenses > 0 ? ((currentExpenses - comparisonExpenses) / comparisonExpenses) * 100 : 0,
                ProfitGrowth = comparisonProfit > 0 ? ((currentProfit - comparisonProfit) / comparisonProfit) * 100 : 0,
                JobCountGrowth = comparisonJobs > 0 ? ((decimal)(currentJobs - comparisonJobs) / comparisonJobs) * 100 : 0
            };
        }
    }

    #endregion

    #region Inventory Valuation

    /// <summary>
    /// Loads every non-deleted item with its location and bundle, then values them all and sorts
    /// them into three separate buckets: warehouse stock, job-site or bundled, and without
    /// location. By the conditions below no item falls into two buckets, but zero-cost items and
    /// items in inactive or deleted bundles can fall into none, so TotalInventoryValue can be
    /// larger than the three bucket values combined.
    /// </summary>
    public async Task<InventoryValuation> GetInventoryValuationAsync()
    {
        using (var _context = new Flex.Data.ApplicationDbContext())
        {
            var allItems = await _context.Items
                .Include(i => i.Location)
                .Include(i => i.Bundle)
                    .ThenInclude(b => b.Location)
                .Where(i => !i.IsDeleted)
                .ToListAsync();

            // This total multiplies each item's unit cost by its quantity, in the same way as
            // every bucket below, which also uses GetItemTotalCost.
            var totalValue = allItems.Sum(i => GetItemTotalCost(i));
            // The total count includes every loaded item, including those with no usable cost.
            var totalItems = allItems.Count;

            // Groups items with a positive cost by location name, using "No Location" when there
            // is none. Locations that share a name merge into one row, whose job-site flag and
            // parent id come from the group's first item; rows run from highest value down.
            var byLocation = allItems
                .Where(i => !i.IsDeleted && GetItemCost(i) > 0)
                .GroupBy(i => i.Location?.Name ?? "No Location")
                .Select(g => new LocationInventory
                {
                    LocationName = g.Key,
                    ItemCount = g.Count(),
                    Value = g.Sum(i => GetItemTotalCost(i)),
                    IsJobSiteLocation = g.First().Location?.LocationType?.IsJobSite ?? false,
                    ParentLocationId = g.First().Location?.ParentLocationId
                })
                .OrderByDescending(l => l.Value)
                .ToList();

            // Inventory = warehouse items (not job site, not bundled, has cost)
            var inventoryItems = allItems.Where(i =>
                !i.IsDeleted &&
                !i.BundleId.HasValue &&
                i.Location != null && !i.Location.ParentLocationId.HasValue &&
                (i.Location.LocationType == null || !i.Location.LocationType.IsJobSite) &&
                GetItemCost(i) > 0).ToList();

            // Warehouse stock excludes bundled items, anything at a job-site location and the
            // without-location items below. Items with no location type count as warehouse stock.
            var inventoryValue = inventoryItems.Sum(i => GetItemTotalCost(i));
            var inventoryCount = inventoryItems.Count;

            // Job Site Items & Bundled Items = items on job sites
            var jobSideOrBundledItems = allItems.Where(i =>
                !i.IsDeleted && i.Location?.ParentLocationId == null &&
                ((i.BundleId.HasValue && i.Bundle != null && !i.Bundle.IsDeleted && i.Bundle.IsActive &&
                  (i.Bundle.Location == null || i.Bundle.Location.LocationType == null || !i.Bundle.Location.LocationType.IsJobSite)) ||
                 (!i.BundleId.HasValue && i.Location != null && i.Location.LocationType != null && i.Location.LocationType.IsJobSite))
            ).ToList();

            // An item here is either in an active bundle that is not marked deleted and is not at
            // a job site, or unbundled at a job-site location; items at a location with a parent
            // are left to the without-location figures.
            var jobSideOrBundledValue = jobSideOrBundledItems.Sum(i => GetItemTotalCost(i));
            var jobSideOrBundledCount = jobSideOrBundledItems.Count;

            // Items with cost but no location (neither inventory nor job site)
            // Items whose location has ParentLocationId are virtual — not in any location
            var itemsWithoutLocation = allItems.Where(i =>
                !i.IsDeleted &&
                !i.BundleId.HasValue &&
                i.Location == null &&
                GetItemCost(i) > 0).ToList();

            // Unlike the list above, this one also takes bundled items, as long as their location
            // has a parent.
            var virtualLocationItems = allItems.Where(i =>
                !i.IsDeleted &&
                i.Location != null &&
                i.Location.ParentLocationId.HasValue &&
                GetItemCost(i) > 0).ToList();

            // The without-location figures combine both lists. Example: 3 unlocated items and 2
            // items at child locations give a count of 5.
            var itemsWithoutLocationValue = itemsWithoutLocation.Sum(i => GetItemTotalCost(i)) + virtualLocationItems.Sum(i => GetItemTotalCost(i));
            var itemsWithoutLocationCount = itemsWithoutLocation.Count + virtualLocationItems.Count;

            return new InventoryValuation
            {
                TotalInventoryValue = totalValue,
                InventoryValue = inventoryValue,
                JobSiteEquipmentValue = jobSideOrBundledValue,
                ItemsWithoutLocationValue = itemsWithoutLocationValue,
                TotalInventoryItems = totalItems,
                InventoryItems = inventoryCount,
                JobSiteEquipmentItems = jobSideOrBundledCount,
                ItemsWithoutLocationCount = itemsWithoutLocationCount,
                InventoryByLocation = byLocation
            };
        }
    }

    #endregion

    #region Complete Reports

    /// <summary>
    /// Runs a full valuation and copies its three bucket values alongside it.
    /// </summary>
    public async Task<InventoryReport> GetInventoryReportAsync()
    {
        var valuation = await GetInventoryValuationAsync();

        return new InventoryReport
        {
            Valuation = valuation,
            InventoryValue = valuation.InventoryValue,
            JobSiteEquipmentValue = valuation.JobSiteEquipmentValue,
            ItemsWithoutLocationValue = valuation.ItemsWithoutLocationValue
        };
    }

    /// <summary>
    /// Returns an empty category list and a zero total whatever dates are passed; it contains no
    /// await, so the returned task is already complete.
    /// </summary>
    public async Task<MaterialBreakdownReport> GetMaterialBreakdownReportAsync(DateTime? startDate, DateTime? endDate)
    {
        return new MaterialBreakdownReport
        {
            Categories = new List<MaterialCategoryBreakdown>(),
            OverallTotal = 0
        };
    }

    /// <summary>
    /// Lists transfer transactions for items not marked deleted, within the optional CreatedAt
    /// range and newest first, and counts them by type and by age.
    /// </summary>
    public async Task<TransferTrackingReport> GetTransferTrackingReportAsync(DateTime? startDate, DateTime? endDate)
    {
        using (var _context = new Flex.Data.ApplicationDbContext())
        {
            // TransferBatch is included twice so that both its FromLocation and its ToLocation are
            // loaded; the null-forgiving operator lets the navigation through the lambda typing.
            var transfers = await _context.InventoryTransactions
                .Include(t => t.Item)
                    .ThenInclude(i => i.Customer)
                .Include(t => t.FromLocation)
                .Include(t => t.ToLocation)
                .Include(t => t.Job)
                .Include(t => t.CreatedBy)
                .Include(t => t.TransferBatch)
                    .ThenInclude(b => b!.FromLocation)
                .Include(t => t.TransferBatch)
                    .ThenInclude(b => b!.ToLocation)
                .Where(t => t.TransactionType == TransactionType.Transfer && !t.Item.IsDeleted)
                .Where(t => !startDate.HasValue || t.CreatedAt >= startDate.Value)
                .Where(t => !endDate.HasValue || t.CreatedAt <= endDate.Value)
                .OrderByDescending(t => t.CreatedAt)
                .ToListAsync();

            var transferDetails = transfers.Select(t =>
            {
                // The checks are tried in order, so a transfer into a warehouse is a Return even
                // when it is also part of a partial batch; a warehouse-to-job-site move is a New
                // Install, and anything else that is not partial is Site-to-Site.
                var isReturn = t.ToLocation?.LocationType?.IsWarehouse == true;
                var isNewInstall = t.FromLocation?.LocationType?.IsWarehouse == true &&
                                   t.ToLocation?.LocationType?.IsJobSite == true;
                var isPartial = t.TransferBatch != null && t.TransferBatch.IsPartialTransfer;

                string transferType = "Site-to-Site";
                if (isReturn) transferType = "Return";
                else if (isNewInstall) transferType = "New Install";
                else if (isPartial) transferType = "Partial";

                // The customer name falls back from company name to name to "Unknown". AgeInDays
                // counts whole days since the transfer was made, dropping any partial day.
                return new TransferTrackingDetail
                {
                    ItemName = $"{t.Item.Name} (Qty: {t.Quantity})",
                    CustomerName = t.Item.Customer?.CompanyName ?? t.Item.Customer?.Name ?? "Unknown",
                    FromLocationName = t.FromLocation?.Name ?? "Unknown",
                    ToLocationName = t.ToLocation?.Name ?? "Unknown",
                    JobNumber = t.Job?.Number,
                    TransferDate = t.CreatedAt,
                    TransferType = transferType,
                    AgeInDays = (DateTime.Now - t.CreatedAt).Days,
                    CreatedBy = t.CreatedBy ?? "Unknown"
                };
            }).ToList();

            // The stale counts are cumulative: a 95-day-old transfer counts toward all three. The
            // type counts match the labels set above, so those strings must stay in step.
            return new TransferTrackingReport
            {
                TotalTransfers = transferDetails.Count,
                ReturnTransfers = transferDetails.Count(t => t.TransferType == "Return"),
                NewInstallTransfers = transferDetails.Count(t => t.TransferType == "New Install"),
                PartialTransfers = transferDetails.Count(t => t.TransferType == "Partial"),
                StaleTransfers30Days = transferDetails.Count(t => t.AgeInDays > 30),
                StaleTransfers60Days = transferDetails.Count(t => t.AgeInDays > 60),
                StaleTransfers90Days = transferDetails.Count(t => t.AgeInDays > 90),
                Transfers = transferDetails
            };
        }
    }

    #endregion

    #region Private Helper Methods

    /// <summary>
    /// Picks one unit cost: actual unit cost, then unit cost, then the first property whose key
    /// contains "cost" in any case or equals "msrp". Dollar signs and commas are removed before
    /// parsing with the current culture. Example: "$1,250.00" gives 1250.00. If that first match is
    /// empty or fails to parse, later properties are not tried and 0 is returned.
    /// </summary>
    private static decimal GetItemCost(Item i)
    {
        if (i.ActualUnitCost > 0) return i.ActualUnitCost;
        if (i.UnitCost > 0) return i.UnitCost;
        if (i.Property != null)
        {
            var costProperty = i.Property.FirstOrDefault(p =>
                p.Key.Contains("cost", StringComparison.OrdinalIgnoreCase) ||
                p.Key.Equals("msrp", StringComparison.OrdinalIgnoreCase)
            );
            if (costProperty != null && !string.IsNullOrEmpty(costProperty.Value))
            {
                var cleanValue = costProperty.Value.Replace("$", "").Replace(",", "").Trim();
                if (decimal.TryParse(cleanValue, out var propertyCost))
                {
                    return propertyCost;
                }
            }
        }
        return 0;
    }

    /// <summary>
    /// Multiplies quantity by the same unit cost precedence as GetItemCost. Example: quantity 4, no
    /// actual cost and unit cost 12.5 give 50.
    /// </summary>
    private static decimal GetItemTotalCost(Item item)
    {
        if (item.ActualUnitCost > 0)
            return item.Quantity * item.ActualUnitCost;

        if (item.UnitCost > 0)
            return item.Quantity * item.UnitCost;

        // By this point both direct costs are not positive, so GetItemCost can only return a
        // parsed property value or 0.
        var cost = GetItemCost(item);
        return item.Quantity * cost;
    }

    #endregion

    #region Additional Methods for Reports Dashboard

    /// <summary>
    /// Both sums run in the database, with the dates inclusive on job StartDate and sales order
    /// OrderDate.
    /// </summary>
    public async Task<decimal> GetTotalRevenueAsync(DateTime startDate, DateTime endDate)
    {
        using (var _context = new Flex.Data.ApplicationDbContext())
        {
            var jobRevenue = await _context.Jobs
                .Where(j => !j.IsDeleted && j.StartDate >= startDate && j.StartDate <= endDate)
                .SumAsync(j => j.TotalPrice);

            var salesOrderRevenue = await _context.SalesOrders
                .Where(o => !o.IsDeleted && o.OrderDate >= startDate && o.OrderDate <= endDate)
                .SumAsync(o => o.SubTotal);

            return jobRevenue + salesOrderRevenue;
        }
    }

    /// <summary>
    /// Job costs are summed in memory with the usual labor fallback, while sales order line costs
    /// are summed by the database query over the same OrderDate range.
    /// </summary>
    public async Task<decimal> GetTotalExpensesAsync(DateTime startDate, DateTime endDate)
    {
        using (var _context = new Flex.Data.ApplicationDbContext())
        {
            var jobs = await _context.Jobs
                .Include(j => j.JobItems)
                .Include(j => j.LaborItems)
                .Include(j => j.CustomCharges)
                .Where(j => !j.IsDeleted && j.StartDate >= startDate && j.StartDate <= endDate)
                .ToListAsync();

            var jobExpenses = jobs.Sum(j =>
            {
                var items = j.JobItems.Sum(i => i.TotalCost);
                var labor = j.LaborItems.Sum(l => l.ActualHours > 0 ? l.ActualCost : l.EstimatedCost);
                var charges = j.CustomCharges.Sum(c => c.Cost);
                return items + labor + charges;
            });

            var salesOrderExpenses = await _context.SalesOrders
                .Include(o => o.OrderItems)
                .Where(o => !o.IsDeleted && o.OrderDate >= startDate && o.OrderDate <= endDate)
                .SumAsync(o => o.OrderItems.Sum(item => item.UnitCost * item.QuantityOrdered));

            return jobExpenses + salesOrderExpenses;
        }
    }

    /// <summary>
    /// Sums what is still owed on every non-deleted invoice and sales order whose status is not
    /// Paid, with no date limit. Invoices subtract both payments and store credit, orders only
    /// payments; there is no filter on positive balances, so a negative balance lowers the total.
    /// </summary>
    public async Task<decimal> GetOutstandingReceivablesAsync()
    {
        using (var _context = new Flex.Data.ApplicationDbContext())
        {
            var invoices = await _context.Invoices
                .Where(i => !i.IsDeleted && i.Status != InvoiceStatus.Paid)
                .SumAsync(i => i.Total - i.AmountPaid - i.StoreCreditApplied);

            var orders = await _context.SalesOrders
                .Where(o => !o.IsDeleted && o.Status != InvoiceStatus.Paid)
                .SumAsync(o => o.SubTotal - o.AmountPaid);

            return invoices + orders;
        }
    }

    /// <summary>
    /// Counts non-deleted invoices that are not Paid and still have a positive balance after
    /// payments and store credit; due dates are not consulted.
    /// </summary>
    public async Task<int> GetOverdueInvoicesAsync()
    {
        using (var _context = new Flex.Data.ApplicationDbContext())
        {
            return await _context.Invoices
                .CountAsync(i => !i.IsDeleted && i.Status != InvoiceStatus.Paid && i.Total - i.AmountPaid - i.StoreCreditApplied > 0);
        }
    }

    /// <summary>
    /// Counts every non-deleted job that is neither Completed nor Cancelled, a wider rule than the
    /// six-status IsActive flag in the per-job report.
    /// </summary>
    public async Task<int> GetActiveJobsCountAsync()
    {
        using (var _context = new Flex.Data.ApplicationDbContext())
        {
            return await _context.Jobs
                .CountAsync(j => !j.IsDeleted && j.Status != JobStatus.Completed && j.Status != JobStatus.Cancelled);
        }
    }

    /// <summary>
    /// Counts every non-deleted invoice whose status is not Paid, whatever its balance, so it can
    /// be higher than GetOverdueInvoicesAsync.
    /// </summary>
    public async Task<int> GetUnpaidInvoicesCountAsync()
    {
        using (var _context = new Flex.Data.ApplicationDbContext())
        {
            return await _context.Invoices
                .CountAsync(i => !i.IsDeleted && i.Status != InvoiceStatus.Paid);
        }
    }

    /// <summary>
    /// Counts Sent estimates whose expiration falls between now and thirty days from now, both ends
    /// inclusive; estimates with no expiration date are left out.
    /// </summary>
    public async Task<int> GetExpiringQuotesCountAsync()
    {
        using (var _context = new Flex.Data.ApplicationDbContext())
        {
            var next30Days = DateTime.Now.AddDays(30);

            return await _context.Estimates
                .CountAsync(e => !e.IsDeleted &&
                               e.Status == EstimateStatus.Sent &&
                               e.ExpirationDate.HasValue &&
                               e.ExpirationDate.Value <= next30Days &&
                               e.ExpirationDate.Value >= DateTime.Now);
        }
    }

    /// <summary>
    /// Runs the full valuation and returns only the warehouse stock value.
    /// </summary>
    public async Task<decimal> GetInventoryValueAsync()
    {
        var valuation = await GetInventoryValuationAsync();
        return valuation.InventoryValue;
    }

    /// <summary>
    /// Adds open invoice balances to the totals of Sent estimates; each part uses its own query and
    /// context.
    /// </summary>
    public async Task<decimal> GetOutstandingValueAsync()
    {
        var invoiceBalances = await GetInvoiceBalancesAmountAsync();
        var estimatesValue = await GetOpenEstimatesValueAsync();
        return invoiceBalances + estimatesValue;
    }

    public async Task<decimal> GetOpenEstimatesValueAsync()
    {
        using (var _context = new Flex.Data.ApplicationDbContext())
        {
            return await _context.Estimates
                .Where(e => !e.IsDeleted && e.Status == EstimateStatus.Sent)
                .SumAsync(e => e.Total);
        }
    }

    /// <summary>
    /// Uses the same balance formula as the invoice part of GetOutstandingReceivablesAsync, without
    /// sales orders.
    /// </summary>
    public async Task<decimal> GetInvoiceBalancesAmountAsync()
    {
        using (var _context = new Flex.Data.ApplicationDbContext())
        {
            return await _context.Invoices
                .Where(i => !i.IsDeleted && i.Status != InvoiceStatus.Paid)
                .SumAsync(i => i.Total - i.AmountPaid - i.StoreCreditApplied);
        }
    }

    /// <summary>
    /// The customer list is already sorted by NetProfit, and customers without activity are still
    /// in it, so "No Data" is only returned when there are no customers at all.
    /// </summary>
    public async Task<string> GetMostProfitableCustomerAsync(DateTime? startDate, DateTime? endDate)
    {
        var customers = await GetProfitByCustomerAsync(startDate, endDate);
        return customers.OrderByDescending(c => c.NetProfit).FirstOrDefault()?.CustomerName ?? "No Data";
    }

    /// <summary>
    /// JobCount here counts jobs plus sales orders; the sort is stable, so ties keep the NetProfit
    /// order from the customer report.
    /// </summary>
    public async Task<string> GetMostActiveCustomerAsync(DateTime? startDate, DateTime? endDate)
    {
        var customers = await GetProfitByCustomerAsync(startDate, endDate);
        return customers.OrderByDescending(c => c.JobCount).FirstOrDefault()?.CustomerName ?? "No Data";
    }

    /// <summary>
    /// Counts non-deleted customers with at least one job that is neither Completed nor Cancelled;
    /// this check does not look at whether those jobs are deleted.
    /// </summary>
    public async Task<int> GetActiveCustomersCountAsync()
    {
        using (var _context = new Flex.Data.ApplicationDbContext())
        {
            return await _context.Customers
                .CountAsync(c => !c.IsDeleted && c.Jobs.Any(j => j.Status != JobStatus.Completed && j.Status != JobStatus.Cancelled));
        }
    }

    /// <summary>
    /// Loads the matching jobs, filtered by StartDate with both bounds inclusive, and averages
    /// TotalPrice in memory; with no matching jobs the result is 0.
    /// </summary>
    public async Task<decimal> GetAverageJobSizeAsync(DateTime? startDate, DateTime? endDate)
    {
        using (var _context = new Flex.Data.ApplicationDbContext())
        {
            var query = _context.Jobs.Where(j => !j.IsDeleted);
            if (startDate.HasValue) query = query.Where(j => j.StartDate >= startDate.Value);
            if (endDate.HasValue) query = query.Where(j => j.StartDate <= endDate.Value);

            var jobs = await query.ToListAsync();
            return jobs.Any() ? jobs.Average(j => j.TotalPrice) : 0;
        }
    }

    /// <summary>
    /// Returns pinned widgets whose MenuPosition equals the dashboard name exactly, with "Reports"
    /// as the default.
    /// </summary>
    public async Task<List<Widget>> GetPinnedWidgetsAsync(string dashboardName = "Reports")
    {
        using (var _context = new Flex.Data.ApplicationDbContext())
        {
            return await _context.Widgets
                .Where(w => w.PinnedToDashboard && w.MenuPosition == dashboardName)
                .ToListAsync();
        }
    }

    #endregion
}
