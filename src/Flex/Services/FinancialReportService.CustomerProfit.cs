using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

public partial class FinancialReportService : IFinancialReportService
{
    /// <summary>
    /// Get profitability breakdown by customer.
    /// Material COGS uses the current total cost of linked items and falls back
    /// to the JobItem.TotalCost snapshot when the item is gone. Job recognition honours
    /// counterSalesMode.
    /// </summary>
    public async Task<List<ProfitByCustomer>> GetProfitByCustomerCoreAsync(int organizationId, DateTime startDate, DateTime endDate, int top, bool counterSalesMode)
    {
        // One entry per customer id is shared by jobs, sales orders and standalone invoices, so a
        // customer appearing in several sources accumulates into one row. The name comes from
        // whichever source creates the entry first.
        var customerData = new Dictionary<int, ProfitByCustomer>();

        // Jobs - includes labor revenue and COGS
        // Use InclusiveEnd so jobs on the end date itself are included
        // (end=2026-03-31 must include jobs up to 2026-03-31 23:59:59).
        var endDateInclusive = endDate.Date.AddDays(1);
        // The end bound is exclusive at next midnight, while startDate is compared with any time
        // part it carries.
        var jobs = await _context.Jobs
            .Include(j => j.Customer)
            .Include(j => j.Items)
                .ThenInclude(ji => ji.ActualItem)
                    .ThenInclude(i => i!.Properties) // Include item properties for TotalCost calculation
            .Include(j => j.LaborItems)
                .ThenInclude(li => li.LaborRate)
            .Include(j => j.CustomCharges)
            .Where(j => j.OrganizationId == organizationId && j.CustomerId > 0)
            .Where(JobRevenueRecognition.InPeriod(startDate, endDateInclusive, counterSalesMode))
            .ToListAsync();

        foreach (var job in jobs)
        {
            if (!customerData.ContainsKey(job.CustomerId))
            {
                customerData[job.CustomerId] = new ProfitByCustomer
                {
                    CustomerId = job.CustomerId,
                    CustomerName = job.Customer?.Name ?? "Unknown"
                };
            }

            var cd = customerData[job.CustomerId];
            cd.JobCount++;
            cd.MaterialRevenue += job.MaterialPrice;
            cd.LaborRevenue += job.LaborPrice;
            cd.CustomChargeRevenue += job.CustomChargesTotal; // Include custom charges in profitability
            // TotalRevenue takes the job's TotalPrice as is. It is not the sum of the three
            // component lines above.
            cd.TotalRevenue += job.TotalPrice;

            // Materials cost: Calculate directly from Item properties (no stored properties)
            // If item is still linked, use its current calculated TotalCost
            // If item was deleted, fall back to JobItem.TotalCost snapshot
            decimal jobMaterialCost = 0;
            foreach (var jobItem in job.Items)
            {
                // A live item is priced at its current cost, so past-period COGS shift when item
                // costs change. The stored snapshot is used only when the item is unlinked or
                // deleted.
                if (jobItem.ActualItem != null && !jobItem.ActualItem.IsDeleted)
                {
                    jobMaterialCost += GetItemTotalCost(jobItem.ActualItem);
                }
                else
                {
                    jobMaterialCost += jobItem.TotalCost;
                }
            }
            cd.MaterialCost += jobMaterialCost;

            // Labor cost: actual hours (fallback to estimated) × EmployeeCost × overhead factor (defaults to 1).
            decimal jobLaborCost = 0;
            if (job.LaborItems != null)
            {
                // Items with neither hours positive are skipped and add no cost.
                foreach (var li in job.LaborItems.Where(l => l.ActualHours > 0 || l.EstimatedHours > 0))
                {
                    // Actual hours win when positive, else estimated hours. For example, actual 0,
                    // estimated 5, cost 30, factor 0 gives 5 × 30 × 1 = 150.
                    var hours = li.ActualHours > 0 ? li.ActualHours : li.EstimatedHours;
                    var cost = li.EmployeeCost;
                    var factor = li.OverheadFactor > 0 ? li.OverheadFactor : 1.0m;
                    jobLaborCost += hours * cost * factor;
                }
            }
            cd.LaborCost += jobLaborCost;

            // Custom charges cost
            cd.CustomChargeCost += job.CustomCharges?.Sum(c => c.Cost) ?? 0;
        }

        // Sales Orders (customer product sales)
        var salesOrders = await _context.SalesOrders
            .Include(so => so.Customer)
            .Include(so => so.Items)
            .Where(so => so.OrganizationId == organizationId && so.CustomerId > 0 &&
                (so.Status == "Complete" || so.Status == "Delivered") &&
                ((so.ActualDeliveryDate != null && so.ActualDeliveryDate >= startDate && so.ActualDeliveryDate < endDateInclusive) ||
                 (so.ActualDeliveryDate == null && so.OrderDate >= startDate && so.OrderDate < endDateInclusive)))
            .ToListAsync();

        foreach (var so in salesOrders)
        {
            if (!customerData.ContainsKey(so.CustomerId))
            {
                customerData[so.CustomerId] = new ProfitByCustomer
                {
                    CustomerId = so.CustomerId,
                    CustomerName = so.Customer?.Name ?? "Unknown"
                };
            }

            var cd = customerData[so.CustomerId];
            cd.SalesOrderCount++;
            // Sales order SubTotal counts as material revenue, and no labor or custom charge
            // revenue comes from orders.
            cd.MaterialRevenue += so.SubTotal;
            cd.TotalRevenue += so.SubTotal;

            // Cost of sales order items
            decimal soCost = 0;
            foreach (var item in so.Items)
            {
                // Cost is taken on quantity ordered, not quantity delivered.
                soCost += item.UnitCost * item.QuantityOrdered;
            }
            cd.MaterialCost += soCost;
        }

        // Standalone Invoices (customer invoices not tied to a job or sales order)
        var rawStandaloneInvoices = _context.Invoices
            .Include(i => i.Customer);

        // Base query: standalone invoices in the date range (not draft)
        var standalonePeriodQuery = rawStandaloneInvoices
            .Where(i => 
                i.OrganizationId == organizationId &&
                i.IsStandalone && !i.IsConsolidatedInvoice &&
                i.ConsolidatedIntoInvoiceId == null &&
                i.CustomerId.HasValue && i.CustomerId > 0 &&
                i.JobId == null &&
                i.SalesOrderId == null &&
                i.Status != InvoiceStatus.Cancelled && // Exclude Cancelled (6)
                i.InvoiceDate >= startDate && i.InvoiceDate < endDateInclusive);

        var standaloneInvoices = await standalonePeriodQuery.ToListAsync();

        foreach (var inv in standaloneInvoices)
        {
            var customerId = inv.CustomerId!.Value; // Guaranteed non-null by query predicates
            if (!customerData.ContainsKey(customerId))
            {
                customerData[customerId] = new ProfitByCustomer
                {
                    CustomerId = customerId,
                    CustomerName = inv.Customer?.Name ?? "Unknown"
                };
            }

            var cd = customerData[customerId];
            cd.StandaloneInvoiceCount++;
            // These invoices add revenue with no cost, so their full subtotal flows into net
            // profit.
            cd.StandaloneInvoiceRevenue += inv.Subtotal;
            cd.TotalRevenue += inv.Subtotal;
            // Note: Standalone invoices have no direct COGS tracking
        }

        // Derive the set of relevant customer IDs from the already-fetched data
        // to avoid a full-table scan over all organization invoices.
        var customerIds = customerData.Keys.ToList();

        // Statuses that represent unpaid balance
        var outstandingStatuses = new[]
        {
            InvoiceStatus.Sent,
            InvoiceStatus.Viewed,
            InvoiceStatus.PartiallyPaid,
            InvoiceStatus.Overdue,
            InvoiceStatus.Outstanding
        };

        // Unpaid, non-consolidated invoices for these customers via job, sales order,
        // or standalone invoices (no Job nor SalesOrder, but has CustomerId)
        var jobOutstanding = await _context.Invoices
            .Include(i => i.Job)
            .Include(i => i.SalesOrder)
            .Where(i => 
                outstandingStatuses.Contains(i.Status) &&
                i.ConsolidatedIntoInvoiceId == null &&
                ((i.Job != null && i.Job.OrganizationId == organizationId && customerIds.Contains(i.Job.CustomerId)) ||
                 (i.SalesOrder != null && i.SalesOrder.OrganizationId == organizationId && customerIds.Contains(i.SalesOrder.CustomerId)) ||
                 (i.IsStandalone && i.OrganizationId == organizationId && i.CustomerId.HasValue && customerIds.Contains(i.CustomerId.Value))))
            .ToListAsync();

        // Consolidated children are excluded, so each unpaid amount is counted once, on the
        // invoice it was consolidated into.
        foreach (var inv in jobOutstanding)
        {
            int? trueCustomerId = null;
            // A linked job decides the customer first, then a sales order, and only then the
            // invoice's own CustomerId.
            if (inv.Job != null) trueCustomerId = inv.Job.CustomerId;
            else if (inv.SalesOrder != null) trueCustomerId = inv.SalesOrder.CustomerId;
            else if (inv.CustomerId.HasValue) trueCustomerId = inv.CustomerId;

            // Only customers with activity in the period get a balance. The outstanding query has
            // no date filter, so the balance covers every unpaid invoice, whenever issued.
            if (trueCustomerId.HasValue && customerData.ContainsKey(trueCustomerId.Value))
            {
                decimal invoiceTotal = inv.Subtotal;
                // Tax comes from TaxAmountOverride when set, else TaxRate as a percent of
                // TaxableSubtotal or Subtotal. For example, Subtotal 200, no taxable subtotal,
                // rate 8 gives 16; with 100 paid and 20 credit the balance is 96.
                decimal taxAmount = inv.TaxAmountOverride ?? ((inv.TaxableSubtotal ?? inv.Subtotal) * (inv.TaxRate / 100));
                decimal balance = invoiceTotal + taxAmount - inv.AmountPaid - inv.StoreCreditApplied;
                // Overpaid or zero balances are dropped, not netted against other invoices, so
                // credits never lower a customer's outstanding total.
                if (balance > 0) customerData[trueCustomerId.Value].OutstandingBalance += balance;
            }
        }

        // Customers are ranked by NetProfit, highest first. A top of zero or less returns an empty
        // list.
        return customerData.Values
            .OrderByDescending(c => c.NetProfit)
            .Take(top)
            .ToList();
    }
}
