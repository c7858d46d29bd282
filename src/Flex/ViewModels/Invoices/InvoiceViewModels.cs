using Flex.Interfaces;
using Flex.Models;

namespace Flex.ViewModels.Invoices;

/// <summary>
/// Input for generating an invoice from a job. All dates are already parsed;
/// AddInvoice's FormatData string pass stays in the controller.
/// ApplyStoreCredit defaults to false (NO-AUTO-COMMIT): the UI previews a
/// suggested StoreCreditToApply and the user must opt in before any credit is
/// irrevocably applied. Credit handling is fully server-side — the service
/// recomputes the customer balance and clamps the amount itself, so the UI
/// value is advisory only. ActorDisplayName
/// (already sanitized by the controller via PublicMessagingInputSanitizer)
/// is forwarded to IStoreCreditService.ApplyCreditAsync for the audit trail.
/// </summary>
public class GenerateInvoiceRequest
{
    /// <summary>
    /// Already formatted by the caller; this model does not generate the number.
    /// </summary>
    public string InvoiceNumber { get; set; } = string.Empty;
    /// <summary>
    /// Nullable: an invoice generated from a job can lack a resolved customer.
    /// </summary>
    public int? CustomerId { get; set; }
    public DateTime InvoiceDate { get; set; }
    public DateTime DueDate { get; set; }
    /// <summary>
    /// Pre-tax total; the tax is computed from TaxableSubtotal, or from this when that is null.
    /// </summary>
    public decimal Subtotal { get; set; }
    /// <summary>
    /// Subtotal portion subject to tax. Null for legacy/non-job invoices —
    /// job-derived invoices always carry a value (see
    /// InvoiceLines.TaxableAmount).
    /// </summary>
    public decimal? TaxableSubtotal { get; set; }
    /// <summary>
    /// The rate as entered; this model does not fix whether it is a percent or a fraction.
    /// </summary>
    public decimal TaxRate { get; set; }
    public string? Terms { get; set; }
    public string? Notes { get; set; }
    public string? PaymentInstructions { get; set; }
    /// <summary>
    /// Stays false unless the user opts in, so credit is never applied by default.
    /// </summary>
    public bool ApplyStoreCredit { get; set; } = false;
    /// <summary>
    /// The amount the user confirmed (possibly partial, spanning multiple
    /// invoices). The service recomputes the customer's balance and clamps this
    /// to min(balance, remaining invoice balance) before applying.
    /// </summary>
    public decimal StoreCreditToApply { get; set; } = 0m;
    /// <summary>
    /// Recorded only for the audit trail; it has no effect on the amount applied.
    /// </summary>
    public string? ActorDisplayName { get; set; }
}

/// <summary>
/// Defaults computed server-side for the Generate Invoice modal. Mirrors the
/// same defensive logic the UI used to recompute independently. Maps 1:1 onto
/// the GetInvoiceDefaults DTO the Invoices.Index view consumes.
/// </summary>
public class GenerateInvoiceDefaults
{
    /// <summary>
    /// The job these defaults were computed for, echoed back so the modal can post the right job.
    /// </summary>
    public int JobId { get; set; }
    public string InvoiceNumber { get; set; } = string.Empty;
    public int? CustomerId { get; set; }
    public DateTime InvoiceDate { get; set; }
    public DateTime DueDate { get; set; }
    public decimal Subtotal { get; set; }
    /// <summary>
    /// Subtotal portion subject to tax. Null for legacy/non-job invoices —
    /// job-derived invoices always carry a value (see
    /// InvoiceLines.TaxableAmount).
    /// </summary>
    public decimal? TaxableSubtotal { get; set; }
    /// <summary>
    /// The default rate shown in the modal; the user may change it.
    /// </summary>
    public decimal TaxRate { get; set; }
    /// <summary>
    /// Never null, so the modal can bind the value directly.
    /// </summary>
    public string Terms { get; set; } = string.Empty;
    public string PaymentInstructions { get; set; } = string.Empty;
    // --- Progress-billing context (same fields surfaced by BuildInvoicePreviewAsync) ---
    /// <summary>True when at least one non-deleted invoice already exists for this job.</summary>
    public bool IsSupplementalInvoice { get; set; }
    /// <summary>Sum of AdjustedTotal over all non-deleted prior invoices on this job.</summary>
    public decimal PreviouslyInvoicedTotal { get; set; }
    /// <summary>Count of non-deleted invoices already on this job; drives sequence-aware numbering.</summary>
    public int InvoiceSequenceNumber { get; set; }
    /// <summary>
    /// The customer's spendable store-credit balance right now (null for a pooled /
    /// unknown contact with any credit — defensively 0 then). Drives the GenerateInvoiceModal
    /// "Apply store credit" checkbox visibility and the suggested amount; NOT pre-applied.
    /// </summary>
    public decimal StoreCreditAvailable { get; set; }
    /// <summary>Id of an existing unfinalized draft invoice for this job, or null. Drives the draft-edit pre-fill prompt.</summary>
    public int? PendingDraftInvoiceId { get; set; }
    /// <summary>
    /// Id of the first finalized (non-draft) invoice that exists for this job, or
    /// null when none has been finalized yet. Drives the overwrite-guard
    /// prompt — confirms before the user regenerates what would otherwise look
    /// like a delete.
    /// </summary>
    public int? FirstFinalizedInvoiceId { get; set; }
    /// <summary>
    /// True when the format-proration arithmetic in CreateInvoiceFromJobPostCore
    /// produces zero new subtotal — i.e. the job has nothing left to bill against
    /// what's already been invoiced. Drives the disabled Generate button + inline
    /// warning in GenerateInvoiceModal.
    /// </summary>
    public bool NothingLeftToBill { get; set; }
}

/// <summary>
/// Input for the standalone (job-less) invoice path. All dates are already parsed
/// by the API layer; CustomerId is the resolved customer (the API resolves legacy
/// dealer/contractor ids via CustomerMigrationRef). ApplyStoreCredit defaults to
/// false — same NO-AUTO-COMMIT rule as the job path. StoreCreditToApply is
/// server-clamped by the service; the UI value is advisory only. The credit
/// actor is resolved server-side from the calling user (NEVER a request field
/// — that would let a caller pick another user's display name on the audit trail).
/// </summary>
public class CreateStandaloneInvoiceRequest
{
    /// <summary>
    /// The standalone path takes a caller-supplied number, as the job path does.
    /// </summary>
    public string InvoiceNumber { get; set; } = string.Empty;
    /// <summary>
    /// Required, unlike the job path: a standalone invoice always has a customer.
    /// </summary>
    public int CustomerId { get; set; }
    /// <summary>
    /// Null uses no specific address.
    /// </summary>
    public int? CustomerAddressId { get; set; }
    public DateTime InvoiceDate { get; set; }
    public DateTime DueDate { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Defaults to zero, so an omitted rate yields an untaxed invoice.
    /// </summary>
    public decimal TaxRate { get; set; } = 0m;
    public PaymentTerms PaymentTerms { get; set; }
    public string? Notes { get; set; }
    public string? PaymentInstructions { get; set; }
    public bool ApplyStoreCredit { get; set; } = false;
    public decimal StoreCreditToApply { get; set; } = 0m;
    /// <summary>
    /// The line items are the only source of the subtotal; no Subtotal field is taken from the
    /// caller.
    /// </summary>
    public List<StandaloneInvoiceLineRequest> LineItems { get; set; } = new();
}

/// <summary>
/// One standalone-invoice line. The statement date is derived server-side
/// (= parent InvoiceDate for a standalone invoice), never accepted from the caller.
/// </summary>
public class StandaloneInvoiceLineRequest
{
    public string? Description { get; set; }
    /// <summary>
    /// Defaults to 1, so an omitted quantity bills one unit and not zero.
    /// </summary>
    public decimal Quantity { get; set; } = 1m;
    /// <summary>
    /// Line total is Quantity times UnitPrice, e.g. 2.5 × 40 = 100.
    /// </summary>
    public decimal UnitPrice { get; set; }
    public string? UnitOfMeasure { get; set; }
    public InvoiceLineItemType ItemType { get; set; }
}

/// <summary>
/// Optional extras for recording a payment; mirrors the manual/bulk caller shapes.
/// The quick-pay entry point skips all of this and calls the method directly.
/// </summary>
public class PaymentRequest
{
    /// <summary>
    /// Defaults to Modal; callers from the bulk page must set it explicitly.
    /// </summary>
    public PaymentEntryPoint EntryPoint { get; set; } = PaymentEntryPoint.Modal;
    /// <summary>
    /// Separate from StoreCreditToApply; the credit is clamped on the server.
    /// </summary>
    public decimal PaymentAmount { get; set; }
    public DateTime PaymentDate { get; set; }
    public string? PaymentMethod { get; set; }
    public string? ReferenceNumber { get; set; }
    /// <summary>
    /// Same NO-AUTO-COMMIT rule as invoice creation.
    /// </summary>
    public bool ApplyStoreCredit { get; set; } = false;
    public decimal StoreCreditToApply { get; set; } = 0m;
    /// <summary>
    /// Bulk entry only: the caller's inline validation flagged this row; reject it
    /// with the shared out-parameter error row without calling the method at all.
    /// </summary>
    public bool CallerValidationFailed { get; set; }
}

/// <summary>
/// Outcome of creating the next invoice for a job. Exceptions are captured here,
/// never rethrown (the original contract), so the caller only needs this.
/// </summary>
public class CreateFromJobResult
{
    /// <summary>
    /// Check the Outcome first; the other fields are filled only for the outcomes that use them.
    /// </summary>
    public CreateFromJobOutcome Outcome { get; set; }
    public string? Message { get; set; }
    public int JobId { get; set; }
    public int? InvoiceId { get; set; }
    /// <summary>
    /// The entity itself is returned as well, so the caller can render it without reloading.
    /// </summary>
    public Invoice? Invoice { get; set; }
    /// <summary>
    /// Position of this invoice in the job's sequence; it matches InvoiceSequenceNumber from the
    /// defaults.
    /// </summary>
    public int InvoiceSequenceNumber { get; set; }
    /// <summary>
    /// Holds the captured exception instead of throwing it.
    /// </summary>
    public Exception? Error { get; set; }
}

/// <summary>Outcome of creating a standalone (job-less) invoice; see CreateFromJobResult.</summary>
public class CreateStandaloneResult
{
    public CreateStandaloneOutcome Outcome { get; set; }
    /// <summary>
    /// Null unless the invoice was created.
    /// </summary>
    public Invoice? Invoice { get; set; }
    /// <summary>
    /// Holds the captured exception; nothing is rethrown, the same as the job path.
    /// </summary>
    public Exception? Error { get; set; }
}

/// <summary>
/// Flat outcome for the draft-edit / overall-discount operations.
/// Mapping stays in the creator so the controllers are thin.
/// </summary>
public class InvoiceOperationResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public Invoice? Invoice { get; set; }
    /// <summary>
    /// Fail leaves Invoice null.
    /// </summary>
    public static InvoiceOperationResult Fail(string message) => new() { Success = false, Message = message };
    /// <summary>
    /// Success always carries the updated invoice.
    /// </summary>
    public static InvoiceOperationResult Ok(string message, Invoice invoice) => new() { Success = true, Message = message, Invoice = invoice };
}

/// <summary>
/// Outcome of RecordPaymentAsync. Validation outcomes carry one
/// (field, message) pair — controllers map it onto the entry point's own
/// validation convention (ModelState / tuple list / out parameter).
/// </summary>
public class RecordPaymentResult
{
    /// <summary>
    /// Decide with Outcome; ValidationErrors is filled only for the validation outcomes.
    /// </summary>
    public RecordPaymentOutcome Outcome { get; set; }
    public string? Message { get; set; }
    public Invoice? Invoice { get; set; }
    public Exception? Error { get; set; }
    /// <summary>
    /// Get-only and initialized, so the list is never null and is added to rather than replaced.
    /// </summary>
    public List<KeyValuePair<string, string>> ValidationErrors { get; } = new();
}

/// <summary>Filters + limits for the QuickBooks CSV export.</summary>
public class QuickBooksExportOptions
{
    /// <summary>
    /// Export guardrails (NON-configurable — the QB import of a huge CSV is the
    /// thing that breaks everything): hard line cap + max invoices per export.
    /// </summary>
    public const int MaxInvoices = 100;
    /// <summary>
    /// A CSV line cap separate from the invoice cap; one invoice can produce many rows.
    /// </summary>
    public const int MaxRows = 1000;

    /// <summary>
    /// Null leaves this end of the date range open.
    /// </summary>
    public DateTime? DateFrom { get; set; }
    public DateTime? DateTo { get; set; }
    /// <summary>
    /// Null exports invoices for all customers.
    /// </summary>
    public int? CustomerId { get; set; }
}

/// <summary>Export result: either a CSV payload or a computed "empty — why" state.</summary>
public class QuickBooksExportResult
{
    /// <summary>
    /// Empty when IsEmpty; the Warnings explain why.
    /// </summary>
    public string Csv { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public int InvoiceCount { get; set; }
    /// <summary>
    /// Limited by MaxRows; may be smaller than the lines available when ExceededLimit is set.
    /// </summary>
    public int RowCount { get; set; }
    public List<string> Warnings { get; set; } = new();
    /// <summary>True when no invoices were exported.</summary>
    public bool IsEmpty => InvoiceCount == 0;
    /// <summary>True when the export was truncated by a guardrail.</summary>
    public bool ExceededLimit { get; set; }
    /// <summary>
    /// Set with ExceededLimit to explain which cap cut the export.
    /// </summary>
    public string? LimitMessage { get; set; }
}
