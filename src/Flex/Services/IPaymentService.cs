using Flex.Models;

namespace Flex.Services;

/// <summary>
/// Service for managing payment operations with Square POS integration
/// </summary>
public interface IPaymentService
{
    /// <summary>
    /// Process a payment for a job or invoice
    /// </summary>
    Task<PaymentResult> ProcessPaymentAsync(ProcessPaymentRequest request);

    /// <summary>
    /// Process a refund for an existing payment
    /// </summary>
    Task<PaymentResult> ProcessRefundAsync(int paymentId, decimal amount, string? reason);

    /// <summary>
    /// Get a payment by ID
    /// </summary>
    Task<Payment?> GetPaymentAsync(int paymentId);

    /// <summary>
    /// Get all payments for an invoice
    /// </summary>
    Task<List<Payment>> GetPaymentsByInvoiceAsync(int invoiceId);

    /// <summary>
    /// Get all payments for a job
    /// </summary>
    Task<List<Payment>> GetPaymentsByJobAsync(int jobId);

    /// <summary>
    /// Get all payments for a sales order (counter sale)
    /// </summary>
    Task<List<Payment>> GetPaymentsBySalesOrderAsync(int salesOrderId);

    /// <summary>
    /// Get all payments for a customer
    /// </summary>
    Task<List<Payment>> GetPaymentsByCustomerAsync(int customerId);

    /// <summary>
    /// Calculate total paid for an invoice
    /// </summary>
    Task<decimal> GetTotalPaidForInvoiceAsync(int invoiceId);

    /// <summary>
    /// Calculate total paid for a job
    /// </summary>
    Task<decimal> GetTotalPaidForJobAsync(int jobId);

    /// <summary>
    /// Calculate total paid for a sales order
    /// </summary>
    Task<decimal> GetTotalPaidForSalesOrderAsync(int salesOrderId);

    /// <summary>
    /// Test connection to Square API
    /// </summary>
    Task<bool> TestConnectionAsync(int organizationId);

    /// <summary>
    /// Get Square location details (for merchant info display)
    /// </summary>
    Task<SquareLocationInfo?> GetLocationDetailsAsync(int organizationId);

    /// <summary>
    /// Create a payment link for a job. The Offline Square area
    /// rebuilds it as a client of this accessor.
    /// </summary>
    Task<PaymentLinkResult> CreatePaymentLinkAsync(CreatePaymentLinkRequest request);
}
