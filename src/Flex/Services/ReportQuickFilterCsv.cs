using System.Globalization;
using System.Text;
using Flex.ViewModels;

namespace Flex.Services;

/// <summary>
/// CSV export for a quick-filter chip's rows. Exports exactly the rows on screen for
/// (org, chip, start, end) - no extra database query.
/// </summary>
public static class ReportQuickFilterCsv
{
    /// <summary>
    /// The order of these headers must match the field arrays in Build, or values land under the
    /// wrong column.
    /// </summary>
    public static readonly string[] InvoiceColumns =
    {
        "Invoice #", "Customer", "Job / Order #", "Invoice Date", "Due Date", "Paid Date", "Total", "Paid",
        "Balance", "Days Overdue", "Status"
    };

    public static readonly string[] JobColumns =
    {
        "Job #", "Customer", "Job Type", "Status", "Scheduled", "Completed", "Total"
    };

    public static string Build(ReportQuickFilterResult result)
    {
        var sb = new StringBuilder();
        var invoiceRows = result.Kind == ReportQuickFilterKind.Invoice;
        var header = invoiceRows ? InvoiceColumns : JobColumns;
        // Rows end with CRLF, as the CSV format (RFC 4180) specifies.
        sb.Append(string.Join(",", header.Select(Escape))).Append("\r\n");

        foreach (var row in result.Rows)
        {
            // Null dates export as empty cells. Null Paid, Balance and DaysOverdue export as 0.
            var fields = invoiceRows
                ? new[]
                {
                    row.Number,
                    row.CustomerName,
                    row.JobNumber ?? "",
                    Date(row.InvoiceDate),
                    Date(row.DueDate),
                    Date(row.PaidDate),
                    Money(row.Total),
                    Money(row.Paid ?? 0),
                    Money(row.Balance ?? 0),
                    (row.DaysOverdue ?? 0).ToString(CultureInfo.InvariantCulture),
                    row.Status
                }
                : new[]
                {
                    row.Number,
                    row.CustomerName,
                    row.JobType ?? "",
                    row.Status,
                    Date(row.ScheduledDate),
                    Date(row.CompletedDate),
                    Money(row.Total)
                };

            sb.Append(string.Join(",", fields.Select(Escape))).Append("\r\n");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Range-based chips are named with the report range so the downloaded file matches the
    /// report it was taken from; "As of now" chips are named with the evaluation date.
    /// </summary>
    public static string FileName(ReportQuickFilterResult result) => result.AsOfNow
        ? $"{result.Key}_asof_{result.AsOfDate:yyyyMMdd}.csv"
        : $"{result.Key}_{result.StartDate:yyyyMMdd}_{result.EndDate:yyyyMMdd}.csv";

    private static string Date(DateTime? d) => d?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Invariant culture with two decimals and no grouping: 1234.5 becomes "1234.50". A decimal
    /// comma or thousands separator would split the field.
    /// </summary>
    private static string Money(decimal v) => v.ToString("0.00", CultureInfo.InvariantCulture);

    private static string Escape(string value)
    {
        // Neutralise CSV formula injection (OWASP CSV Injection): a value whose first
        // character Excel/Sheets treat as a formula trigger (=, +, -, @) would execute on open.
        // Prefix with an apostrophe so it is read back as plain text. Plain numbers are exempt
        // so normal negative money values keep exporting as values, not text.
        if (value.Length > 0 && "=+-@".IndexOf(value[0]) >= 0 &&
            !decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out _))
        {
            value = "'" + value;
        }

        // Quoting runs after the apostrophe prefix, so the prefix sits inside the quotes. Embedded
        // quotes are doubled: a"b becomes "a""b". Because "-12.50" parses as a number it stays
        // unprefixed, while "-abc" becomes "'-abc".
        return value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;
    }
}
