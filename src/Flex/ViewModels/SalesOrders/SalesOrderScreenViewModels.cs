/*
 * Defines the sales-order screen models: the create form, a one-field inline edit body, the
 * invoice-generation form and the pick screen with its lines. Attributes drive the form labels and
 * validation. The invoice form also carries supplemental-invoice and store-credit figures
 * alongside the invoice fields.
 */
using System.ComponentModel.DataAnnotations;
using Flex.Models;

namespace Flex.ViewModels;

/// <summary>The Create Sales Order form.</summary>
public class CreateSalesOrderViewModel
{
    /// <summary>
    /// A range starting at 1 makes the unbound default of 0 fail validation, so a form posted
    /// without a chosen customer is rejected with this message.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "Select a customer.")]
    [Display(Name = "Customer")]
    public int CustomerId { get; set; }

    [StringLength(100)]
    [Display(Name = "Customer PO")]
    public string? CustomerPONumber { get; set; }

    [Display(Name = "Delivery address")]
    public int? DeliveryAddressId { get; set; }

    /// <summary>
    /// Defaults to the current local date and time when the object is constructed, not just to the
    /// date.
    /// </summary>
    [Display(Name = "Order date")]
    public DateTime OrderDate { get; set; } = DateTime.Now;

    [Display(Name = "Requested delivery date")]
    public DateTime? RequestedDeliveryDate { get; set; }

    [Display(Name = "Payment terms")]
    public string? PaymentTerms { get; set; }

    [Display(Name = "Tax rate (%)")]
    public decimal TaxRate { get; set; }

    public string? Notes { get; set; }
}

/// <summary>Body of the inline header edit (SalesOrders/UpdateField): one field by name and its new value.</summary>
public class UpdateSalesOrderFieldRequest
{
    /// <summary>
    /// Field names the header property to change and Value carries its new value as text, so
    /// checking the name and parsing the value fall to the handler.
    /// </summary>
    public int Id { get; set; }
    public string Field { get; set; } = string.Empty;
    public string? Value { get; set; }
}

/// <summary>The Generate Invoice form for a sales order.</summary>
public class GenerateSalesOrderInvoiceViewModel
{
    public int SalesOrderId { get; set; }
    /// <summary>
    /// Nullable, so views must cope with the order not being loaded.
    /// </summary>
    public SalesOrder? SalesOrder { get; set; }

    [Required]
    [Display(Name = "Invoice number")]
    public string InvoiceNumber { get; set; } = string.Empty;

    [Display(Name = "Invoice date")]
    public DateTime InvoiceDate { get; set; }

    [Display(Name = "Due date")]
    public DateTime DueDate { get; set; }

    public decimal Subtotal { get; set; }

    [Display(Name = "Tax rate (%)")]
    public decimal TaxRate { get; set; }

    [Display(Name = "Shipping")]
    public decimal ShippingCost { get; set; }

    public string? Terms { get; set; }
    public string? Notes { get; set; }

    [Display(Name = "Payment instructions")]
    public string? PaymentInstructions { get; set; }

    public bool IsSupplementalInvoice { get; set; }
    public decimal PreviouslyInvoicedTotal { get; set; }
    public decimal PreviouslyInvoicedSubtotal { get; set; }
    public int InvoiceSequenceNumber { get; set; }

    /// <summary>
    /// No attribute limits StoreCreditToApply to this amount or to the invoice total; any such
    /// limit lies with the code that reads the form.
    /// </summary>
    public decimal StoreCreditAvailable { get; set; }

    [Display(Name = "Apply store credit")]
    public bool ApplyStoreCredit { get; set; }

    [Display(Name = "Store credit to apply")]
    public decimal StoreCreditToApply { get; set; }
}

/// <summary>The pick screen (SalesOrders/Fulfill): the order and its lines with their barcodes and quantities.</summary>
public class FulfillSalesOrderViewModel
{
    public int SalesOrderId { get; set; }
    public string OrderNumber { get; set; } = string.Empty;
    public string? CustomerName { get; set; }
    public List<FulfillmentItemViewModel> Items { get; set; } = new();
}

/// <summary>One line on the pick screen.</summary>
public class FulfillmentItemViewModel
{
    public int SalesOrderItemId { get; set; }
    public int? ItemId { get; set; }
    public int? ItemTemplateId { get; set; }
    public string? ItemName { get; set; }
    public string? PrimaryBarcode { get; set; }
    public int QuantityOrdered { get; set; }
    /// <summary>
    /// A count kept apart from QuantityOrdered; nothing here keeps it at or below the ordered
    /// amount.
    /// </summary>
    public int QuantityPicked { get; set; }
    public decimal UnitPrice { get; set; }
}
