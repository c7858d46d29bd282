/*
 * Renders a per-customer profitability table into a QuestPDF container: fourteen columns with
 * relative widths, a header row, one data row per customer, then a totals row summed from the same
 * list. The table fills cells left to right and starts a new row after every fourteenth cell. So
 * the column definitions, header cells, data cells and totals cells must stay in the same order,
 * position by position. Net profit and outstanding balance are coloured by sign using the class's
 * DangerColor and WarningColor hex strings, both per row and for the totals.
 */
using System.IO.Compression;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Flex.Services;

public partial class PdfReportService : IPdfReportService
{
    /// <summary>
    /// Expects a non-null list. An empty list still produces the header and a totals row of zeros
    /// with a margin of 0.0%, because every sum is zero and the margin guard avoids dividing by
    /// zero.
    /// </summary>
    private void ComposeDetailedCustomerProfitabilityTable(IContainer container, List<ProfitByCustomer> customers)
    {
        container.Table(table =>
        {
            // Define columns including Labor Cost and Revenue
            table.ColumnsDefinition(columns =>
            {
                // Widths are shares of their sum, 10.4. For example, the customer name gets 1.6 /
                // 10.4, about 15% of the table width, and each 0.4 count column gets about 4%.
                columns.RelativeColumn(1.6f); // Customer Name
                columns.RelativeColumn(0.4f); // Jobs
                columns.RelativeColumn(0.4f); // Sales
                columns.RelativeColumn(0.4f); // Inv
                columns.RelativeColumn(0.8f); // Mat. Cost
                columns.RelativeColumn(0.8f); // Labor Cost
                columns.RelativeColumn(0.7f); // Custom
                columns.RelativeColumn(0.8f); // Mat. Rev
                columns.RelativeColumn(0.8f); // Labor Rev
                columns.RelativeColumn(0.8f); // Inv. Rev
                columns.RelativeColumn(0.8f); // Invoiced
                columns.RelativeColumn(0.8f); // Owed
                columns.RelativeColumn(0.8f); // Net
                columns.RelativeColumn(0.5f); // Margin
            });

            // Header
            table.Header(header =>
            {
                // Cells declared inside Header form the header row, which QuestPDF repeats at the
                // top of each page when the table spans pages. The 6-point font keeps fourteen
                // columns readable on one page width.
                header.Cell().Background(Colors.Grey.Lighten3).Padding(2).Text("Customer").SemiBold().FontSize(6);
                header.Cell().Background(Colors.Grey.Lighten3).Padding(2).AlignRight().Text("Jobs").SemiBold().FontSize(6);
                header.Cell().Background(Colors.Grey.Lighten3).Padding(2).AlignRight().Text("Sales").SemiBold().FontSize(6);
                header.Cell().Background(Colors.Grey.Lighten3).Padding(2).AlignRight().Text("Inv").SemiBold().FontSize(6);
                header.Cell().Background(Colors.Grey.Lighten3).Padding(2).AlignRight().Text("Mat Cost").SemiBold().FontSize(6);
                header.Cell().Background(Colors.Grey.Lighten3).Padding(2).AlignRight().Text("Labor Cost").SemiBold().FontSize(6);
                header.Cell().Background(Colors.Grey.Lighten3).Padding(2).AlignRight().Text("Custom").SemiBold().FontSize(6);
                header.Cell().Background(Colors.Grey.Lighten3).Padding(2).AlignRight().Text("Mat Rev").SemiBold().FontSize(6);
                header.Cell().Background(Colors.Grey.Lighten3).Padding(2).AlignRight().Text("Labor Rev").SemiBold().FontSize(6);
                header.Cell().Background(Colors.Grey.Lighten3).Padding(2).AlignRight().Text("Inv Rev").SemiBold().FontSize(6);
                header.Cell().Background(Colors.Grey.Lighten3).Padding(2).AlignRight().Text("Invoiced").SemiBold().FontSize(6);
                header.Cell().Background(Colors.Grey.Lighten3).Padding(2).AlignRight().Text("Owed").SemiBold().FontSize(6);
                header.Cell().Background(Colors.Grey.Lighten3).Padding(2).AlignRight().Text("Net").SemiBold().FontSize(6);
                header.Cell().Background(Colors.Grey.Lighten3).Padding(2).AlignRight().Text("Margin").SemiBold().FontSize(6);
            });

            // Data rows
            foreach (var customer in customers)
            {
                // Zero net profit counts as non-negative and stays black, while -0.01 turns the
                // danger colour. Owed is highlighted only when strictly positive, so a zero or
                // negative balance stays black.
                var netColor = customer.NetProfit >= 0 ? Colors.Black : Color.FromHex(DangerColor);
                var calcColor = customer.OutstandingBalance > 0 ? Color.FromHex(WarningColor) : Colors.Black;

                // Adding, removing or reordering a cell here shifts every later cell of this row
                // and of all following rows into the wrong column.
                table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(2).Text(customer.CustomerName).FontSize(6);
                table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(2).AlignRight().Text(customer.JobCount.ToString()).FontSize(6);
                table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(2).AlignRight().Text(customer.SalesOrderCount.ToString()).FontSize(6);
                table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(2).AlignRight().Text(customer.StandaloneInvoiceCount.ToString()).FontSize(6);
                // The "C0" format uses the current culture's currency symbol and rounds to whole
                // units. For example, 1234.56 shows as "$1,235" under en-US.
                table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(2).AlignRight().Text(customer.MaterialCost.ToString("C0")).FontSize(6);
                table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(2).AlignRight().Text(customer.LaborCost.ToString("C0")).FontSize(6);
                table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(2).AlignRight().Text(customer.CustomChargeCost.ToString("C0")).FontSize(6);
                table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(2).AlignRight().Text(customer.MaterialRevenue.ToString("C0")).FontSize(6);
                table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(2).AlignRight().Text(customer.LaborRevenue.ToString("C0")).FontSize(6);
                table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(2).AlignRight().Text(customer.StandaloneInvoiceRevenue.ToString("C0")).FontSize(6);
                // The column headed "Invoiced" shows TotalRevenue.
                table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(2).AlignRight().Text(customer.TotalRevenue.ToString("C0")).FontSize(6);
                table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(2).AlignRight().Text(customer.OutstandingBalance.ToString("C0")).FontSize(6).FontColor(calcColor);
                table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(2).AlignRight().Text(customer.NetProfit.ToString("C0")).FontSize(6).FontColor(netColor);
                // The stored per-customer margin is printed with one decimal, so 12.345 shows as
                // "12.3%". It is not recomputed here, unlike the totals margin.
                table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(2).AlignRight().Text($"{customer.NetMarginPercent:F1}%").FontSize(6);
            }

            // Totals row
            var totalJobs = customers.Sum(c => c.JobCount);
            // Each total sums the same property shown in its column, so the totals row matches the
            // data rows column by column.
            var totalSales = customers.Sum(c => c.SalesOrderCount);
            var totalInv = customers.Sum(c => c.StandaloneInvoiceCount);
            var totalCost = customers.Sum(c => c.MaterialCost);
            var totalLabor = customers.Sum(c => c.LaborCost);
            var totalCustom = customers.Sum(c => c.CustomChargeCost);
            var totalMatRev = customers.Sum(c => c.MaterialRevenue);
            var totalLaborRev = customers.Sum(c => c.LaborRevenue);
            var totalInvRev = customers.Sum(c => c.StandaloneInvoiceRevenue);
            var totalRev = customers.Sum(c => c.TotalRevenue);
            var totalOutstanding = customers.Sum(c => c.OutstandingBalance);
            var totalNet = customers.Sum(c => c.NetProfit);
            // The margin comes from summed net and summed revenue, not from averaging row margins,
            // so it is weighted by revenue. For example, net 200 on revenue 1,000 plus net -50 on
            // revenue 250 gives 150 / 1,250 × 100 = 12.0%, whereas averaging 20% and -20% would
            // give 0%. When total revenue is zero or negative, the margin is 0.
            var totalMargin = totalRev > 0 ? (totalNet / totalRev) * 100 : 0;

            // These use the same thresholds as the row colours but apply them to the sums. So the
            // total can stay black even when some rows are in the danger colour.
            var totalNetColor = totalNet >= 0 ? Colors.Black : Color.FromHex(DangerColor);
            var totalCalcColor = totalOutstanding > 0 ? Color.FromHex(WarningColor) : Colors.Black;

            // These plain cells come after the data rows, so the totals appear once at the end
            // rather than repeating like the header. They have no bottom border, unlike the data
            // rows.
            table.Cell().Background(Colors.Grey.Lighten4).Padding(2).Text("TOTALS").Bold().FontSize(6);
            table.Cell().Background(Colors.Grey.Lighten4).Padding(2).AlignRight().Text(totalJobs.ToString()).Bold().FontSize(6);
            table.Cell().Background(Colors.Grey.Lighten4).Padding(2).AlignRight().Text(totalSales.ToString()).Bold().FontSize(6);
            table.Cell().Background(Colors.Grey.Lighten4).Padding(2).AlignRight().Text(totalInv.ToString()).Bold().FontSize(6);
            table.Cell().Background(Colors.Grey.Lighten4).Padding(2).AlignRight().Text(totalCost.ToString("C0")).Bold().FontSize(6);
            table.Cell().Background(Colors.Grey.Lighten4).Padding(2).AlignRight().Text(totalLabor.ToString("C0")).Bold().FontSize(6);
            table.Cell().Background(Colors.Grey.Lighten4).Padding(2).AlignRight().Text(totalCustom.ToString("C0")).Bold().FontSize(6);
            table.Cell().Background(Colors.Grey.Lighten4).Padding(2).AlignRight().Text(totalMatRev.ToString("C0")).Bold().FontSize(6);
            table.Cell().Background(Colors.Grey.Lighten4).Padding(2).AlignRight().Text(totalLaborRev.ToString("C0")).Bold().FontSize(6);
            table.Cell().Background(Colors.Grey.Lighten4).Padding(2).AlignRight().Text(totalInvRev.ToString("C0")).Bold().FontSize(6);
            table.Cell().Background(Colors.Grey.Lighten4).Padding(2).AlignRight().Text(totalRev.ToString("C0")).Bold().FontSize(6);
            table.Cell().Background(Colors.Grey.Lighten4).Padding(2).AlignRight().Text(totalOutstanding.ToString("C0")).Bold().FontSize(6).FontColor(totalCalcColor);
            table.Cell().Background(Colors.Grey.Lighten4).Padding(2).AlignRight().Text(totalNet.ToString("C0")).Bold().FontSize(6).FontColor(totalNetColor);
            table.Cell().Background(Colors.Grey.Lighten4).Padding(2).AlignRight().Text($"{totalMargin:F1}%").Bold().FontSize(6);
        });
    }
}
