/*
 * Form models for the invoice pages: creating a standalone invoice with lines, generating one from
 * a job, editing a draft, recording and editing payments, setting organization defaults, and
 * combining invoices. Validation sits in data annotation attributes, which model binding checks
 * before the controller reads ModelState. Several forms share one store credit pair: a flag to
 * apply credit and an amount to apply. The draft edit and settings forms carry a RowVersion byte
 * array that is posted back with the edit.
 */
using System.ComponentModel.DataAnnotations;
using Flex.Models;

namespace Flex.ViewModels;

/// <summary>One line of the standalone invoice form.</summary>
public class InvoiceLineItemViewModel
{
    public string? Description { get; set; }
    /// <summary>
    /// Defaults to Service with a quantity of 1, so a new blank line starts as one unit of service.
    /// </summary>
    public InvoiceLineItemType ItemType { get; set; } = InvoiceLineItemType.Service;
    public decimal Quantity { get; set; } = 1m;
    public string? UnitOfMeasure { get; set; }
    /// <summary>
    /// No range attribute, so a zero or negative unit price binds unchanged.
    /// </summary>
    public decimal UnitPrice { get; set; }
}

/// <summary>The standalone invoice form (Invoices/Create).</summary>
public class CreateStandaloneInvoiceViewModel
{
    [Required, StringLength(50), Display(Name = "Invoice Number")]
    public string InvoiceNumber { get; set; } = string.Empty;
    /// <summary>
    /// A customer id of 0 is what binds when none is chosen; a range starting at 1 rejects it with
    /// the error "Choose a customer", which Required on an int could not do.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "Choose a customer.")]
    [Display(Name = "Customer")]
    public int CustomerId { get; set; }
    [Display(Name = "Service Address")]
    public int? CustomerAddressId { get; set; }
    /// <summary>
    /// Both dates default to DateTime.Today when the model is built, so the due date equals the
    /// invoice date until it is changed.
    /// </summary>
    [Display(Name = "Invoice Date")]
    public DateTime InvoiceDate { get; set; } = DateTime.Today;
    [Display(Name = "Due Date")]
    public DateTime DueDate { get; set; } = DateTime.Today;
    public string? Description { get; set; }
    /// <summary>
    /// Accepts 0 through 100 inclusive: 8.25 and 0.0825 both pass, and 100.5 fails.
    /// </summary>
    [Range(0, 100), Display(Name = "Tax Rate")]
    public decimal TaxRate { get; set; }
    [Display(Name = "Payment Terms")]
    public PaymentTerms PaymentTerms { get; set; }
    public string? Notes { get; set; }
    [Display(Name = "Payment Instructions")]
    public string? PaymentInstructions { get; set; }
    [Display(Name = "Apply Store Credit")]
    public bool ApplyStoreCredit { get; set; }
    /// <summary>
    /// No range attribute, so any decimal binds here whether or not ApplyStoreCredit is set.
    /// </summary>
    [Display(Name = "Store Credit To Apply")]
    public decimal StoreCreditToApply { get; set; }
    public List<InvoiceLineItemViewModel> LineItems { get; set; } = new();
}

/// <summary>The generate-invoice-from-job form (Invoices/Generate).</summary>
public class GenerateInvoiceViewModel
{
    public int JobId { get; set; }
    /// <summary>
    /// Nullable, so a model bound from a post may carry only JobId.
    /// </summary>
    public Job? Job { get; set; }
    public int? CustomerId { get; set; }
    [Required, StringLength(50), Display(Name = "Invoice Number")]
    public string InvoiceNumber { get; set; } = string.Empty;
    /// <summary>
    /// No default dates here, unlike the standalone form, so dates the post leaves out bind as
    /// DateTime.MinValue.
    /// </summary>
    [Display(Name = "Invoice Date")]
    public DateTime InvoiceDate { get; set; }
    [Display(Name = "Due Date")]
    public DateTime DueDate { get; set; }
    public decimal Subtotal { get; set; }
    [Range(0, 100), Display(Name = "Tax Rate")]
    public decimal TaxRate { get; set; }
    /// <summary>
    /// Nullable, so a blank taxable subtotal binds as null rather than 0.
    /// </summary>
    [Display(Name = "Taxable Subtotal")]
    public decimal? TaxableSubtotal { get; set; }
    public string? Terms { get; set; }
    public string? Notes { get; set; }
    [Display(Name = "Payment Instructions")]
    public string? PaymentInstructions { get; set; }
    public bool IsSupplementalInvoice { get; set; }
    public decimal PreviouslyInvoicedTotal { get; set; }
    public int InvoiceSequenceNumber { get; set; }
    /// <summary>
    /// Only the amount available. StoreCreditToApply has no attribute tying it to this value.
    /// </summary>
    public decimal StoreCreditAvailable { get; set; }
    [Display(Name = "Apply Store Credit")]
    public bool ApplyStoreCredit { get; set; }
    [Display(Name = "Store Credit To Apply")]
    public decimal StoreCreditToApply { get; set; }
}

/// <summary>The draft invoice edit form (Invoices/Edit).</summary>
public class EditInvoiceViewModel
{
    public int Id { get; set; }
    /// <summary>
    /// The type is a nullable string, yet Required still makes a blank number fail validation.
    /// </summary>
    [Required, StringLength(50), Display(Name = "Invoice Number")]
    public string? InvoiceNumber { get; set; }
    [Display(Name = "Invoice Date")]
    public DateTime InvoiceDate { get; set; }
    [Display(Name = "Due Date")]
    public DateTime DueDate { get; set; }
    public decimal Subtotal { get; set; }
    [Range(0, 100), Display(Name = "Tax Rate")]
    public decimal TaxRate { get; set; }
    [Display(Name = "Taxable Subtotal")]
    public decimal? TaxableSubtotal { get; set; }
    /// <summary>
    /// Nullable, so leaving the override blank (null) is different from entering 0.
    /// </summary>
    [Display(Name = "Tax Amount Override")]
    public decimal? TaxAmountOverride { get; set; }
    public string? Terms { get; set; }
    public string? Notes { get; set; }
    [Display(Name = "Payment Instructions")]
    public string? PaymentInstructions { get; set; }
    /// <summary>
    /// Null when the form does not post it back.
    /// </summary>
    public byte[]? RowVersion { get; set; }
    public bool IsJobInvoice { get; set; }
    public decimal StoreCreditApplied { get; set; }
}

/// <summary>The record-payment form (Invoices/Payment) and the payment modal's post.</summary>
public class RecordPaymentViewModel
{
    public int InvoiceId { get; set; }
    public string? InvoiceNumber { get; set; }
    public string? CustomerName { get; set; }
    /// <summary>
    /// Total, AmountPaid and BalanceDue are separate fields; nothing in this class derives the
    /// balance from the other two.
    /// </summary>
    public decimal Total { get; set; }
    public decimal AmountPaid { get; set; }
    public decimal BalanceDue { get; set; }
    /// <summary>
    /// No Range attribute, unlike EditPaymentViewModel.Amount, so 0 binds and passes validation
    /// here.
    /// </summary>
    [Display(Name = "Payment Amount")]
    public decimal PaymentAmount { get; set; }
    [Display(Name = "Payment Date")]
    public DateTime PaymentDate { get; set; } = DateTime.Today;
    [StringLength(50), Display(Name = "Payment Method")]
    public string? PaymentMethod { get; set; }
    [StringLength(100), Display(Name = "Reference Number")]
    public string? ReferenceNumber { get; set; }
    public decimal StoreCreditAvailable { get; set; }
    [Display(Name = "Apply Store Credit")]
    public bool ApplyStoreCredit { get; set; }
    [Display(Name = "Store Credit To Apply")]
    public decimal StoreCreditToApply { get; set; }
}

/// <summary>The payment edit form (Invoices/EditPayment).</summary>
public class EditPaymentViewModel
{
    public int PaymentId { get; set; }
    public int InvoiceId { get; set; }
    public string? InvoiceNumber { get; set; }
    /// <summary>
    /// Rejects zero and negatives: 0.01 passes, while 0.00 and -5 fail with the given message.
    /// </summary>
    [Range(0.01, double.MaxValue, ErrorMessage = "Payment amount must be greater than zero")]
    public decimal Amount { get; set; }
    [Display(Name = "Payment Date")]
    public DateTime PaymentDate { get; set; }
    [StringLength(50), Display(Name = "Payment Method")]
    public string? PaymentMethod { get; set; }
    [StringLength(100), Display(Name = "Reference Number")]
    public string? ReferenceNumber { get; set; }
    [StringLength(500)]
    public string? Notes { get; set; }
}

/// <summary>The organization's invoice defaults (Invoices/Settings).</summary>
public class InvoiceSettingsViewModel
{
    [Display(Name = "Default Payment Instructions")]
    public string? DefaultPaymentInstructions { get; set; }
    /// <summary>
    /// Free text that defaults to "Due on Receipt". Because it is Required, a cleared field fails
    /// validation.
    /// </summary>
    [Required, Display(Name = "Default Payment Terms")]
    public string DefaultPaymentTerms { get; set; } = "Due on Receipt";
    [Range(0, 100), Display(Name = "Default Tax Rate")]
    public decimal DefaultTaxRate { get; set; }
    [Display(Name = "Tax Materials")]
    public bool TaxMaterials { get; set; }
    [Display(Name = "Tax Labor")]
    public bool TaxLabor { get; set; }
    [Display(Name = "Tax Custom Charges")]
    public bool TaxCustomCharges { get; set; }
    public byte[]? RowVersion { get; set; }
}

/// <summary>Combining a customer's open invoices into one (Invoices/CombineInvoices).</summary>
public class CombineInvoicesViewModel
{
    public int CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public int? CustomerAddressId { get; set; }
    public List<Invoice> AvailableInvoices { get; set; } = new();
    /// <summary>
    /// Binds from repeated form values of the same name; a post with no values leaves the list
    /// empty.
    /// </summary>
    public List<int> SelectedInvoiceIds { get; set; } = new();
    public string? Terms { get; set; }
    public string? Notes { get; set; }
}
