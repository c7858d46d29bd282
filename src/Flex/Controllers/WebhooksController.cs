/*
 * Receives Square payment webhooks on an anonymous endpoint, checks their HMAC signature, and
 * records each one as a WebhookLog row before acting on it. Requests are read raw, verified,
 * deserialized into the Square* model classes, then dispatched by event type. payment.created only
 * links the log to a payment already stored, while payment.updated creates or updates the Payment.
 * It finds the tenant through a PaymentLinkId match on invoices, jobs or sales orders, and on the
 * first transition to COMPLETED adds the amount to the linked invoice or sales order. All changes
 * share one DbContext, so the log and the payment are saved together.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using System.Text.Json;

namespace Flex.Controllers
{
    /// <summary>
    /// Webhook controller to receive Square payment events
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [AllowAnonymous] // Webhooks come from Square, not authenticated users
    public class WebhooksController : ControllerBase
    {
        /// <summary>
        /// One context per request; the WebhookLog, the Payment and any invoice or sales order
        /// changes are all tracked here and persisted by the same SaveChangesAsync calls.
        /// </summary>
        private readonly ApplicationDbContext _context;
        private readonly ILogger<WebhooksController> _logger;
        /// <summary>
        /// Read for Square:WebhookSignatureKey both by SquareWebhook, to reject early with a clear
        /// message, and by VerifyWebhookSignature, to build the HMAC.
        /// </summary>
        private readonly IConfiguration _configuration;

        public WebhooksController(
            ApplicationDbContext context,
            ILogger<WebhooksController> logger,
            IConfiguration configuration)
        {
            _context = context;
            _logger = logger;
            _configuration = configuration;
        }

        /// <summary>
        /// Handle Square webhook notifications
        /// Square sends events for payment.created, payment.updated, etc.
        /// </summary>
        [HttpPost("square")]
        public async Task<IActionResult> SquareWebhook()
        {
            try
            {
                // The body is read as raw text rather than model-bound, because the exact text is
                // needed both for the signature hash and for the RawPayload column.
                using var reader = new StreamReader(Request.Body);
                var body = await reader.ReadToEndAsync();

                _logger.LogInformation("Received Square webhook: {Body}", body);

                // This endpoint is anonymous, so every request must carry a valid Square HMAC
                // signature made with the configured signature key; without a key nothing is accepted.
                var webhookSignatureKey = _configuration["Square:WebhookSignatureKey"];
                // With no key configured the request is refused outright, so an anonymous caller
                // can never get an unsigned event processed.
                if (string.IsNullOrEmpty(webhookSignatureKey))
                {
                    _logger.LogWarning(
                        "Square webhook rejected: Square:WebhookSignatureKey is not configured, so the request cannot be verified");
                    return Unauthorized("Webhook signature verification is not configured");
                }

                // Verification runs before deserialization, so unsigned bodies are never parsed or
                // logged to the database.
                if (!VerifyWebhookSignature(body))
                {
                    _logger.LogWarning("Square webhook signature verification failed");
                    return Unauthorized("Invalid signature");
                }

                // Default serializer options are case-sensitive, so only the exact
                // JsonPropertyName keys bind. Malformed JSON throws and lands in the outer catch
                // as a 500, while the literal null yields null here.
                var webhookEvent = JsonSerializer.Deserialize<SquareWebhookEvent>(body);

                if (webhookEvent == null)
                {
                    _logger.LogError("Failed to deserialize Square webhook event");
                    return BadRequest("Invalid webhook data");
                }

                // Create log entry
                var webhookLog = new WebhookLog
                {
                    WebhookType = webhookEvent.Type ?? "unknown",
                    EventId = webhookEvent.EventId ?? Guid.NewGuid().ToString(),
                    RawPayload = body,
                    ReceivedAt = DateTime.UtcNow,
                    HttpMethod = Request.Method,
                    StatusCode = 200
                };

                // The log is tracked before processing so the handlers can fill SquarePaymentId,
                // PaymentId, OrganizationId and ErrorMessage on it. A missing event_id gets a
                // fresh GUID so EventId is always set, and StatusCode is recorded as 200 whatever
                // the outcome.
                _context.WebhookLogs.Add(webhookLog);

                // Process the webhook event
                var processed = false;
                // Holds only exception text from processing; messages a handler writes straight
                // onto the log are kept separately.
                string? errorMessage = null;

                try
                {
                    // Exceptions are caught here so the log row is still saved, with
                    // ProcessedSuccessfully false, instead of the whole request failing.
                    processed = await ProcessWebhookEvent(webhookEvent, webhookLog);
                }
                catch (Exception ex)
                {
                    errorMessage = ex.Message;
                    _logger.LogError(ex, "Error processing webhook event");
                }

                // Update log
                webhookLog.ProcessedSuccessfully = processed;
                webhookLog.ProcessedAt = DateTime.UtcNow;
                // Example: an unresolved order makes HandlePaymentUpdated set log.ErrorMessage and
                // return false without throwing; errorMessage stays null, so the ?? keeps the
                // handler's message.
                webhookLog.ErrorMessage = errorMessage ?? webhookLog.ErrorMessage;

                // Saves the final state of the log. For payment.updated the log was already
                // inserted by the handler's own save, so this call only writes the later changes.
                await _context.SaveChangesAsync();

                // Square gets a 200 for processing failures as well; message is null when a
                // handler returned false without throwing.
                return Ok(new { processed, message = processed ? "Webhook processed" : errorMessage });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error handling Square webhook");
                return StatusCode(500, "Internal server error");
            }
        }

        /// <summary>
        /// Process different types of Square webhook events
        /// </summary>
        private async Task<bool> ProcessWebhookEvent(SquareWebhookEvent webhookEvent, WebhookLog log)
        {
            // Matching is exact and case-sensitive on the event type string.
            switch (webhookEvent.Type)
            {
                case "payment.created":
                    return await HandlePaymentCreated(webhookEvent, log);

                case "payment.updated":
                    return await HandlePaymentUpdated(webhookEvent, log);

                default:
                    _logger.LogInformation($"Unhandled webhook type: {webhookEvent.Type}");
                    // Unrecognized types count as processed, so their logs show success.
                    return true; // Mark as processed even if we don't handle it
            }
        }

        /// <summary>
        /// Handle payment.created event - link the log to an already known payment
        /// </summary>
        private async Task<bool> HandlePaymentCreated(SquareWebhookEvent webhookEvent, WebhookLog log)
        {
            // Any missing level in data.object.payment yields null, and the event is marked
            // unprocessed.
            var paymentData = webhookEvent.Data?.Object?.Payment;
            if (paymentData == null)
            {
                _logger.LogWarning("payment.created event missing payment data");
                return false;
            }

            var squarePaymentId = paymentData.Id;
            // Set before the lookup so the log carries the Square id even when no local payment
            // exists.
            log.SquarePaymentId = squarePaymentId;

            _logger.LogInformation($"Payment created: {squarePaymentId}, Status: {paymentData.Status}");

            var existingPayment = await _context.Payments
                .FirstOrDefaultAsync(p => p.SquarePaymentId == squarePaymentId);

            // Only links the log; nothing is created here, and both paths return true.
            if (existingPayment != null)
            {
                _logger.LogInformation($"Payment {squarePaymentId} already exists in database");
                log.PaymentId = existingPayment.Id;
                log.OrganizationId = existingPayment.OrganizationId;
                return true;
            }

            // No action needed yet, wait for payment.updated
            return true;
        }

        /// <summary>
        /// Handle payment.updated event - mark payment as completed and update status
        /// </summary>
        private async Task<bool> HandlePaymentUpdated(SquareWebhookEvent webhookEvent, WebhookLog log)
        {
            var paymentData = webhookEvent.Data?.Object?.Payment;
            if (paymentData == null)
            {
                _logger.LogWarning("payment.updated event missing payment data");
                return false;
            }

            var squarePaymentId = paymentData.Id;
            // Upper-casing lets both the COMPLETED check below and the status mapper accept any
            // casing; a null status stays null.
            var paymentStatus = paymentData.Status?.ToUpper();
            var amountMoney = paymentData.AmountMoney;

            log.SquarePaymentId = squarePaymentId;

            _logger.LogInformation($"Payment updated: {squarePaymentId}, Status: {paymentStatus}");

            // Find the payment in our database
            var payment = await _context.Payments
                .FirstOrDefaultAsync(p => p.SquarePaymentId == squarePaymentId);

            // Stays false for a newly created payment, so a payment first seen as COMPLETED is
            // applied to its entities at once.
            var wasCompleted = false;

            if (payment == null)
            {
                // Payment doesn't exist in our DB, maybe it was created outside Flex
                var orderId = paymentData.OrderId;
                _logger.LogInformation($"Creating payment record for {squarePaymentId}, OrderId: {orderId}");

                // Without a real organization and customer the payment would land in the wrong
                // tenant, so it is not recorded at all.
                var entityInfo = await FindEntityFromSquareOrder(orderId);
                // Zero ids come from FindEntityFromSquareOrder, for example an invoice whose
                // CustomerId is null becomes 0. Any of these cases leaves the payment unrecorded.
                if (entityInfo == null || entityInfo.OrganizationId <= 0 || entityInfo.CustomerId <= 0)
                {
                    log.ErrorMessage = $"Could not resolve organization/customer for Square order '{orderId}' " +
                                       $"(payment {squarePaymentId}); payment not recorded";
                    _logger.LogWarning(
                        "Square payment {SquarePaymentId} (order {OrderId}) could not be matched to an invoice/job/sales order; not recording payment",
                        squarePaymentId, orderId);
                    return false;
                }

                log.OrganizationId = entityInfo.OrganizationId;

                // Square amounts are in the smallest currency unit. Casting to decimal before
                // dividing keeps the cents: 2550 becomes 25.50. With no amount_money the payment
                // is stored as 0, and the currency falls back to USD.
                payment = new Payment
                {
                    SquarePaymentId = squarePaymentId,
                    Amount = amountMoney != null ? (decimal)amountMoney.Amount / 100 : 0,
                    Currency = amountMoney?.Currency ?? "USD",
                    Status = MapSquareStatusToTransactionStatus(paymentStatus),
                    Type = TransactionType.Manual,
                    InvoiceId = entityInfo.InvoiceId,
                    JobId = entityInfo.JobId,
                    SalesOrderId = entityInfo.SalesOrderId,
                    CustomerId = entityInfo.CustomerId,
                    OrganizationId = entityInfo.OrganizationId,
                    ProcessedById = null, // no user took this payment (the column is a key to AspNetUsers)
                    Notes = $"Payment via Square payment link. Order: {orderId}"
                };

                // Only tracked here; the insert happens on the save below, together with the log.
                _context.Payments.Add(payment);
            }
            else
            {
                // Update existing payment
                wasCompleted = payment.Status == TransactionStatus.Completed;
                // wasCompleted is read first because this line overwrites the previous status.
                payment.Status = MapSquareStatusToTransactionStatus(paymentStatus);
                log.PaymentId = payment.Id;
                log.OrganizationId = payment.OrganizationId;
            }

            // Saved before the entity update, so the payment and the log persist even if
            // UpdateEntityPaymentStatus fails; that method catches and logs its own errors.
            await _context.SaveChangesAsync();

            // Update entity payment status if payment is completed
            if (paymentStatus == "COMPLETED" && !wasCompleted)
            {
                await UpdateEntityPaymentStatus(payment);
            }

            return true;
        }

        /// <summary>
        /// Update the payment status on related entities (Invoice, Job, SalesOrder)
        /// </summary>
        private async Task UpdateEntityPaymentStatus(Payment payment)
        {
            // Errors are only logged, so the handler still returns true and the event counts as
            // processed.
            try
            {
                // Update Invoice payment status
                if (payment.InvoiceId.HasValue)
                {
                    // The sales order and all its invoices are loaded so the sum below can be
                    // taken without another query.
                    var invoice = await _context.Invoices
                        .Include(i => i.SalesOrder)
                        .ThenInclude(so => so!.Invoices)
                        .FirstOrDefaultAsync(i => i.Id == payment.InvoiceId.Value);

                    if (invoice != null)
                    {
                        invoice.AmountPaid += payment.Amount;
                        invoice.PaidDate = DateTime.UtcNow;
                        
                        // Example: Total 100, AmountPaid 60, payment 40 gives 100, so the invoice
                        // is Paid; a payment of 20 gives 80, so it is PartiallyPaid. At 0 or below
                        // the status is left as it was.
                        if (invoice.AmountPaid >= invoice.Total)
                        {
                            invoice.Status = InvoiceStatus.Paid;
                            if (invoice.Job != null)
                                invoice.Job.PaymentStatus = "Paid";
                        }
                        else if (invoice.AmountPaid > 0)
                        {
                            invoice.Status = InvoiceStatus.PartiallyPaid;
                            if (invoice.Job != null)
                                invoice.Job.PaymentStatus = "Partial";
                        }
                        
                        _logger.LogInformation($"Updated invoice {invoice.Id} payment status");

                        // Also update linked sales order's AmountPaid
                        if (invoice.SalesOrderId.HasValue && invoice.SalesOrder != null)
                        {
                            // Recomputed as a sum rather than incremented. The invoice updated
                            // above is the same tracked instance inside SalesOrder.Invoices, so
                            // its new AmountPaid is included.
                            var totalSalesOrderPaid = invoice.SalesOrder.Invoices.Sum(i => i.AmountPaid);
                            invoice.SalesOrder.AmountPaid = totalSalesOrderPaid;
                            if (invoice.SalesOrder.AmountPaid >= invoice.SalesOrder.TotalAmount)
                                invoice.SalesOrder.PaymentStatus = "Paid";
                            else if (invoice.SalesOrder.AmountPaid > 0)
                                invoice.SalesOrder.PaymentStatus = "Partial";
                            _logger.LogInformation($"Synced webhook payment to sales order {invoice.SalesOrder.Id}: AmountPaid = {invoice.SalesOrder.AmountPaid}");
                        }
                    }
                }

                // Update Job payment status
                if (payment.JobId.HasValue)
                {
                    var job = await _context.Jobs.FindAsync(payment.JobId.Value);
                    if (job != null)
                    {
                        _logger.LogInformation($"Updated job {job.Id} payment status");
                    }
                }

                // Update SalesOrder payment status
                if (payment.SalesOrderId.HasValue)
                {
                    var salesOrder = await _context.SalesOrders.FindAsync(payment.SalesOrderId.Value);
                    if (salesOrder != null)
                    {
                        // Increments by this payment's amount and uses the same thresholds as the
                        // invoice: reaching TotalAmount gives Paid, anything above 0 gives
                        // Partial.
                        salesOrder.AmountPaid += payment.Amount;
                        
                        if (salesOrder.AmountPaid >= salesOrder.TotalAmount)
                        {
                            salesOrder.PaymentStatus = "Paid";
                        }
                        else if (salesOrder.AmountPaid > 0)
                        {
                            salesOrder.PaymentStatus = "Partial";
                        }
                        
                        _logger.LogInformation($"Updated sales order {salesOrder.Id} payment status to {salesOrder.PaymentStatus}, AmountPaid: {salesOrder.AmountPaid}");
                    }
                }

                // A single save covers every invoice, sales order and job change made above.
                await _context.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating entity payment status");
            }
        }

        /// <summary>
        /// Find the associated invoice, job, or sales order based on Square order ID
        /// </summary>
        private async Task<EntityInfo?> FindEntityFromSquareOrder(string orderId)
        {
            // Null or empty order ids return null, which the caller treats as unresolved.
            if (string.IsNullOrEmpty(orderId))
                return null;

            try
            {
                // Webhooks are unauthenticated and tenant-filtered queries return nothing when there
                // is no session, so these lookups MUST bypass the tenant query filter — otherwise
                // every incoming payment webhook fails to find its entity.
                var invoice = await _context.Invoices.IgnoreQueryFilters()
                    .FirstOrDefaultAsync(i => i.PaymentLinkId == orderId);
                if (invoice != null)
                {
                    // An invoice without a customer yields CustomerId 0, which the caller rejects.
                    return new EntityInfo
                    {
                        InvoiceId = invoice.Id,
                        CustomerId = invoice.CustomerId ?? 0,
                        OrganizationId = invoice.OrganizationId
                    };
                }

                var job = await _context.Jobs.IgnoreQueryFilters()
                    .FirstOrDefaultAsync(j => j.PaymentLinkId == orderId);
                if (job != null)
                {
                    return new EntityInfo
                    {
                        JobId = job.Id,
                        CustomerId = job.CustomerId,
                        OrganizationId = job.OrganizationId
                    };
                }

                var salesOrder = await _context.SalesOrders.IgnoreQueryFilters()
                    .FirstOrDefaultAsync(so => so.PaymentLinkId == orderId);
                if (salesOrder != null)
                {
                    return new EntityInfo
                    {
                        SalesOrderId = salesOrder.Id,
                        CustomerId = salesOrder.CustomerId,
                        OrganizationId = salesOrder.OrganizationId
                    };
                }

                _logger.LogWarning($"Could not find entity for Square order: {orderId}");
                return null;
            }
            catch (Exception ex)
            {
                // Lookup failures become null, so the caller records an unresolved order instead
                // of throwing.
                _logger.LogError(ex, $"Error finding entity for Square order: {orderId}");
                return null;
            }
        }

        /// <summary>
        /// Map Square payment status to our TransactionStatus enum
        /// </summary>
        private TransactionStatus MapSquareStatusToTransactionStatus(string? squareStatus)
        {
            // Null and unknown statuses both map to Pending, so a status outside these four never
            // marks a payment as completed.
            return squareStatus?.ToUpper() switch
            {
                "COMPLETED" => TransactionStatus.Completed,
                "PENDING" => TransactionStatus.Pending,
                "CANCELED" => TransactionStatus.Cancelled,
                "FAILED" => TransactionStatus.Failed,
                _ => TransactionStatus.Pending
            };
        }

        /// <summary>
        /// Verify the webhook signature using Square's signature key
        /// </summary>
        private bool VerifyWebhookSignature(string requestBody)
        {
            try
            {
                var signatureKey = _configuration["Square:WebhookSignatureKey"];

                // Repeats the key check so this method works even when called without the earlier
                // guard.
                if (string.IsNullOrEmpty(signatureKey))
                {
                    return false;
                }

                // The base64 HMAC-SHA256 signature is sent in this header.
                var receivedSignature = Request.Headers["x-square-hmacsha256-signature"].FirstOrDefault();
                if (string.IsNullOrEmpty(receivedSignature))
                {
                    _logger.LogWarning("Missing x-square-hmacsha256-signature header");
                    return false;
                }

                // Square signs the notification URL followed by the body; the URL is rebuilt
                // from the request's scheme, host and path.
                var notificationUrl = $"{Request.Scheme}://{Request.Host}{Request.Path}";

                var payload = notificationUrl + requestBody;

                // The key string's UTF-8 bytes are used as the HMAC key.
                using var hmac = new System.Security.Cryptography.HMACSHA256(
                    System.Text.Encoding.UTF8.GetBytes(signatureKey));
                var hash = hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(payload));
                var expectedSignature = Convert.ToBase64String(hash);

                // Ordinal comparison of the two base64 strings; any difference in padding or case
                // fails verification.
                return receivedSignature == expectedSignature;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error verifying webhook signature");
                return false;
            }
        }

        /// <summary>
        /// Carries exactly one of the three entity ids, plus the customer and organization that the
        /// new Payment is assigned to.
        /// </summary>
        private class EntityInfo
        {
            public int? InvoiceId { get; set; }
            public int? JobId { get; set; }
            public int? SalesOrderId { get; set; }
            /// <summary>
            /// Non-nullable; 0 means the source entity had no customer and leads to rejection.
            /// </summary>
            public int CustomerId { get; set; }
            public int OrganizationId { get; set; }
        }
    }

    /// <summary>
    /// Square webhook event model
    /// </summary>
    public class SquareWebhookEvent
    {
        /// <summary>
        /// The property names follow Square's snake_case JSON keys and bind only on an exact match.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("type")]
        public string? Type { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("event_id")]
        public string? EventId { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("created_at")]
        public string? CreatedAt { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("data")]
        public SquareWebhookData? Data { get; set; }
    }

    public class SquareWebhookData
    {
        [System.Text.Json.Serialization.JsonPropertyName("type")]
        public string? Type { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public string? Id { get; set; }

        /// <summary>
        /// Only the payment object under data.object is modelled; other object types deserialize
        /// with Payment null.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("object")]
        public SquareWebhookObject? Object { get; set; }
    }

    public class SquareWebhookObject
    {
        [System.Text.Json.Serialization.JsonPropertyName("payment")]
        public SquareWebhookPayment? Payment { get; set; }
    }

    public class SquareWebhookPayment
    {
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("status")]
        public string? Status { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("amount_money")]
        public SquareWebhookMoney? AmountMoney { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("order_id")]
        public string? OrderId { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("created_at")]
        public string? CreatedAt { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("updated_at")]
        public string? UpdatedAt { get; set; }
    }

    public class SquareWebhookMoney
    {
        [System.Text.Json.Serialization.JsonPropertyName("amount")]
        public long Amount { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("currency")]
        public string Currency { get; set; } = "USD";
    }
}
