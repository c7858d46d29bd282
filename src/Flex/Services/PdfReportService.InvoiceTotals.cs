/*
 * Lays out the totals block and the footer of an invoice PDF with QuestPDF's fluent API, as one
 * part of a partial report service. ComposeInvoiceTotals fills a two-column, right-aligned table
 * of labels and values: subtotal, an optional tax row, a shaded total, and a balance-due section.
 * ComposeInvoiceFooter draws a thin rule above a timestamp. Both methods write into a container
 * that the caller supplies and only read the invoice, showing amounts it already holds without
 * computing any.
 */
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System;

namespace Flex.Services
{
    public partial class PdfReportService : IPdfReportService
    {
        // Color scheme constants
        private static readonly string PrimaryColor = "#2563eb"; // Blue
        private static readonly string SecondaryColor = "#64748b"; // Slate
        private static readonly string SuccessColor = "#16a34a"; // Green
        private static readonly string DangerColor = "#dc2626"; // Red
        private static readonly string WarningColor = "#f59e0b"; // Amber

        private void ComposeInvoiceTotals(IContainer container, Invoice invoice)
        {
            // Cells fill the two columns left to right, so each row is a label cell then its value
            // cell; an odd number of cells would push every later label into the value column.
            container.Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.RelativeColumn(1);
                    columns.RelativeColumn(1);
                });

                table.Cell().Padding(5).AlignRight().Text("Subtotal:");
                // ToString("C") with no provider formats in the current culture's currency.
                table.Cell().Padding(5).AlignRight().Text(invoice.Subtotal.ToString("C")).Bold();

                // An override takes precedence and its row shows no percentage; with no override,
                // a rate of 0 or less leaves out the tax row, while a rate of 8.25 prints "Tax
                // (8.25%):".
                if (invoice.TaxAmountOverride.HasValue)
                {
                    table.Cell().Padding(5).AlignRight().Text("Tax:");
                    table.Cell().Padding(5).AlignRight().Text(invoice.TaxAmount.ToString("C"));
                }
                else if (invoice.TaxRate > 0)
                {
                    table.Cell().Padding(5).AlignRight().Text($"Tax ({invoice.TaxRate:F2}%):");
                    table.Cell().Padding(5).AlignRight().Text(invoice.TaxAmount.ToString("C"));
                }

                table.Cell().Background(Colors.Grey.Lighten3).Padding(5).AlignRight().Text("TOTAL:").Bold();
                table.Cell().Background(Colors.Grey.Lighten3).Padding(5).AlignRight().Text(invoice.Total.ToString("C")).Bold().FontSize(12);

                // The balance-due section appears only when a payment or store credit exists.
                if (invoice.AmountPaid > 0 || invoice.StoreCreditApplied > 0)
                {
                    if (invoice.AmountPaid > 0)
                    {
                        table.Cell().Padding(5).AlignRight().Text("Amount Paid:");
                        table.Cell().Padding(5).AlignRight().Text(invoice.AmountPaid.ToString("C"));
                    }
                    
                    if (invoice.StoreCreditApplied > 0)
                    {
                        table.Cell().Padding(5).AlignRight().Text("Store Credit Applied:");
                        // Credit gets a leading minus and green text to read as a deduction.
                        table.Cell().Padding(5).AlignRight().Text($"-{invoice.StoreCreditApplied:C}").FontColor(Colors.Green.Medium);
                    }

                    table.Cell().Background(WarningColor).Padding(5).AlignRight().Text("BALANCE DUE:").Bold().FontColor(Colors.White);
                    table.Cell().Background(WarningColor).Padding(5).AlignRight().Text(invoice.BalanceDue.ToString("C")).Bold().FontColor(Colors.White).FontSize(12);
                }
            });
        }

        private void ComposeInvoiceFooter(IContainer container, Invoice invoice)
        {
            container.Column(column =>
            {
                column.Item().LineHorizontal(1).LineColor(Colors.Grey.Lighten2);

                column.Item().PaddingTop(5).AlignCenter().Text(text =>
                {
                    text.Span("Generated on ").FontSize(8).FontColor(Colors.Grey.Medium);
                    // The "g" pattern gives local short date and time, so each render stamps a
                    // different moment.
                    text.Span(DateTime.Now.ToString("g")).FontSize(8).FontColor(Colors.Grey.Medium);
                });
            });
        }
    }
}
