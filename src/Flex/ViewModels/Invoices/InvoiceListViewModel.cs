using Flex.Models;

namespace Flex.ViewModels.Invoices
{
    /// <summary>
    /// Result of <c>IInvoiceService.DeleteDraftAsync</c>, the service-side backing for the
    /// "Delete draft" action on the Invoice Details page.
    /// Mirrors <see cref="DeleteSalesOrderResult"/>
    /// in shape: a <see cref="Outcome"/> for branching, the <see cref="InvoiceId"/> for navigation
    /// after success, a user-safe <see cref="Message"/> for the page/toast, and the
    /// <see cref="InvoiceNumber"/> (when one had been allocated) for the confirm copy + success toast.
    /// Refunds, releases, audit, and the parent-total recalc all run service-side and are applied to
    /// the tenant store; the page does not need to know which sub-balances moved beyond what
    /// the result echoes back.
    /// </summary>
    public class DeleteDraftInvoiceResult
    {
        /// <summary>
        /// Success reads only this value, so setting Outcome is all a caller needs; there is no
        /// separate flag to keep in step.
        /// </summary>
        public DeleteDraftInvoiceOutcome Outcome { get; set; }
        public bool Success => Outcome == DeleteDraftInvoiceOutcome.Success;
        /// <summary>
        /// Text for the page or toast. It is nullable on every outcome, so the page needs its own
        /// copy when none is set.
        /// </summary>
        public string? Message { get; set; }

        /// <summary>Id of the deleted draft (always echoed on Success, 0 for other outcomes).</summary>
        public int InvoiceId { get; set; }

        /// <summary>Allocated number on the deleted draft, when one had been set before the delete.
        /// Null on outcomes other than Success and on Success when the draft had never been numbered.</summary>
        public string? InvoiceNumber { get; set; }

        /// <summary>Status of the draft at delete time (echoed from the result on Success only).</summary>
        public InvoiceStatus? Status { get; set; }

        /// <summary>Source job id, when the deleted draft was a job's invoice.</summary>
        public int? JobId { get; set; }

        /// <summary>Source sales-order id, when the deleted draft was a sales-order invoice.</summary>
        public int? SalesOrderId { get; set; }

        /// <summary>Amount of link-sourced customer credit the service released back to the customer
        /// when the draft had “credits” applied. Echoed for the success toast and so the
        /// jobs/sales-orders list can refresh the credit indicator if needed. 0m when nothing was
        /// returned.</summary>
        public decimal StoreCreditReturned { get; set; }

        /// <summary>True when a paid down payment was refunded to the customer as part of the
        /// delete. Echoed for the success toast (“plus the paid down payment”).</summary>
        public bool DownPaymentReturned { get; set; }

        /// <summary>
        /// Exception behind a failed outcome, if one was caught. It is kept apart from Message so
        /// the raw exception text never has to reach the page.
        /// </summary>
        public Exception? Error { get; set; }
    }

    /// <summary>
    /// Filters for the QuickBooks invoice export. Both dates are inclusive on the invoice date. The
    /// valid range and the 100-invoice / 1000-row caps are enforced server-side by
    /// IInvoiceService.ExportForQuickBooksAsync so the UI can also probe them ahead of time without
    /// duplicating the policy.
    /// </summary>
    public class QuickBooksExportOptions
    {
        /// <summary>
        /// Either bound may be null. FileName has three forms: both bounds set, only DateTo set, or
        /// neither. Both bounds are inclusive on the invoice date.
        /// </summary>
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        /// <summary>
        /// Optional narrowing to one customer. A null value adds no customer filter to the export.
        /// </summary>
        public int? CustomerId { get; set; }

        /// <summary>Maximum invoices a single export will pull. Exceeding this fails the export with
        /// a user-safe message asking the user to narrow the date range.</summary>
        public const int MaxInvoices = 100;

        /// <summary>Maximum CSV data rows (sum of bill rows + line rows) a single export will produce.</summary>
        public const int MaxRows = 1000;
    }

    /// <summary>
    /// Result of <c>IInvoiceService.ExportForQuickBooksAsync</c>. Carries the rendered CSV, the
    /// suggested filename, and counters + warnings the UI surfaces in
    /// its success/empty/error notice. IsEmpty mirrors the panel copy:
    /// "No invoices matched — try widening the date range".
    /// </summary>
    public class QuickBooksExportResult
    {
        /// <summary>Rendered CSV with the QuickBooks Bill Detail header. Empty when IsEmpty.</summary>
        public string Csv { get; set; } = string.Empty;

        /// <summary>Suggested filename — flex-invoices-{from}-to-{to}.csv when both bounds were
        /// supplied, flex-invoices-to-{to}.csv when only DateTo, otherwise flex-invoices.csv.</summary>
        public string FileName { get; set; } = string.Empty;

        /// <summary>Number of invoice bills (one per qualifying invoice) included in the CSV.</summary>
        public int InvoiceCount { get; set; }

        /// <summary>Total data rows in the CSV (excluding the header row). Bounded by 1000.</summary>
        public int RowCount { get; set; }

        /// <summary>True when no invoices matched the filters. The CSV in that case is empty; the UI
        /// shows the panel's empty-state notice with no download.</summary>
        public bool IsEmpty => InvoiceCount == 0;

        /// <summary>True when the export hit the 100-invoice or 1000-row cap.</summary>
        public bool ExceededLimit { get; set; }

        /// <summary>User-safe explanation when ExceededLimit is true; null otherwise.</summary>
        public string? LimitMessage { get; set; }

        /// <summary>Non-blocking compatibility warnings (for example, missing per-item QuickBooks
        /// mappings that fell back to flat rows). Empty when the export is clean.</summary>
        public List<string> Warnings { get; set; } = new();
    }
}
