namespace Flex.Services;

/// <summary>
/// Non-production email stand-in: test data is full of real customer, supplier
/// and subject-matter-expert addresses, so no sandbox may send so much as a
/// single mail. Everything is suppressed — general mail, org mail and the typed
/// notifications — and reported as success.
/// </summary>
public sealed class SandboxEmailService : IEmailService
{
    private readonly ILogger<SandboxEmailService> _logger;

    public SandboxEmailService(ILogger<SandboxEmailService> logger)
    {
        _logger = logger;
    }

    public Task<bool> SendEmailAsync(string to, string subject, string htmlBody,
        string textBody = null, string replyTo = null)
    {
        // Only recipient and subject are logged; the body is not.
        _logger.LogInformation("SANDBOX: email suppressed — to {To}, subject {Subject}",
            to, subject);
        // Reporting success keeps callers on their normal path, with no retry and no failure shown
        // to the user.
        return Task.FromResult(true);
    }

    public Task<bool> SendOrgEmailAsync(int organizationId, string to, string subject,
        string htmlBody, string textBody = null, string replyTo = null)
    {
        _logger.LogInformation(
            "SANDBOX: email suppressed — to {To}, subject {Subject} (org {Org})",
            to, subject, organizationId);
        return Task.FromResult(true);
    }

    public Task SendApprovalRequestedEmail(string recipientEmail, string recipientName,
        int transferId, string requesterName, int? organizationId = null)
        => SendEmailAsync(recipientEmail, $"Transfer #{transferId} approval requested", "");

    public Task SendApprovalResultEmail(string recipientEmail, string recipientName,
        int transferId, bool approved, string rejectionReason = null,
        int? organizationId = null)
        => SendEmailAsync(recipientEmail,
            $"Transfer #{transferId} {(approved ? "approved" : "rejected")}", "");

    public Task SendInvoicePaymentLinkEmail(string recipientEmail, string recipientName,
        string invoiceNumber, decimal amount, string paymentLinkUrl, DateTime dueDate)
        => SendEmailAsync(recipientEmail, $"Invoice {invoiceNumber} payment link", "");

    public Task SendSalesOrderPaymentLinkEmail(string recipientEmail, string recipientName,
        string orderNumber, decimal amount, string paymentLinkUrl)
        => SendEmailAsync(recipientEmail, $"Order {orderNumber} payment link", "");
}
