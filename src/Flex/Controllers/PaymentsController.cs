/*
 * Takes payments against invoices and sales orders in four ways: card charges sent through the
 * payment service, hosted payment links that are stored on the record and emailed to the customer,
 * manual payments entered by staff, and a read-only payment history. Each action first resolves
 * the signed-in user and loads the record by id together with the user's OrganizationId, so
 * records of other organizations look the same as missing ones. After a successful payment,
 * AmountPaid is increased and the statuses that depend on it are worked out again: the invoice,
 * its Job through UpdateJobPaymentStatusAsync, a linked sales order re-summed from all its
 * invoices and, for consolidated invoices, the constituent invoices. A single SaveChangesAsync at
 * the end of each action writes all tracked changes together.
 */
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace Flex.Controllers;

/// <summary>
/// The policy covers every action in the class, including the GET pages that only render payment
/// forms.
/// </summary>
[Authorize(Policy = "ManageInvoices")]
public class PaymentsController : Controller
{
    /// <summary>
    /// Entities loaded in one request stay tracked by this context, so changes made across several
    /// steps and helpers are written by the one SaveChangesAsync each action makes.
    /// </summary>
    private readonly ApplicationDbContext _context;
    private readonly UserManager<ApplicationUser> _userManager;
    /// <summary>
    /// Charges and link creation happen here; local balances are changed only after a result with
    /// Success set.
    /// </summary>
    private readonly IPaymentService _paymentService;
    private readonly ILogger<PaymentsController> _logger;
    /// <summary>
    /// Processor identifiers are stored encrypted in OrganizationSettings and are decrypted only
    /// when a payment page is rendered.
    /// </summary>
    private readonly ICredentialEncryptionService _encryption;
    private readonly IEmailService _emailService;

    /// <summary>
    /// Every dependency comes from the container and is stored without checks.
    /// </summary>
    public PaymentsController(
        ApplicationDbContext context,
        UserManager<ApplicationUser> userManager,
        IPaymentService paymentService,
        ILogger<PaymentsController> logger,
        ICredentialEncryptionService encryption,
        IEmailService emailService)
    {
        _context = context;
        _userManager = userManager;
        _paymentService = paymentService;
        _logger = logger;
        _encryption = encryption;
        _emailService = emailService;
    }

    // GET: Payments/PayInvoice/5
    public async Task<IActionResult> PayInvoice(int id)
    {
        // GetUserAsync yields null when the cookie principal no longer matches a stored user, and
        // Challenge sends such a request back to sign-in.
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Challenge();
        }

        // Customer, Job and SalesOrder are loaded so the payment page can show them without
        // further queries.
        var invoice = await _context.Invoices
            .Include(i => i.Customer)
            .Include(i => i.Job)
            .Include(i => i.SalesOrder)
            .FirstOrDefaultAsync(i => i.Id == id && i.OrganizationId == user.OrganizationId);

        // A wrong id and an invoice of another organization both end here as 404.
        if (invoice == null)
        {
            return NotFound();
        }

        // Get Square settings
        var settings = await _context.OrganizationSettings
            .FirstOrDefaultAsync(s => s.OrganizationId == user.OrganizationId);

        // The emptiness check runs on the stored encrypted values, before decryption; a missing
        // settings row, application id or location id all lead to the same redirect.
        if (settings == null || string.IsNullOrEmpty(settings.SquareApplicationId) || string.IsNullOrEmpty(settings.SquareLocationId))
        {
            TempData["ErrorMessage"] = "Square payment processing is not configured.";
            // The message goes through TempData because it must survive the redirect to the
            // invoice details page.
            return RedirectToAction("Details", "Invoices", new { id });
        }

        // Decrypt credentials for client-side use
        ViewBag.SquareApplicationId = _encryption.Decrypt(settings.SquareApplicationId);
        ViewBag.SquareLocationId = _encryption.Decrypt(settings.SquareLocationId);
        // The environment enum is sent as its member name in lower case, which is the plain string
        // the client-side script receives.
        ViewBag.SquareEnvironment = settings.SquareEnvironment.ToString().ToLower();

        // The form posts back to ProcessInvoicePayment with the token produced on the client.
        return View(invoice);
    }

    // POST: Payments/ProcessInvoicePayment
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ProcessInvoicePayment(int invoiceId, string sourceId, decimal amount)
    {
        // Every JSON action starts with this same user lookup; OrganizationId from it scopes every
        // query that follows.
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Challenge();
        }

        // ThenInclude loads every invoice of the linked sales order, so the re-sum after payment
        // covers sibling invoices and not only this one.
        var invoice = await _context.Invoices
            .Include(i => i.Customer)
            .Include(i => i.Job)
            .Include(i => i.SalesOrder)
                .ThenInclude(so => so != null ? so.Invoices : null)  // Eagerly load for payment sync
            .FirstOrDefaultAsync(i => i.Id == invoiceId && i.OrganizationId == user.OrganizationId);

        if (invoice == null)
        {
            // Failures here come back as JSON with success and message instead of HTTP error
            // codes, so the calling script always reads one shape.
            return Json(new { success = false, message = "Invoice not found." });
        }

        // CustomerId is nullable on invoices; null and 0 are both refused because the request
        // below needs CustomerId.Value.
        if (invoice.CustomerId == null || invoice.CustomerId == 0)
        {
            return Json(new { success = false, message = "Invoice must have a valid customer to process payment." });
        }

        // The amount must lie in the range from just above 0 up to BalanceDue; with BalanceDue
        // 120.00, 0 and 120.01 are refused and 120.00 is accepted, so overpayment cannot happen
        // here.
        if (amount <= 0 || amount > invoice.BalanceDue)
        {
            return Json(new { success = false, message = "Invalid payment amount." });
        }

        // Paying the whole remaining balance is recorded as a FullPayment, and anything less as a
        // Deposit. With BalanceDue 120.00, paying 120.00 is a FullPayment and paying 50.00 is a
        // Deposit.
        var request = new ProcessPaymentRequest
        {
            Amount = amount,
            Currency = "USD",
            Type = amount >= invoice.BalanceDue ? TransactionType.FullPayment : TransactionType.Deposit,
            SourceNonce = sourceId,
            InvoiceId = invoice.Id,
            CustomerId = invoice.CustomerId.Value,
            OrganizationId = user.OrganizationId,
            ProcessedById = user.Id,
            CustomerEmail = invoice.Customer?.Email,
            Note = $"Payment for Invoice {invoice.InvoiceNumber}"
        };

        // Nothing in the database has changed before this call, so a failed charge leaves the
        // invoice as it was.
        var result = await _paymentService.ProcessPaymentAsync(request);

        // Only a successful charge changes local data; the failure branch at the end returns
        // without saving.
        if (result.Success)
        {
            // Update invoice - ADD to existing payments, not replace
            invoice.AmountPaid += amount;
            // PaidDate is set on partial payments too, so it holds the time of the latest payment,
            // not of the final one.
            invoice.PaidDate = DateTime.UtcNow;

            // Status is judged against Total rather than BalanceDue; with Total 200.00 and
            // AmountPaid 150.00, paying 50.00 makes 200.00 and Paid, paying 20.00 makes
            // PartiallyPaid. Since amount is positive, the second branch catches every case the
            // first misses.
            if (invoice.AmountPaid >= invoice.Total)
            {
                invoice.Status = InvoiceStatus.Paid;
            }
            else if (invoice.AmountPaid > 0)
            {
                invoice.Status = InvoiceStatus.PartiallyPaid;
            }

            // Update parent Job's payment status (recalculate from all invoices)
            if (invoice.Job != null)
            {
                // The job's status is recomputed from all its invoices, and this invoice's new
                // AmountPaid is already on the tracked instance the helper sees.
                await UpdateJobPaymentStatusAsync(invoice.Job, user.Id);
            }

            // Also update the SalesOrder if this invoice is linked to one
            // CRITICAL: Sync SalesOrder.AmountPaid and PaymentStatus with invoice payment
            if (invoice.SalesOrderId.HasValue && invoice.SalesOrder != null)
            {
                // Recalculate SalesOrder.AmountPaid from all linked invoices
                // This ensures AmountPaid matches the actual sum from all invoices
                var salesOrderAmountPaid = invoice.SalesOrder.Invoices.Sum(i => i.AmountPaid);
                // The root invoice and its copy in SalesOrder.Invoices are the same tracked
                // instance, so the sum already holds this payment; with sibling invoices paid
                // 100.00 and 0.00, paying 40.00 on the second gives 140.00.
                invoice.SalesOrder.AmountPaid = salesOrderAmountPaid;

                // Update PaymentStatus based on balance
                if (invoice.SalesOrder.AmountPaid >= invoice.SalesOrder.TotalAmount)
                {
                    // Paid, Partial and Pending are plain strings compared against TotalAmount;
                    // Pending only happens when every linked invoice still has AmountPaid 0.
                    invoice.SalesOrder.PaymentStatus = "Paid";
                }
                else if (invoice.SalesOrder.AmountPaid > 0)
                {
                    invoice.SalesOrder.PaymentStatus = "Partial";
                }
                else
                {
                    invoice.SalesOrder.PaymentStatus = "Pending";
                }

                // The log records the re-summed total and status, which may differ from this
                // single payment amount.
                _logger.LogInformation(
                    "Synced invoice {InvoiceId} Square payment to sales order {SalesOrderId}: AmountPaid = {AmountPaid:C}, Status = {Status}",
                    invoice.Id, invoice.SalesOrder.Id, invoice.SalesOrder.AmountPaid, invoice.SalesOrder.PaymentStatus);
            }

            // Invoice, job and sales order changes are written in this one save, after the charge
            // has already gone through.
            await _context.SaveChangesAsync();

            // Return payment ID to client
            return Json(new { success = true, message = "Payment processed successfully!", redirect = Url.Action("PaymentSuccess", new { paymentId = result.Payment?.Id }) });
        }

        // The service's error text is passed to the client when present; otherwise a generic
        // message is used.
        return Json(new { success = false, message = result.ErrorMessage ?? "Payment failed." });
    }

    // GET: Payments/PaymentSuccess
    public async Task<IActionResult> PaymentSuccess(int? paymentId)
    {
        // Also the redirect target after paying through a hosted link.
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Challenge();
        }

        // paymentId is optional because the link RedirectUrl is built without one; only the
        // in-page card flow supplies it.
        if (paymentId.HasValue)
        {
            // The organization filter means a foreign or unknown id gives a null model rather than
            // an error.
            var payment = await _context.Payments
                .Include(p => p.Invoice)
                .Include(p => p.Job)
                .Include(p => p.Customer)
                .FirstOrDefaultAsync(p => p.Id == paymentId.Value && p.OrganizationId == user.OrganizationId);

            // A null payment still renders the view, which then has no model.
            return View(payment);
        }

        // Used when arriving from a hosted link, with no payment to show.
        return View();
    }

    // GET: Payments/PaymentCancelled
    public IActionResult PaymentCancelled()
    {
        // Target of the CancelUrl given to hosted payment links; it loads no data.
        return View();
    }

    // POST: Payments/CreatePaymentLink
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> CreatePaymentLink(int invoiceId)
    {
        // Only Customer is loaded here because link creation needs just the email and name.
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Challenge();
        }

        // The organization filter keeps links from being made for another organization's invoice.
        var invoice = await _context.Invoices
            .Include(i => i.Customer)
            .FirstOrDefaultAsync(i => i.Id == invoiceId && i.OrganizationId == user.OrganizationId);

        if (invoice == null)
        {
            // JSON failure shape matches ProcessInvoicePayment so one client handler serves both.
            return Json(new { success = false, message = "Invoice not found." });
        }

        // An empty string counts as missing, but a whitespace-only email passes this check.
        if (invoice.Customer == null || string.IsNullOrEmpty(invoice.Customer.Email))
        {
            return Json(new { success = false, message = "Customer email is required to create payment link." });
        }

        // Check if payment link already exists
        if (!string.IsNullOrEmpty(invoice.PaymentLinkUrl) && invoice.PaymentLinkAmount == invoice.BalanceDue)
        {
            // An existing link is returned unchanged while it still charges the current BalanceDue;
            // once the balance has changed, a new link is made below for the balance left.
            return Json(new { success = true, message = "Payment link already exists.", paymentLinkUrl = invoice.PaymentLinkUrl });
        }

        // The link always charges the whole remaining balance; CustomerId falls back to 0 when the
        // invoice has none. Url.Action with Request.Scheme makes absolute URLs, which the hosted
        // page needs to send the payer back here.
        var request = new CreatePaymentLinkRequest
        {
            Amount = invoice.BalanceDue, // Use remaining balance
            Currency = "USD",
            Description = $"Invoice {invoice.InvoiceNumber}",
            InvoiceId = invoice.Id,
            CustomerId = invoice.CustomerId ?? 0,
            CustomerEmail = invoice.Customer.Email,
            CustomerName = invoice.Customer.Name,
            OrganizationId = user.OrganizationId,
            RedirectUrl = Url.Action("PaymentSuccess", "Payments", null, Request.Scheme),
            CancelUrl = Url.Action("PaymentCancelled", "Payments", null, Request.Scheme)
        };

        // No local data changes before this call, so a failure leaves any older link on the
        // invoice.
        var result = await _paymentService.CreatePaymentLinkAsync(request);

        if (result.Success)
        {
            // Store payment link in invoice
            invoice.PaymentLinkId = result.PaymentLinkId;
            invoice.PaymentLinkUrl = result.PaymentLinkUrl;
            invoice.PaymentLinkCreatedAt = DateTime.UtcNow;
            // PaymentLinkAmount records what the stored link charges, which is what the reuse
            // check compares against BalanceDue on the next call.
            invoice.PaymentLinkAmount = request.Amount;

            // Only the four link fields change in this save.
            await _context.SaveChangesAsync();

            // The URL is written to the log as well as being returned.
            _logger.LogInformation($"Payment link created for invoice {invoice.Id}: {result.PaymentLinkUrl}");

            return Json(new
            {
                success = true,
                message = "Payment link created successfully!",
                paymentLinkUrl = result.PaymentLinkUrl,
                paymentLinkId = result.PaymentLinkId
            });
        }

        // Failure keeps any earlier link fields on the invoice untouched.
        return Json(new { success = false, message = result.ErrorMessage ?? "Failed to create payment link." });
    }

    // POST: Payments/EmailInvoiceWithPaymentLink
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> EmailInvoiceWithPaymentLink(int invoiceId)
    {
        // Same scoping as the other actions; LineItems and SalesOrder are loaded for this flow.
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Challenge();
        }

        var invoice = await _context.Invoices
            .Include(i => i.Customer)
            .Include(i => i.LineItems)
            .Include(i => i.SalesOrder)
            .FirstOrDefaultAsync(i => i.Id == invoiceId && i.OrganizationId == user.OrganizationId);

        if (invoice == null)
        {
            return Json(new { success = false, message = "Invoice not found." });
        }

        // Here whitespace-only emails are refused as well, a stricter test than CreatePaymentLink
        // uses.
        if (invoice.Customer == null || string.IsNullOrWhiteSpace(invoice.Customer.Email))
        {
            return Json(new { success = false, message = "Customer must have a valid email address to send payment link. Please update the customer record." });
        }

        // CRITICAL: Prevent payment link emails for fully paid items
        if (invoice.BalanceDue <= 0)
        {
            // A zero or negative balance stops the flow before any link is made or email sent.
            return Json(new { success = false, message = "This invoice has already been paid in full. No payment link is needed." });
        }

        // Check if this invoice is linked to a sales order (billing integrity check)
        if (invoice.SalesOrderId.HasValue && invoice.SalesOrder != null)
        {
            // The sales order's own balance is checked too, so an invoice with money left is still
            // refused when its order is already paid.
            if (invoice.SalesOrder.BalanceDue <= 0)
            {
                return Json(new { success = false, message = $"The sales order ({invoice.SalesOrder.OrderNumber}) linked to this invoice has already been paid in full. No payment link is needed." });
            }

            // Log if sales order has partial payments - customer might be confused
            if (invoice.SalesOrder.AmountPaid > 0)
            {
                // This case is only logged; the email still goes out.
                _logger.LogInformation(
                    "Sending invoice {InvoiceId} payment link, but linked sales order {SalesOrderId} has partial payment of {AmountPaid:C}",
                    invoice.Id, invoice.SalesOrder.Id, invoice.SalesOrder.AmountPaid);
            }
        }

        // Create or reuse payment link (a link made for another balance is made again)
        if (string.IsNullOrEmpty(invoice.PaymentLinkUrl) || invoice.PaymentLinkAmount != invoice.BalanceDue)
        {
            // Built the same way as in CreatePaymentLink: full BalanceDue, absolute return URLs,
            // CustomerId or 0.
            var request = new CreatePaymentLinkRequest
            {
                Amount = invoice.BalanceDue,
                Currency = "USD",
                Description = $"Invoice {invoice.InvoiceNumber}",
                InvoiceId = invoice.Id,
                CustomerId = invoice.CustomerId ?? 0,
                CustomerEmail = invoice.Customer.Email,
                CustomerName = invoice.Customer.Name,
                OrganizationId = user.OrganizationId,
                RedirectUrl = Url.Action("PaymentSuccess", "Payments", null, Request.Scheme),
                CancelUrl = Url.Action("PaymentCancelled", "Payments", null, Request.Scheme)
            };

            // A new link is requested only when none is stored or the stored one charges a
            // different amount than BalanceDue.
            var paymentResult = await _paymentService.CreatePaymentLinkAsync(request);

            if (!paymentResult.Success)
            {
                // Returning here skips both the email and the save, so the invoice is unchanged.
                return Json(new { success = false, message = paymentResult.ErrorMessage ?? "Failed to create payment link." });
            }

            invoice.PaymentLinkId = paymentResult.PaymentLinkId;
            invoice.PaymentLinkUrl = paymentResult.PaymentLinkUrl;
            invoice.PaymentLinkCreatedAt = DateTime.UtcNow;
            // The new link fields are held in memory and saved only with the email fields below;
            // if sending throws, the catch returns without saving and the next call requests
            // another link.
            invoice.PaymentLinkAmount = request.Amount;
        }

        // Send email with payment link
        try
        {
            // The null-forgiving operator relies on the URL being either stored already or just
            // set from a successful result.
            await _emailService.SendInvoicePaymentLinkEmail(
                invoice.Customer.Email,
                invoice.Customer.Name,
                invoice.InvoiceNumber,
                invoice.BalanceDue,
                invoice.PaymentLinkUrl!,
                invoice.DueDate);

            // Record email sent timestamp
            invoice.EmailedAt = DateTime.UtcNow;
            invoice.EmailedTo = invoice.Customer.Email;
            invoice.SentDate = DateTime.UtcNow;
            // Status is set to Sent together with the email time and address.
            invoice.Status = InvoiceStatus.Sent;

            // Link fields and email fields are written in this single save, only after the email
            // call returned.
            await _context.SaveChangesAsync();

            _logger.LogInformation($"Invoice {invoice.Id} emailed to {invoice.Customer.Email}");
            return Json(new { success = true, message = $"Invoice emailed to {invoice.Customer.Email} with payment link!", paymentLinkUrl = invoice.PaymentLinkUrl });
        }
        catch (Exception ex)
        {
            // Any exception from sending or saving ends here, and its message is passed to the
            // client.
            _logger.LogError(ex, $"Failed to email invoice {invoice.Id} to {invoice.Customer.Email}");
            return Json(new { success = false, message = $"Failed to send email: {ex.Message}" });
        }
    }

    // GET: Payments/PaySalesOrder/5
    public async Task<IActionResult> PaySalesOrder(int id)
    {
        // Mirrors PayInvoice for sales orders, including the settings check and decrypted values.
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Challenge();
        }

        // Items are loaded for the payment page; linked invoices are not.
        var salesOrder = await _context.SalesOrders
            .Include(so => so.Customer)
            .Include(so => so.Items)
            .FirstOrDefaultAsync(so => so.Id == id && so.OrganizationId == user.OrganizationId);

        if (salesOrder == null)
        {
            return NotFound();
        }

        // Get Square settings
        var settings = await _context.OrganizationSettings
            .FirstOrDefaultAsync(s => s.OrganizationId == user.OrganizationId);

        // Same configuration test as for invoices, on the encrypted stored values.
        if (settings == null || string.IsNullOrEmpty(settings.SquareApplicationId) || string.IsNullOrEmpty(settings.SquareLocationId))
        {
            TempData["ErrorMessage"] = "Square payment processing is not configured.";
            // Redirects to the sales order details page instead of the invoice page.
            return RedirectToAction("Details", "SalesOrders", new { id });
        }

        // Decrypt credentials for client-side use
        ViewBag.SquareApplicationId = _encryption.Decrypt(settings.SquareApplicationId);
        ViewBag.SquareLocationId = _encryption.Decrypt(settings.SquareLocationId);
        // Lowercased environment name, as in PayInvoice.
        ViewBag.SquareEnvironment = settings.SquareEnvironment.ToString().ToLower();

        // The form posts back to ProcessSalesOrderPayment.
        return View(salesOrder);
    }

    // POST: Payments/ProcessSalesOrderPayment
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ProcessSalesOrderPayment(int salesOrderId, string sourceId, decimal amount)
    {
        // The card flow for sales orders shares the validation pattern of ProcessInvoicePayment.
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Challenge();
        }

        // Only Customer is loaded; the order's invoices are not touched in this flow.
        var salesOrder = await _context.SalesOrders
            .Include(so => so.Customer)
            .FirstOrDefaultAsync(so => so.Id == salesOrderId && so.OrganizationId == user.OrganizationId);

        if (salesOrder == null)
        {
            return Json(new { success = false, message = "Sales order not found." });
        }

        // CustomerId is a plain int on sales orders, so 0 is the only unset value checked.
        if (salesOrder.CustomerId == 0)
        {
            return Json(new { success = false, message = "Sales order must have a valid customer to process payment." });
        }

        // Same range as for invoices: above 0 and at most BalanceDue.
        if (amount <= 0 || amount > salesOrder.BalanceDue)
        {
            return Json(new { success = false, message = "Invalid payment amount." });
        }

        // SalesOrderId is set instead of InvoiceId; the Type rule is the same, so paying the whole
        // BalanceDue counts as FullPayment.
        var request = new ProcessPaymentRequest
        {
            Amount = amount,
            Currency = "USD",
            Type = amount >= salesOrder.BalanceDue ? TransactionType.FullPayment : TransactionType.Deposit,
            SourceNonce = sourceId,
            SalesOrderId = salesOrder.Id,
            CustomerId = salesOrder.CustomerId,
            OrganizationId = user.OrganizationId,
            ProcessedById = user.Id,
            CustomerEmail = salesOrder.Customer?.Email,
            Note = $"Payment for Sales Order {salesOrder.OrderNumber}"
        };

        // Local data is untouched until the result is known.
        var result = await _paymentService.ProcessPaymentAsync(request);

        if (result.Success)
        {
            // Update sales order - ADD to existing payments, not replace
            salesOrder.AmountPaid += amount;

            // AmountPaid is increased directly here rather than re-summed from invoices, and
            // linked invoices are not changed. A positive amount always reaches one of the two
            // branches, so Pending is never set on this path.
            if (salesOrder.AmountPaid >= salesOrder.TotalAmount)
            {
                salesOrder.PaymentStatus = "Paid";
            }
            else if (salesOrder.AmountPaid > 0)
            {
                salesOrder.PaymentStatus = "Partial";
            }

            // The sales order changes are the only local writes on this path.
            await _context.SaveChangesAsync();

            // The redirect URL carries the payment id from the service result, which may be null.
            return Json(new { success = true, message = "Payment processed successfully!", redirect = Url.Action("PaymentSuccess", new { paymentId = result.Payment?.Id }) });
        }

        // Failure returns the service's message, or a generic one.
        return Json(new { success = false, message = result.ErrorMessage ?? "Payment failed." });
    }

    // POST: Payments/EmailSalesOrderWithPaymentLink
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> EmailSalesOrderWithPaymentLink(int salesOrderId)
    {
        // The outer try makes every exception, including ones raised during lookup, come back as
        // JSON rather than an error page.
        try
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Challenge();
            }

            // Invoices are loaded so the linked-invoice check below can look at their balances.
            var salesOrder = await _context.SalesOrders
                .Include(so => so.Customer)
                .Include(so => so.Items)
                .Include(so => so.Invoices)  // Include all linked invoices
                .FirstOrDefaultAsync(so => so.Id == salesOrderId && so.OrganizationId == user.OrganizationId);

            if (salesOrder == null)
            {
                return Json(new { success = false, message = "Sales order not found." });
            }

            // A missing customer is reported separately from a missing email.
            if (salesOrder.Customer == null)
            {
                return Json(new { success = false, message = "Customer not found for this sales order." });
            }

            // Debug logging for email validation
            _logger.LogInformation($"Customer ID: {salesOrder.CustomerId}, Customer Email: '{salesOrder.Customer.Email}', IsNull: {salesOrder.Customer.Email == null}, IsEmpty: {string.IsNullOrEmpty(salesOrder.Customer.Email)}, IsWhitespace: {string.IsNullOrWhiteSpace(salesOrder.Customer.Email)}");

            // Whitespace-only addresses are refused, matching the invoice email flow.
            if (string.IsNullOrWhiteSpace(salesOrder.Customer.Email))
            {
                return Json(new
                {
                    success = false,
                    message = $"Customer '{salesOrder.Customer.Name}' does not have an email address. Please add an email address to the customer record.",
                    debug = new
                    {
                        customerId = salesOrder.CustomerId,
                        customerName = salesOrder.Customer.Name,
                        customerEmail = salesOrder.Customer.Email ?? "(null)",
                        customerEmailLength = salesOrder.Customer.Email?.Length ?? 0,
                        emailIsNull = salesOrder.Customer.Email == null,
                        emailIsEmpty = string.IsNullOrEmpty(salesOrder.Customer.Email),
                        emailIsWhitespace = string.IsNullOrWhiteSpace(salesOrder.Customer.Email),
                        emailCharsAsInts = salesOrder.Customer.Email?.Select(c => (int)c).ToArray() ?? Array.Empty<int>()
                    }
                });
            }

            // CRITICAL: Prevent payment link emails for fully paid items
            if (salesOrder.BalanceDue <= 0)
            {
                // A fully paid order stops here before any link is made.
                return Json(new { success = false, message = "This sales order has already been paid in full. No payment link is needed." });
            }

            // CRITICAL BILLING INTEGRITY CHECK:
            // If sales order has linked invoices, check their payment status instead
            // This prevents bypass of the invoice workflow and ensures accurate payment tracking
            if (salesOrder.Invoices != null && salesOrder.Invoices.Any())
            {
                var totalInvoices = salesOrder.Invoices.Sum(i => i.Total);
                // The payments already made on linked invoices are summed so they can be logged
                // below.
                var totalInvoicePayments = salesOrder.Invoices.Sum(i => i.AmountPaid);
                // All holds only when every linked invoice has BalanceDue of zero or less; with
                // balances 0 and 25.00 the flow goes on, with 0 and 0 it stops.
                var allInvoicesPaid = salesOrder.Invoices.All(i => i.BalanceDue <= 0);

                // When every linked invoice is settled, the order-level link is refused even if
                // the order's own BalanceDue is still positive.
                if (allInvoicesPaid)
                {
                    return Json(new {
                        success = false,
                        message = "All invoices linked to this sales order have been paid in full. Use invoices for payment tracking instead of the sales order directly."
                    });
                }

                // If sales order has partial payment AND linked invoices, there's a potential billing mismatch
                if (totalInvoicePayments > 0)
                {
                    // Payments on linked invoices are only logged and do not block the email.
                    _logger.LogInformation(
                        "Sending sales order {SalesOrderId} payment link, but {InvoiceCount} linked invoice(s) have total payments of {TotalPayment:C}",
                        salesOrder.Id, salesOrder.Invoices.Count, totalInvoicePayments);
                }
            }

            // Create or reuse payment link (a link made for another balance is made again)
            if (string.IsNullOrEmpty(salesOrder.PaymentLinkUrl) || salesOrder.PaymentLinkAmount != salesOrder.BalanceDue)
            {
                // The request carries SalesOrderId rather than InvoiceId, and its description uses
                // OrderNumber.
                var request = new CreatePaymentLinkRequest
                {
                    Amount = salesOrder.BalanceDue,
                    Currency = "USD",
                    Description = $"Sales Order {salesOrder.OrderNumber}",
                    SalesOrderId = salesOrder.Id,
                    CustomerId = salesOrder.CustomerId,
                    CustomerEmail = salesOrder.Customer.Email,
                    CustomerName = salesOrder.Customer.Name,
                    OrganizationId = user.OrganizationId,
                    RedirectUrl = Url.Action("PaymentSuccess", "Payments", null, Request.Scheme),
                    CancelUrl = Url.Action("PaymentCancelled", "Payments", null, Request.Scheme)
                };

                // A new link is made only when none is stored or it charges a different amount
                // than the current BalanceDue.
                var paymentResult = await _paymentService.CreatePaymentLinkAsync(request);

                if (!paymentResult.Success)
                {
                    // Returning here skips email and save, leaving the order unchanged.
                    return Json(new { success = false, message = paymentResult.ErrorMessage ?? "Failed to create payment link." });
                }

                salesOrder.PaymentLinkId = paymentResult.PaymentLinkId;
                salesOrder.PaymentLinkUrl = paymentResult.PaymentLinkUrl;
                salesOrder.PaymentLinkCreatedAt = DateTime.UtcNow;
                // These fields are saved only after the email is sent; a send failure leaves them
                // unsaved.
                salesOrder.PaymentLinkAmount = request.Amount;
            }

            // Send email with payment link
            try
            {
                // Unlike the invoice email, no due date is passed.
                await _emailService.SendSalesOrderPaymentLinkEmail(
                    salesOrder.Customer.Email,
                    salesOrder.Customer.Name,
                    salesOrder.OrderNumber,
                    salesOrder.BalanceDue,
                    salesOrder.PaymentLinkUrl!);

                // Record email sent timestamp
                salesOrder.EmailedAt = DateTime.UtcNow;
                // Only the email time and address are recorded; PaymentStatus is not changed by
                // emailing.
                salesOrder.EmailedTo = salesOrder.Customer.Email;

                // One save writes the link fields and email fields together.
                await _context.SaveChangesAsync();

                _logger.LogInformation($"Sales Order {salesOrder.Id} emailed to {salesOrder.Customer.Email}");
                return Json(new
                {
                    success = true,
                    message = $"Sales order emailed to {salesOrder.Customer.Email} with payment link!",
                    paymentLinkUrl = salesOrder.PaymentLinkUrl,
                    debug = new
                    {
                        customerId = salesOrder.CustomerId,
                        customerName = salesOrder.Customer.Name,
                        customerEmail = salesOrder.Customer.Email,
                        customerEmailLength = salesOrder.Customer.Email?.Length ?? 0,
                        emailIsNull = salesOrder.Customer.Email == null,
                        emailIsEmpty = string.IsNullOrEmpty(salesOrder.Customer.Email),
                        emailIsWhitespace = string.IsNullOrWhiteSpace(salesOrder.Customer.Email),
                        emailCharsAsInts = salesOrder.Customer.Email?.Select(c => (int)c).ToArray() ?? Array.Empty<int>()
                    }
                });
            }
            catch (Exception ex)
            {
                // The inner catch handles send and save failures; the outer catch handles
                // everything else.
                _logger.LogError(ex, $"Failed to email sales order {salesOrder.Id} to {salesOrder.Customer.Email}");
                return Json(new
                {
                    success = false,
                    message = $"Failed to send email: {ex.Message}",
                    errorType = ex.GetType().Name,
                    stackTrace = ex.StackTrace,
                    debug = new
                    {
                        customerId = salesOrder.CustomerId,
                        customerName = salesOrder.Customer.Name,
                        customerEmail = salesOrder.Customer.Email,
                        customerEmailLength = salesOrder.Customer.Email?.Length ?? 0,
                        emailIsNull = salesOrder.Customer.Email == null,
                        emailIsEmpty = string.IsNullOrEmpty(salesOrder.Customer.Email),
                        emailIsWhitespace = string.IsNullOrWhiteSpace(salesOrder.Customer.Email),
                        emailCharsAsInts = salesOrder.Customer.Email?.Select(c => (int)c).ToArray() ?? Array.Empty<int>()
                    }
                });
            }
        }
        catch (Exception ex)
        {
            // Top-level catch to ensure ANY error returns JSON with full stack trace
            _logger.LogError(ex, $"Unexpected error in EmailSalesOrderWithPaymentLink for sales order {salesOrderId}");
            // The same JSON shape with success false is kept for unexpected failures.
            return Json(new
            {
                success = false,
                message = $"Unexpected error: {ex.Message}",
                errorType = ex.GetType().FullName,
                stackTrace = ex.StackTrace,
                innerException = ex.InnerException?.Message,
                innerStackTrace = ex.InnerException?.StackTrace
            });
        }
    }

    // GET: Payments/ViewPaymentHistory?id=5&type=invoice|job|salesorder
    public async Task<IActionResult> ViewPaymentHistory(int id, string type)
    {
        // The history view needs the user only for organization filtering.
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Challenge();
        }

        // Replaced in every valid branch of the switch; an unknown type returns before it is used.
        List<Payment> payments = new List<Payment>();

        // Matching is case-insensitive, so "SalesOrder" and "salesorder" are the same; a null type
        // reaches default and gets BadRequest.
        switch (type?.ToLower())
        {
            case "invoice":
                // The service lookups get only the id; the organization filter after the switch
                // drops payments of other organizations, so a foreign id yields an empty list
                // rather than an error.
                payments = await _paymentService.GetPaymentsByInvoiceAsync(id);
                break;
            case "job":
                payments = await _paymentService.GetPaymentsByJobAsync(id);
                break;
            case "salesorder":
                payments = await _paymentService.GetPaymentsBySalesOrderAsync(id);
                break;
            default:
                // Any type other than invoice, job or salesorder ends here.
                return BadRequest("Invalid type parameter");
        }

        // Filter to ensure user owns these payments
        payments = payments.Where(p => p.OrganizationId == user.OrganizationId).ToList();

        // The type goes to the view as the caller sent it, not lowercased.
        ViewBag.EntityType = type;
        ViewBag.EntityId = id;

        // The model is the filtered list, which may be empty.
        return View(payments);
    }

    // POST: Payments/MarkInvoiceAsPaid
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> MarkInvoiceAsPaid(int invoiceId, decimal amount)
    {
        // Records a payment made outside the processor, then applies the same balance and status
        // updates as a card payment, plus the consolidated-invoice cascade.
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Challenge();
        }

        // The sales order's invoices are loaded so its AmountPaid can be re-summed from all of
        // them.
        var invoice = await _context.Invoices
            .Include(i => i.Customer)
            .Include(i => i.Job)
            .Include(i => i.SalesOrder)
                .ThenInclude(so => so != null ? so.Invoices : null)  // Eagerly load for payment sync
            .FirstOrDefaultAsync(i => i.Id == invoiceId && i.OrganizationId == user.OrganizationId);

        if (invoice == null)
        {
            return Json(new { success = false, message = "Invoice not found." });
        }

        // Same range as the card flow; unlike it, there is no customer check, and CustomerId falls
        // back to 0.
        if (amount <= 0 || amount > invoice.BalanceDue)
        {
            return Json(new { success = false, message = "Invalid payment amount." });
        }

        // Create a manual payment record
        var payment = new Payment
        {
            InvoiceId = invoice.Id,
            CustomerId = invoice.CustomerId ?? 0,
            OrganizationId = user.OrganizationId,
            Amount = amount,
            Currency = "USD",
            Type = amount >= invoice.BalanceDue ? TransactionType.FullPayment : TransactionType.Deposit,
            Status = TransactionStatus.Completed,
            ProcessedById = user.Id,
            Notes = "Manual payment - marked as paid by user"
        };

        // The payment is added as Completed with no processor call, and is inserted by the single
        // save at the end together with every other change.
        _context.Payments.Add(payment);

        // Update invoice
        invoice.AmountPaid += amount;
        // PaidDate tracks the latest payment, as in the card flow.
        invoice.PaidDate = DateTime.UtcNow;

        // Judged against Total; a positive amount always reaches one of the two branches.
        if (invoice.AmountPaid >= invoice.Total)
        {
            invoice.Status = InvoiceStatus.Paid;
        }
        else if (invoice.AmountPaid > 0)
        {
            invoice.Status = InvoiceStatus.PartiallyPaid;
        }

        // Update parent Job's payment status (recalculate from all invoices)
        if (invoice.Job != null)
        {
            // Here the user's email is passed as modifiedBy.
            await UpdateJobPaymentStatusAsync(invoice.Job, user.Email);
        }

        // If this invoice is linked to a sales order, update SalesOrder.AmountPaid
        // CRITICAL: Sync SalesOrder.AmountPaid and PaymentStatus with invoice payment
        if (invoice.SalesOrderId.HasValue && invoice.SalesOrder != null)
        {
            // Recalculate SalesOrder.AmountPaid from all linked invoices
            var salesOrderAmountPaid = invoice.SalesOrder.Invoices.Sum(i => i.AmountPaid);
            // The tracked root invoice already holds the new AmountPaid, so this sum includes the
            // payment just recorded.
            invoice.SalesOrder.AmountPaid = salesOrderAmountPaid;

            // Update PaymentStatus based on balance
            if (invoice.SalesOrder.AmountPaid >= invoice.SalesOrder.TotalAmount)
            {
                // Status strings follow the same three-way rule as in ProcessInvoicePayment.
                invoice.SalesOrder.PaymentStatus = "Paid";
            }
            else if (invoice.SalesOrder.AmountPaid > 0)
            {
                invoice.SalesOrder.PaymentStatus = "Partial";
            }
            else
            {
                invoice.SalesOrder.PaymentStatus = "Pending";
            }

            // The log records the re-summed sales order values.
            _logger.LogInformation(
                "Synced invoice {InvoiceId} payment to sales order {SalesOrderId}: AmountPaid = {AmountPaid:C}, Status = {Status}",
                invoice.Id, invoice.SalesOrder.Id, invoice.SalesOrder.AmountPaid, invoice.SalesOrder.PaymentStatus);
        }

        // CONSOLIDATED INVOICE PAYMENT CASCADE LOGIC
        // If this is a consolidated invoice, handle payment cascade to constituent invoices
        bool isConsolidatedFullyPaid = invoice.IsConsolidatedInvoice && invoice.Status == InvoiceStatus.Paid;

        // The fully-paid flag above is computed after this invoice's Status was updated, so it
        // reflects this payment; with Total 500.00 and 300.00 already paid, paying 200.00
        // cascades, paying 100.00 does not.
        if (invoice.IsConsolidatedInvoice && !string.IsNullOrEmpty(invoice.SourceInvoiceIds))
        {
            _logger.LogInformation(
                "Processing consolidated invoice payment cascade for invoice {InvoiceId}",
                invoice.Id);

            // Parse source invoice IDs from JSON
            var sourceIds = System.Text.Json.JsonSerializer.Deserialize<List<int>>(invoice.SourceInvoiceIds);

            // SourceInvoiceIds holds a JSON array of ints such as [12,15]; the JSON literal null
            // yields null and an empty array yields none, and both skip the cascade, while
            // malformed JSON makes Deserialize throw before anything is saved.
            if (sourceIds != null && sourceIds.Any())
            {
                // Fetch all constituent invoices with related entities
                var sourceInvoices = await _context.Invoices
                    .Include(i => i.Job)
                    .Include(i => i.SalesOrder)
                        .ThenInclude(so => so!.Invoices)
                    .Where(i => sourceIds.Contains(i.Id))
                    .ToListAsync();

                // The count may be lower than the number of ids when some no longer exist.
                _logger.LogInformation(
                    "Loaded {Count} source invoices from consolidated invoice {InvoiceId}",
                    sourceInvoices.Count, invoice.Id);

                // Only full payment of the consolidated invoice changes its constituents; partial
                // payments stay on the consolidated invoice alone.
                if (isConsolidatedFullyPaid)
                {
                    // CRITICAL: Only cascade when consolidated invoice is FULLY paid
                    _logger.LogInformation(
                        "Consolidated invoice {InvoiceId} is FULLY PAID - marking all {Count} constituent invoices as paid",
                        invoice.Id, sourceInvoices.Count);

                    // Every loaded constituent is settled in full, whatever its balance was.
                    foreach (var sourceInvoice in sourceInvoices)
                    {
                        // Mark constituent invoice as fully paid
                        sourceInvoice.PaidDate = DateTime.UtcNow;
                        // AmountPaid is set to Total rather than added to, so a constituent
                        // already partly paid ends at exactly Total.
                        sourceInvoice.AmountPaid = sourceInvoice.Total;
                        // ModifiedBy takes the acting user's email.
                        sourceInvoice.ModifiedBy = user.Email;

                        // CRITICAL: Explicitly mark as modified so EF Core persists the changes
                        _context.Entry(sourceInvoice).State = EntityState.Modified;

                        // Each constituent is logged with its Total.
                        _logger.LogInformation(
                            "Marked constituent invoice {InvoiceId} as paid (Total: {Total})",
                            sourceInvoice.Id, sourceInvoice.Total);

                        // Update parent Job's payment status
                        if (sourceInvoice.Job != null)
                        {
                            // The helper loads the job's invoices into the context, where this
                            // constituent's tracked instance already holds the new AmountPaid, so
                            // the job sees it as paid.
                            await UpdateJobPaymentStatusAsync(sourceInvoice.Job, user.Email);
                            // Explicitly marked Modified so the job's recalculated fields are
                            // written by the final save.
                            _context.Entry(sourceInvoice.Job).State = EntityState.Modified;
                        }

                        // Update SalesOrder payment status
                        if (sourceInvoice.SalesOrder != null)
                        {
                            // The sales order comes from the constituent's navigation, with its
                            // invoices loaded by the query above.
                            var salesOrder = sourceInvoice.SalesOrder;
                            // The order is re-summed from its invoices, so it stays Partial while
                            // other linked invoices still have balances.
                            salesOrder.AmountPaid = salesOrder.Invoices.Sum(i => i.AmountPaid);
                            // Store credit counts toward Paid here, unlike the other sales order
                            // syncs; with TotalAmount 300.00, re-summed AmountPaid 250.00 and
                            // 50.00 store credit, the order is Paid. There is no Pending branch on
                            // this path.
                            salesOrder.PaymentStatus = salesOrder.AmountPaid + salesOrder.Invoices.Sum(i => i.StoreCreditApplied) >= salesOrder.TotalAmount ? "Paid" : "Partial";
                            // Marked Modified so the re-summed amount and status are saved.
                            _context.Entry(salesOrder).State = EntityState.Modified;

                            // One log entry per sales order update, so an order shared by several
                            // constituents is logged more than once.
                            _logger.LogInformation(
                                "Updated SalesOrder {SalesOrderId} to {Status} status",
                                salesOrder.Id, salesOrder.PaymentStatus);
                        }
                    }

                    // Logged once after every constituent has been updated.
                    _logger.LogInformation(
                        "Successfully marked {Count} constituent invoices as fully paid for consolidated invoice {InvoiceId}",
                        sourceInvoices.Count, invoice.Id);
                }
                else
                {
                    // PARTIAL PAYMENT: Do NOT modify constituent invoices
                    // The consolidated invoice tracks partial payments, constituent invoices remain per-job
                    _logger.LogInformation(
                        "Consolidated invoice {InvoiceId} is PARTIALLY PAID - constituent invoices remain unchanged",
                        invoice.Id);
                }
            }
        }

        // One save inserts the payment and writes the invoice, job, sales order and any
        // constituent changes together.
        await _context.SaveChangesAsync();

        // The log names the user by email.
        _logger.LogInformation($"Invoice {invoice.Id} manually marked as paid by user {user.Email}");

        // The message is the same for partial and full amounts.
        return Json(new { success = true, message = "Invoice marked as paid successfully!" });
    }

    // POST: Payments/MarkSalesOrderAsPaid
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> MarkSalesOrderAsPaid(int salesOrderId, decimal amount)
    {
        // Manual payment for a sales order; unlike the invoice version, no linked invoices or jobs
        // are updated.
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Challenge();
        }

        // Only Customer is loaded; invoices of the order are not touched.
        var salesOrder = await _context.SalesOrders
            .Include(so => so.Customer)
            .FirstOrDefaultAsync(so => so.Id == salesOrderId && so.OrganizationId == user.OrganizationId);

        if (salesOrder == null)
        {
            return Json(new { success = false, message = "Sales order not found." });
        }

        // Same range rule: above 0 and at most BalanceDue.
        if (amount <= 0 || amount > salesOrder.BalanceDue)
        {
            return Json(new { success = false, message = "Invalid payment amount." });
        }

        // Create a manual payment record
        var payment = new Payment
        {
            SalesOrderId = salesOrder.Id,
            CustomerId = salesOrder.CustomerId,
            OrganizationId = user.OrganizationId,
            Amount = amount,
            Currency = "USD",
            Type = amount >= salesOrder.BalanceDue ? TransactionType.FullPayment : TransactionType.Deposit,
            Status = TransactionStatus.Completed,
            ProcessedById = user.Id,
            Notes = "Manual payment - marked as paid by user"
        };

        // Added as Completed with SalesOrderId and no InvoiceId; inserted by the save below.
        _context.Payments.Add(payment);

        // Update sales order
        salesOrder.AmountPaid += amount;

        // AmountPaid is increased directly; a positive amount always reaches one of the two
        // branches.
        if (salesOrder.AmountPaid >= salesOrder.TotalAmount)
        {
            salesOrder.PaymentStatus = "Paid";
        }
        else if (salesOrder.AmountPaid > 0)
        {
            salesOrder.PaymentStatus = "Partial";
        }

        // The payment record and order changes are saved together.
        await _context.SaveChangesAsync();

        // The log names the user by email.
        _logger.LogInformation($"Sales Order {salesOrder.Id} manually marked as paid by user {user.Email}");

        // The same message is returned for partial and full amounts.
        return Json(new { success = true, message = "Sales order marked as paid successfully!" });
    }

    // ============================================================================
    // HELPER METHODS
    // ============================================================================

    /// <summary>
    /// Updates the Job's payment status based on all related invoices.
    /// This ensures the Job always reflects the true state of its invoices.
    /// INCLUDES ALL INVOICES (even fully paid ones) to ensure Status=Paid invoices are included in the count.
    /// </summary>
    private async Task UpdateJobPaymentStatusAsync(Job job, string modifiedBy)
    {
        // Load all invoices for this job if not already loaded
        await _context.Entry(job).Collection(j => j.Invoices).LoadAsync();

        // Filter out VOIDED and CREDITED invoices, but INCLUDE PAID, PARTIALLY PAID, and SENT invoices
        var validInvoices = job.Invoices
            .Where(i => i.Status != InvoiceStatus.Cancelled && i.Status != InvoiceStatus.Consolidated)
            .ToList();

        // If all invoices are Credited (data corruption case), use them for payment calculation
        if (!validInvoices.Any())
        {
            // Valid invoices exclude Cancelled and Consolidated ones; only when that leaves none
            // does the job fall back to its Consolidated invoices, so a job whose invoices were
            // all rolled into a consolidated invoice is still judged by them. Collection loading
            // keeps tracked instances as they are in memory, so unsaved AmountPaid changes made by
            // the caller count here.
            var creditedInvoices = job.Invoices.Where(i => i.Status == InvoiceStatus.Consolidated).ToList();
            // With no Consolidated invoices either, the list stays empty and the job becomes
            // Unpaid below.
            if (creditedInvoices.Any())
            {
                // From here the fallback invoices go through the same paid, partial and unpaid
                // tests as any other.
                validInvoices = creditedInvoices;
            }
        }

        // Order matters: every BalanceDue at or below 0.005 makes Paid first, so half a cent left
        // counts as paid; else any AmountPaid or StoreCreditApplied above 0 makes Partial; else
        // Unpaid. With balances 0.004 and 0, the job is Paid; with 0 and 30.00, Partial.
        if (!validInvoices.Any())
        {
            // No valid invoices at all (and no credited fallback)
            job.PaymentStatus = "Unpaid";
        }
        // Calculate if all invoices are fully paid (regardless of status shown)
        // An invoice with BalanceDue ~= 0 is fully paid
        else if (validInvoices.All(i => i.BalanceDue <= 0.005m))
        {
            // Check if ALL invoices are FULLY PAID (BalanceDue ~= 0)
            job.PaymentStatus = "Paid";

            // Update job status to Paid if payment is complete
            if (job.Status == JobStatus.Invoiced || job.Status == JobStatus.Outstanding)
            {
                // Only Invoiced or Outstanding jobs move to Paid. A job in any other status
                // keeps it even when fully paid.
                job.Status = JobStatus.Paid;
            }
        }
        else if (validInvoices.Any(i => i.AmountPaid > 0 || i.StoreCreditApplied > 0))
        {
            // If any invoice has payments (even if not fully paid)
            job.PaymentStatus = "Partial";

            // Revert from Paid if payment is no longer complete
            if (job.Status == JobStatus.Paid)
            {
                // A Paid job whose invoices are no longer fully paid is moved back to
                // Invoiced, whichever of Invoiced or Outstanding it came from.
                job.Status = JobStatus.Invoiced;
            }
        }
        else
        {
            // No payments on any invoices
            job.PaymentStatus = "Unpaid";

            // Revert from Paid if payment is no longer complete
            if (job.Status == JobStatus.Paid)
            {
                // Unpaid jobs that were Paid drop back to Invoiced, the same as in the Partial
                // case.
                job.Status = JobStatus.Invoiced;
            }
        }

        // The helper does not save; changes on the tracked job are written by the caller's
        // SaveChangesAsync.
        job.ModifiedBy = modifiedBy;
    }
}
