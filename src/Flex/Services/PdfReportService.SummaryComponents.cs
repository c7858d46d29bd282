/*
 * Loads an organization's standalone invoices for a date range into breakdown rows, and draws
 * shared QuestPDF pieces of a financial summary report. These pieces are a page header, a "Page X
 * of Y" footer, KPI cards, and the body that stacks every section. ComposeFinancialSummaryContent
 * works from an already-filled PdfFinancialSummary and hands each section to a table or card
 * builder. GetStandaloneInvoiceBreakdownAsync produces rows of the kind that fill its
 * StandaloneInvoices list.
 */
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Flex.Services;

public partial class PdfReportService : IPdfReportService
{
    /// <summary>
    /// Keeps only non-draft invoices of the organization that are standalone, are neither
    /// consolidated nor merged into another invoice, and have no job or sales order. It maps each
    /// one to a row and returns the rows ordered by their Profit value, highest first.
    /// </summary>
    public async Task<List<StandaloneInvoiceBreakdown>> GetStandaloneInvoiceBreakdownAsync(int organizationId, DateTime startDate, DateTime endDate)
    {
        // The exclusive cutoff is midnight after the end date, so the whole end day counts. An
        // endDate at 15:00 still admits an invoice at 23:59 that day. startDate is not truncated,
        // so any time part it carries still applies.
        var endDateInclusive = endDate.Date.AddDays(1);

        // Get standalone invoices (not attached to a job or sales order)
        var invoices = await _context.Invoices
            .Include(i => i.Customer)
            .Where(i => i.OrganizationId == organizationId &&
                       i.IsStandalone &&
                       !i.IsConsolidatedInvoice &&
                       i.ConsolidatedIntoInvoiceId == null &&
                       i.JobId == null &&
                       i.SalesOrderId == null &&
                       i.Status != InvoiceStatus.Draft &&
                       i.InvoiceDate >= startDate && i.InvoiceDate < endDateInclusive)
            .ToListAsync();

        var breakdown = new List<StandaloneInvoiceBreakdown>();

        foreach (var invoice in invoices)
        {
            var item = new StandaloneInvoiceBreakdown
            {
                InvoiceId = invoice.Id,
                InvoiceNumber = invoice.InvoiceNumber ?? $"INV-{invoice.Id}",
                CustomerName = invoice.Customer?.Name ?? "Unknown",
                Description = invoice.Notes ?? string.Empty,
                InvoiceDate = invoice.InvoiceDate,
                Status = invoice.Status.ToString(),
                TotalRevenue = invoice.Subtotal,
                IsPaid = invoice.Status == InvoiceStatus.Paid,
                AmountPaid = invoice.AmountPaid,
                OutstandingBalance = invoice.BalanceDue
            };

            breakdown.Add(item);
        }

        return breakdown.OrderByDescending(b => b.Profit).ToList();
    }

    #region Component Builders

    /// <summary>
    /// Builds a left column with the organization, the title and the date range, and a fixed
    /// 100-point right column with the generation stamp, then draws a thin rule beneath both.
    /// </summary>
    private void ComposeHeader(IContainer container, string organizationName, string reportTitle, string dateRange)
    {
        container.Column(column =>
        {
            column.Item().Row(row =>
            {
                row.RelativeItem().Column(col =>
                {
                    col.Item().Text(organizationName)
                        .FontSize(16).Bold().FontColor(PrimaryColor);
                    col.Item().Text(reportTitle)
                        .FontSize(14).SemiBold();
                    col.Item().Text(dateRange)
                        .FontSize(10).FontColor(SecondaryColor);
                });

                row.ConstantItem(100).AlignRight().Column(col =>
                {
                    // The stamp reads the local clock when the header is composed, not when the
                    // report data was gathered.
                    col.Item().Text($"Generated: {DateTime.Now:MMM dd, yyyy}")
                        .FontSize(8).FontColor(SecondaryColor);
                    col.Item().Text($"Time: {DateTime.Now:h:mm tt}")
                        .FontSize(8).FontColor(SecondaryColor);
                });
            });

            column.Item().PaddingTop(10).LineHorizontal(1).LineColor(Colors.Grey.Lighten2);
        });
    }

    /// <summary>
    /// QuestPDF fills in the current page number and the total page count at render time, so the
    /// footer needs no page data.
    /// </summary>
    private void ComposeFooter(IContainer container)
    {
        container.AlignCenter().Text(text =>
        {
            text.Span("Page ").FontSize(8);
            text.CurrentPageNumber().FontSize(8);
            text.Span(" of ").FontSize(8);
            text.TotalPages().FontSize(8);
        });
    }

    /// <summary>
    /// Sections render top to bottom in this order. The four lists at the end each show at most
    /// their first 10 entries in the order given, so the caller's sorting decides which entries
    /// appear.
    /// </summary>
    private void ComposeFinancialSummaryContent(IContainer container, PdfFinancialSummary data)
    {
        container.Column(col =>
        {
            // KPI Cards Row
            col.Item().PaddingVertical(10).Row(row =>
            {
                row.RelativeItem().Element(c => ComposeKpiCard(c, "Total Revenue", data.TotalRevenue, data.RevenueChangePercent));
                // Fixed 10-point spacers separate four equal-width cards.
                row.ConstantItem(10);
                // Passing zero as the change hides the trend line on the expenses card.
                row.RelativeItem().Element(c => ComposeKpiCard(c, "Total Expenses", data.TotalExpenses, 0));
                row.ConstantItem(10);
                row.RelativeItem().Element(c => ComposeKpiCard(c, "Gross Profit", data.GrossProfit, data.ProfitChangePercent));
                row.ConstantItem(10);
                // isPercent shows the margin as a percentage instead of currency, so 23.46 becomes
                // "23.5%".
                row.RelativeItem().Element(c => ComposeKpiCard(c, "Margin", data.GrossMarginPercent, 0, isPercent: true));
            });

            // Outstanding Revenue - Highlighted Row
            col.Item().PaddingVertical(5).Background(Colors.Yellow.Lighten4).Padding(10).Row(row =>
            {
                row.RelativeItem().Text("Outstanding Revenue (Unpaid Invoices)").SemiBold();
                // "C" formats with the current culture's currency symbol and separators.
                row.ConstantItem(100).AlignRight().Text(data.OutstandingRevenue.ToString("C")).SemiBold();
            });

            // Revenue Breakdown
            col.Item().PaddingTop(15).Text("Revenue Breakdown").FontSize(12).Bold();
            col.Item().PaddingVertical(5).Element(c => ComposeRevenueBreakdownTable(c, data));

            // Expense Breakdown
            col.Item().PaddingTop(15).Text("Expense Breakdown").FontSize(12).Bold();
            col.Item().PaddingVertical(5).Element(c => ComposeExpenseBreakdownTable(c, data));

            // Inventory
            col.Item().PaddingTop(15).Text("Current Inventory").FontSize(12).Bold();
            col.Item().PaddingVertical(5).Background(Colors.Blue.Lighten5).Padding(10).Row(row =>
            {
                row.RelativeItem().Column(c =>
                {
                    c.Item().Text($"Items in Stock: {data.InventoryCount:N0}");
                    c.Item().Text($"Inventory Value: {data.InventoryValue:C}");
                });
            });

            // Job Breakdown (if any)
            if (data.Jobs.Any())
            {
                col.Item().PaddingTop(15).Text("Top Jobs by Profit").FontSize(12).Bold();
                col.Item().PaddingVertical(5).Element(c => ComposeTopJobsTable(c, data.Jobs.Take(10).ToList()));
            }

            // Sales Order Breakdown (if any)
            if (data.SalesOrders.Any())
            {
                col.Item().PaddingTop(15).Text("Sales Orders by Profit").FontSize(12).Bold();
                col.Item().PaddingVertical(5).Element(c => ComposeTopSalesOrdersTable(c, data.SalesOrders.Take(10).ToList()));
            }

            // Standalone Invoice Breakdown (if any)
            if (data.StandaloneInvoices.Any())
            {
                col.Item().PaddingTop(15).Text("Standalone Invoices by Profit").FontSize(12).Bold();
                col.Item().PaddingVertical(5).Element(c => ComposeTopStandaloneInvoicesTable(c, data.StandaloneInvoices.Take(10).ToList()));
            }

            // Customer Breakdown (if any)
            if (data.CustomerProfits.Any())
            {
                col.Item().PaddingTop(15).Text("Top Customers by Profit").FontSize(12).Bold();
                col.Item().PaddingVertical(5).Element(c => ComposeTopCustomersTable(c, data.CustomerProfits.Take(10).ToList()));
            }
        });
    }

    /// <summary>
    /// Draws a bordered card with a title, a value and an optional trend line. A zero change hides
    /// the trend. A positive change shows an up arrow in the success color. A negative change shows
    /// a down arrow in the danger color with the sign removed, so -4.3 renders as "▼ 4.3%".
    /// </summary>
    private void ComposeKpiCard(IContainer container, string title, decimal value, decimal changePercent, bool isPercent = false)
    {
        // Zero counts as non-negative here, but it never reaches the output because the trend line
        // is skipped for zero.
        var changeColor = changePercent >= 0 ? SuccessColor : DangerColor;
        var changeSymbol = changePercent >= 0 ? "▲" : "▼";

        container.Border(1).BorderColor(Colors.Grey.Lighten2).Padding(10).Column(col =>
        {
            col.Item().Text(title).FontSize(9).FontColor(SecondaryColor);
            // Currency values use "C". Percentages use one decimal plus a percent sign.
            col.Item().Text(isPercent ? $"{value:F1}%" : value.ToString("C"))
                .FontSize(14).Bold();
            if (changePercent != 0)
            {
                col.Item().Text($"{changeSymbol} {Math.Abs(changePercent):F1}%")
                    .FontSize(8).FontColor(changeColor);
            }
        });
    }

    /// <summary>
    /// Same card layout as ComposeKpiCard, but for whole-number counts. The value uses "N0", so
    /// 1234 shows as "1,234" under an English culture. The change defaults to zero, which hides the
    /// trend line.
    /// </summary>
    private void ComposeKpiCardInt(IContainer container, string title, int value, decimal changePercent = 0)
    {
        var changeColor = changePercent >= 0 ? SuccessColor : DangerColor;
        var changeSymbol = changePercent >= 0 ? "▲" : "▼";

        container.Border(1).BorderColor(Colors.Grey.Lighten2).Padding(10).Column(col =>
        {
            col.Item().Text(title).FontSize(9).FontColor(SecondaryColor);
            col.Item().Text(value.ToString("N0"))
                .FontSize(14).Bold();
            if (changePercent != 0)
            {
                // The change is shown as an absolute value because the arrow already carries the
                // direction.
                col.Item().Text($"{changeSymbol} {Math.Abs(changePercent):F1}%")
                    .FontSize(8).FontColor(changeColor);
            }
        });
    }

    #endregion
}
