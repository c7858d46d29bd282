/*
 * Renders one invoice to PDF bytes with QuestPDF. It first gathers the line rows into one list of
 * (Description, Quantity, UnitPrice, Total) tuples. It then describes a single Letter page whose
 * header, line table, totals box (ComposeInvoiceTotals) and footer (ComposeInvoiceFooter) all read
 * from the same invoice. The PDF is produced synchronously and handed back in a finished Task.
 */
using Flex.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Flex.Services;

public partial class PdfReportService
{
    /// <summary>
    /// One invoice as a Letter page: the organization and invoice header, the bill-to customer,
    /// the lines (a draft job invoice without lines yet shows the job's current lines), the
    /// totals and the footer.
    /// </summary>
    public Task<byte[]> GenerateInvoicePdfAsync(Invoice invoice)
    {
        var customer = invoice.DisplayCustomer;
        var address = invoice.CustomerAddress;
        // Stored invoice lines win whenever there is at least one, ordered by SortOrder. Otherwise
        // the rows come from the job, in this order: items, then labor, then custom charges,
        // skipping deleted rows. Labor and charges count as quantity 1. A labor line uses
        // ActualCustomerTotal once ActualHours is above 0 and CustomerTotal before that. An item
        // with no template is named "Item". With no job and no lines, the table shows only its
        // header.
        var lines = invoice.LineItems.Any()
            ? invoice.LineItems.OrderBy(l => l.SortOrder)
                .Select(l => (l.Description, l.Quantity, l.UnitPrice, Total: l.Total)).ToList()
            : (invoice.Job?.Items ?? Enumerable.Empty<JobItem>()).Where(i => !i.IsDeleted)
                .Select(i => (Description: i.ItemTemplate?.Name ?? "Item", Quantity: (decimal)i.Quantity, i.UnitPrice, Total: i.TotalPrice))
                .Concat((invoice.Job?.LaborItems ?? Enumerable.Empty<LaborItem>()).Where(l => !l.IsDeleted)
                    .Select(l => (l.Description, Quantity: 1m, UnitPrice: l.ActualHours > 0 ? l.ActualCustomerTotal : l.CustomerTotal, Total: l.ActualHours > 0 ? l.ActualCustomerTotal : l.CustomerTotal)))
                .Concat((invoice.Job?.CustomCharges ?? Enumerable.Empty<CustomCharge>()).Where(c => !c.IsDeleted)
                    .Select(c => (Description: c.Name, Quantity: 1m, UnitPrice: c.EffectivePrice, Total: c.EffectivePrice)))
                .ToList();

        // Document.Create only describes the layout; nothing is drawn until GeneratePdf runs at
        // the end.
        var document = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.Letter);
                page.Margin(40);
                page.DefaultTextStyle(x => x.FontSize(10));

                // QuestPDF repeats the page header on every page. The left column takes whatever
                // width the fixed 200-point right column leaves.
                page.Header().Row(row =>
                {
                    row.RelativeItem().Column(col =>
                    {
                        // A missing organization prints an empty line rather than a placeholder.
                        col.Item().Text(invoice.Organization?.Name ?? string.Empty).FontSize(16).Bold().FontColor(PrimaryColor);
                        col.Item().PaddingTop(10).Text("Bill To").SemiBold();
                        col.Item().Text(customer?.Name ?? "Customer");
                        if (address != null)
                        {
                            // Blank street parts are dropped before joining, so an empty Address2
                            // gives just the first line with no trailing comma.
                            col.Item().Text(string.Join(", ", new[] { address.Address, address.Address2 }.Where(s => !string.IsNullOrWhiteSpace(s))));
                            // Trim removes the outer spaces left when City or PostalCode is empty;
                            // all three empty gives an empty line.
                            col.Item().Text($"{address.City} {address.State} {address.PostalCode}".Trim());
                        }
                        // The null-conditional check means a missing customer or a blank email
                        // adds no line.
                        if (!string.IsNullOrWhiteSpace(customer?.Email)) col.Item().Text(customer.Email);
                    });
                    row.ConstantItem(200).AlignRight().Column(col =>
                    {
                        col.Item().AlignRight().Text("INVOICE").FontSize(20).Bold();
                        col.Item().AlignRight().Text($"# {invoice.InvoiceNumber}");
                        // Both dates use the current culture's month names in the "MMM dd, yyyy"
                        // pattern.
                        col.Item().AlignRight().Text($"Date: {invoice.InvoiceDate:MMM dd, yyyy}");
                        col.Item().AlignRight().Text($"Due: {invoice.DueDate:MMM dd, yyyy}");
                        col.Item().AlignRight().Text($"Status: {invoice.Status}");
                        if (invoice.Job != null) col.Item().AlignRight().Text($"Job: {invoice.Job.JobNumber}");
                        if (invoice.SalesOrder != null) col.Item().AlignRight().Text($"Sales Order: {invoice.SalesOrder.OrderNumber}");
                    });
                });

                page.Content().PaddingVertical(15).Column(col =>
                {
                    if (!string.IsNullOrWhiteSpace(invoice.Description))
                        col.Item().Text(invoice.Description);

                    // The four relative widths 4 : 1 : 1.5 : 1.5 give the description column half
                    // of the table width.
                    col.Item().Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(4);
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(1.5f);
                            columns.RelativeColumn(1.5f);
                        });
                        // The header row is repeated whenever the table breaks onto another page.
                        table.Header(header =>
                        {
                            header.Cell().Background(Colors.Grey.Lighten3).Padding(4).Text("Description").SemiBold();
                            header.Cell().Background(Colors.Grey.Lighten3).Padding(4).AlignRight().Text("Qty").SemiBold();
                            header.Cell().Background(Colors.Grey.Lighten3).Padding(4).AlignRight().Text("Unit Price").SemiBold();
                            header.Cell().Background(Colors.Grey.Lighten3).Padding(4).AlignRight().Text("Amount").SemiBold();
                        });
                        foreach (var line in lines)
                        {
                            table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(4).Text(line.Description);
                            // "0.##" drops trailing zeros and rounds to two places: 2.50 prints as
                            // "2.5" and 3 prints as "3".
                            table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(4).AlignRight().Text(line.Quantity.ToString("0.##"));
                            // "C" formats with the current culture's currency symbol and decimals.
                            table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(4).AlignRight().Text(line.UnitPrice.ToString("C"));
                            table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(4).AlignRight().Text(line.Total.ToString("C"));
                        }
                    });

                    // The totals box is 250 points wide and right-aligned under the line table.
                    col.Item().PaddingTop(10).AlignRight().Width(250).Element(c => ComposeInvoiceTotals(c, invoice));

                    // Terms, payment instructions and notes each appear only when they are not
                    // blank.
                    if (!string.IsNullOrWhiteSpace(invoice.Terms))
                        col.Item().PaddingTop(10).Text($"Terms: {invoice.Terms}");
                    if (!string.IsNullOrWhiteSpace(invoice.PaymentInstructions))
                        col.Item().PaddingTop(5).Text($"Payment instructions: {invoice.PaymentInstructions}");
                    if (!string.IsNullOrWhiteSpace(invoice.Notes))
                        col.Item().PaddingTop(5).Text(invoice.Notes);
                });

                page.Footer().Element(c => ComposeInvoiceFooter(c, invoice));
            });
        });

        // GeneratePdf renders synchronously, so the returned Task is already complete.
        return Task.FromResult(document.GeneratePdf());
    }
}
