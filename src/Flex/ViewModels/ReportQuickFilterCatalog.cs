
namespace Flex.ViewModels;

/// <summary>
/// One row in a quick-filter result. The three report kinds (outstanding invoices /
/// overdue invoices / open sales orders) hydrate into the same shape so the view
/// doesn't branch on report kind — the controller's projection populates whichever
/// of these columns applies to the kind being rendered.
/// </summary>
public sealed class ReportQuickFilterRow
{
    public int Id { get; set; }
    /// <summary>Friendly identifier. For invoices this is "Invoice #", for sales
    /// orders it's "Sales Order #" — the view picks the column header based on the result's kind.</summary>
    public string Number { get; set; } = string.Empty;
    public int? CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    /// <summary>
    /// Total is non-nullable, so every row, invoice or sales order, feeds TotalSum; a row left at
    /// the default adds 0.
    /// </summary>
    public decimal Total { get; set; }
    public string Status { get; set; } = string.Empty;
    // Invoice-only fields — null/empty for sales-order rows.
    public int? JobId { get; set; }
    public string? JobNumber { get; set; }
    public DateTime? InvoiceDate { get; set; }
    public DateTime? DueDate { get; set; }
    public DateTime? PaidDate { get; set; }
    public decimal? Paid { get; set; }
    public decimal? Balance { get; set; }
    public int? DaysOverdue { get; set; }
    // Sales-order-only fields — null for invoices.
    public int? SalesOrderId { get; set; }
    public string? JobType { get; set; }
    public DateTime? ScheduledDate { get; set; }
    public DateTime? CompletedDate { get; set; }
}

/// <summary>
/// Result of a single quick-filter invocation. The ReportsController renders both the
/// summary tiles (count/totalSum/paidSum/balanceSum) and the row table from this shape.
/// </summary>
public sealed class ReportQuickFilterResult
{
    public ReportQuickFilterKind Kind { get; set; }
    /// <summary>Stable key used as the URL segment / API route value. Examples:
    /// "outstanding", "overdue", "soOpen".</summary>
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>Whether the filter ran against the live clock. The view shows
    /// "As of today" wording when true and "As of &lt;date&gt;" when false.</summary>
    public bool AsOfNow { get; set; }
    public DateTime AsOfDate { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public List<ReportQuickFilterRow> Rows { get; set; } = new();
    /// <summary>
    /// The tile values are recomputed from Rows on every read, so they always match the table. An
    /// empty Rows gives a count and sums of zero.
    /// </summary>
    public int Count => Rows.Count;
    public decimal TotalSum => Rows.Sum(r => r.Total);
    // Paid/Balance only meaningful for invoice rows; SO rows leave them null and the
    // view hides those tile cells via a `Rows.Any(r => r.Paid != null)` check.
    public decimal PaidSum => Rows.Sum(r => r.Paid ?? 0m);
    /// <summary>
    /// Null balances count as zero. Invoice balances of 40 and 0 plus a sales-order row with null
    /// give 40.
    /// </summary>
    public decimal BalanceSum => Rows.Sum(r => r.Balance ?? 0m);
}
