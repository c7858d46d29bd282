/*
 * Turns an organization's finalized invoices into a QuickBooks Online invoice-import CSV with one
 * row per line item, plus warnings about anything the file cannot carry. BuildInvoiceCsvAsync
 * loads and filters the invoices, then for each one picks its lines, resolves a customer and asks
 * ComputeLineAmounts for rates and amounts that add up to the subtotal. An invoice that fails any
 * of these steps is skipped with a warning. All helpers are static and write only into the shared
 * QuickBooksExportResult. Counts are checked against the importer's limits only after every
 * invoice is processed, so the warnings are kept even when the file is refused.
 */
using System.Globalization;
using System.Text;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Invoices;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

/// <summary>
/// Builds an invoice CSV in the layout QuickBooks Online's own invoice importer reads.
///
/// The importer accepts at most 100 invoices and 1000 rows per file; a larger selection is refused
/// with a message instead of a file.
/// </summary>
public class QuickBooksExportService : IQuickBooksExportService
{
    /// <summary>
    /// Column order must match the row array built in BuildInvoiceCsvAsync, which is written with
    /// no further mapping.
    /// </summary>
    private static readonly string[] Headers =
    {
        "Invoice No.",
        "Customer",
        "Invoice Date",
        "Due Date",
        "Terms",
        "Item",
        "Item Description",
        "Item Quantity",
        "Item Rate",
        "Item Amount",
        "Item Tax Code",
    };

    /// <summary>
    /// Invoices whose amounts are final. Drafts are left out.
    /// </summary>
    private static readonly InvoiceStatus[] Exportable =
    {
        InvoiceStatus.Sent,
        InvoiceStatus.Viewed,
        InvoiceStatus.PartiallyPaid,
        InvoiceStatus.Paid,
        InvoiceStatus.Overdue,
        InvoiceStatus.Outstanding,
    };

    private readonly ApplicationDbContext _context;

    /// <summary>
    /// The context is used only for one read-only query per export.
    /// </summary>
    public QuickBooksExportService(ApplicationDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Rows are assembled in memory, then either refused as a whole or escaped and joined into one
    /// CRLF-separated string.
    /// </summary>
    public async Task<QuickBooksExportResult> BuildInvoiceCsvAsync(
        int organizationId,
        QuickBooksExportOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        options ??= new QuickBooksExportOptions();

        // The file name uses UTC time to the minute, so two exports in the same minute get the
        // same name.
        var result = new QuickBooksExportResult
        {
            FileName = $"quickbooks-invoices-{DateTime.UtcNow:yyyyMMdd-HHmm}.csv",
        };

        // Job and sales order customers are loaded because both the customer filter and
        // ResolveCustomerName fall back to them, and Job is needed again by TaxCodeFor.
        var query = _context.Invoices
            .AsNoTracking()
            .Include(i => i.LineItems)
            .Include(i => i.Customer)
            .Include(i => i.Job).ThenInclude(j => j!.Customer)
            .Include(i => i.SalesOrder).ThenInclude(so => so!.Customer)
            .Where(i => i.OrganizationId == organizationId && Exportable.Contains(i.Status));

        if (options.DateFrom.HasValue)
        {
            // The lower bound is cut to midnight and is inclusive, so a DateFrom at 15:00 still
            // includes that day's earlier invoices.
            var from = options.DateFrom.Value.Date;
            query = query.Where(i => i.InvoiceDate >= from);
        }

        if (options.DateTo.HasValue)
        {
            // The upper bound becomes midnight at the start of the next day and is exclusive, so a
            // DateTo at 14:30 covers that whole day.
            var to = options.DateTo.Value.Date.AddDays(1);
            query = query.Where(i => i.InvoiceDate < to);
        }

        if (options.CustomerId.HasValue)
        {
            // Match the invoice's own customer, or the customer of its job or sales order.
            var customerId = options.CustomerId.Value;
            query = query.Where(i =>
                i.CustomerId == customerId ||
                (i.Job != null && i.Job.CustomerId == customerId) ||
                (i.SalesOrder != null && i.SalesOrder.CustomerId == customerId));
        }

        // Ordering by Id after date keeps the row order stable for invoices on the same day.
        var invoices = await query
            .OrderBy(i => i.InvoiceDate)
            .ThenBy(i => i.Id)
            .ToListAsync(cancellationToken);

        // Returns before the counts are set, with only FileName filled in by this method.
        if (invoices.Count == 0)
        {
            return result;
        }

        var rows = new List<string[]>();
        var included = 0;

        foreach (var invoice in invoices)
        {
            // Zero-quantity lines are dropped before amounts are worked out, so they never count
            // toward the subtotal check.
            var lines = invoice.LineItems
                .Where(li => li.Quantity != 0)
                .OrderBy(li => li.SortOrder)
                .ThenBy(li => li.Id)
                .ToList();

            if (lines.Count == 0)
            {
                result.Warnings.Add($"{invoice.InvoiceNumber}: no line items to export, so it was skipped. Enter it by hand if it carries a balance.");
                continue;
            }

            var customerName = ResolveCustomerName(invoice);
            if (string.IsNullOrWhiteSpace(customerName))
            {
                result.Warnings.Add($"{invoice.InvoiceNumber}: no customer on the invoice, so it was skipped. QuickBooks rejects a row without one.");
                continue;
            }

            // The returned list is index-aligned with lines, which is why lines must not be
            // reordered after this call.
            var amounts = ComputeLineAmounts(invoice, lines, result);
            if (amounts == null)
            {
                // A reconciliation failure has already been reported.
                continue;
            }

            for (var i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                var (rate, amount) = amounts[i];

                // Quantity keeps up to 4 decimals and rate up to 5, both without trailing zeros,
                // while amount always has exactly 2.
                rows.Add(new[]
                {
                    invoice.InvoiceNumber ?? string.Empty,
                    customerName,
                    invoice.InvoiceDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture),
                    invoice.DueDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture),
                    invoice.Terms ?? string.Empty,
                    ItemNameFor(line.ItemType),
                    DescriptionFor(line),
                    line.Quantity.ToString("0.####", CultureInfo.InvariantCulture),
                    rate.ToString("0.#####", CultureInfo.InvariantCulture),
                    amount.ToString("0.00", CultureInfo.InvariantCulture),
                    TaxCodeFor(invoice, line),
                });
            }

            // NoteUnrepresentable runs only for invoices that actually produced rows.
            included++;
            NoteUnrepresentable(invoice, result);
        }

        result.InvoiceCount = included;
        result.RowCount = rows.Count;

        // The limits apply to the invoices and rows that survived the skips, not to the number the
        // query returned.
        if (included > 100 ||
            rows.Count > 1000)
        {
            result.ExceededLimit = true;
            result.LimitMessage =
                $"This selection is {included} invoices and {rows.Count} rows. The QuickBooks importer " +
                $"accepts at most {100} invoices and " +
                $"{1000} rows per file. Narrow the date range and export " +
                "again.";
            // The Csv is emptied so a refused export never yields a partial file.
            result.Csv = string.Empty;
            return result;
        }

        var builder = new StringBuilder();
        builder.Append(string.Join(",", Headers.Select(Escape))).Append("\r\n");
        foreach (var row in rows)
        {
            builder.Append(string.Join(",", row.Select(Escape))).Append("\r\n");
        }

        result.Csv = builder.ToString();

        if (included > 0)
        {
            // Added only when at least one invoice was written; if every invoice was skipped, the
            // Csv holds just the header row.
            result.Warnings.Add("The Item column uses the Flex line types (Materials, Labor, Service, Other). " +
                                "QuickBooks matches these against your product and service list, so create them " +
                                "there first or map them when the importer asks.");
        }

        return result;
    }

    /// <summary>
    /// Decides each line's rate and amount so the line amounts add up to the invoice subtotal. Returns
    /// null after reporting an invoice whose lines cannot be reconciled with what it bills.
    /// </summary>
    private static List<(decimal Rate, decimal Amount)>? ComputeLineAmounts(
        Invoice invoice,
        List<InvoiceLineItem> lines,
        QuickBooksExportResult result)
    {
        // The import has no discount column, so the job discount is folded into the rates. The
        // quantity is left as it is.
        var factor = invoice.JobDiscountFactor;
        // A factor outside (0, 1] is treated as no discount.
        if (factor <= 0 || factor > 1)
        {
            factor = 1;
        }

        var candidates = new List<(decimal Rate, decimal Amount)>(lines.Count);
        foreach (var line in lines)
        {
            // Example: UnitPrice 12.34 at factor 0.9 gives rate 11.106, and quantity 3 gives
            // 33.318, rounded to amount 33.32.
            var rate = Math.Round(line.UnitPrice * factor, 5, MidpointRounding.AwayFromZero);
            var amount = Math.Round(line.Quantity * rate, 2, MidpointRounding.AwayFromZero);
            candidates.Add((rate, amount));
        }

        if (factor < 1)
        {
            // This warning is added before the reconciliation check, so it also appears for an
            // invoice that is then refused.
            result.Warnings.Add($"{invoice.InvoiceNumber}: the job discount is folded into the exported " +
                                "rates, because the QuickBooks invoice import has no discount column. " +
                                "Line rates will not match the printed invoice.");
        }

        var lineSum = candidates.Sum(a => a.Amount);
        // A positive gap means the lines fall short of the subtotal, and a negative gap means they
        // exceed it.
        var gap = Math.Round(invoice.Subtotal - lineSum, 2, MidpointRounding.AwayFromZero);

        if (gap == 0)
        {
            return candidates;
        }

        // One rounded cent per line, plus one, is accepted as rounding. A larger gap means the lines do
        // not describe what the invoice bills, and that must not be shipped silently.
        var tolerance = 0.01m * lines.Count + 0.01m;
        // Example: with 3 lines the tolerance is 0.04, so a gap of 0.05 refuses the invoice.
        if (Math.Abs(gap) > tolerance)
        {
            result.Warnings.Add($"{invoice.InvoiceNumber}: NOT exported. Its line items total {lineSum:0.00} but " +
                                $"the invoice bills {invoice.Subtotal:0.00}, which happens on supplemental and " +
                                "consolidated invoices because they carry a snapshot of the job's lines while " +
                                "billing only part of it. Enter this one in QuickBooks by hand.");
            return null;
        }

        // The gap is a few cents of rounding; take it up on the largest line.
        var target = 0;
        for (var i = 1; i < candidates.Count; i++)
        {
            if (Math.Abs(candidates[i].Amount) > Math.Abs(candidates[target].Amount))
            {
                target = i;
            }
        }

        // Only the amount moves, and the rate is kept. Example: subtotal 100.00 over two lines
        // summing to 99.98 gives a gap of 0.02 within a tolerance of 0.03, so the larger line
        // gains 0.02.
        candidates[target] = (candidates[target].Rate, candidates[target].Amount + gap);
        return candidates;
    }

    /// <summary>
    /// Warns, once per invoice, about the parts of an invoice this file cannot fully carry.
    /// </summary>
    private static void NoteUnrepresentable(Invoice invoice, QuickBooksExportResult result)
    {
        if (invoice.TaxAmountOverride.HasValue)
        {
            result.Warnings.Add($"{invoice.InvoiceNumber}: carries a manual tax override of " +
                                $"{invoice.TaxAmountOverride.Value:0.00}. QuickBooks recalculates tax from " +
                                "its own codes, so the imported tax will differ.");
        }

        // Payments and store credit are added together into one figure in the message.
        if (invoice.AmountPaid > 0 || invoice.StoreCreditApplied > 0)
        {
            result.Warnings.Add($"{invoice.InvoiceNumber}: already has " +
                                $"{invoice.AmountPaid + invoice.StoreCreditApplied:0.00} applied. The invoice " +
                                "import carries no payments, so mark it paid in QuickBooks after importing.");
        }
    }

    private static string ResolveCustomerName(Invoice invoice)
    {
        // A standalone invoice prefers its own customer, while any other invoice prefers its job's
        // customer, then its sales order's customer. An empty result makes the caller skip the
        // invoice.
        var customer = invoice.IsStandalone
            ? invoice.Customer ?? invoice.Job?.Customer ?? invoice.SalesOrder?.Customer
            : invoice.Job?.Customer ?? invoice.SalesOrder?.Customer ?? invoice.Customer;

        return (customer?.Name ?? string.Empty).Trim();
    }

    private static string TaxCodeFor(Invoice invoice, InvoiceLineItem line)
    {
        // With no tax rate, every line is Non, whatever the job's tax flags say.
        if (invoice.TaxRate <= 0)
        {
            return "Non";
        }

        // A generated invoice carries its taxable slices, so each line can make its own decision. A
        // manually built invoice never had them, so it falls back to a single Tax code.
        if (invoice.TaxableSubtotal is null || invoice.Job is null)
        {
            return "Tax";
        }

        // Service lines, and any other type not listed, are always Non under per-line taxing.
        return line.ItemType switch
        {
            InvoiceLineItemType.Material => invoice.Job.TaxMaterials ? "Tax" : "Non",
            InvoiceLineItemType.Labor => invoice.Job.TaxLabor ? "Tax" : "Non",
            InvoiceLineItemType.Other => invoice.Job.TaxCustomCharges ? "Tax" : "Non",
            _ => "Non",
        };
    }

    /// <summary>
    /// Unknown line types are written as Other, matching the item names listed in the closing
    /// warning.
    /// </summary>
    private static string ItemNameFor(InvoiceLineItemType type)
    {
        return type switch
        {
            InvoiceLineItemType.Material => "Materials",
            InvoiceLineItemType.Labor => "Labor",
            InvoiceLineItemType.Service => "Service",
            _ => "Other",
        };
    }

    private static string DescriptionFor(InvoiceLineItem line)
    {
        var description = line.Description ?? string.Empty;
        // Example: "Door" with the summary "Oak, 36in" becomes "Door (Oak, 36in)", which Escape
        // then quotes because of the comma.
        if (!string.IsNullOrWhiteSpace(line.ConfigurationSummary))
        {
            description = $"{description} ({line.ConfigurationSummary})";
        }

        return Flatten(description);
    }

    /// <summary>
    /// CRLF is replaced first so that it becomes one space rather than two.
    /// </summary>
    private static string Flatten(string value) => value.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ').Trim();

    private static string Escape(string? value)
    {
        var text = value ?? string.Empty;
        // Only text containing a comma, quote, CR or LF is quoted. Embedded quotes are doubled, so
        // He said "hi" becomes "He said ""hi""".
        if (text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
        {
            return text;
        }

        return "\"" + text.Replace("\"", "\"\"") + "\"";
    }
}
