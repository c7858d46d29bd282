/*
 * Sums, for one organization and date range, the value lost to cancelled jobs, sales orders and
 * invoices, and writes the three totals into the given period data. Each query filters by status
 * and date, projects one amount per row, loads those amounts and sums them in memory, so an empty
 * result gives a total of zero.
 */
using Flex.ViewModels;
using Flex.Data;
using Microsoft.EntityFrameworkCore;
using Flex.Models;

namespace Flex.Services;

public partial class FinancialReportService : IFinancialReportService
{
    public async Task CalculateCancelledAndConsolidatedLossesAsync(int organizationId, DateTime startDate, DateTime endDate, FinancialPeriodData data)
    {
        // Midnight at the start of the next day is used as an exclusive upper bound, so an end
        // date of 3 PM still counts records from later that same day.
        var adjustedEndDate = endDate.Date.AddDays(1);

        var cancelledJobsLoss = await _context.Jobs
            .Where(j => j.OrganizationId == organizationId && j.Status == JobStatus.Cancelled && j.ModifiedDate >= startDate && j.ModifiedDate < adjustedEndDate)
            .Select(j => j.MaterialPrice + j.LaborPrice)
            .ToListAsync();
        data.CancelledJobsLoss = cancelledJobsLoss.Sum();

        var cancelledOrdersLoss = await _context.SalesOrders
            .Where(so => so.OrganizationId == organizationId && so.Status == "Cancelled" && so.OrderDate >= startDate && so.OrderDate < adjustedEndDate)
            .Select(so => so.TotalAmount)
            .ToListAsync();
        data.CancelledOrdersLoss = cancelledOrdersLoss.Sum();

        // Invoices merged into another invoice are skipped, and ownership comes from the linked
        // job, the linked sales order or, for standalone invoices, the invoice itself.
        var cancelledInvoicesLoss = await _context.Invoices
            .Where(i => i.Status == InvoiceStatus.Cancelled
                && i.ConsolidatedIntoInvoiceId == null
                && i.InvoiceDate >= startDate && i.InvoiceDate < adjustedEndDate
                && ((i.Job != null && i.Job.OrganizationId == organizationId)
                    || (i.SalesOrder != null && i.SalesOrder.OrganizationId == organizationId)
                    || i.IsStandalone && i.OrganizationId == organizationId))
            .Select(i => i.Subtotal + (i.TaxAmountOverride ?? ((i.TaxableSubtotal ?? i.Subtotal) * (i.TaxRate / 100))))
            .ToListAsync();
        data.CancelledInvoicesLoss = cancelledInvoicesLoss.Sum();
    }
}
