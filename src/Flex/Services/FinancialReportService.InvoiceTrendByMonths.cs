using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;

namespace Flex.Services;

/// <summary>
/// Service for generating financial reports that track inventory costs
/// across locations, bundles, and item properties.
/// </summary>
public partial class FinancialReportService : IFinancialReportService
{
    /// <summary>
    /// Get monthly invoice trends for an organization.
    /// Groups invoices by month with counts per status and summed amounts.
    /// </summary>
    public async Task<List<MonthlyInvoiceTrend>> GetMonthlyInvoiceTrend(
        int organizationId,
        int months = 12)
    {
        // The window starts at this exact instant, not at a month boundary, so the oldest month is
        // partial. Run mid-month with months = 12, only the second half of that month a year ago
        // is counted. With months = 0 only invoices from now on are included.
        var startDate = DateTime.UtcNow.AddMonths(-months);

        // Invoices dated exactly at the Unix epoch are taken regardless of the window and re-dated
        // to now, so they always fall into the current month's group.
        var invoices = await _context.Invoices
            .Where(i => i.OrganizationId == organizationId && !i.IsDeleted && 
                       (i.InvoiceDate >= startDate || i.InvoiceDate == DateTime.UnixEpoch))
            .Select(i => new
            {
                i.Id,
                Date = i.InvoiceDate == DateTime.UnixEpoch ? DateTime.UtcNow : i.InvoiceDate,
                IsTaxable = true,
                VendorId = i.VendorId,
                CustomerId = i.CustomerId,
                Status = i.Status,
                Subtotal = i.Total - i.TaxAmount,
                i.TaxAmount
            })
            .ToListAsync();

        // Group by month and calculate trend
        var monthlyTrend = invoices
            .GroupBy(i => new { i.Date.Year, i.Date.Month })
            .Select(g =>
                new MonthlyInvoiceTrend(
                    g.Key.Year,
                    g.Key.Month,
                    g.Count(i => i.Status == InvoiceStatus.Draft),
                    g.Count(i => i.Status == InvoiceStatus.Completed),
                    g.Count(i => i.Status == InvoiceStatus.Void),
                    g.Sum(i => i.Subtotal),
                    g.Sum(i => i.TaxAmount),
                    g.Sum(i => i.Subtotal) + g.Sum(i => i.TaxAmount)
                )
            )
            .OrderBy(m => m.Year)
            .ThenBy(m => m.Month)
            .ToList();

        // Sorted oldest first. Months without invoices have no entry rather than a zero row.
        return monthlyTrend;
    }
}
