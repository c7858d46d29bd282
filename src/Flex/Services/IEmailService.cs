namespace Flex.Services;

/// <summary>
/// The general send methods return bool for success, while the notification helpers return a plain
/// Task.
/// </summary>
public interface IEmailService
{
    /// <summary>
    /// Platform email (auth, password reset, system notifications).
    /// </summary>
    Task<bool> SendEmailAsync(string to, string subject, string htmlBody, string? textBody = null, string? replyTo = null);

    /// <summary>
    /// Email sent on behalf of an organization.
    /// </summary>
    /// <param name="organizationId">
    /// Org whose sending preferences apply.
    /// </param>
    Task<bool> SendOrgEmailAsync(int organizationId, string to, string subject, string htmlBody, string? textBody = null, string? replyTo = null);

    /// <summary>
    /// Transfer approval emails take an optional organizationId, whereas the payment-link emails
    /// take none.
    /// </summary>
    Task SendApprovalRequestedEmail(string recipientEmail, string recipientName, int transferId, string requesterName,
        int? organizationId = null);
    Task SendApprovalResultEmail(string recipientEmail, string recipientName, int transferId, bool approved, string? rejectionReason = null,
        int? organizationId = null);

    /// <summary>
    /// Send invoice payment link via email.
    /// </summary>
    Task SendInvoicePaymentLinkEmail(string recipientEmail, string recipientName, string invoiceNumber, decimal amount, string paymentLinkUrl, DateTime dueDate);

    /// <summary>
    /// Send sales order payment link via email.
    /// </summary>
    Task SendSalesOrderPaymentLinkEmail(string recipientEmail, string recipientName, string orderNumber, decimal amount, string paymentLinkUrl);
}
