using System;
using System.Collections.Generic;
using Flex.Models;

namespace Flex.ViewModels.Invoices;

/// <summary>The Invoices.razor.cs draft-edit dialog request — the edit-mode SaveInvoice allowlist (InvoiceNumber/Dates/TaxRate/Terms/Notes/PaymentInstructions) plus the Totals block = the balance-total edit-mode edit ("via the Edit button — the one allowlisted numeric exception").</summary>
public class UpdateInvoiceDraftRequest
{
    /// <summary>
    /// Every field is nullable, so each can be left out of the request on its own, and a null stays
    /// distinct from a zero value.
    /// </summary>
    public string? InvoiceNumber { get; set; }
    public DateTime? InvoiceDate { get; set; }
    public DateTime? DueDate { get; set; }
    public decimal? TaxRate { get; set; }
    public string? Terms { get; set; }
    public string? Notes { get; set; }
    public string? PaymentInstructions { get; set; }
    /// <summary>
    /// A null Totals means the request carries no balance-total edit.
    /// </summary>
    public InvoiceDraftTotalsEdit? Totals { get; set; }
}

/// <summary>The balance-total edit sub-block (see <see cref="UpdateInvoiceDraftRequest"/>).</summary>
public class InvoiceDraftTotalsEdit
{
    /// <summary>
    /// Subtotal is required within the block, while TaxableSubtotal and TaxAmountOverride may be
    /// null.
    /// </summary>
    public decimal Subtotal { get; set; }
    public decimal? TaxableSubtotal { get; set; }
    public decimal? TaxAmountOverride { get; set; }
    public byte[]? ExpectedRowVersion { get; set; }   // If-Match RowVersion bytes (the SPA's client concurrency)
}
/// <summary>The generate-invoice dialog's POST body — the 19-param ApplyInvoiceChangesAsync REBUILT as a request VM. The server pipeline (ApplyInvoiceChangesAsync) is UNCHANGED — the staged→tracked TotalAmount carry still lives there.</summary>
public class GenerateInvoiceRequest
{
    public int? CustomerId { get; set; }
    public string InvoiceNumber { get; set; } = string.Empty;
    public DateTime InvoiceDate { get; set; }
    public DateTime DueDate { get; set; }
    public decimal Subtotal { get; set; }
    public decimal TaxRate { get; set; }
    /// <summary>
    /// TaxableSubtotal is nullable while Subtotal and TaxRate are not, so null stays distinct from
    /// a taxable subtotal of zero.
    /// </summary>
    public decimal? TaxableSubtotal { get; set; }
    public string? Terms { get; set; }
    public string? Notes { get; set; }
    public string? PaymentInstructions { get; set; }
    /// <summary>
    /// ApplyStoreCredit and StoreCreditToApply travel separately, so an amount can be present while
    /// the flag is false.
    /// </summary>
    public bool ApplyStoreCredit { get; set; }
    public decimal StoreCreditToApply { get; set; }
    public string? ActorDisplayName { get; set; }   // shop-inline ops thread "<Name> generated invoice ..."
}

/// <summary>The generate-invoice dialog's INITIAL field set (vendor-supplement / store-credit aware) — migration of the dialog's Razor-constructor ApplyInvoice* state seeding.</summary>
public class GenerateInvoiceDefaults
{
    public int JobId { get; set; }
    public int? CustomerId { get; set; }
    public string InvoiceNumber { get; set; } = string.Empty;
    public DateTime InvoiceDate { get; set; }
    public DateTime DueDate { get; set; }
    public decimal Subtotal { get; set; }
    public decimal TaxRate { get; set; }
    public decimal? TaxableSubtotal { get; set; }
    public string Terms { get; set; } = string.Empty;
    public string PaymentInstructions { get; set; } = string.Empty;
    public bool IsSupplementalInvoice { get; set; }
    public decimal PreviouslyInvoicedTotal { get; set; }
    public int InvoiceSequenceNumber { get; set; }
    public decimal StoreCreditAvailable { get; set; }
    public int? PendingDraftInvoiceId { get; set; }
    public int? FirstFinalizedInvoiceId { get; set; }
    public bool NothingLeftToBill { get; set; }   // unbillable supplemental: the section hides + a notice shows; the balance-total edit-mode edit stays the one lever
}

// The standalone-invoice wizard's seed + create contracts.
/// <summary>The standalone-invoice wizard's INITIAL field values (no separate wizard endpoint — the page derives from GET /api/invoices/standalone-draft — the due date in the business zone the page captured).</summary>
public class StandaloneInvoiceDefaults
{
    public string InvoiceNumber { get; set; } = string.Empty;
    public DateTime InvoiceDate { get; set; }
    public DateTime DueDate { get; set; }
    public PaymentTerms PaymentTerms { get; set; }
    public decimal TaxRate { get; set; }
    public string PaymentInstructions { get; set; } = string.Empty;
}

/// <summary>CreateStandaloneInvoiceWithFallbackAsync request — the Wizard.razor's 14-param tuple as a POST body (the server retries an InvalidOperationException invoice-number collision with fallbackSeed+1 — the wizard-side loop is retired).</summary>
public class CreateStandaloneInvoiceRequest
{
    /// <summary>
    /// Unlike GenerateInvoiceRequest, CustomerId is not nullable here, so a body that omits it
    /// binds as 0.
    /// </summary>
    public int CustomerId { get; set; }
    public int? CustomerAddressId { get; set; }
    public string InvoiceNumber { get; set; } = string.Empty;
    public DateTime InvoiceDate { get; set; }
    public DateTime DueDate { get; set; }
    public List<StandaloneInvoiceLineRequest> LineItems { get; set; } = new();
    public string? Description { get; set; }
    public decimal TaxRate { get; set; }
    public PaymentTerms PaymentTerms { get; set; }
    public string? Notes { get; set; }
    public string? PaymentInstructions { get; set; }
    public bool ApplyStoreCredit { get; set; }
    public decimal StoreCreditToApply { get; set; }   // capped server-side at subtotal+tax-deposits
}

/// <summary>One standalone line item (the wizard's lineItems row fields).</summary>
public class StandaloneInvoiceLineRequest
{
    public string? Description { get; set; }
    /// <summary>
    /// A row posted without Quantity binds as 1 rather than 0.
    /// </summary>
    public decimal Quantity { get; set; } = 1m;
    public string? UnitOfMeasure { get; set; }
    public decimal UnitPrice { get; set; }
    public InvoiceLineItemType ItemType { get; set; }
}
// Record-payment HTTP contracts (envelope-wrapped RecordPaymentResult; the two-step PaymentRequest).
/// <summary>The record-payment two-step's payment-detail payload — the per-field fields STAY.</summary>
public class PaymentRequest
{
    public decimal PaymentAmount { get; set; }
    public DateTime PaymentDate { get; set; }
    public string? PaymentMethod { get; set; }
    public string? ReferenceNumber { get; set; }
    public bool ApplyStoreCredit { get; set; }
    public decimal StoreCreditToApply { get; set; }
    public PaymentProcessor Processor { get; set; }   // None = manual; values map to Data.InvoicePayment.ProcessorType int codes
    public string? ProcessorName { get; set; }
    public string? ProcessorTransactionId { get; set; }
    /// <summary>
    /// Nullable, so a missing fee stays distinct from a fee of zero.
    /// </summary>
    public decimal? ProcessorFee { get; set; }
    /// <summary>Set when the client could not validate the payload client-side, so it asks the SERVER to (at the current defaults — balance-of-total checks, a non-zero amount) and, in the same round trip, record nothing when they fail. False = a clean payment: the server validates and records in one trip.</summary>
    public bool CallerValidationFailed { get; set; }
    /// <summary>
    /// Defaults to Modal, so a request that omits EntryPoint reads as coming from the modal.
    /// </summary>
    public PaymentEntryPoint EntryPoint { get; set; } = PaymentEntryPoint.Modal;
}
// Create-from-job + finalize/reopen/supplemental-createdraft/deletedraft contracts (CreateInvoiceDialog and ViewInvoiceDialog).
/// <summary>Outcome of CreateFromJobAsync (the DuplicateTaxOnSupplemental refusal is typed data now).</summary>
public class CreateFromJobResult
{
    public CreateFromJobOutcome Outcome { get; set; }
    public string? Message { get; set; }
    public int JobId { get; set; }
    public int? InvoiceId { get; set; }
    public Invoice? Invoice { get; set; }
    public int InvoiceSequenceNumber { get; set; }
    public Exception? Error { get; set; }
}

/// <summary>Outcome of CreateStandaloneInvoiceWithFallbackAsync (InvalidOperationException's number-collision branch retries with fallbackSeed+1 server-side — the retry loop is retired).</summary>
public class CreateStandaloneResult
{
    public CreateStandaloneOutcome Outcome { get; set; }
    public Invoice? Invoice { get; set; }
    public Exception? Error { get; set; }
}

/// <summary>Outcome of the lifecycle single-regime writes (CreateDraftForJobAsync / FinalizeDraftAsync / SaveInvoiceAsync / ReopenInvoiceAsync): Conflict (the WithKeyedLockAsync race loser, HTTP 409 — the page re-fetches) is DISTINCT from business failure (a clean refusal: terms/lock/empty/validation) which the page shows with details intact.</summary>
public class InvoiceOperationResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public Invoice? Invoice { get; set; }
    /// <summary>
    /// Conflict is set only by ConflictResult, which also sets Success false. Check Conflict before
    /// treating a failure as a business refusal.
    /// </summary>
    public bool Conflict { get; set; }

    public static InvoiceOperationResult Fail(string message) => new() { Success = false, Message = message };
    /// <summary>
    /// This Fail overload keeps the invoice on a refusal so the page can show its details intact.
    /// </summary>
    public static InvoiceOperationResult Fail(string message, Invoice invoice) => new() { Success = false, Message = message, Invoice = invoice };
    public static InvoiceOperationResult Ok(string message, Invoice invoice) => new() { Success = true, Message = message, Invoice = invoice };
    public static InvoiceOperationResult ConflictResult(string message) => new() { Success = false, Conflict = true, Message = message };
}
// Record-payment HTTP contract (envelope-wrapped; the client reads the typed domain result).
/// <summary>Outcome of RecordPaymentAsync.</summary>
public class RecordPaymentResult
{
    public RecordPaymentOutcome Outcome { get; set; }
    public string? Message { get; set; }
    public Invoice? Invoice { get; set; }
    public Exception? Error { get; set; }
    public bool AlreadyRecorded { get; set; }  // RecordPaymentAsync's keyed-lock double-post guard (Amount+PaymentDate+PaymentMethod match an existing payment) — success path, no snapshot/queue
    public InvoicePayment? Payment { get; set; }  // the recorded slice (AlreadyRecorded/ProcessorSuccess branches too).
    // Field-keyed validation errors — the endpoint's VALIDATION-envelope 400 data key.
    public List<KeyValuePair<string, string>> ValidationErrors { get; } = new();
}
