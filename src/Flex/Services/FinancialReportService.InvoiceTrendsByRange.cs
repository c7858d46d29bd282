/*
 * Builds a month-by-month summary of one organization's invoices over a date range. Each month's
 * figures are split into paid, outstanding and draft, and within each of those into standalone,
 * job and sales-order invoices. A single database query loads every qualifying invoice with its
 * computed total and balance due. The month loop then filters that one in-memory list, so the
 * database is hit once per call however many months are asked for.
 */
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;

namespace Flex.Services;

/// <summary>
/// Service for financial reporting: invoice trends by type, receipts trends by type.
/// </summary>
public partial class FinancialReportService(ApartmentDispatchDbContext context) : IFinancialReportService
{
    private readonly ApartmentDispatchDbContext _context = context;

    /// <summary>
    /// Day and time parts of both bounds are ignored, so Jan 20 to Mar 5 yields entries for Jan,
    /// Feb and Mar. A month with no invoices still gets an entry with all totals and counts zero.
    /// If endDate falls in an earlier month than startDate, the list is empty.
    /// </summary>
    public async Task<List<MonthlyInvoiceTrend>> GetInvoiceTrendsAsync(int organizationId, DateTime startDate, DateTime endDate)
    {
        // Fetch all invoices of the organization — type classification and month grouping done in memory
        // Exclude consolidated parent invoices (summaries of their children) to prevent double-counting
        var invoicesRaw = await _context.Invoices
            .Where(i => !i.IsConsolidatedInvoice && i.ConsolidatedIntoInvoiceId == null &&  // exclude consolidated parent summaries
                       ((i.Job != null && i.Job.OrganizationId == organizationId) 
                       || (i.SalesOrder != null && i.SalesOrder.OrganizationId == organizationId)  // Sales order invoices
                       || (i.IsStandalone && i.JobId == null && i.SalesOrderId == null && i.OrganizationId == organizationId)))
            .Select(i => new
            {
                i.Id,
                i.InvoiceDate,
                i.IsStandalone,
                i.JobId,
                i.SalesOrderId,
                i.Status,
                Total = i.Subtotal + (i.TaxAmountOverride ?? ((i.TaxableSubtotal ?? i.Subtotal) * (i.TaxRate / 100))),
                BalanceDue = i.Subtotal + (i.TaxAmountOverride ?? ((i.TaxableSubtotal ?? i.Subtotal) * (i.TaxRate / 100))) - i.AmountPaid - i.StoreCreditApplied
            })
            .ToListAsync();

        var monthlyTrends = new List<MonthlyInvoiceTrend>();
        
        // Calculate outstanding status definition: Sent, Viewed, PartiallyPaid, Overdue, Outstanding
        var outstandingStatuses = new[] { InvoiceStatus.Sent, InvoiceStatus.Viewed, InvoiceStatus.PartiallyPaid, InvoiceStatus.Overdue, InvoiceStatus.Outstanding };

        // Both ends are snapped to the first of their month, and the comparison uses <=, so the
        // end month is included.
        for (var current = new DateTime(startDate.Year, startDate.Month, 1);
            current <= new DateTime(endDate.Year, endDate.Month, 1);
            current = current.AddMonths(1))
        {
            var monthStart = current;
            // The month end is exclusive, so an invoice dated exactly at midnight on the 1st
            // belongs to the new month. Invoices loaded from outside the range match no month and
            // are never counted.
            var monthEnd = current.AddMonths(1);

            var monthInvoices = invoicesRaw.Where(inv => inv.InvoiceDate >= monthStart && inv.InvoiceDate < monthEnd).ToList();
            var paid = monthInvoices.Where(inv => inv.Status == InvoiceStatus.Paid).ToList();
            // An invoice is counted only if its status is Paid, Draft or one of the five statuses
            // listed above. Any other status appears in no bucket.
            var outstanding = monthInvoices.Where(inv => outstandingStatuses.Contains(inv.Status)).ToList();
            
            // Drafts: any invoice with Draft status
            var draft = monthInvoices.Where(inv => inv.Status == InvoiceStatus.Draft).ToList();

            // Paid and draft buckets sum Total, while outstanding buckets sum BalanceDue. When no
            // override is set, tax is (TaxableSubtotal, or Subtotal if that is null) times
            // TaxRate/100. For example, Subtotal 200, TaxableSubtotal 150 and TaxRate 8 give Total
            // 212. With AmountPaid 100 and StoreCreditApplied 12, the balance due is 100. The
            // "MMM" month label follows the current culture.
            monthlyTrends.Add(new MonthlyInvoiceTrend
            {
                Month = monthStart.ToString("MMM"),
                Year = monthStart.Year,
                // Paid categories
                StandalonePaidTotal = paid.Where(inv => inv.IsStandalone && inv.JobId == null && inv.SalesOrderId == null).Sum(inv => inv.Total),
                StandalonePaidCount = paid.Count(inv => inv.IsStandalone && inv.JobId == null && inv.SalesOrderId == null),
                // Job-based invoices
                JobInvoicePaidTotal = paid.Where(inv => inv.JobId != null).Sum(inv => inv.Total),
                JobInvoicePaidCount = paid.Count(inv => inv.JobId != null),
                // Sales order based invoices
                SalesOrderInvoicePaidTotal = paid.Where(inv => inv.SalesOrderId != null).Sum(inv => inv.Total),
                SalesOrderInvoicePaidCount = paid.Count(inv => inv.SalesOrderId != null),
                // Outstanding categories
                StandaloneOutstandingTotal = outstanding.Where(inv => inv.IsStandalone && inv.JobId == null && inv.SalesOrderId == null).Sum(inv => inv.BalanceDue),
                StandaloneOutstandingCount = outstanding.Count(inv => inv.IsStandalone && inv.JobId == null && inv.SalesOrderId == null),
                // Job-based invoices
                JobInvoiceOutstandingTotal = outstanding.Where(inv => inv.JobId != null).Sum(inv => inv.BalanceDue),
                JobInvoiceOutstandingCount = outstanding.Count(inv => inv.JobId != null),
                // Sales order based invoices
                SalesOrderInvoiceOutstandingTotal = outstanding.Where(inv => inv.SalesOrderId != null).Sum(inv => inv.BalanceDue),
                SalesOrderInvoiceOutstandingCount = outstanding.Count(inv => inv.SalesOrderId != null),
                // Draft categories
                StandaloneDraftTotal = draft.Where(inv => inv.IsStandalone && inv.JobId == null && inv.SalesOrderId == null).Sum(inv => inv.Total),
                StandaloneDraftCount = draft.Count(inv => inv.IsStandalone && inv.JobId == null && inv.SalesOrderId == null),
                // Job-based invoices
                JobInvoiceDraftTotal = draft.Where(inv => inv.JobId != null).Sum(inv => inv.Total),
                JobInvoiceDraftCount = draft.Count(inv => inv.JobId != null),
                // Sales order based invoices
                SalesOrderInvoiceDraftTotal = draft.Where(inv => inv.SalesOrderId != null).Sum(inv => inv.Total),
                SalesOrderInvoiceDraftCount = draft.Count(inv => inv.SalesOrderId != null),
            });
        }

        return monthlyTrends;
    }
}
