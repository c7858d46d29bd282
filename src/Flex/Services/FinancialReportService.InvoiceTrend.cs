/*
 * Builds a month-by-month invoice trend for one organization by loading all of its invoices once
 * and then bucketing them in memory. Buckets are split by status (paid, outstanding, draft) and by
 * origin (standalone, job or sales order). Each bucket gets a sum and a count.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Flex.Models;
using Flex.ViewModels;
using System.Linq;

namespace Flex.Services
{
    public partial class FinancialReportService : IFinancialReportService
    {
        /// <summary>
        /// Returns one entry per month, oldest first, ending with the current UTC month. A months
        /// value of zero or less yields an empty list.
        /// </summary>
        public async Task<List<MonthlyInvoiceTrend>> GetInvoiceTrendAsync(int organizationId, int months)
        {
            var result = new List<MonthlyInvoiceTrend>();
            var now = DateTime.UtcNow;
            // Months are anchored to the first day of the current UTC month, so partial-month
            // timing does not shift bucket edges.
            var currentMonthStart = new DateTime(now.Year, now.Month, 1);
            // Any of these statuses counts as outstanding. Invoices with a status outside this
            // set, Paid and Draft appear in no bucket.
            var outstandingStatuses = new[]
            {
                InvoiceStatus.Sent,
                InvoiceStatus.Viewed,
                InvoiceStatus.PartiallyPaid,
                InvoiceStatus.Overdue,
                InvoiceStatus.Outstanding
            };

            // Consolidated invoices, and those folded into one, are excluded. An invoice belongs
            // to the organization through its job, its sales order, or its own id when standalone.
            // Tax is the override if set, otherwise the taxable subtotal (or subtotal) times a
            // percent rate: subtotal 200, taxable 150, rate 8 gives tax 12 and total 212.
            var invoices = await _context.Invoices
                .Where(i => !i.IsConsolidatedInvoice && i.ConsolidatedIntoInvoiceId == null &&
                            ((i.Job != null && i.Job.OrganizationId == organizationId) ||
                             (i.SalesOrder != null && i.SalesOrder.OrganizationId == organizationId) ||
                             (i.IsStandalone && i.JobId == null && i.SalesOrderId == null && i.OrganizationId == organizationId)))
                .Select(i => new
                {
                    i.Id,
                    i.InvoiceDate,
                    i.IsStandalone,
                    i.JobId,
                    i.SalesOrderId,
                    i.Status,
                    Total = i.Subtotal + (i.TaxAmountOverride ?? ((i.TaxableSubtotal ?? i.Subtotal) * (i.TaxRate / 100))),
                    BalanceDue = (i.Subtotal + (i.TaxAmountOverride ?? ((i.TaxableSubtotal ?? i.Subtotal) * (i.TaxRate / 100))) - i.AmountPaid) - i.StoreCreditApplied
                })
                .ToListAsync();

            // Counts down so earlier months are added first: with months = 3 in May, this visits
            // March, April, then May.
            for (int i = months - 1; i >= 0; i--)
            {
                var monthStart = currentMonthStart.AddMonths(-i);
                var monthEnd = monthStart.AddMonths(1);
                // Half-open range, so an invoice dated exactly on the next month's first day falls
                // in the next month.
                var invoicesInMonth = invoices.Where(inv => inv.InvoiceDate >= monthStart && inv.InvoiceDate < monthEnd).ToList();

                var paidInvoices = invoicesInMonth.Where(inv => inv.Status == InvoiceStatus.Paid).ToList();
                var outstandingInvoices = invoicesInMonth.Where(inv => outstandingStatuses.Contains(inv.Status)).ToList();
                var draftInvoices = invoicesInMonth.Where(inv => inv.Status == InvoiceStatus.Draft).ToList();

                // Origin filters are applied independently. An invoice carrying both a job id and
                // a sales order id lands in both the job and sales-order buckets.
                var standalonePaid = paidInvoices.Where(inv => inv.IsStandalone && !inv.JobId.HasValue && !inv.SalesOrderId.HasValue).ToList();
                var jobInvoicesPaid = paidInvoices.Where(inv => inv.JobId.HasValue).ToList();
                var salesOrderInvoicesPaid = paidInvoices.Where(inv => inv.SalesOrderId.HasValue).ToList();

                var standaloneOutstanding = outstandingInvoices.Where(inv => inv.IsStandalone && !inv.JobId.HasValue && !inv.SalesOrderId.HasValue).ToList();
                var jobOutstanding = outstandingInvoices.Where(inv => inv.JobId.HasValue).ToList();
                var soOutstanding = outstandingInvoices.Where(inv => inv.SalesOrderId.HasValue).ToList();

                var standaloneDraft = draftInvoices.Where(inv => inv.IsStandalone && !inv.JobId.HasValue && !inv.SalesOrderId.HasValue).ToList();
                var jobDraft = draftInvoices.Where(inv => inv.JobId.HasValue).ToList();
                var soDraft = draftInvoices.Where(inv => inv.SalesOrderId.HasValue).ToList();

                // Paid and draft buckets sum full totals. Outstanding buckets sum balance due,
                // which is the total minus amount paid and store credit applied. The month label
                // is an abbreviation formatted with the current culture.
                result.Add(new MonthlyInvoiceTrend
                {
                    Month = monthStart.ToString("MMM"),
                    Year = monthStart.Year,
                    StandalonePaidTotal = standalonePaid.Sum(inv => inv.Total),
                    StandalonePaidCount = standalonePaid.Count,
                    JobInvoicePaidTotal = jobInvoicesPaid.Sum(inv => inv.Total),
                    JobInvoicePaidCount = jobInvoicesPaid.Count,
                    SalesOrderInvoicePaidTotal = salesOrderInvoicesPaid.Sum(inv => inv.Total),
                    SalesOrderInvoicePaidCount = salesOrderInvoicesPaid.Count,
                    StandaloneOutstandingTotal = standaloneOutstanding.Sum(inv => inv.BalanceDue),
                    StandaloneOutstandingCount = standaloneOutstanding.Count,
                    JobInvoiceOutstandingTotal = jobOutstanding.Sum(inv => inv.BalanceDue),
                    JobInvoiceOutstandingCount = jobOutstanding.Count,
                    SalesOrderInvoiceOutstandingTotal = soOutstanding.Sum(inv => inv.BalanceDue),
                    SalesOrderInvoiceOutstandingCount = soOutstanding.Count,
                    StandaloneDraftTotal = standaloneDraft.Sum(inv => inv.Total),
                    StandaloneDraftCount = standaloneDraft.Count,
                    JobInvoiceDraftTotal = jobDraft.Sum(inv => inv.Total),
                    JobInvoiceDraftCount = jobDraft.Count,
                    SalesOrderInvoiceDraftTotal = soDraft.Sum(inv => inv.Total),
                    SalesOrderInvoiceDraftCount = soDraft.Count
                });
            }

            // The list always has exactly max(months, 0) entries, including months with no
            // invoices, whose sums and counts are zero.
            return result;
        }
    }
}
