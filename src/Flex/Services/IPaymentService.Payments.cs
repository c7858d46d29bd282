using Flex.Models;

namespace Flex.Services
{
    /// <summary>
    /// Provides payment processing functionality
    /// </summary>
    public interface IPaymentService
    {
        /// <summary>
        /// Processes a payment using a card/payment method
        /// </summary>
        /// <param name="request">Payment request details</param>
        /// <returns>Result of the payment processing</returns>
        Task<PaymentResult> ProcessPaymentAsync(ProcessPaymentRequest request);

        /// <summary>
        /// Processes a refund for a previously captured payment
        /// </summary>
        /// <param name="paymentId">The payment ID to refund</param>
        /// <param name="amount">Amount to refund (must not exceed payment)</param>
        /// <param name="reason">Reason for refund</param>
        /// <returns>Result of the refund processing</returns>
        Task<PaymentResult> ProcessRefundAsync(int paymentId, decimal amount, string? reason);

        /// <summary>
        /// Gets a payment by ID
        /// </summary>
        /// <param name="paymentId">Payment ID</param>
        /// <returns>Payment entity or null if not found</returns>
        Task<Payment?> GetPaymentAsync(int paymentId);

        /// <summary>
        /// Gets all payments for an invoice
        /// </summary>
        /// <param name="invoiceId">Invoice ID</param>
        /// <returns>List of payments</returns>
        Task<List<Payment>> GetPaymentsByInvoiceAsync(int invoiceId);

        /// <summary>
        /// Gets all payments for a job
        /// </summary>
        /// <param name="jobId">Job ID</param>
        /// <returns>List of payments</returns>
        Task<List<Payment>> GetPaymentsByJobAsync(int jobId);

        /// <summary>
        /// Gets all payments for a sales order
        /// </summary>
        /// <param name="salesOrderId">Sales order ID</param>
        /// <returns>List of payments</returns>
        Task<List<Payment>> GetPaymentsBySalesOrderAsync(int salesOrderId);

        /// <summary>
        /// Gets all payments for a customer
        /// </summary>
        /// <param name="customerId">Customer ID</param>
        /// <returns>List of payments</returns>
        Task<List<Payment>> GetPaymentsByCustomerAsync(int customerId);

        /// <summary>
        /// Calculates the total paid for an invoice
        /// </summary>
        /// <param name="invoiceId">Invoice ID</param>
        /// <returns>Total captured payment amount</returns>
        Task<decimal> GetTotalPaidForInvoiceAsync(int invoiceId);

        /// <summary>
        /// Calculates the total paid for a job (via its invoices)
        /// </summary>
        /// <param name="jobId">Job ID</param>
        /// <returns>Total captured payment amount</returns>
        Task<decimal> GetTotalPaidForJobAsync(int jobId);

        /// <summary>
        /// Calculates the total paid for a sales order
        /// </summary>
        /// <param name="salesOrderId">Sales order ID</param>
        /// <returns>Total captured payment amount</returns>
        Task<decimal> GetTotalPaidForSalesOrderAsync(int salesOrderId);

        /// <summary>
        /// Tests the connection to the payment processor
        /// </summary>
        /// <param name="organizationId">Organization whose API credentials to use</param>
        /// <returns>True if connection is successful</returns>
        Task<bool> TestConnectionAsync(int organizationId);

        /// <summary>
        /// Gets location details from the payment processor (Square only)
        /// </summary>
        /// <param name="organizationId">Organization whose API credentials to use</param>
        /// <returns>Location details or null if not found</returns>
        Task<SquareLocationInfo?> GetLocationDetailsAsync(int organizationId);

        /// <summary>
        /// Creates a shareable payment link for a sales order
        /// </summary>
        /// <param name="request">Payment link request details</param>
        /// <returns>Result with the payment URL</returns>
        Task<PaymentLinkResult> CreatePaymentLinkAsync(CreatePaymentLinkRequest request);
    }
}
