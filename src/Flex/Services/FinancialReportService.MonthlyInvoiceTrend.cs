using Flex.Models;
using Flex.DataManager.Queries;
using Flex.ServiceLocator;
using Flex.ViewModels;

namespace Flex.Services;

/// <summary>
/// Financial report service - provides high-level financial analytics.
/// Delegates all data access to Query/Modifier classes via DataManager facade.
/// </summary>
public partial class FinancialReportService : IFinancialReportService
{
#region CrossCutting Access

    /// <summary>
    /// FlexConsole cross cutting service - resolved from service locator
    /// </summary>
    private FlexConsole _console => FlexServices.Console;

#endregion

/// <summary>
/// Get monthly invoice trend data for a date range using bulk-fetch approach.
/// Fetches all invoices for the entire range once, groups in memory, then builds
/// the month-by-month trend.
/// </summary>
public async Task<List<MonthlyInvoiceTrend>> GetMonthlyInvoiceTrendAsync(
    int organizationId,
    DateTime startDate,
    DateTime endDate)
{
    try
    {
        // Validate inputs
        if (organizationId <= 0)
        {
            _console?.Warning($"GetMonthlyInvoiceTrendAsync: Invalid organizationId = {organizationId}");
            // Invalid input returns an empty list, not zero-filled months.
            return new List<MonthlyInvoiceTrend>();
        }

        if (startDate > endDate)
        {
            _console?.Warning($"GetMonthlyInvoiceTrendAsync: Invalid date range - start {startDate:yyyy-MM-dd} is after end {endDate:yyyy-MM-dd}");
            return new List<MonthlyInvoiceTrend>();
        }

        // Normalise to start-of-first-month and start-of-last-month
        var rangeStart = new DateTime(startDate.Year, startDate.Month, 1);
        var rangeEnd = new DateTime(endDate.Year, endDate.Month, 1);

        if (rangeStart > rangeEnd)
        {
            _console?.Warning($"GetMonthlyInvoiceTrendAsync: Invalid resolved range - {rangeStart:yyyy-MM} to {rangeEnd:yyyy-MM}");
            return new List<MonthlyInvoiceTrend>();
        }

        // One bulk query for the entire date span instead of one per month
        var allInvoicesResult = await _dataManager.Invoices.Queries
            .GetByOrganizationAndPeriodAsync(
                organizationId,
                rangeStart,
                rangeEnd.AddMonths(1).AddDays(-1),   // Last day of end month
                joinLineItems: false);

        // A failed or empty fetch still returns one zero entry per month, the same shape as a
        // successful result.
        if (!allInvoicesResult.IsSuccess || allInvoicesResult.Data == null)
        {
            _console?.Warning($"GetMonthlyInvoiceTrendAsync: No data returned for full range - returning zero-filled entries");
            // Return zero-filled entries so the chart doesn't break
            var fallback = new List<MonthlyInvoiceTrend>();
            var cursor = rangeStart;
            // Both bounds are first-of-month, so this is inclusive of the end month. A range from
            // mid-January to early March yields three entries: Jan, Feb and Mar.
            while (cursor <= rangeEnd)
            {
                fallback.Add(new MonthlyInvoiceTrend
                {
                    Month = cursor.ToString("MMM yyyy"),
                    Year = cursor.Year,
                    MonthNumber = cursor.Month,
                    InvoiceCount = 0,
                    Outstanding = 0,
                    Collected = 0,
                    Overdue = 0
                });
                cursor = cursor.AddMonths(1);
            }
            return fallback;
        }

        // Grouping uses the invoice period fields rather than any invoice date. Invoices missing
        // either PeriodYear or PeriodMonth are left out of every month.
        var allInvoices = allInvoicesResult.Data;
        _console?.Debug($"GetMonthlyInvoiceTrendAsync: Bulk fetched {allInvoices.Count} invoices for {rangeStart:yyyy-MM} to {rangeEnd:yyyy-MM}");

        // Group invoices by month in memory — no further DB calls
        // Key: (Invoice.PeriodYear, Invoice.PeriodMonth)
        var invoicesByMonth = allInvoices
            .Where(i => i.PeriodYear.HasValue && i.PeriodMonth.HasValue)
            .GroupBy(i => new { i.PeriodYear, i.PeriodMonth })
            .ToDictionary(
                g => (g.Key.PeriodYear!.Value, g.Key.PeriodMonth!.Value),
                g => g.ToList()
            );

        var trends = new List<MonthlyInvoiceTrend>();
        // Captured once so that every month splits unpaid invoices against the same instant. An
        // invoice due exactly now counts as outstanding, not overdue.
        var utcNow = DateTime.UtcNow;
        var current = rangeStart;

        while (current <= rangeEnd)
        {
            // Tuple element names are ignored in equality, so this (year, month) key matches the
            // unnamed (PeriodYear, PeriodMonth) keys built above. Only months inside the range are
            // visited, so an invoice whose period falls outside it is never counted.
            var key = (year: current.Year, month: current.Month);
            var invoices = invoicesByMonth.TryGetValue(key, out var monthInvoices)
                ? monthInvoices
                : new List<Invoice>();   // Zero-fill months with no invoices

            // Outstanding and Overdue together cover every non-paid invoice, split by due date.
            // Collected counts only invoices with Paid status, so partial payments on unpaid
            // invoices never show here.
            var trend = new MonthlyInvoiceTrend
            {
                Month = current.ToString("MMM yyyy"),
                Year = current.Year,
                MonthNumber = current.Month,
                InvoiceCount = invoices.Count,

                Outstanding = invoices
                    .Where(i => i.Status != InvoiceStatus.Paid && i.DueDate >= utcNow)
                    .Sum(i => i.OutstandingAmount),

                Collected = invoices
                    .Where(i => i.Status == InvoiceStatus.Paid)
                    .Sum(i => i.TotalPaid),

                Overdue = invoices
                    .Where(i => i.Status != InvoiceStatus.Paid && i.DueDate < utcNow)
                    .Sum(i => i.OutstandingAmount)
            };

            trends.Add(trend);
            current = current.AddMonths(1);
        }

        _console?.Debug($"GetMonthlyInvoiceTrendAsync: Range complete - returning {trends.Count} month entries from {allInvoices.Count} total invoices");
        return trends;
    }
    catch (Exception ex)
    {
        // Any exception is logged and swallowed. Callers get an empty list, which looks the same
        // as the invalid-input result.
        _console?.Error($"GetMonthlyInvoiceTrendAsync: Critical failure - {ex.Message}");
        _console?.Debug($"GetMonthlyInvoiceTrendAsync Stack Trace: {ex.StackTrace}");
        return new List<MonthlyInvoiceTrend>();
    }
}
}
