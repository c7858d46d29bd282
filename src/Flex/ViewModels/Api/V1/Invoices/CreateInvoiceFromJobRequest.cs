/*
 * Holds the fields a caller submits to create an invoice from an existing job, with
 * data-annotation limits that apply when the object is validated.
 */
using System.ComponentModel.DataAnnotations;

namespace Flex.ViewModels.Api.V1.Invoices;

public sealed class CreateInvoiceFromJobRequest
{
    /// <summary>
    /// The lower bound of 1 rejects the default 0 left when JobId is omitted.
    /// </summary>
    [Range(1, int.MaxValue)]
    public int JobId { get; set; }

    [StringLength(50)]
    public string? InvoiceNumber { get; set; }

    public DateTime? InvoiceDate { get; set; }
    public DateTime? DueDate { get; set; }

    [Range(0, 100)]
    public decimal? TaxRate { get; set; }

    public string? Terms { get; set; }
    public string? Notes { get; set; }
    public string? PaymentInstructions { get; set; }

    public bool ApplyStoreCredit { get; set; }

    [Range(0, double.MaxValue)]
    public decimal StoreCreditToApply { get; set; }
}
