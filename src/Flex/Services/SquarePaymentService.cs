/*
 * Charges cards, issues refunds, creates hosted payment links and checks credentials against the
 * Square REST API for one organization at a time, and records the results as Payment rows. Each
 * remote operation loads the organization's settings row, decrypts the stored access token, builds
 * a client aimed at the right host, posts a snake_case JSON body and maps the reply onto a result
 * object. Failures come back as results with an error message rather than as exceptions. The read
 * methods query the Payments table directly: lists come newest first, and totals sum amounts by
 * status, with refunds kept as their own rows.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Flex.Services
{
    /// <summary>
    /// All Square calls and database writes go through the injected context and client factory. The
    /// service keeps no state between calls, so each method stands on its own once the
    /// organization's settings row exists.
    /// </summary>
    public class SquarePaymentService : IPaymentService
    {
        /// <summary>
        /// The one context shared by every method here; a payment row added and saved in it stays
        /// tracked, so a caller on the same context sees it without another query.
        /// </summary>
        private readonly ApplicationDbContext _context;
        private readonly ICredentialEncryptionService _encryption;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger<SquarePaymentService> _logger;
        private readonly IConfiguration _configuration;

        public SquarePaymentService(
            ApplicationDbContext context,
            ICredentialEncryptionService encryption,
            IHttpClientFactory httpClientFactory,
            ILogger<SquarePaymentService> logger,
            IConfiguration configuration)
        {
            _context = context;
            _encryption = encryption;
            _httpClientFactory = httpClientFactory;
            _logger = logger;
            _configuration = configuration;
        }

        /// <summary>
        /// Anything other than Production goes to the sandbox host, so any new environment value
        /// would be sent to sandbox. Square:ApiBaseUrl, when set, points every call at that host
        /// instead (the local Square stand-in on this machine).
        /// </summary>
        private string GetSquareApiBaseUrl(SquareEnvironment environment)
        {
            var configuredBaseUrl = _configuration["Square:ApiBaseUrl"];
            if (!string.IsNullOrEmpty(configuredBaseUrl))
            {
                return configuredBaseUrl;
            }

            return environment == SquareEnvironment.Production
                ? "https://connect.squareup.com"
                : "https://connect.squareupsandbox.com";
        }

        /// <summary>
        /// A new client is made on every call, and the token and headers go on its defaults, so
        /// each request sent through it carries them. Callers pass paths with a leading slash, such
        /// as /v2/payments, which resolve against the host root; any path part of a configured base
        /// URL is therefore dropped.
        /// </summary>
        private HttpClient CreateSquareHttpClient(string accessToken, SquareEnvironment environment)
        {
            var client = _httpClientFactory.CreateClient();
            client.BaseAddress = new Uri(GetSquareApiBaseUrl(environment));
            client.DefaultRequestHeaders.Add("Authorization", $"Bearer {accessToken}");
            client.DefaultRequestHeaders.Add("Square-Version", "2024-01-18");
            client.DefaultRequestHeaders.Add("Accept", "application/json");
            return client;
        }

        /// <summary>
        /// Steps run in order: credentials, remote charge, reply parsing, then the local save. Only
        /// the save has its own catch, because it is the one failure that happens after the money
        /// has moved.
        /// </summary>
        public async Task<PaymentResult> ProcessPaymentAsync(ProcessPaymentRequest request)
        {
            try
            {
                // Load Square settings
                var settings = await _context.OrganizationSettings
                    .FirstOrDefaultAsync(s => s.OrganizationId == request.OrganizationId);

                // A missing settings row and an empty token give the same message, and no HTTP
                // call is made.
                if (settings == null || string.IsNullOrEmpty(settings.SquareAccessToken))
                {
                    return new PaymentResult
                    {
                        Success = false,
                        ErrorMessage = "Square credentials not configured."
                    };
                }

                // Decrypt credentials
                var accessToken = _encryption.Decrypt(settings.SquareAccessToken);
                // The location id is stored encrypted like the token and is decrypted here on each
                // call.
                var locationId = _encryption.Decrypt(settings.SquareLocationId);

                // Create HTTP client
                var client = CreateSquareHttpClient(accessToken, settings.SquareEnvironment);

                // Convert amount to cents (Square uses smallest currency unit)
                var amountInCents = Convert.ToInt64(request.Amount * 100);

                // Create payment request
                var squareRequest = new
                {
                    source_id = request.SourceNonce,
                    idempotency_key = Guid.NewGuid().ToString(),
                    amount_money = new
                    {
                        amount = amountInCents,
                        currency = request.Currency
                    },
                    location_id = locationId,
                    note = request.Note,
                    autocomplete = true // Auto-complete the payment
                };

                // The anonymous object's member names are serialized as they are, so the
                // snake_case names become the JSON fields Square reads. An Amount of 19.99 goes
                // out as 1999, and Convert.ToInt64 rounds half a cent to the even neighbour, so
                // 12.345 becomes 1234.
                var content = new StringContent(
                    JsonSerializer.Serialize(squareRequest),
                    Encoding.UTF8,
                    "application/json"
                );

                // Send payment request
                var response = await client.PostAsync("/v2/payments", content);
                // The body is read before the status check so both the error branch and the
                // success branch can parse it.
                var responseBody = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogError($"Square API error: {response.StatusCode} - {responseBody}");
                    // A body that is not JSON makes Deserialize throw, which ends in the outer
                    // catch's generic failure. A JSON body with no errors array falls back to the
                    // fixed message.
                    var errorResponse = JsonSerializer.Deserialize<SquareErrorResponse>(responseBody);
                    return new PaymentResult
                    {
                        Success = false,
                        ErrorMessage = errorResponse?.Errors?.FirstOrDefault()?.Detail ?? "Payment processing failed."
                    };
                }

                // Parse successful response
                var squareResponse = JsonSerializer.Deserialize<SquarePaymentResponse>(responseBody);
                // A 2xx reply without a payment object is reported as a failure, and nothing is
                // saved.
                if (squareResponse?.Payment == null)
                {
                    return new PaymentResult
                    {
                        Success = false,
                        ErrorMessage = "Invalid response from Square API."
                    };
                }

                // Save payment to database
                var payment = new Payment
                {
                    SquarePaymentId = squareResponse.Payment.Id,
                    Amount = request.Amount,
                    Currency = request.Currency,
                    Status = TransactionStatus.Completed,
                    Type = request.Type,
                    InvoiceId = request.InvoiceId,
                    SalesOrderId = request.SalesOrderId,
                    JobId = request.JobId,
                    CustomerId = request.CustomerId,
                    OrganizationId = request.OrganizationId,
                    ProcessedById = request.ProcessedById,
                    CustomerEmail = request.CustomerEmail,
                    Notes = request.Note
                };

                // The stored Amount is the caller's decimal, not the rounded cents sent to Square,
                // and Status is Completed because the request asked Square to autocomplete the
                // charge.
                _context.Payments.Add(payment);
                // By this point the provider has already taken the money. A save failure is caught
                // here and reported as a completed charge with the provider's payment id, so the
                // caller does not charge again; the missing local record is logged for reconciliation.
                // The unsaved row is let go and no Payment is returned, so the caller's own save does
                // not try the row again and no payment id is taken for it.
                try
                {
                    // A save that succeeds fills in the row's database-generated Id on the tracked
                    // entity returned below.
                    await _context.SaveChangesAsync();
                }
                catch (Exception dbEx)
                {
                    _logger.LogCritical(dbEx, "Failed to save payment to database after charge. Square Payment ID: {SquarePaymentId}, Amount: {Amount} {Currency}, Customer ID: {CustomerId}, Organization ID: {OrganizationId}",
                        squareResponse.Payment.Id, request.Amount, request.Currency, request.CustomerId, request.OrganizationId);
                    _context.Entry(payment).State = EntityState.Detached;
                    return new PaymentResult
                    {
                        Success = true,
                        SquarePaymentId = squareResponse.Payment.Id,
                        ErrorMessage = $"Payment was charged but could not be recorded: {dbEx.InnerException?.Message ?? dbEx.Message}"
                    };
                }

                // Payment and SquarePaymentId are both set only on this path; the save-failure
                // path above carries the id alone.
                return new PaymentResult
                {
                    Success = true,
                    Payment = payment,
                    SquarePaymentId = squareResponse.Payment.Id
                };
            }
            catch (Exception ex)
            {
                // Catches decryption, network and parsing failures that happen before or while the
                // charge is made, and passes the exception text to the caller.
                _logger.LogError(ex, "Error processing Square payment");
                return new PaymentResult
                {
                    Success = false,
                    ErrorMessage = $"Payment processing error: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Refunds an existing row by its local id. The amount is in the payment's currency units,
        /// and the original's currency and Square payment id are reused, so the caller supplies
        /// only the amount and reason.
        /// </summary>
        public async Task<PaymentResult> ProcessRefundAsync(int paymentId, decimal amount, string reason)
        {
            try
            {
                // Load payment
                var payment = await _context.Payments.FirstOrDefaultAsync(p => p.Id == paymentId);
                if (payment == null)
                {
                    return new PaymentResult
                    {
                        Success = false,
                        ErrorMessage = "Payment not found."
                    };
                }

                // Rows that were never charged through Square, or whose charge id was not
                // recorded, cannot be refunded here.
                if (string.IsNullOrEmpty(payment.SquarePaymentId))
                {
                    return new PaymentResult
                    {
                        Success = false,
                        ErrorMessage = "Square payment ID not found."
                    };
                }

                // Load Square settings
                var settings = await _context.OrganizationSettings
                    .FirstOrDefaultAsync(s => s.OrganizationId == payment.OrganizationId);

                // Credentials come from the payment's own organization, not from any organization
                // the caller names.
                if (settings == null || string.IsNullOrEmpty(settings.SquareAccessToken))
                {
                    return new PaymentResult
                    {
                        Success = false,
                        ErrorMessage = "Square credentials not configured."
                    };
                }

                // Decrypt credentials
                var accessToken = _encryption.Decrypt(settings.SquareAccessToken);

                // Create HTTP client
                var client = CreateSquareHttpClient(accessToken, settings.SquareEnvironment);

                // Convert amount to cents (Square uses integer cents and requires idempotency key)
                var amountInCents = Convert.ToInt64(amount * 100);

                // Create refund request
                var refundRequest = new
                {
                    idempotency_key = Guid.NewGuid().ToString(),
                    amount_money = new
                    {
                        amount = amountInCents,
                        currency = payment.Currency
                    },
                    payment_id = payment.SquarePaymentId,
                    reason = reason
                };

                // The same cents conversion as for charges applies, so a 40.00 refund is sent as
                // 4000 against payment_id, with a fresh idempotency key on every call.
                var content = new StringContent(
                    JsonSerializer.Serialize(refundRequest),
                    Encoding.UTF8,
                    "application/json"
                );

                // Send refund request
                var response = await client.PostAsync("/v2/refunds", content);
                // The body is read before the status check so either branch can parse it.
                var responseBody = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogError($"Square refund API error: {response.StatusCode} - {responseBody}");
                    // A body that is not JSON throws here and falls to the outer catch.
                    var errorResponse = JsonSerializer.Deserialize<SquareErrorResponse>(responseBody);
                    return new PaymentResult
                    {
                        Success = false,
                        ErrorMessage = errorResponse?.Errors?.FirstOrDefault()?.Detail ?? "Refund processing failed."
                    };
                }

                // Parse successful response
                var squareResponse = JsonSerializer.Deserialize<SquareRefundResponse>(responseBody);
                if (squareResponse?.Refund == null)
                {
                    return new PaymentResult
                    {
                        Success = false,
                        ErrorMessage = "Invalid refund response from Square API."
                    };
                }

                // Create refund payment record
                var refundPayment = new Payment
                {
                    SquarePaymentId = squareResponse.Refund.Id,
                    Amount = amount,
                    Currency = payment.Currency,
                    Status = TransactionStatus.Refunded,
                    Type = TransactionType.Refund,
                    IsRefund = true,
                    RefundedPaymentId = payment.Id,
                    CustomerId = payment.CustomerId,
                    OrganizationId = payment.OrganizationId,
                    ProcessedById = payment.ProcessedById,
                    Notes = reason
                };

                // The refund becomes a separate row that points back through RefundedPaymentId and
                // carries Square's refund id. It copies no invoice, job or sales order id, so it
                // does not appear in the per-invoice, per-job or per-sales-order lists. It does
                // appear in the per-customer list.
                _context.Payments.Add(refundPayment);

                // Update original payment status
                if (amount >= payment.Amount)
                {
                    // Each refund is compared on its own with the original amount. Paid 100,
                    // refunding 100 or more gives Refunded; refunding 40 gives PartiallyRefunded.
                    // A later refund of 60 also gives PartiallyRefunded, because 60 is less than
                    // 100.
                    payment.Status = TransactionStatus.Refunded;
                }
                else
                {
                    payment.Status = TransactionStatus.PartiallyRefunded;
                }

                // One save writes both the new refund row and the original's status change.
                await _context.SaveChangesAsync();

                // The returned Payment is the new refund row, not the original charge.
                return new PaymentResult
                {
                    Success = true,
                    Payment = refundPayment,
                    SquarePaymentId = squareResponse.Refund.Id
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing Square refund");
                return new PaymentResult
                {
                    Success = false,
                    ErrorMessage = $"Refund processing error: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Checks credentials only: it returns true just when an authenticated GET of the locations
        /// list returns a 2xx status. A missing token, a non-2xx reply or any exception all give
        /// false, and each case is logged.
        /// </summary>
        public async Task<bool> TestConnectionAsync(int organizationId)
        {
            try
            {
                var settings = await _context.OrganizationSettings
                    .FirstOrDefaultAsync(s => s.OrganizationId == organizationId);

                if (settings == null || string.IsNullOrEmpty(settings.SquareAccessToken))
                {
                    _logger.LogWarning("Square credentials not found for organization {OrganizationId}", organizationId);
                    return false;
                }

                // Decrypt credentials
                var accessToken = _encryption.Decrypt(settings.SquareAccessToken);

                // Create HTTP client
                var client = CreateSquareHttpClient(accessToken, settings.SquareEnvironment);

                // Test connection by fetching location info
                var response = await client.GetAsync("/v2/locations");
                var responseBody = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    // The response body is logged on failure because it holds Square's error
                    // detail.
                    _logger.LogError("Square API test failed. Status: {StatusCode}, Response: {Response}", response.StatusCode, responseBody);
                }
                else
                {
                    _logger.LogInformation("Square API test successful for organization {OrganizationId}", organizationId);
                }

                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error testing Square connection for organization {OrganizationId}", organizationId);
                return false;
            }
        }

        /// <summary>
        /// Returns null for every failure: missing settings, an empty token or location id, a
        /// non-2xx status, an empty location object or an exception. Only the last of these is
        /// logged.
        /// </summary>
        public async Task<SquareLocationInfo?> GetLocationDetailsAsync(int organizationId)
        {
            try
            {
                var settings = await _context.OrganizationSettings
                    .FirstOrDefaultAsync(s => s.OrganizationId == organizationId);

                // Both the token and the location id must be stored, since the location id forms
                // part of the request path.
                if (settings == null || string.IsNullOrEmpty(settings.SquareAccessToken) ||
                    string.IsNullOrEmpty(settings.SquareLocationId))
                {
                    return null;
                }

                // Decrypt credentials
                var accessToken = _encryption.Decrypt(settings.SquareAccessToken);
                var locationId = _encryption.Decrypt(settings.SquareLocationId);

                // Create HTTP client
                var client = CreateSquareHttpClient(accessToken, settings.SquareEnvironment);

                // Fetch location details
                var response = await client.GetAsync($"/v2/locations/{locationId}");
                
                // The body is read only after a success status, so error replies are never parsed.
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }

                var responseBody = await response.Content.ReadAsStringAsync();
                var locationResponse = JsonSerializer.Deserialize<SquareLocationResponse>(responseBody);

                if (locationResponse?.Location == null)
                {
                    return null;
                }

                // Only the first address line is kept; it is null when Square returns no address.
                return new SquareLocationInfo
                {
                    Id = locationResponse.Location.Id,
                    Name = locationResponse.Location.Name,
                    Address = locationResponse.Location.Address?.AddressLine1,
                    PhoneNumber = locationResponse.Location.PhoneNumber,
                    Currency = locationResponse.Location.Currency
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving Square location details");
                return null;
            }
        }

        /// <summary>
        /// FindAsync returns an entity this context already tracks without querying. It returns
        /// null when no row has that id.
        /// </summary>
        public async Task<Payment?> GetPaymentAsync(int paymentId)
        {
            return await _context.Payments.FindAsync(paymentId);
        }

        /// <summary>
        /// The list is newest first by CreatedAt and holds rows of every status. It is empty, not
        /// null, when nothing matches.
        /// </summary>
        public async Task<List<Payment>> GetPaymentsByInvoiceAsync(int invoiceId)
        {
            return await _context.Payments
                .Where(p => p.InvoiceId == invoiceId)
                .OrderByDescending(p => p.CreatedAt)
                .ToListAsync();
        }

        /// <summary>
        /// Same ordering and empty-list behaviour as the invoice list, filtered on JobId.
        /// </summary>
        public async Task<List<Payment>> GetPaymentsByJobAsync(int jobId)
        {
            return await _context.Payments
                .Where(p => p.JobId == jobId)
                .OrderByDescending(p => p.CreatedAt)
                .ToListAsync();
        }


        /// <summary>
        /// Same ordering and empty-list behaviour, filtered on SalesOrderId.
        /// </summary>
        public async Task<List<Payment>> GetPaymentsBySalesOrderAsync(int salesOrderId)
        {
            return await _context.Payments
                .Where(p => p.SalesOrderId == salesOrderId)
                .OrderByDescending(p => p.CreatedAt)
                .ToListAsync();
        }

        /// <summary>
        /// This list includes refund rows, since they copy the original's CustomerId.
        /// </summary>
        public async Task<List<Payment>> GetPaymentsByCustomerAsync(int customerId)
        {
            return await _context.Payments
                .Where(p => p.CustomerId == customerId)
                .OrderByDescending(p => p.CreatedAt)
                .ToListAsync();
        }

        /// <summary>
        /// Completed and partially refunded non-refund rows are counted, less the refunds made
        /// against the partially refunded ones. A payment marked Refunded drops out of the total.
        /// When nothing matches, the sum is 0.
        /// </summary>
        public async Task<decimal> GetTotalPaidForInvoiceAsync(int invoiceId)
        {
            // Worked example: a 100 Completed payment plus a 50 PartiallyRefunded payment gives
            // paid = 150.
            var paid = await _context.Payments
                .Where(p => p.InvoiceId == invoiceId && !p.IsRefund &&
                    (p.Status == TransactionStatus.Completed || p.Status == TransactionStatus.PartiallyRefunded))
                .SumAsync(p => p.Amount);
            // Refunds are matched through their original row, because refund rows carry no
            // InvoiceId. With a 20 refund against the 50 payment, refunded = 20. Refunds against a
            // payment now marked Refunded are skipped, since that payment is already out of paid.
            var refunded = await _context.Payments
                .Where(r => r.IsRefund && _context.Payments.Any(p => p.Id == r.RefundedPaymentId &&
                    p.InvoiceId == invoiceId && !p.IsRefund && p.Status == TransactionStatus.PartiallyRefunded))
                .SumAsync(r => r.Amount);
            // In the example above, 150 - 20 = 130.
            return paid - refunded;
        }

        /// <summary>
        /// Only Completed rows count here, so a PartiallyRefunded payment adds nothing to the job
        /// total, unlike the invoice total.
        /// </summary>
        public async Task<decimal> GetTotalPaidForJobAsync(int jobId)
        {
            return await _context.Payments
                .Where(p => p.JobId == jobId && !p.IsRefund && p.Status == TransactionStatus.Completed)
                .SumAsync(p => p.Amount);
        }

        /// <summary>
        /// Same rule as the job total: only Completed, non-refund rows are summed.
        /// </summary>
        public async Task<decimal> GetTotalPaidForSalesOrderAsync(int salesOrderId)
        {
            return await _context.Payments
                .Where(p => p.SalesOrderId == salesOrderId && !p.IsRefund && p.Status == TransactionStatus.Completed)
                .SumAsync(p => p.Amount);
        }


        /// <summary>
        /// Creates a one-line Square order and a hosted checkout link for it; no Payment row is
        /// written here. The returned id and URL are handed back for the caller to store and share.
        /// </summary>
        public async Task<PaymentLinkResult> CreatePaymentLinkAsync(CreatePaymentLinkRequest request)
        {
            try
            {
                // Load Square settings
                var settings = await _context.OrganizationSettings
                    .FirstOrDefaultAsync(s => s.OrganizationId == request.OrganizationId);
                
                if (settings == null || string.IsNullOrEmpty(settings.SquareAccessToken))
                {
                    return new PaymentLinkResult 
                    { 
                        Success = false, 
                        ErrorMessage = "Square credentials not configured." 
                    };
                }

                // Decrypt credentials
                string accessToken = _encryption.Decrypt(settings.SquareAccessToken);

                // Create HTTP client
                var client = CreateSquareHttpClient(accessToken, settings.SquareEnvironment);

                // The location id is decrypted after the client is built; it sets which location
                // the order belongs to.
                string locationId = _encryption.Decrypt(settings.SquareLocationId);

                // Convert amount to cents
                long amountInCents = Convert.ToInt64(request.Amount * 100);

                // Create reference ID for tracking
                string referenceId = $"INV{request.InvoiceId}|JOB{request.JobId}|SO{request.SalesOrderId}";

                // Create payment link request
                var paymentLinkRequest = new
                {
                    idempotency_key = Guid.NewGuid().ToString(),
                    payment_note = request.Description,
                    order = new
                    {
                        location_id = locationId,
                        reference_id = referenceId,
                        line_items = new[]
                        {
                            new
                            {
                                name = request.Description,
                                quantity = "1",
                                base_price_money = new
                                {
                                    amount = amountInCents,
                                    currency = request.Currency
                                }
                            }
                        }
                    },
                    checkout_options = new
                    {
                        allow_tipping = false,
                        ask_for_shipping_address = false,
                        redirect_url = request.RedirectUrl,
                        merchant_support_email = settings.EmailReplyToAddress
                    },
                    pre_populated_data = new
                    {
                        buyer_email = request.CustomerEmail
                    }
                };

                // The reference id joins the three ids with pipes, so InvoiceId 12, JobId 5 and
                // SalesOrderId 7 give INV12|JOB5|SO7. The single line item has quantity one, so
                // the order total equals the cents amount, for example 250.00 as 25000.
                var content = new StringContent(
                    JsonSerializer.Serialize(paymentLinkRequest),
                    Encoding.UTF8,
                    "application/json"
                );

                // Send payment link request
                var response = await client.PostAsync("/v2/online-checkout/payment-links", content);
                var responseBody = await response.Content.ReadAsStringAsync();

                // Errors are handled as in the charge path: Square's first error detail, or a
                // fixed message when none can be read.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogError($"Square Payment Link API error: {response.StatusCode} - {responseBody}");
                    var errorResponse = JsonSerializer.Deserialize<SquareErrorResponse>(responseBody);
                    return new PaymentLinkResult
                    {
                        Success = false,
                        ErrorMessage = errorResponse?.Errors?.FirstOrDefault()?.Detail ?? "Failed to create payment link."
                    };
                }

                // Parse successful response
                var squareResponse = JsonSerializer.Deserialize<SquarePaymentLinkResponse>(responseBody);
                // A 2xx reply without a payment link object is treated as failure.
                if (squareResponse?.PaymentLink == null)
                {
                    return new PaymentLinkResult
                    {
                        Success = false,
                        ErrorMessage = "Invalid response from Square API."
                    };
                }

                // The log names the link's own id, while the result below carries the order id.
                _logger.LogInformation($"Payment link created successfully: {squareResponse.PaymentLink.Id}");

                return new PaymentLinkResult
                {
                    Success = true,
                    // The link's order id: Square's payment webhooks name the order, and the
                    // webhook finds the invoice, job or sales order by this stored value.
                    PaymentLinkId = squareResponse.PaymentLink.OrderId,
                    PaymentLinkUrl = squareResponse.PaymentLink.Url
                };
            }
            catch (Exception ex)
            {
                // Exceptions from decryption, the HTTP call or JSON parsing end here as an
                // unsuccessful result with the exception message.
                _logger.LogError(ex, "Error creating Square payment link");
                return new PaymentLinkResult
                {
                    Success = false,
                    ErrorMessage = $"Error creating payment link: {ex.Message}"
                };
            }
        }
    }
}
