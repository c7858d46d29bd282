/*
 * Builds the report sections from the organization's invoices, jobs and items, each method doing
 * one query through _context and then grouping and summing the loaded rows in memory. An invoice's
 * total is worked out the same way wherever it is needed: subtotal plus the tax override, or else
 * the taxable subtotal (the subtotal when that is null) times the tax rate over 100. Each date
 * range is made inclusive by comparing against midnight after endDate's day. The technician and
 * job-type reports pick their jobs through JobRevenueRecognition.InPeriod, using the
 * organization's counter-sales mode.
 */
using Flex.Models;
using Flex.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

/// <summary>
/// The report sections the interface names that no other piece implements: invoice trend over a
/// date range, item sales by technician, receivables aging, estimate conversion, the job type
/// split and the inventory count check.
/// </summary>
public partial class FinancialReportService
{
    /// <summary>
    /// One entry per calendar month from startDate's month through endDate's month, with the same
    /// paid / outstanding / draft split as the month-count overload, for invoices dated in the range.
    /// </summary>
    public async Task<List<MonthlyInvoiceTrend>> GetInvoiceTrendAsync(int organizationId, DateTime startDate, DateTime endDate)
    {
        // Midnight after endDate's day is the exclusive bound, so an end of the 31st at 15:00
        // still takes in invoices dated late on the 31st.
        var endExclusive = endDate.Date.AddDays(1);
        // Paid and Draft each get their own bucket; an invoice in any status not in this list or
        // those two, such as Cancelled, is in none of the three splits.
        var outstandingStatuses = new[] { InvoiceStatus.Sent, InvoiceStatus.Viewed, InvoiceStatus.PartiallyPaid, InvoiceStatus.Overdue, InvoiceStatus.Outstanding };
        // Consolidated invoices and invoices merged into one are left out so no amount counts
        // twice. Kind is 1 for a job invoice, 2 for a sales-order invoice and 0 for a standalone
        // one, and the job wins when both links are set. Example total: subtotal 100, no override,
        // taxable subtotal 80, rate 5 gives 100 + 4 = 104.
        var invoices = await _context.Invoices
            .Where(i => i.OrganizationId == organizationId && !i.IsConsolidatedInvoice && i.ConsolidatedIntoInvoiceId == null
                && i.InvoiceDate >= startDate && i.InvoiceDate < endExclusive)
            .Select(i => new
            {
                i.InvoiceDate,
                i.Status,
                Kind = i.JobId != null ? 1 : i.SalesOrderId != null ? 2 : 0,
                Total = i.Subtotal + (i.TaxAmountOverride ?? ((i.TaxableSubtotal ?? i.Subtotal) * (i.TaxRate / 100))),
                i.AmountPaid,
                i.StoreCreditApplied
            })
            .ToListAsync();

        var result = new List<MonthlyInvoiceTrend>();
        // The loop starts on the first of startDate's month and stops once a month's first day
        // reaches endExclusive, so a mid-January start with a 10 March end yields Jan, Feb and
        // Mar. A month with no invoices still gets an entry of zeros, and the first month only
        // holds invoices from startDate on, because the query already cut off earlier ones.
        for (var month = new DateTime(startDate.Year, startDate.Month, 1); month < endExclusive; month = month.AddMonths(1))
        {
            // The month's own first day is inclusive and the next month's first day is exclusive,
            // so an invoice at midnight on the 1st falls in the new month.
            var inMonth = invoices.Where(i => i.InvoiceDate >= month && i.InvoiceDate < month.AddMonths(1)).ToList();
            var paid = inMonth.Where(i => i.Status == InvoiceStatus.Paid).ToList();
            var open = inMonth.Where(i => outstandingStatuses.Contains(i.Status)).ToList();
            var draft = inMonth.Where(i => i.Status == InvoiceStatus.Draft).ToList();
            // Only the outstanding totals use the remaining balance; paid and draft totals use the
            // full invoice total. For example, total 104 with 50 paid and 4 store credit leaves
            // 50.
            decimal Balance(decimal total, decimal paidAmount, decimal credit) => total - paidAmount - credit;
            // Month is the abbreviated month name in the current culture. Year is kept beside it,
            // so a range that crosses a year boundary gives distinct entries.
            result.Add(new MonthlyInvoiceTrend
            {
                Month = month.ToString("MMM"),
                Year = month.Year,
                StandalonePaidTotal = paid.Where(i => i.Kind == 0).Sum(i => i.Total),
                StandalonePaidCount = paid.Count(i => i.Kind == 0),
                JobInvoicePaidTotal = paid.Where(i => i.Kind == 1).Sum(i => i.Total),
                JobInvoicePaidCount = paid.Count(i => i.Kind == 1),
                SalesOrderInvoicePaidTotal = paid.Where(i => i.Kind == 2).Sum(i => i.Total),
                SalesOrderInvoicePaidCount = paid.Count(i => i.Kind == 2),
                StandaloneOutstandingTotal = open.Where(i => i.Kind == 0).Sum(i => Balance(i.Total, i.AmountPaid, i.StoreCreditApplied)),
                StandaloneOutstandingCount = open.Count(i => i.Kind == 0),
                JobInvoiceOutstandingTotal = open.Where(i => i.Kind == 1).Sum(i => Balance(i.Total, i.AmountPaid, i.StoreCreditApplied)),
                JobInvoiceOutstandingCount = open.Count(i => i.Kind == 1),
                SalesOrderInvoiceOutstandingTotal = open.Where(i => i.Kind == 2).Sum(i => Balance(i.Total, i.AmountPaid, i.StoreCreditApplied)),
                SalesOrderInvoiceOutstandingCount = open.Count(i => i.Kind == 2),
                StandaloneDraftTotal = draft.Where(i => i.Kind == 0).Sum(i => i.Total),
                StandaloneDraftCount = draft.Count(i => i.Kind == 0),
                JobInvoiceDraftTotal = draft.Where(i => i.Kind == 1).Sum(i => i.Total),
                JobInvoiceDraftCount = draft.Count(i => i.Kind == 1),
                SalesOrderInvoiceDraftTotal = draft.Where(i => i.Kind == 2).Sum(i => i.Total),
                SalesOrderInvoiceDraftCount = draft.Count(i => i.Kind == 2)
            });
        }
        return result;
    }

    /// <summary>
    /// One row per technician who logged labor on a job recognised in the range, with the job
    /// items sold on those jobs; a job with two technicians counts for both.
    /// </summary>
    public async Task<List<TechnicianItemSales>> GetItemSalesByTechnicianAsync(int organizationId, DateTime startDate, DateTime endDate)
    {
        // The mode goes to JobRevenueRecognition.InPeriod together with the range, and that filter
        // decides which jobs count as recognised in the period.
        var counterSalesMode = await IsCounterSalesModeAsync(organizationId);
        // Items with their templates and labor lines with their technicians are loaded because the
        // grouping below reads them in memory.
        var jobs = await _context.Jobs.AsNoTracking()
            .Include(j => j.Items).ThenInclude(i => i.ItemTemplate)
            .Include(j => j.LaborItems).ThenInclude(l => l.Technician)
            .Where(j => j.OrganizationId == organizationId)
            .Where(JobRevenueRecognition.InPeriod(startDate, endDate.Date.AddDays(1), counterSalesMode))
            .ToListAsync();

        // Each job becomes one tuple for every distinct technician on its non-deleted labor lines,
        // so three labor lines by one technician still count the job once. Grouping by technician
        // id then makes JobCount the number of jobs. A job worked by two technicians with 200 in
        // items shows 200 in both rows, so the rows can add up to more than was sold. The name
        // falls back to the id when no user was loaded. Item lines are grouped by template, and
        // their JobCount counts distinct job ids.
        return jobs
            .SelectMany(j => j.LaborItems.Where(l => !l.IsDeleted && l.TechnicianId != null)
                .Select(l => (Technician: l.Technician, l.TechnicianId)).DistinctBy(t => t.TechnicianId)
                .Select(t => (t.Technician, t.TechnicianId, Job: j)))
            .GroupBy(t => t.TechnicianId)
            .Select(g => new TechnicianItemSales
            {
                UserId = g.Key,
                TechnicianName = g.First().Technician is { } user ? $"{user.FirstName} {user.LastName}".Trim() : g.Key!,
                JobCount = g.Count(),
                Lines = g.SelectMany(t => t.Job.Items.Where(i => !i.IsDeleted).Select(i => (t.Job.Id, Item: i)))
                    .GroupBy(x => x.Item.ItemTemplateId)
                    .Select(items => new TechnicianItemSaleLine
                    {
                        ItemTemplateId = items.Key,
                        ItemName = items.First().Item.ItemTemplate?.Name ?? "Item",
                        Quantity = items.Sum(x => x.Item.Quantity),
                        Revenue = items.Sum(x => x.Item.TotalPrice),
                        JobCount = items.Select(x => x.Id).Distinct().Count()
                    })
                    .OrderByDescending(l => l.Revenue)
                    .ToList()
            })
            .OrderByDescending(t => t.TotalRevenue)
            .ToList();
    }

    /// <summary>
    /// Open balances of finalized invoices (not cancelled or consolidated) per customer, bucketed
    /// by days past the due date as of asOf (today when null).
    /// </summary>
    public async Task<ReceivablesAging> GetReceivablesAgingAsync(int organizationId, DateTime? asOf = null)
    {
        // Only the date part is kept, so the time of day never moves an invoice into another
        // bucket.
        var asOfDate = (asOf ?? DateTime.Today).Date;
        // Drafts, cancelled and consolidated statuses and consolidated parent invoices are dropped
        // in SQL, and so is any invoice whose computed total is no more than paid plus store
        // credit. The three customer includes give DisplayCustomer something to resolve from,
        // whether the customer sits on the invoice, its job or its sales order.
        var invoices = await _context.Invoices.AsNoTracking()
            .Include(i => i.Customer).Include(i => i.Job!.Customer).Include(i => i.SalesOrder!.Customer)
            .Where(i => i.OrganizationId == organizationId && !i.IsConsolidatedInvoice
                && i.Status != InvoiceStatus.Draft && i.Status != InvoiceStatus.Cancelled && i.Status != InvoiceStatus.Consolidated
                && i.Subtotal + (i.TaxAmountOverride ?? (i.TaxableSubtotal ?? i.Subtotal) * i.TaxRate / 100m) > i.AmountPaid + i.StoreCreditApplied)
            .ToListAsync();

        var aging = new ReceivablesAging { AsOfDate = asOfDate };
        // Invoices with no display customer share the null key and end up in a single "No
        // customer" row.
        foreach (var group in invoices.GroupBy(i => i.DisplayCustomer?.Id))
        {
            var row = new ReceivablesCustomerRow { CustomerId = group.Key, CustomerName = group.First().DisplayCustomerName ?? "No customer" };
            foreach (var invoice in group)
            {
                // Due on the 1st with asOf on the 10th gives 9, which lands in 1–30. A due date of
                // today or later gives 0 or less, which counts as Current.
                var daysPastDue = (asOfDate - invoice.DueDate.Date).Days;
                var balance = invoice.BalanceDue;
                if (daysPastDue <= 0) row.Current += balance;
                else if (daysPastDue <= 30) row.Days1To30 += balance;
                else if (daysPastDue <= 60) row.Days31To60 += balance;
                else if (daysPastDue <= 90) row.Days61To90 += balance;
                else row.Over90 += balance;
                row.InvoiceCount++;
                // MaxDaysPastDue is set only together with the oldest due date. It is clamped to
                // zero, so a customer whose oldest invoice is not yet due shows 0.
                if (row.OldestDueDate == null || invoice.DueDate < row.OldestDueDate)
                {
                    row.OldestDueDate = invoice.DueDate;
                    row.MaxDaysPastDue = Math.Max(0, daysPastDue);
                }
            }
            aging.Customers.Add(row);
        }
        // Customers with the most past-due money come first, and ties are broken by total balance.
        aging.Customers = aging.Customers.OrderByDescending(c => c.PastDue).ThenByDescending(c => c.Total).ToList();
        return aging;
    }

    /// <summary>
    /// Estimates created in the range, by outcome: converted (completed, invoiced, paid), lost
    /// (cancelled), pending (not yet accepted) and other (accepted, work under way). A value is the
    /// estimate's finalized invoice total when it has one, its price otherwise. Records started as
    /// jobs are not estimates; with includeJobs they are counted in ExcludedDirectJobs.
    /// </summary>
    public async Task<EstimateConversionSummary> GetEstimateConversionAsync(int organizationId, DateTime startDate, DateTime endDate, bool includeJobs = true)
    {
        var endExclusive = endDate.Date.AddDays(1);
        // Estimates are picked by creation date, not by revenue recognition. Price applies the
        // discount only when it is above zero: charges of 500 with a 10% discount give 450.
        // Invoiced adds up the subtotals before tax of invoices that are neither draft nor
        // cancelled. The decimal? cast gives null when there are no such invoices, not 0, so the
        // price is used instead.
        var records = await _context.Jobs.AsNoTracking()
            .Where(j => j.OrganizationId == organizationId && j.CreatedDate >= startDate && j.CreatedDate < endExclusive)
            .Select(j => new
            {
                j.CreatedAs,
                j.Status,
                Price = (j.MaterialPrice + j.LaborPrice + j.CustomChargesTotal) * (j.DiscountPercent > 0 ? 1 - j.DiscountPercent.Value / 100m : 1m),
                Invoiced = j.Invoices.Where(i => i.Status != InvoiceStatus.Draft && i.Status != InvoiceStatus.Cancelled)
                    .Sum(i => (decimal?)i.Subtotal)
            })
            .ToListAsync();

        // ExcludedDirectJobs is filled only when includeJobs is true; the flag does not change
        // which records are classified below.
        var summary = new EstimateConversionSummary
        {
            IncludesJobs = includeJobs,
            ExcludedDirectJobs = includeJobs ? records.Count(r => r.CreatedAs == JobCreationOrigin.Job) : 0
        };
        foreach (var estimate in records.Where(r => r.CreatedAs == JobCreationOrigin.Estimate))
        {
            // An estimate invoiced at 480 counts 480; one with no qualifying invoice counts its
            // price, such as 450.
            var value = estimate.Invoiced ?? estimate.Price;
            // Any status not named in these cases, such as an accepted estimate with work under
            // way, falls to Other, so every estimate lands in exactly one bucket.
            switch (estimate.Status)
            {
                case JobStatus.Completed or JobStatus.Invoiced or JobStatus.Paid:
                    summary.Converted++; summary.ConvertedValue += value; break;
                case JobStatus.Cancelled:
                    summary.Lost++; summary.LostValue += value; break;
                case JobStatus.Draft or JobStatus.InspectionInProgress or JobStatus.Estimated or JobStatus.AwaitingOptionSelection:
                    summary.Pending++; summary.PendingValue += value; break;
                default:
                    summary.Other++; summary.OtherValue += value; break;
            }
        }
        // The zero check keeps an empty range from dividing by zero. For example, 4 estimates
        // worth 2000 in all give an average of 500.
        summary.AverageEstimateValue = summary.TotalEstimates > 0
            ? (summary.ConvertedValue + summary.LostValue + summary.PendingValue + summary.OtherValue) / summary.TotalEstimates
            : 0;
        return summary;
    }

    /// <summary>
    /// Jobs recognised in the range split by job type: one row per organization job type (zero
    /// when unused) plus any other type the jobs carry, and per-customer lists for Maintenance
    /// and Installation.
    /// </summary>
    public async Task<JobTypeReport> GetJobTypeReportAsync(int organizationId, DateTime startDate, DateTime endDate)
    {
        // Unlike the technician report, this one also drops cancelled jobs before they are
        // recognised in the period.
        var counterSalesMode = await IsCounterSalesModeAsync(organizationId);
        var jobs = await _context.Jobs.AsNoTracking()
            .Include(j => j.Customer)
            .Where(j => j.OrganizationId == organizationId && j.Status != JobStatus.Cancelled)
            .Where(JobRevenueRecognition.InPeriod(startDate, endDate.Date.AddDays(1), counterSalesMode))
            .ToListAsync();
        // The configured names come in DisplayOrder, so they lead the Types list ahead of any
        // other type the jobs carry.
        var typeNames = await _context.OrganizationJobTypes.AsNoTracking()
            .Where(t => t.OrganizationId == organizationId)
            .OrderBy(t => t.DisplayOrder).Select(t => t.Name)
            .ToListAsync();

        // Job types are matched case-insensitively, and the jobs are grouped by customer. A
        // missing customer gives an empty name. Customers with the most jobs come first, then
        // those with the most revenue.
        List<JobTypeCustomerRow> CustomersOf(string type) => jobs
            .Where(j => string.Equals(j.JobType, type, StringComparison.OrdinalIgnoreCase))
            .GroupBy(j => j.CustomerId)
            .Select(g => new JobTypeCustomerRow
            {
                CustomerId = g.Key,
                CustomerName = g.First().Customer?.Name ?? string.Empty,
                JobCount = g.Count(),
                TotalRevenue = g.Sum(j => j.TotalPrice)
            })
            .OrderByDescending(c => c.JobCount).ThenByDescending(c => c.TotalRevenue)
            .ToList();

        return new JobTypeReport
        {
            Types = typeNames.Concat(jobs.Select(j => j.JobType)).Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(type =>
                {
                    var ofType = jobs.Where(j => string.Equals(j.JobType, type, StringComparison.OrdinalIgnoreCase)).ToList();
                    return new JobTypeBreakdownRow
                    {
                        JobType = type,
                        JobCount = ofType.Count,
                        CustomerCount = ofType.Select(j => j.CustomerId).Distinct().Count(),
                        TotalRevenue = ofType.Sum(j => j.TotalPrice)
                    };
                })
                .ToList(),
            MaintenanceCustomers = CustomersOf("Maintenance"),
            Installations = CustomersOf("Installation")
        };
    }

    /// <summary>
    /// How the report's inventory count and value come about: every item of the organization
    /// by whether it is counted (not deleted, not on a job site, its bundle active) and why not.
    /// </summary>
    public async Task<object> GetInventoryDebugInfoAsync(int organizationId)
    {
        // Every item is loaded, deleted ones included, together with its own location and its
        // bundle's location and their types, because Reason reads all of them.
        var items = await _context.Items.AsNoTracking()
            .Include(i => i.Properties)
            .Include(i => i.Location).ThenInclude(l => l!.LocationType)
            .Include(i => i.Bundle).ThenInclude(b => b!.Location).ThenInclude(l => l!.LocationType)
            .Where(i => i.OrganizationId == organizationId)
            .ToListAsync();

        // The first matching reason wins, so a deleted item in an inactive bundle reports
        // "Deleted". A bundle id with no bundle loaded counts as inactive. An item in a bundle is
        // judged by the bundle's location, not its own.
        string Reason(Item i) =>
            i.IsDeleted ? "Deleted"
            : i.BundleId != null && (i.Bundle == null || i.Bundle.IsDeleted || !i.Bundle.IsActive) ? "Bundle inactive"
            : (i.BundleId != null ? i.Bundle!.Location : i.Location)?.LocationType?.IsJobSite == true ? "On a job site"
            : "Counted";

        // WithoutCost counts items whose GetItemCost is 0, next to each reason's count and total
        // cost.
        var byReason = items.GroupBy(Reason).Select(g => new
        {
            Reason = g.Key,
            ItemCount = g.Count(),
            TotalCost = g.Sum(GetItemTotalCost),
            WithoutCost = g.Count(i => GetItemCost(i) == 0)
        }).ToList();
        // This compares against the literal "Counted", so it has to stay the same as the last
        // branch of Reason.
        var counted = items.Where(i => Reason(i) == "Counted").ToList();

        // ByLocation groups the counted items by the same bundle-first location, using "No
        // Location" when there is none, with the largest groups first.
        return new
        {
            TotalItems = items.Count,
            CountedItems = counted.Count,
            CountedValue = counted.Sum(GetItemTotalCost),
            ByReason = byReason,
            ByLocation = counted.GroupBy(i => (i.BundleId != null ? i.Bundle!.Location : i.Location)?.Name ?? "No Location")
                .Select(g => new { Location = g.Key, ItemCount = g.Count(), Value = g.Sum(GetItemTotalCost) })
                .OrderByDescending(g => g.ItemCount)
                .ToList()
        };
    }
}
