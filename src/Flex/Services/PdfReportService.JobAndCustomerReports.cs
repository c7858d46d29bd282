/*
 * Lays out two PDF report bodies with QuestPDF's fluent API from a PdfFinancialSummary: a per-job
 * cost and revenue breakdown, and a customer profitability summary. Each content method builds one
 * vertical column. The column starts with a row of KPI cards whose totals are summed here from the
 * summary's collections, then adds detail below. The job breakdown adds a bordered block per job,
 * and parts of that block are left out when they have no data. The customer report hands its table
 * to ComposeDetailedCustomerProfitabilityTable.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Flex.ViewModels;

namespace Flex.Services
{
    /// <summary>
    /// Service for generating PDF reports using QuestPDF
    /// </summary>
    public partial class PdfReportService : IPdfReportService
    {
        #region Job Breakdown Report

        /// <summary>
        /// Fills the container for the job breakdown body. Totals are summed from data.Jobs on the
        /// spot, so an empty list gives zero cards and no job sections. Jobs must be non-null,
        /// because Count and Sum would throw on null.
        /// </summary>
        private void ComposeJobBreakdownContent(IContainer container, PdfFinancialSummary data)
        {
            container.Column(col =>
            {
                // Summary KPIs
                col.Item().PaddingVertical(10).Row(row =>
                {
                    row.RelativeItem().Element(c => ComposeKpiCardInt(c, "Total Jobs", data.Jobs.Count));
                    // A fixed 10-point spacer between cards; the relative items split the
                    // remaining width equally.
                    row.ConstantItem(10);
                    // Revenue and profit are plain sums over jobs; for example, jobs with revenue
                    // 1200 and 800 produce a card showing 2000.
                    row.RelativeItem().Element(c => ComposeKpiCard(c, "Total Revenue", data.Jobs.Sum(j => j.TotalRevenue), 0));
                    row.ConstantItem(10);
                    row.RelativeItem().Element(c => ComposeKpiCard(c, "Total Profit", data.Jobs.Sum(j => j.Profit), 0));
                });

                // Job details
                foreach (var job in data.Jobs)
                {
                    // Each job gets its own section, with a 15-point gap above it. foreach
                    // declares a fresh job variable per pass, so each lambda sees its own job.
                    col.Item().PaddingTop(15).Element(c => ComposeJobDetailSection(c, job));
                }
            });
        }

        /// <summary>
        /// Draws one bordered block for a job: a header row, then labor, materials and custom
        /// charges parts, each added only when its collection has any items.
        /// </summary>
        private void ComposeJobDetailSection(IContainer container, JobDetailedBreakdown job)
        {
            container.Border(1).BorderColor(Colors.Grey.Lighten2).Column(col =>
            {
                // Job header
                col.Item().Background(Colors.Blue.Lighten5).Padding(10).Row(row =>
                {
                    row.RelativeItem().Column(c =>
                    {
                        c.Item().Text($"Job #{job.JobNumber}").FontSize(12).Bold();
                        c.Item().Text(job.CustomerName).FontSize(10);
                        // Jobs without a completion date simply have no date line. When a date
                        // exists, the format shows the abbreviated month, a two-digit day and a
                        // four-digit year.
                        if (job.CompletedDate.HasValue)
                        {
                            c.Item().Text($"Completed: {job.CompletedDate:MMM dd, yyyy}")
                                .FontSize(8).FontColor(SecondaryColor);
                        }
                    });

                    // The figures column is a fixed 150 points wide; the name column takes the
                    // rest of the row.
                    row.ConstantItem(150).AlignRight().Column(c =>
                    {
                        // The :C format renders currency using the current culture's symbol and
                        // separators.
                        c.Item().Text($"Revenue: {job.TotalRevenue:C}").SemiBold();
                        c.Item().Text($"Cost: {job.TotalCost:C}");
                        // Zero profit counts as success, and only a negative value switches to
                        // DangerColor; for example, a profit of -120 prints in DangerColor.
                        var profitColor = job.Profit >= 0 ? SuccessColor : DangerColor;
                        c.Item().Text($"Profit: {job.Profit:C}").Bold().FontColor(profitColor);
                    });
                });

                // Labor details
                if (job.LaborDetails.Any())
                {
                    col.Item().Padding(10).Column(c =>
                    {
                        c.Item().Text("Labor").SemiBold();
                        c.Item().Table(table =>
                        {
                            // The 2:1:1:1:1 ratio gives the employee name 2/6 of the table width
                            // and each numeric column 1/6.
                            table.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn(2);
                                columns.RelativeColumn(1);
                                columns.RelativeColumn(1);
                                columns.RelativeColumn(1);
                                columns.RelativeColumn(1);
                            });

                            // The header cells must match the five defined columns in count and
                            // order. QuestPDF repeats the header when the table spans pages.
                            table.Header(header =>
                            {
                                header.Cell().Text("Employee").SemiBold().FontSize(8);
                                header.Cell().AlignRight().Text("Hours").SemiBold().FontSize(8);
                                header.Cell().AlignRight().Text("Cost/Hr").SemiBold().FontSize(8);
                                header.Cell().AlignRight().Text("Rate/Hr").SemiBold().FontSize(8);
                                header.Cell().AlignRight().Text("Revenue").SemiBold().FontSize(8);
                            });

                            // Cells fill left to right, wrapping every five, so each labor record
                            // must add exactly five cells or later rows shift out of alignment.
                            foreach (var labor in job.LaborDetails)
                            {
                                table.Cell().Text(labor.EmployeeName).FontSize(8);
                                // F1 always shows one decimal place, so 8 hours prints as "8.0".
                                table.Cell().AlignRight().Text(labor.Hours.ToString("F1")).FontSize(8);
                                table.Cell().AlignRight().Text(labor.EmployeeCost.ToString("C")).FontSize(8);
                                table.Cell().AlignRight().Text(labor.CustomerRate.ToString("C")).FontSize(8);
                                table.Cell().AlignRight().Text(labor.TotalRevenue.ToString("C")).FontSize(8);
                            }
                        });
                    });
                }

                // Material details
                if (job.MaterialDetails.Any())
                {
                    col.Item().Padding(10).Column(c =>
                    {
                        c.Item().Text("Materials").SemiBold();
                        c.Item().Table(table =>
                        {
                            // The material name gets a wider share here, 3/7 of the width, and
                            // each numeric column gets 1/7.
                            table.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn(3);
                                columns.RelativeColumn(1);
                                columns.RelativeColumn(1);
                                columns.RelativeColumn(1);
                                columns.RelativeColumn(1);
                            });

                            table.Header(header =>
                            {
                                header.Cell().Text("Item").SemiBold().FontSize(8);
                                header.Cell().AlignRight().Text("Qty").SemiBold().FontSize(8);
                                header.Cell().AlignRight().Text("Cost").SemiBold().FontSize(8);
                                header.Cell().AlignRight().Text("Price").SemiBold().FontSize(8);
                                header.Cell().AlignRight().Text("Revenue").SemiBold().FontSize(8);
                            });

                            foreach (var material in job.MaterialDetails)
                            {
                                table.Cell().Text(material.ItemName).FontSize(8);
                                // Quantity is printed with no format string, so it appears however
                                // its type's default ToString renders it under the current
                                // culture.
                                table.Cell().AlignRight().Text(material.Quantity.ToString()).FontSize(8);
                                table.Cell().AlignRight().Text(material.UnitCost.ToString("C")).FontSize(8);
                                table.Cell().AlignRight().Text(material.UnitPrice.ToString("C")).FontSize(8);
                                table.Cell().AlignRight().Text(material.TotalRevenue.ToString("C")).FontSize(8);
                            }
                        });
                    });
                }

                // Custom charges
                if (job.CustomChargeDetails.Any())
                {
                    // Custom charges are drawn as simple rows rather than a table, so they have no
                    // header. Cost and price sit in two fixed 80-point right-aligned columns, and
                    // the description takes the remaining width.
                    col.Item().Padding(10).Column(c =>
                    {
                        c.Item().Text("Custom Charges").SemiBold();
                        foreach (var charge in job.CustomChargeDetails)
                        {
                            c.Item().Row(row =>
                            {
                                row.RelativeItem().Text(charge.Description).FontSize(8);
                                row.ConstantItem(80).AlignRight().Text($"Cost: {charge.Cost:C}").FontSize(8);
                                row.ConstantItem(80).AlignRight().Text($"Price: {charge.Price:C}").FontSize(8);
                            });
                        }
                    });
                }
            });
        }

        #endregion

        #region Customer Profitability Report

        /// <summary>
        /// Fills the container for the customer profitability body. The four totals are computed
        /// once before the row so the KPI lambdas only read finished values.
        /// </summary>
        private void ComposeCustomerProfitabilityContent(IContainer container, PdfFinancialSummary data)
        {
            container.Column(col =>
            {
                // Summary
                int totalCustomers = data.CustomerProfits.Count;
                // Job and sales order totals add up the per-customer counts; for example,
                // customers with 3 and 5 jobs give a Total Jobs card of 8.
                int totalJobs = data.CustomerProfits.Sum(c => c.JobCount);
                int totalSalesOrders = data.CustomerProfits.Sum(c => c.SalesOrderCount);
                decimal totalRevenue = data.CustomerProfits.Sum(c => c.TotalRevenue);

                col.Item().PaddingVertical(10).Row(row =>
                {
                    row.RelativeItem().Element(c => ComposeKpiCardInt(c, "Total Customers", totalCustomers));
                    row.ConstantItem(10);
                    row.RelativeItem().Element(c => ComposeKpiCardInt(c, "Total Jobs", totalJobs));
                    row.ConstantItem(10);
                    row.RelativeItem().Element(c => ComposeKpiCardInt(c, "Total Sales", totalSalesOrders));
                    row.ConstantItem(10);
                    // Only revenue uses the decimal card; the three counts above use the integer
                    // card.
                    row.RelativeItem().Element(c => ComposeKpiCard(c, "Total Revenue", totalRevenue, 0));
                });

                // A bold heading separates the KPI row from the detailed table below it.
                col.Item().PaddingTop(15).Text("Customer Profitability Overview").FontSize(12).Bold();

                // Customer summary table
                col.Item().PaddingVertical(5).Element(c => ComposeDetailedCustomerProfitabilityTable(c, data.CustomerProfits));
            });
        }

        #endregion
    }
}
