/*
 * Plain data classes with no behavior that carry the inputs and outcomes of Square card payments
 * and Square payment links, plus a location summary. Currency properties default to "USD", and
 * required strings default to empty rather than null.
 */
using Flex.Models;

namespace Flex.Services;

/// <summary>
/// Request model for processing a payment
/// </summary>
public class ProcessPaymentRequest
{
    public decimal Amount { get; set; }
    public string Currency { get; set; } = "USD";
    /// <summary>
    /// Defaults to empty, so a request built without setting it carries an empty string rather than
    /// null.
    /// </summary>
    public string SourceNonce { get; set; } = string.Empty;
    public TransactionType Type { get; set; }
    /// <summary>
    /// The three link IDs are nullable and independent, so a payment can be tied to any combination
    /// of an invoice, a job and a sales order, or to none of them.
    /// </summary>
    public int? InvoiceId { get; set; }
    public int? JobId { get; set; }
    public int? SalesOrderId { get; set; }
    /// <summary>
    /// CustomerId and OrganizationId are plain ints, so they are 0 when left unset.
    /// </summary>
    public int CustomerId { get; set; }
    public int OrganizationId { get; set; }
    public string ProcessedById { get; set; } = string.Empty;
    public string? CustomerEmail { get; set; }
    public string? Note { get; set; }
}

/// <summary>
/// Result of payment processing
/// </summary>
public class PaymentResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Every result property is nullable or false by default, so a new PaymentResult reads as
    /// unsuccessful until it is filled in.
    /// </summary>
    public Payment? Payment { get; set; }
    public string? ErrorMessage { get; set; }
    public string? SquarePaymentId { get; set; }
    public string? ReceiptUrl { get; set; }
}

/// <summary>
/// Square location information
/// </summary>
public class SquareLocationInfo
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Currency { get; set; } = "USD";
    public string? Address { get; set; }
    public string? PhoneNumber { get; set; }
}

/// <summary>
/// Request model for creating a Square Payment Link (online checkout)
/// </summary>
public class CreatePaymentLinkRequest
{
    public decimal Amount { get; set; }
    public string Currency { get; set; } = "USD";
    public string Description { get; set; } = string.Empty;
    public int? InvoiceId { get; set; }
    public int? JobId { get; set; }
    public int? SalesOrderId { get; set; }
    public int CustomerId { get; set; }
    public int OrganizationId { get; set; }
    /// <summary>
    /// Unlike ProcessPaymentRequest, the customer email is a non-null string that defaults to
    /// empty.
    /// </summary>
    public string CustomerEmail { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    /// <summary>
    /// Both URLs are optional and stay null unless set.
    /// </summary>
    public string? RedirectUrl { get; set; }
    public string? CancelUrl { get; set; }
}

/// <summary>
/// Result of payment link creation
/// </summary>
public class PaymentLinkResult
{
    public bool Success { get; set; }
    public string? PaymentLinkId { get; set; }
    public string? PaymentLinkUrl { get; set; }
    public string? ErrorMessage { get; set; }
}
