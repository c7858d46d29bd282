/*
 * Builds the tables and content blocks of the financial PDF reports. Each Compose…Table method
 * turns a list of view-model rows into string arrays: amounts use "C", counts use "N0" and
 * percentages one decimal. It passes them with their headers to ComposeTable, which lays out every
 * table the same way. The two content methods put a row of KPI cards above these tables.
 */
using Flex.ViewModels;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Flex.Services;

public partial class PdfReportService
{
    private void ComposeRevenueBreakdownTable(IContainer container, PdfFinancialSummary data) =>
        ComposeTable(container, new[] { "Source", "Collected", "Outstanding", "Paid", "Open" },
            data.RevenueBreakdown.Select(r => new[] { r.Source, r.CollectedAmount.ToString("C"), r.OutstandingAmount.ToString("C"),
                r.PaidInvoiceCount.ToString("N0"), r.OutstandingInvoiceCount.ToString("N0") }));

    /// <summary>
    /// Percentage is printed as stored followed by "%", with no scaling: 12.345 prints as "12.3%".
    /// </summary>
    private void ComposeExpenseBreakdownTable(IContainer container, PdfFinancialSummary data) =>
        ComposeTable(container, new[] { "Category", "Amount", "Share", "Items" },
            data.ExpenseBreakdown.Select(e => new[] { e.Category, e.Amount.ToString("C"), $"{e.Percentage:F1}%", e.ItemCount.ToString("N0") }));

    /// <summary>
    /// A job without a number is shown by its numeric JobId instead.
    /// </summary>
    private void ComposeTopJobsTable(IContainer container, List<JobDetailedBreakdown> jobs) =>
        ComposeTable(container, new[] { "Job", "Customer", "Revenue", "Cost", "Profit", "Margin" },
            jobs.Select(j => new[] { j.JobNumber ?? j.JobId.ToString(), j.CustomerName, j.TotalRevenue.ToString("C"), j.TotalCost.ToString("C"),
                j.Profit.ToString("C"), $"{j.MarginPercent:F1}%" }));

    /// <summary>
    /// The Cost column shows only MaterialCost.
    /// </summary>
    private void ComposeTopSalesOrdersTable(IContainer container, List<SalesOrderDetailedBreakdown> orders) =>
        ComposeTable(container, new[] { "Order", "Customer", "Revenue", "Cost", "Profit", "Paid" },
            orders.Select(o => new[] { o.OrderNumber, o.CustomerName, o.TotalRevenue.ToString("C"), o.MaterialCost.ToString("C"),
                o.Profit.ToString("C"), o.IsPaid ? "Yes" : "No" }));

    private void ComposeTopStandaloneInvoicesTable(IContainer container, List<StandaloneInvoiceBreakdown> invoices) =>
        ComposeTable(container, new[] { "Invoice", "Customer", "Date", "Revenue", "Outstanding" },
            invoices.Select(i => new[] { i.InvoiceNumber, i.CustomerName, i.InvoiceDate.ToString("MMM dd, yyyy"), i.TotalRevenue.ToString("C"),
                i.OutstandingBalance.ToString("C") }));

    private void ComposeTopCustomersTable(IContainer container, List<ProfitByCustomer> customers) =>
        ComposeTable(container, new[] { "Customer", "Orders", "Revenue", "Cost", "Profit", "Margin" },
            customers.Select(c => new[] { c.CustomerName, c.TotalOrderCount.ToString("N0"), c.TotalRevenue.ToString("C"), c.TotalCost.ToString("C"),
                c.NetProfit.ToString("C"), $"{c.NetMarginPercent:F1}%" }));

    /// <summary>The expense report: the cost cards, the category table and the costliest jobs.</summary>
    private void ComposeExpenseAnalysisContent(IContainer container, PdfFinancialSummary data)
    {
        container.Column(col =>
        {
            col.Item().PaddingVertical(10).Row(row =>
            {
                // Four cards share the row equally. The ConstantItem(10) entries between them are
                // fixed 10-point gaps.
                row.RelativeItem().Element(c => ComposeKpiCard(c, "Total Expenses", data.TotalExpenses, 0));
                row.ConstantItem(10);
                row.RelativeItem().Element(c => ComposeKpiCard(c, "Materials", data.MaterialCosts, 0));
                row.ConstantItem(10);
                row.RelativeItem().Element(c => ComposeKpiCard(c, "Labor", data.LaborCosts, 0));
                row.ConstantItem(10);
                row.RelativeItem().Element(c => ComposeKpiCard(c, "Shipping", data.ShippingCosts, 0));
            });
            col.Item().PaddingTop(15).Text("Expenses by Category").FontSize(12).Bold();
            col.Item().PaddingVertical(5).Element(c => ComposeExpenseBreakdownTable(c, data));
            // The section is shown only when there are jobs. It lists at most the 10 costliest
            // jobs by TotalCost, highest first, and jobs with equal cost keep their input order.
            if (data.Jobs.Any())
            {
                col.Item().PaddingTop(15).Text("Jobs by Cost").FontSize(12).Bold();
                // Charges shows CustomChargeCost next to the material and labor costs; Total Cost
                // is printed from TotalCost as stored.
                col.Item().PaddingVertical(5).Element(c => ComposeTable(c, new[] { "Job", "Customer", "Materials", "Labor", "Charges", "Total Cost" },
                    data.Jobs.OrderByDescending(j => j.TotalCost).Take(10).Select(j => new[] { j.JobNumber ?? j.JobId.ToString(), j.CustomerName,
                        j.MaterialCost.ToString("C"), j.LaborCost.ToString("C"), j.CustomChargeCost.ToString("C"), j.TotalCost.ToString("C") })));
            }
        });
    }

    /// <summary>The sales order report: the totals cards and one row per order.</summary>
    private void ComposeSalesOrdersBreakdownContent(IContainer container, List<SalesOrderDetailedBreakdown> orders)
    {
        container.Column(col =>
        {
            col.Item().PaddingVertical(10).Row(row =>
            {
                // With no orders, the count card shows 0 and each Sum over the empty list also
                // gives 0.
                row.RelativeItem().Element(c => ComposeKpiCardInt(c, "Sales Orders", orders.Count));
                row.ConstantItem(10);
                row.RelativeItem().Element(c => ComposeKpiCard(c, "Revenue", orders.Sum(o => o.TotalRevenue), 0));
                row.ConstantItem(10);
                row.RelativeItem().Element(c => ComposeKpiCard(c, "Profit", orders.Sum(o => o.Profit), 0));
                row.ConstantItem(10);
                row.RelativeItem().Element(c => ComposeKpiCard(c, "Outstanding", orders.Sum(o => o.OutstandingBalance), 0));
            });
            // An empty list gets a sentence in place of the table, so no table is drawn with only
            // a header.
            if (orders.Count == 0)
                col.Item().PaddingTop(15).Text("No completed or delivered sales orders in this period.");
            else
                col.Item().PaddingTop(15).Element(c => ComposeTopSalesOrdersTable(c, orders));
        });
    }

    /// <summary>A plain table: the first column left-aligned, the others right-aligned.</summary>
    private static void ComposeTable(IContainer container, string[] headers, IEnumerable<string[]> rows)
    {
        // Cells fill the grid in order, so each row must hold exactly headers.Length strings. A
        // shorter or longer row would shift every cell after it into the wrong column.
        container.Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                // The first column is twice as wide as each other column. With 5 headers it gets 2
                // of 6 shares, a third of the width.
                columns.RelativeColumn(2);
                for (var i = 1; i < headers.Length; i++) columns.RelativeColumn(1);
            });
            table.Header(header =>
            {
                for (var i = 0; i < headers.Length; i++)
                {
                    // The first cell keeps the default left alignment; AlignRight is applied only
                    // from the second column on.
                    var cell = header.Cell().Background(Colors.Grey.Lighten3).Padding(4);
                    (i == 0 ? cell : cell.AlignRight()).Text(headers[i]).SemiBold().FontSize(9);
                }
            });
            // The rows sequence is enumerated here, while the table is composed, so the callers'
            // Select projections run at this point.
            foreach (var row in rows)
            {
                for (var i = 0; i < row.Length; i++)
                {
                    var cell = table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(4);
                    (i == 0 ? cell : cell.AlignRight()).Text(row[i]).FontSize(9);
                }
            }
        });
    }
}
