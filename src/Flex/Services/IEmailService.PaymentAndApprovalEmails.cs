namespace Flex.Services
{
    /// <summary>
    /// Service for sending transactional emails.
    /// </summary>
    public interface IEmailService
    {
        /// <summary>
        /// Sends a plain/HTML email to one recipient.
        /// </summary>
        /// <param name="to">Recipient email address.</param>
        /// <param name="subject">Email subject line.</param>
        /// <param name="htmlBody">HTML content of the email.</param>
        /// <param name="textBody">Optional plain-text fallback. If null, a simple fallback is generated.</param>
        /// <param name="replyTo">Optional reply-to address.</param>
        /// <returns>True if the email was queued/sent successfully; false if it failed or email is not configured.</returns>
        Task<bool> SendEmailAsync(string to, string subject, string htmlBody, string? textBody = null, string? replyTo = null);

        /// <summary>
        /// Sends the notice that a transfer is waiting for approval. The transfer is identified
        /// only by transferId, and requesterName names who asked for it.
        /// </summary>
        Task SendApprovalRequestedEmail(string recipientEmail, string recipientName, int transferId, string requesterName);

        /// <summary>
        /// Sends the outcome of a transfer approval. rejectionReason is optional and carries
        /// meaning only when approved is false.
        /// </summary>
        Task SendApprovalResultEmail(string recipientEmail, string recipientName, int transferId, bool approved, string? rejectionReason = null);

        /// <summary>
        /// Sends an invoice payment link email to a customer.
        /// </summary>
        Task SendInvoicePaymentLinkEmail(
            string recipientEmail,
            string recipientName,
            string invoiceNumber,
            decimal amount,
            string paymentLinkUrl,
            DateTime dueDate);

        /// <summary>
        /// Sends a sales order payment link email to a customer.
        /// </summary>
        Task SendSalesOrderPaymentLinkEmail(
            string recipientEmail,
            string recipientName,
            string orderNumber,
            decimal amount,
            string paymentLinkUrl);
    }
}
