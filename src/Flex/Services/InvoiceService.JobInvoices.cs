/*
 * Runs the invoice lifecycle on one EF Core context: default figures for a new job invoice,
 * creating job and standalone invoices, voiding, recording payments and finalizing drafts to Sent.
 * A job invoice is created as a Draft by CreateFromJobAsync. MarkSentAsync then hands it to
 * FinalizeInvoiceCoreAsync, which copies the job's lines onto the invoice and settles it against
 * any down payment or store credit. Voiding, paying and finalizing all end in
 * UpdateJobPaymentStatusAsync, which recomputes the job's PaymentStatus from its invoices and can
 * move the job between Invoiced and Paid. The helpers only stage changes on the shared context,
 * and each public operation saves once at its end, so helper calls have to come before that save.
 * Supplemental invoices bill only the unbilled delta that the invoiced-line service computes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Flex.Data;
using Flex.Extensions;
using Flex.Models;
using Flex.ViewModels;
using Flex.ViewModels.Invoices;

namespace Flex.Services;

/// <summary>
/// Implementation of <see cref="IInvoiceService"/>.
///
/// Every operation takes the acting user's application id
/// (<c>actorUserId</c>) from which we resolve the user profile used for
/// CreatedBy / ModifiedBy stamping and timeline entries. The controller is
/// responsible for passing the right id.
///
/// This service is the home for the invoice state machine logic.
/// </summary>
public class InvoiceService : IInvoiceService
{
    /// <summary>
    /// Shared by every helper below. Helpers stage entities and timeline rows here, and nothing is
    /// persisted until the calling operation runs SaveChangesAsync.
    /// </summary>
    private readonly ApplicationDbContext _context;
    private readonly ILogger<InvoiceService> _logger;
    /// <summary>
    /// Used only after a payment is saved, to recalculate the status of each affected sales order.
    /// </summary>
    private readonly ISalesOrderTransferService _salesOrderTransferService;
    /// <summary>
    /// Used in counter-sales mode to mark a job's items as sold when the job is invoiced.
    /// </summary>
    private readonly IJobTransferService _jobTransferService;
    /// <summary>
    /// Supplies the sets of job lines already billed on earlier invoices, and the unbilled delta a
    /// supplemental invoice bills.
    /// </summary>
    private readonly IInvoicedLineService _invoicedLineService;
    /// <summary>
    /// Supplies the job's resolved prices, which the unbilled delta is computed against.
    /// </summary>
    private readonly IJobPricingService _jobPricingService;
    /// <summary>
    /// Resolves the organization's system status definition when a job's status enum changes, so
    /// the job's definition id stays in step with the enum.
    /// </summary>
    private readonly Flex.Services.IJobStatusService _jobStatusService;
    /// <summary>
    /// Maps item templates to sub-unit information, so sub-unit items are billed in their
    /// sub-unit's unit of measure.
    /// </summary>
    private readonly Flex.Services.ISubUnitStockService _subUnits;
    /// <summary>
    /// Every emit site checks this field, and each one runs only after a successful
    /// SaveChangesAsync.
    /// </summary>
    private readonly IWebhookEmitter? _webhooks;

    public InvoiceService(
        ApplicationDbContext context,
        ILogger<InvoiceService> logger,
        ISalesOrderTransferService salesOrderTransferService,
        IJobTransferService jobTransferService,
        IInvoicedLineService invoicedLineService,
        IJobPricingService jobPricingService,
        Flex.Services.IJobStatusService jobStatusService,
        Flex.Services.ISubUnitStockService subUnits,
        IWebhookEmitter? webhooks = null)
    {
        // IWebhookEmitter is optional: when it is absent no webhooks are emitted.
        _context = context;
        _logger = logger;
        _salesOrderTransferService = salesOrderTransferService;
        _jobTransferService = jobTransferService;
        _invoicedLineService = invoicedLineService;
        _jobPricingService = jobPricingService;
        _jobStatusService = jobStatusService;
        _subUnits = subUnits;
        _webhooks = webhooks;
    }

    /// <summary>
    /// Builds the webhook payload with Status as the enum name. Every caller builds it after the
    /// save has returned, so the payload reflects the saved row, including its Id.
    /// </summary>
    private static InvoiceWebhookData BuildInvoiceWebhookData(Invoice invoice) => new()
    {
        Id = invoice.Id,
        InvoiceNumber = invoice.InvoiceNumber,
        JobId = invoice.JobId,
        CustomerId = invoice.CustomerId,
        Status = invoice.Status.ToString(),
        Total = invoice.Total,
        AmountPaid = invoice.AmountPaid
    };

    // ------------------------------------------------------------------
    // Actor resolution
    //
    // Every public method takes an actorUserId. We resolve the user once
    // per operation via this helper (a single AspNetUsers read by primary
    // key). Throws if the id doesn't resolve, which is a programming error
    // (the caller passed a bad value).
    // ------------------------------------------------------------------
    private async Task<ApplicationUser> RequireUserAsync(string actorUserId)
    {
        // FindAsync returns an already tracked user without going to the database, so repeated
        // calls in one scope stay cheap.
        var user = await _context.Users.FindAsync(actorUserId);
        if (user == null)
        {
            // Callers do not catch this exception. It propagates before anything else is read or
            // staged, so nothing is left half-applied.
            throw new InvalidOperationException(
                $"Actor user '{actorUserId}' was not found.");
        }
        return user;
    }

    // ------------------------------------------------------------------
    // Defaults
    // ------------------------------------------------------------------

    public async Task<GenerateInvoiceDefaults> BuildGenerateDefaultsAsync(
        Job job, DateTime? invoiceDate = null)
    {
        // Reads all of the job's invoices, whatever their status, without tracking. A null
        // sequence number sorts as 1, so the FirstOrDefault picks below take the earliest invoice.
        var jobInvoices = await _context.Invoices
            .AsNoTracking()
            .Where(i => i.JobId == job.Id)
            .OrderBy(i => i.InvoiceSequenceNumber ?? 1)
            .ToListAsync();

        // Here "finalized" means any status other than Draft or Cancelled, so Sent, PartiallyPaid,
        // Paid and Consolidated invoices all count toward PreviouslyInvoicedTotal.
        var finalizedInvoices = jobInvoices
            .Where(i => i.Status != InvoiceStatus.Draft && i.Status != InvoiceStatus.Cancelled)
            .ToList();

        // A job becomes supplemental only once a finalized invoice exists. A job that has only
        // drafts or voided invoices still gets a full first invoice.
        var isSupplemental = finalizedInvoices.Count > 0;
        // The count includes drafts and cancelled invoices. Example: one cancelled and one sent
        // invoice give sequence 3 and the number INV-{JobNumber}-3. With no invoices the sequence
        // is 1 and the number has no suffix.
        var invoiceSequenceNumber = jobInvoices.Count > 0
            ? jobInvoices.Count + 1
            : 1;

        // PreviouslyInvoicedTotal sums pre-tax subtotals only. PendingDraftInvoiceId is the
        // earliest draft, the same kind of invoice that makes CreateFromJobAsync refuse a
        // different number.
        var defaults = new GenerateInvoiceDefaults
        {
            JobId = job.Id,
            CustomerId = job.CustomerId,
            InvoiceNumber = invoiceSequenceNumber == 1
                ? $"INV-{job.JobNumber}"
                : $"INV-{job.JobNumber}-{invoiceSequenceNumber}",
            IsSupplementalInvoice = isSupplemental,
            PreviouslyInvoicedTotal = finalizedInvoices.Sum(i => i.Subtotal),
            InvoiceSequenceNumber = invoiceSequenceNumber,
            StoreCreditAvailable = job.Customer?.StoreCreditBalance ?? 0m,
            PendingDraftInvoiceId = jobInvoices
                .FirstOrDefault(i => i.Status == InvoiceStatus.Draft)?.Id,
            FirstFinalizedInvoiceId = finalizedInvoices.FirstOrDefault()?.Id
        };

        // Backend decides: a supplemental invoice starts from the unbilled
        // delta (estimate minus everything already invoiced), not the full
        // job — the client must not re-derive this.
        decimal subtotal;
        // Left null when materials, labor and custom charges are all taxed. It is filled only when
        // some categories are untaxed.
        decimal? taxableSubtotal;
        var allTaxed = job.TaxMaterials && job.TaxLabor && job.TaxCustomCharges;
        if (!isSupplemental)
        {
            subtotal = job.TotalPrice;
            taxableSubtotal = null;

            // The taxable part is summed category by category and then scaled by
            // JobDiscountFactor, so the discount reduces it in proportion. Example: taxed
            // materials of 200, untaxed labor of 100 and a factor of 0.9 give 180.
            if (!allTaxed)
            {
                decimal taxable = 0m;
                if (job.TaxMaterials) taxable += job.Items?.Sum(m => m.TotalPrice) ?? 0m;
                // Labor uses the actual customer total once hours have been logged, and the
                // estimated customer total before that. CreateFromJobAsync and
                // FinalizeInvoiceCoreAsync use the same rule.
                if (job.TaxLabor) taxable += job.LaborItems?.Sum(l =>
                    l.ActualHours > 0 ? l.ActualCustomerTotal : l.CustomerTotal) ?? 0m;
                if (job.TaxCustomCharges) taxable += job.CustomCharges?.Sum(c => c.EffectivePrice) ?? 0m;
                taxableSubtotal = taxable * job.JobDiscountFactor;
            }
        }
        else
        {
            // Supplemental path. The delta compares what earlier invoices billed with the job's
            // current resolved prices, and includes any tier credit lines.
            var billed = await _invoicedLineService.GetBilledLineSetsAsync(job.Id);
            var delta = await ComputeDeltaWithCreditsAsync(job, billed);
            // Nothing is left to bill when there are no tier credits and either no unbilled lines
            // or a delta subtotal under five cents. A delta of 0.04 counts as nothing, but a
            // single tier credit keeps the invoice worth generating. CreateFromJobAsync applies
            // this same test.
            defaults.NothingLeftToBill =
                delta.TierCredits.Count == 0 &&
                (!delta.HasUnbilledLines || delta.Subtotal < 0.05m);
            subtotal = delta.Subtotal;
            // The delta's taxable subtotal is used as it comes from the service. No discount
            // factor is applied here, unlike the first-invoice path.
            taxableSubtotal = allTaxed ? null : (decimal?)delta.TaxableSubtotal;
        }

        // Read without tracking. The organization settings feed only the terms fallback for jobs
        // without a customer and the payment instructions.
        var org = await _context.OrganizationSettings.AsNoTracking()
            .FirstOrDefaultAsync(s => s.OrganizationId == job.OrganizationId);

        // A job with no customer is treated as not tax exempt, with Due on Receipt terms.
        var isTaxExempt = job.Customer?.IsTaxExempt ?? false;
        var paymentTerms = job.Customer?.PaymentTerms ?? PaymentTerms.DueOnReceipt;
        // The time of day is dropped, so the due date below is a whole number of days after the
        // invoice date.
        var invoiceDateValue = (invoiceDate ?? DateTime.Today).Date;

        defaults.InvoiceDate = invoiceDateValue;
        defaults.DueDate = DueDateFor(invoiceDateValue, paymentTerms);
        defaults.Subtotal = subtotal;
        // An exempt customer zeroes both the rate and the taxable subtotal. Otherwise the job's
        // own rate applies and the taxable subtotal computed above is kept.
        defaults.TaxRate = isTaxExempt ? 0 : job.TaxRate;
        defaults.TaxableSubtotal = isTaxExempt ? 0m : taxableSubtotal;
        // The organization's default terms text is used only when the job has no customer. With a
        // customer, the text comes from the customer's enum through PaymentTermsText, even when
        // that is Due on Receipt.
        defaults.Terms = job.Customer == null ? (org?.DefaultPaymentTerms ?? "Due on Receipt") : PaymentTermsText(paymentTerms);
        defaults.PaymentInstructions = org?.DefaultPaymentInstructions ?? string.Empty;
        return defaults;
    }

    /// <summary>
    /// Only the Net terms move the due date. DueOnReceipt, COD, Prepaid and any unlisted value fall
    /// to the default arm and make the invoice due on its invoice date. Example: Net45 makes it due
    /// 45 days later.
    /// </summary>
    public static DateTime DueDateFor(DateTime invoiceDate, PaymentTerms terms) => terms switch
    {
        PaymentTerms.Net15 => invoiceDate.AddDays(15),
        PaymentTerms.Net30 => invoiceDate.AddDays(30),
        PaymentTerms.Net45 => invoiceDate.AddDays(45),
        PaymentTerms.Net60 => invoiceDate.AddDays(60),
        _ => invoiceDate
    };

    /// <summary>
    /// Returns the display text for the terms. DueOnReceipt and any unlisted value both read "Due
    /// on Receipt".
    /// </summary>
    public static string PaymentTermsText(PaymentTerms terms) => terms switch
    {
        PaymentTerms.Net15 => "Net 15",
        PaymentTerms.Net30 => "Net 30",
        PaymentTerms.Net45 => "Net 45",
        PaymentTerms.Net60 => "Net 60",
        PaymentTerms.COD => "COD",
        PaymentTerms.Prepaid => "Prepaid",
        _ => "Due on Receipt"
    };

    // ------------------------------------------------------------------
    // Job → invoice
    // ------------------------------------------------------------------

    public async Task<CreateFromJobResult> CreateFromJobAsync(
        int jobId,
        int orgId,
        GenerateInvoiceRequest model,
        string actorUserId)
    {
        // The actor is resolved first, so a bad id throws before the job is read or anything is
        // staged.
        var user = await RequireUserAsync(actorUserId);
        var result = new CreateFromJobResult { JobId = jobId };

        // The job is scoped by organization, so a job id from another organization gives
        // JobNotFound instead of being invoiced.
        var job = await _context.Jobs
            .FirstOrDefaultAsync(j => j.Id == jobId && j.OrganizationId == orgId);

        if (job == null)
        {
            result.Outcome = CreateFromJobOutcome.JobNotFound;
            return result;
        }

        // These static checks run before any database reads of invoices. A cancelled job, or a
        // multi-option estimate with no option selected, returns GenerationBlocked with the reason
        // text.
        var blockReason = GetInvoiceGenerationBlockReason(job);
        if (blockReason != null)
        {
            result.Outcome = CreateFromJobOutcome.GenerationBlocked;
            result.Message = blockReason;
            return result;
        }

        // A pending draft under another invoice number blocks generation.
        var existingDraft = await _context.Invoices
            .FirstOrDefaultAsync(i => i.JobId == jobId &&
                                      i.Status == InvoiceStatus.Draft &&
                                      i.InvoiceNumber != model.InvoiceNumber);

        // Only a draft under a different number blocks. A draft with the requested number passes
        // this check and is replaced below. The result carries the blocking draft's id so the
        // caller can route the user to it.
        if (existingDraft != null)
        {
            result.Outcome = CreateFromJobOutcome.PendingDraftExists;
            result.Message = "A draft invoice already exists for this job. Finish or delete it first.";
            result.InvoiceId = existingDraft.Id;
            return result;
        }

        // An invoice with this number already on the job: a draft is
        // replaced, anything else is refused rather than silently replaced.
        var existingInvoiceWithSameNumber = await _context.Invoices
            .FirstOrDefaultAsync(i => i.InvoiceNumber == model.InvoiceNumber && i.JobId == jobId);

        // Any non-draft invoice with this number, including a cancelled one, stops generation.
        // Only a draft is replaced.
        if (existingInvoiceWithSameNumber != null)
        {
            if (existingInvoiceWithSameNumber.Status == InvoiceStatus.Draft)
            {
                // The draft held the job's down payment when the job is stamped as applied and the
                // draft has a payment with the "Down payment" reference that
                // ApplyDownPaymentToInvoice writes. The stamp check runs first and skips the query
                // when no down payment was ever applied.
                var wasFromEstimate =
                    job.DownPaymentAppliedUtc != null &&
                    await _context.InvoicePayments.AnyAsync(p =>
                        p.InvoiceId == existingInvoiceWithSameNumber.Id &&
                        p.ReferenceNumber == "Down payment");

                if (wasFromEstimate)
                {
                    // Clear DownPaymentAppliedUtc so DP can be reapplied to new invoice.
                    job.DownPaymentAppliedUtc = null;
                }

                // This must run before the draft is removed, because it reads the draft's
                // StoreCreditApplied and CustomerId. The audit note records model.ActorDisplayName
                // as the user.
                await ReleaseInvoiceStoreCreditAsync(existingInvoiceWithSameNumber, model.ActorDisplayName,
                    $"Store credit released from regenerated draft invoice {existingInvoiceWithSameNumber.InvoiceNumber}");
                _logger.LogInformation("Deleting existing draft invoice {InvoiceNumber} for job {JobId} before creating new one",
                    model.InvoiceNumber, jobId);

                _context.Invoices.Remove(existingInvoiceWithSameNumber);
                // Saved at once so the count of existing invoices below no longer includes the
                // deleted draft. The same save persists the cleared down-payment stamp and the
                // credit returned to the customer.
                await _context.SaveChangesAsync();
            }
            else
            {
                _logger.LogWarning("Invoice {InvoiceNumber} already exists for job {JobId} with status {Status}",
                    model.InvoiceNumber, jobId, existingInvoiceWithSameNumber.Status);
                // The result carries the existing invoice's id so the caller can link to it
                // instead of creating a duplicate.
                result.Outcome = CreateFromJobOutcome.InvoiceNumberExists;
                result.Message = $"Invoice {model.InvoiceNumber} already exists.";
                result.InvoiceId = existingInvoiceWithSameNumber.Id;
                return result;
            }
        }

        // Calculate invoice sequence number for this job
        var existingInvoiceCount = await _context.Invoices
            .Where(i => i.JobId == jobId)
            .CountAsync();

        // This count is read from the database after any replaced draft was deleted, and it
        // includes cancelled invoices. Example: one sent and one voided invoice make this invoice
        // sequence 3.
        var invoiceSequenceNumber = existingInvoiceCount + 1;
        result.InvoiceSequenceNumber = invoiceSequenceNumber;

        // Same finalized test as BuildGenerateDefaultsAsync. When it is true, the subtotal figures
        // the client sent are replaced by the server-computed delta.
        var hasFinalizedInvoices = await _context.Invoices
            .AnyAsync(i => i.JobId == jobId &&
                          i.Status != InvoiceStatus.Draft &&
                          i.Status != InvoiceStatus.Cancelled);

        if (hasFinalizedInvoices)
        {
            // The job was read without includes, so its items, labor and custom charges are loaded
            // here for the delta computation to see them.
            await _context.Entry(job)
                .Collection(j => j.Items)
                .LoadAsync();
            await _context.Entry(job)
                .Collection(j => j.LaborItems)
                .LoadAsync();
            await _context.Entry(job)
                .Collection(j => j.CustomCharges)
                .LoadAsync();

            var billed = await _invoicedLineService.GetBilledLineSetsAsync(job.Id);
            var deltaNow = await ComputeDeltaWithCreditsAsync(job, billed);

            // A pure margin adjustment (credit-only delta, no new units)
            // always produces an invoice. Only genuinely empty deltas are
            // rejected.
            if (deltaNow.TierCredits.Count == 0 &&
                (!deltaNow.HasUnbilledLines || deltaNow.Subtotal < 0.05m))
            {
                // The error message is fixed text. The InvoiceId and sequence number are not
                // filled on this result, but InvoiceSequenceNumber was set above.
                result.Outcome = CreateFromJobOutcome.NothingToBill;
                result.Message = "Everything on the ticket has been billed — there is no uninvoiced amount remaining.";
                return result;
            }

            // The projection yields false both for a customer who is not exempt and for no
            // matching customer, because FirstOrDefault of a bool defaults to false.
            var customerIsTaxExempt = await _context.Customers
                .AsNoTracking()
                .Where(c => c.Id == job.CustomerId)
                .Select(c => c.IsTaxExempt == true)
                .FirstOrDefaultAsync();

            // This runs on the supplemental path only. A first invoice keeps the subtotal, taxable
            // subtotal and tax rate exactly as the caller sent them.
            model.Subtotal = deltaNow.Subtotal;
            model.TaxableSubtotal = customerIsTaxExempt ? 0m : deltaNow.TaxableSubtotal;
            if (customerIsTaxExempt)
            {
                model.TaxRate = 0m;
            }
        }

        // Every job invoice starts as a Draft. MarkSentAsync later finalizes it and rebuilds its
        // subtotal from line items copied off the job.
        var invoice = new Invoice
        {
            InvoiceNumber = model.InvoiceNumber,
            JobId = jobId,
            CustomerId = model.CustomerId,
            InvoiceDate = model.InvoiceDate,
            DueDate = model.DueDate,
            Status = InvoiceStatus.Draft,
            Subtotal = model.Subtotal,
            TaxRate = model.TaxRate,
            TaxableSubtotal = model.TaxableSubtotal,
            Terms = model.Terms,
            Notes = model.Notes,
            PaymentInstructions = model.PaymentInstructions,
            OrganizationId = orgId,
            CreatedBy = user.Email!,
            CreatedDate = DateTime.UtcNow,
            InvoiceSequenceNumber = invoiceSequenceNumber
        };

        // The down payment becomes a payment row and raises AmountPaid before store credit is
        // sized, so store credit covers only what the down payment leaves unpaid.
        var downPaymentApplied = ApplyDownPaymentToInvoice(job, invoice, user);

        // Apply store credit if requested
        Customer? creditCustomer = null;
        if (model.ApplyStoreCredit && model.StoreCreditToApply > 0)
        {
            // Looked up by id only. The organization check on the next lines decides whether the
            // customer is used.
            creditCustomer = await _context.Customers.FindAsync(model.CustomerId);
            // Only honor the credit when the customer belongs to the org
            // whose job we're invoicing. Cross-org drain is otherwise possible.
            if (creditCustomer != null && creditCustomer.OrganizationId != orgId)
            {
                creditCustomer = null;
            }
            // Store credit is all or nothing on the balance check. A customer with 80 available
            // who asks for 100 gets no credit at all on this invoice.
            if (creditCustomer != null && creditCustomer.StoreCreditBalance >= model.StoreCreditToApply)
            {
                // The credit is capped at Total minus AmountPaid and floored at zero. Example:
                // Total 500 with a 200 down payment and 400 requested applies 300, and only 300
                // leaves the customer's balance.
                var storeCreditAmount = Math.Max(0m, Math.Min(model.StoreCreditToApply, invoice.Total - invoice.AmountPaid));
                invoice.StoreCreditApplied = storeCreditAmount;
                creditCustomer.StoreCreditBalance -= storeCreditAmount;
                creditCustomer.ModifiedDate = DateTime.UtcNow;
                creditCustomer.ModifiedBy = user.Email;
                creditCustomer.IsPendingSync = true;
            }
        }

        // Added after the down payment and credit are set, so the invoice, its payment row and the
        // customer change are inserted in the same save.
        _context.Add(invoice);

        // Outside counter-sales mode a Draft job is published before it is
        // invoiced.
        var counterSalesMode = await IsCounterSalesModeAsync(orgId);
        // Publishing runs before ApplyInvoiceStatusJump, so the jump sees Scheduled or Unscheduled
        // instead of Draft.
        if (!counterSalesMode)
        {
            await PublishDraftJobForInvoiceAsync(job, user);
        }

        // In counter-sales mode the job's items are sold before the status
        // moves.
        await FulfillJobItemsForInvoiceAsync(job, user);

        // Uses the counter-mode flag read above. FulfillJobItemsForInvoiceAsync reads the setting
        // again on its own.
        ApplyInvoiceStatusJump(job, counterSalesMode);

        job.ModifiedBy = user.Email;
        // Flags the job for sync even when no status changed, because ModifiedBy and possibly the
        // down-payment stamp did.
        job.IsPendingSync = true;

        // If down payment was applied, we need to recalculate AmountPaid and PaymentStatus
        // BEFORE saving, so that UpdateJobPaymentStatusAsync sees the correct AmountPaid
        if (downPaymentApplied)
        {
            await UpdateJobPaymentStatusAsync(job, user.Email);
        }

        try
        {
            // A single save persists the invoice, the down-payment row, the customer's credit
            // change, job status and stamps, and the timeline entries staged by the helpers.
            await _context.SaveChangesAsync();

            result.Outcome = CreateFromJobOutcome.Success;
            result.Invoice = invoice;

            // The webhook fires only after the save succeeds. It is awaited inside the try, so its
            // exceptions land in the catch blocks below.
            if (_webhooks != null)
            {
                await _webhooks.EmitAsync(orgId, "invoice.created",
                    BuildInvoiceWebhookData(invoice));
            }
            return result;
        }
        catch (DbUpdateException dbEx)
        {
            // Database errors become SaveFailed with the exception on the result instead of
            // propagating. The inner message is logged because it holds the provider's own error
            // text.
            _logger.LogError(dbEx, "DbUpdateException generating invoice for job {JobId}. InvoiceNumber: {InvoiceNumber}, InvoiceSequence: {Sequence}. Inner exception: {InnerException}",
                jobId, model.InvoiceNumber, invoiceSequenceNumber, dbEx.InnerException?.Message);
            result.Outcome = CreateFromJobOutcome.SaveFailed;
            result.Error = dbEx;
            return result;
        }
        catch (Exception ex)
        {
            // Any other exception is reported the same way, as SaveFailed with the exception on
            // the result.
            _logger.LogError(ex, "Unexpected error generating invoice for job {JobId}", jobId);
            result.Outcome = CreateFromJobOutcome.SaveFailed;
            result.Error = ex;
            return result;
        }
    }

    // ------------------------------------------------------------------
    // Standalone
    // ------------------------------------------------------------------

    public async Task<CreateStandaloneResult> CreateStandaloneAsync(
        CreateStandaloneInvoiceRequest model,
        int orgId,
        string actorUserId)
    {
        // A standalone invoice has no job, so there is no draft stage, down payment or timeline
        // entry.
        var user = await RequireUserAsync(actorUserId);
        var result = new CreateStandaloneResult();

        _logger.LogInformation("Creating standalone invoice with {LineItemCount} line items",
            model.LineItems?.Count ?? 0);

        // Calculate subtotal from line items
        decimal totalLineAmount = 0;
        // Lines with a blank description are skipped both here and when line items are built
        // below, so the subtotal matches the saved lines. Example: 2 × 15.50 plus one blank line
        // gives 31.00. No rounding is applied.
        foreach (var line in model.LineItems ?? new List<StandaloneInvoiceLineRequest>())
        {
            if (!string.IsNullOrWhiteSpace(line.Description))
            {
                totalLineAmount += line.Quantity * line.UnitPrice;
                _logger.LogInformation("Line item: {Description} - Qty: {Qty} - Price: {Price}",
                    line.Description, line.Quantity, line.UnitPrice);
            }
        }

        _logger.LogInformation("Calculated subtotal: {Subtotal}", totalLineAmount);

        // Get payment terms display name from enum
        var paymentTermsText = model.PaymentTerms.GetDisplayName();

        // Resolve customer's tax exempt status
        var customer = model.CustomerId > 0
            ? await _context.Customers.FindAsync(model.CustomerId)
            : null;
        // A customer id of zero or less means no customer. A customer from another organization
        // ends with CustomerNotFound. An id that finds nothing continues, with the rate taken from
        // the request.
        if (customer != null && customer.OrganizationId != orgId)
        {
            result.Outcome = CreateStandaloneOutcome.CustomerNotFound;
            return result;
        }
        // An exempt customer forces a zero rate. TaxableSubtotal is left unset on standalone
        // invoices.
        var taxRate = (customer?.IsTaxExempt == true) ? 0m : model.TaxRate;

        // Standalone invoices are created directly as Sent. Their terms text is the enum's display
        // name, not PaymentTermsText.
        var invoice = new Invoice
        {
            InvoiceNumber = model.InvoiceNumber,
            CustomerId = model.CustomerId,
            CustomerAddressId = model.CustomerAddressId,
            Description = model.Description,
            IsStandalone = true,
            InvoiceDate = model.InvoiceDate,
            DueDate = model.DueDate,
            Status = InvoiceStatus.Sent,
            Subtotal = totalLineAmount,
            TaxRate = taxRate,
            Terms = paymentTermsText,
            Notes = model.Notes,
            PaymentInstructions = model.PaymentInstructions,
            OrganizationId = orgId,
            CreatedBy = user.Email!
        };

        // Add line items
        int sortOrder = 0;
        // SortOrder increments only for lines that are kept, so it runs 0, 1, 2 and so on without
        // gaps.
        foreach (var line in model.LineItems ?? new List<StandaloneInvoiceLineRequest>())
        {
            // Only add line items that have a description
            if (!string.IsNullOrWhiteSpace(line.Description))
            {
                invoice.LineItems.Add(new InvoiceLineItem
                {
                    Description = line.Description,
                    ItemType = line.ItemType,
                    Quantity = line.Quantity,
                    UnitOfMeasure = line.UnitOfMeasure,
                    UnitPrice = line.UnitPrice,
                    SortOrder = sortOrder++
                });
            }
        }

        // Apply store credit if requested
        if (model.ApplyStoreCredit && model.StoreCreditToApply > 0 && model.CustomerId > 0)
        {
            var stdCredCustomer = await _context.Customers.FindAsync(model.CustomerId);
            // Same all-or-nothing balance check as the job path. A balance below the requested
            // amount applies no credit.
            if (stdCredCustomer != null && stdCredCustomer.StoreCreditBalance >= model.StoreCreditToApply)
            {
                // Capped at Total alone, because a new standalone invoice has nothing paid yet.
                var storeCreditAmount = Math.Min(model.StoreCreditToApply, invoice.Total);
                invoice.StoreCreditApplied = storeCreditAmount;
                stdCredCustomer.StoreCreditBalance -= storeCreditAmount;
                stdCredCustomer.ModifiedDate = DateTime.UtcNow;
                stdCredCustomer.ModifiedBy = user.Email;
                stdCredCustomer.IsPendingSync = true;

                // Credit that covers the whole invoice marks it Paid immediately. A balance due of
                // half a cent or less counts as settled, as it does everywhere in this class.
                if (storeCreditAmount > 0 && invoice.BalanceDue <= 0.005m)
                {
                    invoice.Status = InvoiceStatus.Paid;
                    invoice.PaidDate = DateTime.UtcNow;
                }
            }
        }

        // The invoice, its line items and the customer's balance change are saved together.
        _context.Add(invoice);

        try
        {
            await _context.SaveChangesAsync();
            _logger.LogInformation("Invoice created successfully with ID: {InvoiceId}", invoice.Id);

            result.Outcome = CreateStandaloneOutcome.Success;
            result.Invoice = invoice;

            // invoice.created is emitted for standalone invoices too, using the invoice's own
            // organization id.
            if (_webhooks != null)
            {
                await _webhooks.EmitAsync(invoice.OrganizationId,
                    "invoice.created", BuildInvoiceWebhookData(invoice));
            }
            return result;
        }
        catch (Exception ex)
        {
            // Any failure, including a database error, becomes SaveFailed with the exception
            // attached. Nothing is rethrown.
            _logger.LogError(ex, "Error creating standalone invoice. Inner exception: {InnerException}",
                ex.InnerException?.Message);
            result.Outcome = CreateStandaloneOutcome.SaveFailed;
            result.Error = ex;
            return result;
        }
    }

    // ------------------------------------------------------------------
    // Void
    // ------------------------------------------------------------------

    public async Task<InvoiceOperationResult> VoidAsync(
        int invoiceId,
        int orgId,
        string? reason,
        string actorUserId)
    {
        // Voiding applies only to a finalized, unpaid invoice that is not part of a consolidation.
        var user = await RequireUserAsync(actorUserId);

        // Scoped by organization, so another organization's invoice reads as not found.
        var invoice = await _context.Invoices
            .Include(i => i.Job)
            .FirstOrDefaultAsync(i => i.Id == invoiceId && i.OrganizationId == orgId);

        if (invoice == null)
        {
            return InvoiceOperationResult.Fail("Invoice not found.");
        }

        // The guards run in order and the first match decides the message: already voided,
        // consolidated into another invoice, itself consolidated, still a draft, or holding
        // recorded cash.
        if (invoice.Status == InvoiceStatus.Cancelled)
        {
            return InvoiceOperationResult.Fail("This invoice is already voided.");
        }

        if (invoice.Status == InvoiceStatus.Consolidated)
        {
            return InvoiceOperationResult.Fail(
                "This invoice was consolidated — void the consolidated invoice instead.");
        }

        if (invoice.IsConsolidatedInvoice)
        {
            return InvoiceOperationResult.Fail(
                "Consolidated invoices cannot be voided while their source invoices reference them.");
        }

        if (invoice.Status == InvoiceStatus.Draft)
        {
            return InvoiceOperationResult.Fail(
                "Drafts don't need voiding — regenerate or delete the draft instead.");
        }

        // Only cash payments block voiding. Applied store credit does not, because it is handed
        // back below.
        if (invoice.AmountPaid > 0)
        {
            return InvoiceOperationResult.Fail(
                "This invoice has recorded payments. Delete or refund them before voiding.");
        }

        // The credit goes back to the customer's balance with an audit note. The invoice's own
        // figure is then zeroed so a later release finds nothing to return twice.
        await ReleaseInvoiceStoreCreditAsync(invoice, user.Email!,
            $"Store credit released from voided invoice {invoice.InvoiceNumber}");

        invoice.StoreCreditApplied = 0;
        // Cancelled is the voided state. UpdateJobPaymentStatusAsync and the supplemental checks
        // both exclude it.
        invoice.Status = InvoiceStatus.Cancelled;
        invoice.ModifiedDate = DateTime.UtcNow;

        if (invoice.JobId.HasValue)
        {
            // A reason, when given, is trimmed and appended after a dash.
            var updateDesc = string.IsNullOrWhiteSpace(reason)
                ? $"Invoice {invoice.InvoiceNumber} voided"
                : $"Invoice {invoice.InvoiceNumber} voided — {reason.Trim()}";

            AddJobUpdate(
                invoice.JobId.Value,
                JobUpdateType.Payment,
                updateDesc,
                user.Email!,
                $"{user.FirstName} {user.LastName}".Trim());

            // Job info isn't loaded yet because the FirstOrDefaultAsync above
            // didn't Include(Job.Invoices); fetch a fresh tracked copy to recompute.
            var refreshedJob = await _context.Jobs
                .Include(j => j.Invoices)
                .FirstOrDefaultAsync(j => j.Id == invoice.JobId.Value);

            // The refreshed job is the same tracked instance, and the tracked invoice keeps its
            // unsaved Cancelled status during the reload. The rollup therefore excludes it.
            // Example: a job whose only invoice is voided becomes Unpaid.
            if (refreshedJob != null)
            {
                await UpdateJobPaymentStatusAsync(refreshedJob, user.Email!);
            }
        }

        // One save covers the voided invoice, the customer's credit, the timeline entry and the
        // job's recomputed status.
        await _context.SaveChangesAsync();

        _logger.LogInformation(
            "Invoice {InvoiceNumber} (id {InvoiceId}) voided by {User}. Reason: {Reason}",
            invoice.InvoiceNumber, invoice.Id, user.Email, reason ?? "(none)");

        // The success message and the voided invoice are returned for the caller to show.
        return InvoiceOperationResult.Ok(
            $"Invoice {invoice.InvoiceNumber} voided.", invoice);
    }

    // ------------------------------------------------------------------
    // Payment
    // ------------------------------------------------------------------

    public async Task<RecordPaymentResult> RecordPaymentAsync(
        int invoiceId,
        int orgId,
        PaymentRequest model,
        string actorUserId)
    {
        // Resolve actor profile up front.
        var user = await RequireUserAsync(actorUserId);
        // The modal and page entry points share lookup and validation. After that they differ in
        // how credit is capped, how status dates are set and how sales orders are rolled up.
        var result = new RecordPaymentResult();
        // Only the modal entry point skips warning logs and uses the shorter messages below.
        var isModal = model.EntryPoint == PaymentEntryPoint.Modal;

        // The modal query loads each sales order's invoices for an in-memory rollup. The page
        // query loads the sales order's customer for store credit and reloads the sales order
        // later.
        var invoice = isModal
            ? await _context.Invoices
                .Include(i => i.Job)
                    .ThenInclude(j => j!.Customer)
                .Include(i => i.SalesOrder)
                    .ThenInclude(so => so!.Invoices)
                .Include(i => i.Customer)
                .Include(i => i.ConsolidatedIntoInvoice)
                .FirstOrDefaultAsync(i => i.Id == invoiceId && i.OrganizationId == orgId)
            : await _context.Invoices
                .Include(i => i.Job)
                    .ThenInclude(j => j!.Customer)
                .Include(i => i.Customer)
                .Include(i => i.SalesOrder)
                    .ThenInclude(so => so!.Customer)
                .Include(i => i.ConsolidatedIntoInvoice)
                .FirstOrDefaultAsync(i => i.Id == invoiceId && i.OrganizationId == orgId);

        if (invoice == null)
        {
            if (!isModal)
            {
                _logger.LogWarning("Invoice {InvoiceId} not found for payment", invoiceId);
            }
            result.Outcome = RecordPaymentOutcome.InvoiceNotFound;
            result.Message = "Invoice not found.";
            return result;
        }

        result.Invoice = invoice;
        // Captured before anything changes, so invoice.paid fires only on the move into Paid and
        // not for a payment on an invoice that was already Paid.
        var wasAlreadyPaid = invoice.Status == InvoiceStatus.Paid;

        // Payments on a source invoice of a consolidation are refused. They belong on the
        // consolidated invoice.
        if (invoice.Status == InvoiceStatus.Consolidated)
        {
            if (!isModal)
            {
                _logger.LogWarning("Payment attempt on consolidated invoice {InvoiceId}", invoiceId);
            }
            result.Outcome = RecordPaymentOutcome.Consolidated;
            result.Message = isModal
                ? $"This invoice has been consolidated into Invoice #{invoice.ConsolidatedIntoInvoice?.InvoiceNumber}."
                : $"This invoice has been consolidated into Invoice #{invoice.ConsolidatedIntoInvoice?.InvoiceNumber}. Payments should be recorded on the consolidated invoice.";
            return result;
        }

        // Drafts are refused. MarkSentAsync is the route from Draft to a payable status.
        if (invoice.Status == InvoiceStatus.Draft)
        {
            result.Outcome = RecordPaymentOutcome.Draft;
            result.Message = "This invoice is still a draft. Finalize it before recording payments.";
            return result;
        }

        // hasStoreCredit reflects only the request. The credit actually applied may be smaller, or
        // zero, depending on the customer's balance and the entry point.
        var hasPayment = model.PaymentAmount > 0;
        var hasStoreCredit = model.ApplyStoreCredit && model.StoreCreditToApply > 0;

        // Errors accumulate. An empty request gets a form-level error keyed by an empty string,
        // and a cash amount without a method gets a field error.
        if (!hasPayment && !hasStoreCredit)
        {
            result.ValidationErrors.Add(new KeyValuePair<string, string>(
                "",
                isModal
                    ? "Please enter a payment amount or apply store credit."
                    : "Either a payment amount or store credit must be applied."));
        }

        if (hasPayment && string.IsNullOrWhiteSpace(model.PaymentMethod))
        {
            result.ValidationErrors.Add(new KeyValuePair<string, string>(
                nameof(PaymentRequest.PaymentMethod),
                "Payment method is required when entering a payment amount."));
        }

        // Honor a caller-reported validation failure (e.g. modal model state).
        if (result.ValidationErrors.Count > 0 || model.CallerValidationFailed)
        {
            result.Outcome = RecordPaymentOutcome.ValidationFailed;
            // Takes the first error's text. When only CallerValidationFailed triggered this, the
            // list is empty and the default KeyValuePair leaves Message null.
            result.Message = result.ValidationErrors.FirstOrDefault().Value;
            return result;
        }

        // Track sales orders that need status recalculation for non-modal flow.
        var soIdsToRecalculate = new HashSet<int>();
        // The set collects page-flow sales orders to recalculate after the save. The nullable id
        // holds the single modal one.
        int? modalSalesOrderId = null;

        if (isModal)
        {
            // -------- Modal flow --------
            var customer = !invoice.IsStandalone
                ? invoice.Job?.Customer ?? invoice.SalesOrder?.Customer
                : invoice.Customer;

            // This is the credit the modal would actually take: the request capped by the
            // customer's balance and by the balance due. Example: balance due 100 and 30 credit
            // requested with 50 available means cash of 71 is refused and 70 is accepted, thanks
            // to the half-cent allowance.
            var rawCreditToApply = hasStoreCredit && customer != null
                ? Math.Min(Math.Min(model.StoreCreditToApply, customer.StoreCreditBalance), invoice.BalanceDue)
                : 0m;
            if (model.PaymentAmount > invoice.BalanceDue - rawCreditToApply + 0.005m)
            {
                result.Outcome = RecordPaymentOutcome.Overpayment;
                result.Message = $"That would overpay the invoice — the balance due is {invoice.BalanceDue:C}.";
                return result;
            }

            if (hasStoreCredit && customer != null)
            {
                // Same caps as rawCreditToApply. Unlike the page flow, a balance below the request
                // still applies what is available.
                var storeCreditToApply = Math.Min(model.StoreCreditToApply, customer.StoreCreditBalance);
                storeCreditToApply = Math.Min(storeCreditToApply, invoice.BalanceDue);

                if (storeCreditToApply > 0)
                {
                    customer.StoreCreditBalance -= storeCreditToApply;
                    customer.ModifiedBy = user.Email;
                    customer.ModifiedDate = DateTime.UtcNow;
                    customer.IsPendingSync = true;

                    // Credit is added before the cash, so both caps above use the balance due from
                    // before this payment.
                    invoice.StoreCreditApplied += storeCreditToApply;
                }
            }

            if (hasPayment)
            {
                var payment = new InvoicePayment
                {
                    InvoiceId = invoice.Id,
                    Amount = model.PaymentAmount,
                    PaymentDate = model.PaymentDate,
                    PaymentMethod = model.PaymentMethod,
                    ReferenceNumber = model.ReferenceNumber,
                    CreatedBy = user.Email!,
                    CreatedDate = DateTime.UtcNow,
                };

                _context.InvoicePayments.Add(payment);
                invoice.AmountPaid += model.PaymentAmount;
            }

            // Paid at half a cent or less. Otherwise PartiallyPaid when any cash or credit exists.
            // With neither, the status stays as it was.
            if (invoice.BalanceDue <= 0.005m)
            {
                invoice.Status = InvoiceStatus.Paid;
                invoice.PaidDate = DateTime.UtcNow;
            }
            else if (invoice.AmountPaid > 0 || invoice.StoreCreditApplied > 0)
            {
                invoice.Status = InvoiceStatus.PartiallyPaid;
            }

            invoice.ModifiedBy = user.Email;
            invoice.ModifiedDate = DateTime.UtcNow;
            invoice.IsPendingSync = true;

            // ---------------- Status sync ----------------
            var oldJobPaymentStatus = invoice.Job?.PaymentStatus;
            // The old statuses are captured before the rollups, so status-change entries are
            // written only when a status actually changes.
            var oldSoPaymentStatus = invoice.SalesOrder?.PaymentStatus;

            if (invoice.Job != null)
            {
                await UpdateJobPaymentStatusAsync(invoice.Job, user.Email!);
            }

            // Kept outside the tracked graph so the sales-order recalculation can run after the
            // save.
            modalSalesOrderId = invoice.SalesOrderId;

            // The sums run over SalesOrder.Invoices as loaded. This invoice is the same tracked
            // instance in that collection, so its new AmountPaid and credit are included.
            if (invoice.SalesOrderId.HasValue && invoice.SalesOrder != null)
            {
                // Roll the sales order's paid amount and store credit up
                // from all of its invoices.
                var so = invoice.SalesOrder;
                var soPaid = so.Invoices.Sum(i => i.AmountPaid);
                var soCredit = so.Invoices.Sum(i => i.StoreCreditApplied);
                var soSettlement = soPaid + soCredit;
                so.AmountPaid = soPaid;
                so.StoreCreditApplied = soCredit;

                // Example: a total of 300 with 200 paid and 50 credit gives a settlement of 250
                // and Partial. A settlement of zero gives Pending.
                if (soSettlement >= so.TotalAmount)
                {
                    so.PaymentStatus = "Paid";
                }
                else if (soSettlement > 0)
                {
                    so.PaymentStatus = "Partial";
                }
                else
                {
                    so.PaymentStatus = "Pending";
                }
                so.IsPendingSync = true;
            }

            // The display name is trimmed, so a user with no names recorded gets an empty string.
            var userName = $"{user.FirstName} {user.LastName}".Trim();

            if (invoice.JobId.HasValue)
            {
                if (hasPayment)
                {
                    AddJobUpdate(
                        invoice.JobId.Value,
                        JobUpdateType.Payment,
                        $"Payment of {model.PaymentAmount:C} recorded via {model.PaymentMethod} on invoice {invoice.InvoiceNumber}",
                        user.Email!,
                        userName);
                }

                // The entry quotes the requested credit amount from the model.
                if (hasStoreCredit && model.StoreCreditToApply > 0)
                {
                    AddJobUpdate(
                        invoice.JobId.Value,
                        JobUpdateType.Payment,
                        $"Store credit of {model.StoreCreditToApply:C} applied to invoice {invoice.InvoiceNumber}",
                        user.Email!,
                        userName);
                }

                // The status-change entry is written only when the job rollup changed
                // PaymentStatus. "None" stands in for a missing old status.
                if (invoice.Job?.PaymentStatus != oldJobPaymentStatus)
                {
                    AddJobUpdate(
                        invoice.JobId.Value,
                        JobUpdateType.StatusChange,
                        $"Payment status changed from {oldJobPaymentStatus ?? "None"} to {invoice.Job?.PaymentStatus}",
                        user.Email!,
                        userName);
                }
            }

            if (invoice.SalesOrderId.HasValue)
            {
                if (hasPayment)
                {
                    AddSalesOrderUpdate(
                        invoice.SalesOrderId.Value,
                        SalesOrderUpdateType.PaymentUpdate,
                        $"Payment of {model.PaymentAmount:C} recorded via {model.PaymentMethod} on invoice {invoice.InvoiceNumber}",
                        user.Email!,
                        userName);
                }

                if (hasStoreCredit && model.StoreCreditToApply > 0)
                {
                    AddSalesOrderUpdate(
                        invoice.SalesOrderId.Value,
                        SalesOrderUpdateType.PaymentUpdate,
                        $"Store credit of {model.StoreCreditToApply:C} applied to invoice {invoice.InvoiceNumber}",
                        user.Email!,
                        userName);
                }

                // Sales order payment status is a string, so ToString passes old and new values
                // through to the update row unchanged.
                if (invoice.SalesOrder?.PaymentStatus != oldSoPaymentStatus)
                {
                    AddSalesOrderUpdate(
                        invoice.SalesOrderId.Value,
                        SalesOrderUpdateType.PaymentUpdate,
                        $"Payment status changed from {oldSoPaymentStatus} to {invoice.SalesOrder?.PaymentStatus}",
                        user.Email!,
                        userName,
                        oldSoPaymentStatus?.ToString(),
                        invoice.SalesOrder?.PaymentStatus.ToString());
                }
            }
        }
        else
        {
            // -------- Page flow --------
            _logger.LogInformation("Recording payment - Invoice {InvoiceId} current AmountPaid: {CurrentAmount}, Adding: {PaymentAmount}",
                invoice.Id, invoice.AmountPaid, model.PaymentAmount);

            // The balance and the partial flag are fixed before any change, and they only label
            // the notes entry. Example: balance 100 with 60 cash and 40 credit requested counts as
            // a full payment.
            var balanceBeforePayment = invoice.BalanceDue;
            var totalPaymentAmount = model.PaymentAmount + (model.ApplyStoreCredit ? model.StoreCreditToApply : 0);
            var isPartialPayment = totalPaymentAmount < balanceBeforePayment;

            _logger.LogInformation("Payment comparison - Amount: {PaymentAmount}, StoreCreditToApply: {StoreCredit}, Balance Due Before: {BalanceDue}, Is Partial: {IsPartial}",
                model.PaymentAmount, model.ApplyStoreCredit ? model.StoreCreditToApply : 0, balanceBeforePayment, isPartialPayment);

            // The page flow adds the cash first, so the credit cap below uses the balance already
            // reduced by this payment.
            if (model.PaymentAmount > 0)
            {
                invoice.AmountPaid += model.PaymentAmount;
            }

            invoice.ModifiedBy = user.Email;
            invoice.IsPendingSync = true;

            // --- Store credit ---
            if (model.ApplyStoreCredit && model.StoreCreditToApply > 0)
            {
                // Standalone invoices draw credit from their own customer. Others use the job's
                // customer, falling back to the sales order's.
                var customer = invoice.IsStandalone
                    ? invoice.Customer
                    : invoice.Job?.Customer ?? invoice.SalesOrder?.Customer;

                // All or nothing on the customer's balance, then capped at what remains. Example:
                // balance 100 with 80 cash and 50 credit applies 20 and leaves 30 with the
                // customer.
                if (customer != null && customer.StoreCreditBalance >= model.StoreCreditToApply)
                {
                    var creditToApply = Math.Min(model.StoreCreditToApply, invoice.BalanceDue);
                    invoice.StoreCreditApplied += creditToApply;
                    customer.StoreCreditBalance -= creditToApply;
                    customer.ModifiedDate = DateTime.UtcNow;
                    customer.ModifiedBy = user.Email;
                    customer.IsPendingSync = true;
                }
            }

            // --- Payment record ---
            if (model.PaymentAmount > 0)
            {
                // The payment row is created only for cash. Store credit is recorded only through
                // StoreCreditApplied and the customer's balance.
                var invoicePayment = new InvoicePayment
                {
                    InvoiceId = invoice.Id,
                    Amount = model.PaymentAmount,
                    PaymentDate = model.PaymentDate,
                    PaymentMethod = model.PaymentMethod,
                    ReferenceNumber = model.ReferenceNumber,
                    CreatedBy = user.Email!,
                    CreatedDate = DateTime.UtcNow
                };
                _context.InvoicePayments.Add(invoicePayment);
            }

            // --- Status derivation ---
            bool isConsolidatedFullyPaid = false;

            // Same settlement rule as the modal flow, but PaidDate takes the payment date the user
            // entered instead of the current time.
            if (invoice.BalanceDue <= 0.005m)
            {
                invoice.Status = InvoiceStatus.Paid;
                invoice.PaidDate = model.PaymentDate;

                // Remembered so the cascade below knows whether to settle every source invoice or
                // only refresh its rollups.
                if (invoice.IsConsolidatedInvoice)
                {
                    isConsolidatedFullyPaid = true;
                }
            }
            else if (invoice.AmountPaid > 0 || invoice.StoreCreditApplied > 0)
            {
                invoice.Status = InvoiceStatus.PartiallyPaid;
            }

            // --- Job rollup ---
            if (!invoice.IsStandalone && invoice.Job != null)
            {
                // Runs before the cascade. The cascade then recomputes the source invoices' jobs
                // separately.
                await UpdateJobPaymentStatusAsync(invoice.Job, user.Email!);
            }

            // --- Consolidated cascade ---
            _logger.LogInformation(
                "=== PAYMENT CASCADE DEBUG === Invoice {InvoiceId}, IsConsolidated: {IsConsolidated}, SourceInvoiceIds: '{SourceIds}', SourceIds IsNull: {IsNull}, SourceIds IsEmpty: {IsEmpty}",
                invoice.Id, invoice.IsConsolidatedInvoice, invoice.SourceInvoiceIds ?? "NULL",
                invoice.SourceInvoiceIds == null, string.IsNullOrEmpty(invoice.SourceInvoiceIds));

            // SourceInvoiceIds holds a JSON array of invoice ids. The cascade runs only for a
            // consolidated invoice with a non-empty value.
            if (invoice.IsConsolidatedInvoice && !string.IsNullOrEmpty(invoice.SourceInvoiceIds))
            {
                _logger.LogInformation("Processing cascade for consolidated invoice {InvoiceId}", invoice.Id);

                // A malformed value throws JsonException here, before the try block and before any
                // save, so the whole payment is abandoned.
                var sourceIds = System.Text.Json.JsonSerializer
                    .Deserialize<List<int>>(invoice.SourceInvoiceIds);

                _logger.LogInformation("Deserialized {Count} source invoice IDs: {Ids}",
                    sourceIds?.Count ?? 0, sourceIds != null ? string.Join(", ", sourceIds) : "none");

                if (sourceIds != null && sourceIds.Any())
                {
                    // Each source invoice is loaded with its job and with its sales order's
                    // invoices, for the rollups in both branches.
                    var sourceInvoices = await _context.Invoices
                        .Include(i => i.Job)
                        .Include(i => i.SalesOrder)
                            .ThenInclude(so => so!.Invoices)
                        .Where(i => sourceIds.Contains(i.Id))
                        .ToListAsync();

                    _logger.LogInformation("Loaded {Count} source invoices from database", sourceInvoices.Count);

                    if (isConsolidatedFullyPaid)
                    {
                        _logger.LogInformation("Consolidated invoice is FULLY PAID - updating all source invoices");

                        foreach (var sourceInvoice in sourceInvoices)
                        {
                            _logger.LogInformation("Updating source invoice {InvoiceId} (Job: {JobId}, SO: {SOId})",
                                sourceInvoice.Id, sourceInvoice.JobId ?? 0, sourceInvoice.SalesOrderId ?? 0);

                            // A source invoice is settled by setting AmountPaid to its Total and
                            // stamping PaidDate. Its Status stays Consolidated.
                            sourceInvoice.PaidDate = model.PaymentDate;
                            sourceInvoice.AmountPaid = sourceInvoice.Total;
                            sourceInvoice.ModifiedBy = user.Email;
                            sourceInvoice.IsPendingSync = true;
                            // Setting the state to Modified marks every property as changed, so
                            // the whole row is written and not just the changed columns.
                            _context.Entry(sourceInvoice).State = EntityState.Modified;

                            if (sourceInvoice.Job != null)
                            {
                                // This rollup sees the source's new AmountPaid, because it is the
                                // tracked instance in the job's invoice list.
                                await UpdateJobPaymentStatusAsync(sourceInvoice.Job, user.Email);
                                _context.Entry(sourceInvoice.Job).State = EntityState.Modified;
                            }

                            if (sourceInvoice.SalesOrder != null)
                            {
                                _logger.LogInformation("Updating SalesOrder {SOId} from its invoices", sourceInvoice.SalesOrder.Id);
                                var soSource = sourceInvoice.SalesOrder;
                                // Rolled up from the order's invoices, which include this source
                                // with its new AmountPaid. Anything short of TotalAmount is
                                // Partial, never Pending.
                                soSource.AmountPaid = soSource.Invoices.Sum(i => i.AmountPaid);
                                soSource.StoreCreditApplied = soSource.Invoices.Sum(i => i.StoreCreditApplied);
                                soSource.PaymentStatus = soSource.AmountPaid + soSource.StoreCreditApplied >= soSource.TotalAmount ? "Paid" : "Partial";
                                soSource.IsPendingSync = true;
                                soIdsToRecalculate.Add(soSource.Id);
                                _context.Entry(soSource).State = EntityState.Modified;
                            }
                        }

                        _logger.LogInformation("Marked {Count} source invoices as fully paid for consolidated invoice {InvoiceId}",
                            sourceInvoices.Count, invoice.Id);
                    }
                    else
                    {
                        _logger.LogInformation("Consolidated invoice is PARTIALLY PAID - updating Job/SO payment status");

                        // On a partial payment the source amounts are left alone. Jobs are
                        // recomputed, and any sales order not already Paid is flagged Partial.
                        foreach (var sourceInvoice in sourceInvoices)
                        {
                            if (sourceInvoice.Job != null)
                            {
                                await UpdateJobPaymentStatusAsync(sourceInvoice.Job, user.Email);
                                _context.Entry(sourceInvoice.Job).State = EntityState.Modified;
                            }

                            if (sourceInvoice.SalesOrder != null && sourceInvoice.SalesOrder.PaymentStatus != "Paid")
                            {
                                _logger.LogInformation("Updating SalesOrder {SOId} PaymentStatus to Partial", sourceInvoice.SalesOrder.Id);
                                sourceInvoice.SalesOrder.PaymentStatus = "Partial";
                                sourceInvoice.SalesOrder.IsPendingSync = true;
                                soIdsToRecalculate.Add(sourceInvoice.SalesOrder.Id);
                                _context.Entry(sourceInvoice.SalesOrder).State = EntityState.Modified;
                            }
                        }
                    }
                }
                else
                {
                    _logger.LogWarning("No source invoice IDs found for consolidated invoice {InvoiceId}", invoice.Id);
                }
            }
            else
            {
                _logger.LogInformation("Not a consolidated invoice or no source IDs - skipping cascade");
            }

            // --- Sales order rollup (non-consolidated) ---
            if (invoice.SalesOrderId.HasValue && !invoice.IsConsolidatedInvoice)
            {
                // Skipped for consolidated invoices, whose sales orders were handled through their
                // sources above. The query returns the tracked order, so this invoice's in-memory
                // amounts count in the sums.
                var salesOrder = await _context.SalesOrders
                    .Include(so => so.Invoices)
                    .FirstOrDefaultAsync(so => so.Id == invoice.SalesOrderId.Value);

                if (salesOrder != null)
                {
                    // Track the sales order for status recalculation after saving.
                    soIdsToRecalculate.Add(salesOrder.Id);

                    // Same three-way rule as the modal rollup: Paid at or above TotalAmount,
                    // Partial for any settlement, Pending otherwise.
                    var totalSalesOrderPayments = salesOrder.Invoices.Sum(i => i.AmountPaid);
                    var totalSalesOrderStoreCredit = salesOrder.Invoices.Sum(i => i.StoreCreditApplied);
                    var totalSettlement = totalSalesOrderPayments + totalSalesOrderStoreCredit;

                    salesOrder.AmountPaid = totalSalesOrderPayments;
                    salesOrder.StoreCreditApplied = totalSalesOrderStoreCredit;

                    if (totalSettlement >= salesOrder.TotalAmount)
                    {
                        salesOrder.PaymentStatus = "Paid";
                    }
                    else if (totalSettlement > 0)
                    {
                        salesOrder.PaymentStatus = "Partial";
                    }
                    else
                    {
                        salesOrder.PaymentStatus = "Pending";
                    }
                    salesOrder.IsPendingSync = true;

                    _logger.LogInformation("Synced payment to sales order {SalesOrderId}: AmountPaid = {AmountPaid}, Status = {Status}",
                        salesOrder.Id, salesOrder.AmountPaid, salesOrder.PaymentStatus);
                }
            }

            // --- Notes log ---
            string entryType = isPartialPayment ? "Partial payment" : "Payment";
            // Local time supplies only the clock time in the note. The date shown is the payment
            // date.
            var timestamp = DateTime.Now;
            // Example: "Partial payment of $60.00 received on <payment date> at 3:15 PM via Check
            // (Ref: 1042)". Currency and date formats follow the current culture.
            var notesEntry = $"{entryType} of {model.PaymentAmount:C} received on {model.PaymentDate:d} at {timestamp:h:mm tt}";
            if (!string.IsNullOrWhiteSpace(model.PaymentMethod))
            {
                notesEntry += $" via {model.PaymentMethod}";
            }
            if (!string.IsNullOrWhiteSpace(model.ReferenceNumber))
            {
                notesEntry += $" (Ref: {model.ReferenceNumber})";
            }

            // The newest entry goes first, separated from earlier notes by a blank line, so notes
            // read as a newest-first log.
            invoice.Notes = string.IsNullOrWhiteSpace(invoice.Notes)
                ? notesEntry
                : $"{notesEntry}\n\n{invoice.Notes}";

            _context.Entry(invoice).State = EntityState.Modified;

            if (!invoice.IsStandalone && invoice.Job != null)
            {
                _context.Entry(invoice.Job).State = EntityState.Modified;
            }
        }

        // ---------------------------------------------------------------
        // Save + recalculate
        // ---------------------------------------------------------------
        var paymentSaved = false;
        // paymentSaved separates two cases. A failure before the save reports SaveFailed. A
        // failure after it, such as a sales-order recalculation or the webhook, still reports
        // Success because the payment is stored.
        try
        {
            if (isModal)
            {
                await _context.SaveChangesAsync();
                paymentSaved = true;

                if (modalSalesOrderId.HasValue)
                {
                    // Runs only after the payment is saved. A failure here is caught below as a
                    // post-save error.
                    await _salesOrderTransferService.RecalculateSalesOrderStatusAsync(modalSalesOrderId.Value);
                }
            }
            else
            {
                _logger.LogInformation("About to save changes - Invoice {InvoiceId} AmountPaid: {AmountPaid}, Status: {Status}",
                    invoice.Id, invoice.AmountPaid, invoice.Status);

                // The change count is logged, and zero gets a warning, because a page-flow payment
                // should always write at least the invoice row.
                var changeCount = await _context.SaveChangesAsync();
                paymentSaved = true;

                _logger.LogInformation("SaveChangesAsync completed - {ChangeCount} entities modified", changeCount);

                if (changeCount == 0)
                {
                    _logger.LogWarning("No changes were saved for invoice {InvoiceId} payment", invoice.Id);
                }

                // Each sales order collected in the page flow is recalculated once, since the set
                // removes duplicates.
                foreach (var soId in soIdsToRecalculate)
                {
                    await _salesOrderTransferService.RecalculateSalesOrderStatusAsync(soId);
                }
            }

            result.Outcome = RecordPaymentOutcome.Success;
            // Fires only on the transition into Paid, using the status captured before the
            // payment.
            if (_webhooks != null && !wasAlreadyPaid
                && invoice.Status == InvoiceStatus.Paid)
            {
                await _webhooks.EmitAsync(invoice.OrganizationId,
                    "invoice.paid", BuildInvoiceWebhookData(invoice));
            }
            return result;
        }
        catch (Exception ex)
        {
            if (paymentSaved)
            {
                _logger.LogError(ex, "Post-save step failed after recording payment for invoice {InvoiceId}", invoice.Id);
                // The payment is already stored, so the caller sees Success and the error is only
                // logged.
                result.Outcome = RecordPaymentOutcome.Success;
                return result;
            }
            if (isModal)
            {
                _logger.LogError(ex, "Error recording modal payment for invoice {InvoiceId}", invoice.Id);
            }
            else
            {
                _logger.LogError(ex, "Error recording payment for invoice {InvoiceId}", invoice.Id);
            }
            result.Outcome = RecordPaymentOutcome.SaveFailed;
            result.Error = ex;
            return result;
        }
    }

    // ------------------------------------------------------------------
    // Mark sent
    // ------------------------------------------------------------------

    /// <summary>
    /// Marks an invoice as sent. A draft is finalized via
    /// <see cref="FinalizeInvoiceCoreAsync"/>; an invoice that is already
    /// finalized only gets its modification info updated. Returns the saved
    /// invoice or null if not found.
    /// </summary>
    public async Task<Invoice?> MarkSentAsync(int invoiceId, int orgId, string actorUserId)
    {
        // Loads what finalization needs: job lines with item templates for descriptions, the job's
        // customer for credit refunds, and the existing line items to decide whether lines must be
        // built.
        var user = await RequireUserAsync(actorUserId);

        var invoice = await _context.Invoices
            .Include(i => i.Job)
                .ThenInclude(j => j!.Customer)
            .Include(i => i.Job)
                .ThenInclude(j => j!.Items)
                    .ThenInclude(ji => ji.ItemTemplate)
            .Include(i => i.Job)
                .ThenInclude(j => j!.LaborItems)
            .Include(i => i.Job)
                .ThenInclude(j => j!.CustomCharges)
            .Include(i => i.SalesOrder)
                .ThenInclude(so => so!.Customer)
            .Include(i => i.Customer)
            .Include(i => i.Organization)
            .Include(i => i.LineItems)
            .Include(i => i.InvoiceNotes)
            .FirstOrDefaultAsync(i => i.Id == invoiceId && i.OrganizationId == orgId);

        // An id from another organization also returns null.
        if (invoice == null)
            return null;

        // Handle draft → sent transition
        if (invoice.Status == InvoiceStatus.Draft)
        {
            // Drafts go through full finalization. Calling this again on a sent invoice touches
            // only the audit fields, so it does not rebuild lines or add timeline entries again.
            await FinalizeInvoiceCoreAsync(invoice, user);
        }
        else
        {
            // Already finalized, just update modification info
            invoice.ModifiedBy = user.Email;
            invoice.IsPendingSync = true;
        }

        // A single save covers the invoice, its new line items, the job and customer changes, and
        // the timeline rows that finalization staged.
        await _context.SaveChangesAsync();

        return invoice;
    }

    // ------------------------------------------------------------------
    // Unbilled-delta helpers
    // ------------------------------------------------------------------

    /// <summary>
    /// Fetches the job's resolved prices and computes the unbilled delta —
    /// what a supplemental invoice bills, including the tier credit lines.
    /// </summary>
    public async Task<UnbilledDelta> ComputeDeltaWithCreditsAsync(Job job, BilledLineSets billed)
    {
        // Prices are resolved fresh on every call. BuildGenerateDefaultsAsync and
        // CreateFromJobAsync both go through here, while FinalizeInvoiceCoreAsync calls the two
        // services directly.
        var effective = await _jobPricingService.GetResolvedPricesAsync(job.Id);

        return await _invoicedLineService.ComputeUnbilledDeltaAsync(
            job, billed, effective!);
    }

    // ------------------------------------------------------------------
    // Pure state-machine helpers
    // ------------------------------------------------------------------

    public async Task<bool> IsCounterSalesModeAsync(int organizationId)
    {
        // Reads only the flag, without tracking. The anonymous projection lets a missing row come
        // back as null.
        var settings = await _context.OrganizationSettings
            .AsNoTracking()
            .Where(s => s.OrganizationId == organizationId)
            .Select(s => new { s.CounterSalesMode })
            .FirstOrDefaultAsync();

        // An org that has never saved settings has no row. Missing means the
        // platform default (counter mode ON) — so treat null as true.
        return settings?.CounterSalesMode ?? true;
    }

    /// <summary>
    /// Returns the message to show, or null when generation may go ahead. It is static and reads
    /// only the job, so it runs before any database work.
    /// </summary>
    public static string? GetInvoiceGenerationBlockReason(Job job)
    {
        if (job.Status == JobStatus.Cancelled)
            return "Invoices cannot be generated for cancelled jobs.";

        if (job.HasMultipleOptions && !job.SelectedOptionId.HasValue)
            return "An estimate option must be selected before generating an invoice.";

        return null;
    }

    /// <summary>
    /// In counter-sales mode, marks the job's items as sold (direct sale)
    /// and records the count on the job's timeline. No-op otherwise.
    /// </summary>
    public async Task FulfillJobItemsForInvoiceAsync(Job job, ApplicationUser user)
    {
        // Reads the organization setting again, so this can be called on its own. Outside
        // counter-sales mode nothing is sold or recorded.
        if (!await IsCounterSalesModeAsync(job.OrganizationId))
        {
            return;
        }

        // The first tuple element is discarded. Only the sold count is used, and a count of zero
        // writes no timeline entry.
        var (_, soldItems) = await _jobTransferService.CreateDirectSaleAsync(
            job.Id, user.Id,
            $"{user.FirstName} {user.LastName}".Trim());

        if (soldItems > 0)
        {
            AddJobUpdate(
                job.Id,
                JobUpdateType.GeneralNote,
                $"{soldItems} item(s) marked as sold (direct sale) during invoice generation",
                user.Email!,
                $"{user.FirstName} {user.LastName}".Trim());
        }
    }

    /// <summary>
    /// Moves the job to Invoiced on invoicing. In counter-sales mode this
    /// always happens; outside it, a job that is not yet completed keeps
    /// its status. Only moves the status; the caller saves.
    /// </summary>
    public static void ApplyInvoiceStatusJump(Job job, bool counterSalesMode)
    {
        // Outside counter-sales mode, a status that JobLifecycle reports as before Completed is
        // kept. Every other case moves the job to Invoiced.
        if (!counterSalesMode && JobLifecycle.IsBeforeCompleted(job.Status))
        {
            return;
        }

        job.Status = JobStatus.Invoiced;
        // An existing CompletedDate is kept. Only an empty one is stamped with the current UTC
        // time.
        job.CompletedDate ??= DateTime.UtcNow;
    }

    /// <summary>
    /// Publishes a <see cref="JobStatus.Draft"/> job before it is invoiced:
    /// <see cref="JobStatus.Scheduled"/> when it has a scheduled date,
    /// otherwise <see cref="JobStatus.Unscheduled"/>. Sets the legacy enum
    /// and its resolved system status definition and records a timeline
    /// entry; the caller saves. No-op unless Draft.
    /// </summary>
    public async Task PublishDraftJobForInvoiceAsync(Job job, ApplicationUser user)
    {
        if (job.Status != JobStatus.Draft)
        {
            return;
        }

        var publishedStatus = job.ScheduledDate.HasValue
            ? JobStatus.Scheduled
            : JobStatus.Unscheduled;

        // Only a job that already uses a status definition gets a new one. When the organization
        // has no system definition for the target status, the old definition id stays.
        if (job.JobStatusDefinitionId.HasValue)
        {
            var definition = await _jobStatusService
                .GetSystemStatusDefinitionAsync(job.OrganizationId, publishedStatus);
            if (definition != null)
            {
                job.JobStatusDefinitionId = definition.Id;
            }
        }

        job.Status = publishedStatus;
        job.ModifiedBy = user.Email;

        // The old and new statuses are passed so the timeline entry records the transition in its
        // status fields as well as in text.
        AddJobUpdate(
            job.Id,
            JobUpdateType.StatusChange,
            $"Estimate published (invoice generated) — status changed from {JobStatus.Draft.GetDisplayName()} to {publishedStatus.GetDisplayName()}",
            user.Email!,
            $"{user.FirstName} {user.LastName}".Trim(),
            JobStatus.Draft,
            publishedStatus);
    }

    /// <summary>
    /// Releases applied store credit back to the customer's balance when an
    /// invoice is deleted/regenerated/voided. Without this, the credit
    /// remains deducted from the customer's balance even though the invoice
    /// no longer holds the credit.
    /// </summary>
    public async Task ReleaseInvoiceStoreCreditAsync(Invoice invoice, string userEmail, string reason)
    {
        // Nothing happens when the invoice holds no credit or has no customer. An unknown customer
        // id also returns silently.
        if (invoice.StoreCreditApplied <= 0 || !invoice.CustomerId.HasValue)
        {
            return;
        }

        var customer = await _context.Customers.FindAsync(invoice.CustomerId.Value);
        if (customer == null)
        {
            return;
        }

        // The invoice's StoreCreditApplied is not zeroed here. Callers that keep the invoice must
        // do that themselves, as VoidAsync does.
        customer.StoreCreditBalance += invoice.StoreCreditApplied;

        // Audit entry in StoreCreditNotes.
        var entry = $"{DateTime.UtcNow:O}|{invoice.StoreCreditApplied}|{userEmail}|{reason}";
        // Entries are separated by newlines and pipe-delimited: round-trip ISO 8601 UTC time,
        // amount, user, reason.
        customer.StoreCreditNotes = string.IsNullOrEmpty(customer.StoreCreditNotes)
            ? entry
            : customer.StoreCreditNotes + "\n" + entry;

        customer.ModifiedDate = DateTime.UtcNow;

        _logger.LogInformation(
            "Released {Amount} store credit from invoice {InvoiceNumber} back to customer {CustomerId} ({Reason})",
            invoice.StoreCreditApplied, invoice.InvoiceNumber, invoice.CustomerId.Value, reason);
    }

    /// <summary>
    /// Core method to finalize an invoice by converting draft to sent status and updating related job.
    /// The caller saves.
    /// </summary>
    public async Task FinalizeInvoiceCoreAsync(Invoice invoice, ApplicationUser user)
    {
        // Update invoice status
        invoice.Status = InvoiceStatus.Sent;
        // SentDate is stamped even when the settlement step below moves the status on to Paid or
        // PartiallyPaid.
        invoice.SentDate = DateTime.UtcNow;
        invoice.ModifiedBy = user.Email;
        invoice.IsPendingSync = true;

        // Lines are built only for a job invoice that has none yet. Standalone invoices, and job
        // invoices that already have lines, keep their lines and their stored subtotal.
        if (invoice.Job != null && !invoice.LineItems.Any())
        {
            var sortOrder = 0;

            // This invoice itself is excluded, so its own in-memory Sent status never makes it
            // supplemental.
            var isSupplemental = await _context.Invoices
                .AnyAsync(i => i.JobId == invoice.Job.Id &&
                              i.Id != invoice.Id &&
                              i.Status != InvoiceStatus.Draft &&
                              i.Status != InvoiceStatus.Cancelled);

            // A first invoice uses an empty BilledLineSets, so every non-deleted job line is
            // copied.
            var billed = isSupplemental
                ? await _invoicedLineService.GetBilledLineSetsAsync(invoice.Job.Id)
                : new BilledLineSets();

            // A supplemental invoice applies only the job's percentage
            // discount; a first invoice uses the job's discount factor.
            var discountFactor = isSupplemental
                ? (invoice.Job.DiscountPercent is > 0 ? Math.Max(0m, 1m - invoice.Job.DiscountPercent.Value / 100m) : 1m)
                : invoice.Job.JobDiscountFactor;
            // Example: a supplemental invoice with DiscountPercent 10 gets factor 0.9, and a
            // percent above 100 floors at 0. With no percent the factor is 1, and the invoice
            // records no discount percent or note.
            invoice.JobDiscountFactor = discountFactor;
            invoice.JobDiscountPercent = isSupplemental && discountFactor >= 1m
                ? (decimal?)null
                : invoice.Job.DiscountPercent;
            invoice.JobDiscountNote = isSupplemental && discountFactor >= 1m
                ? null
                : invoice.Job.DiscountNote;

            // Configuration summaries of each job line's add-on selections.
            var configSummaries = await GetJobConfigurationSummariesAsync(invoice.Job);

            // Sub-unit items bill in their sub-unit's unit of measure.
            var subUnits = await _subUnits.GetInfoForChildrenAsync(
                invoice.Job.Items?.Where(i => !i.IsDeleted)
                    .Select(i => i.ItemTemplateId) ?? Enumerable.Empty<int>());

            // Deleted items are skipped, and on a supplemental invoice so is anything already
            // billed.
            foreach (var jobItem in invoice.Job.Items ?? Enumerable.Empty<JobItem>())
            {
                if (jobItem.IsDeleted)
                {
                    continue;
                }

                if (isSupplemental && billed.IsBilled(jobItem))
                {
                    continue;
                }

                // The unit price is the line total divided by quantity and rounded, so line
                // discounts are built in. Example: 3 units totalling 100.00 give 33.33, and the
                // line sums to 99.99. A zero quantity gives a zero price instead of dividing by
                // zero.
                var unitPrice = jobItem.Quantity > 0
                    ? RoundMoney(jobItem.TotalPrice / jobItem.Quantity)
                    : 0m;

                // OriginalUnitPrice keeps the undiscounted price only when the line has a
                // discount, so the invoice can show what was taken off.
                invoice.LineItems.Add(new InvoiceLineItem
                {
                    Description = jobItem.ItemTemplate?.Name ?? "Item",
                    ItemType = InvoiceLineItemType.Material,
                    Quantity = jobItem.Quantity,
                    UnitOfMeasure = subUnits.TryGetValue(jobItem.ItemTemplateId, out var su)
                        ? su.UnitName : null,
                    UnitPrice = unitPrice,
                    OriginalUnitPrice = jobItem.DiscountPercent > 0 || jobItem.DiscountAmount > 0
                        ? jobItem.UnitPrice
                        : null,
                    DiscountPercent = jobItem.DiscountPercent,
                    DiscountAmount = jobItem.DiscountAmount,
                    Notes = jobItem.Notes,
                    ConfigurationSummary = configSummaries.GetValueOrDefault(jobItem.Id),
                    SortOrder = sortOrder++,
                    JobItemId = jobItem.Id,
                    JobItemSyncId = jobItem.SyncId
                });
            }

            foreach (var laborItem in invoice.Job.LaborItems ?? Enumerable.Empty<LaborItem>())
            {
                if (laborItem.IsDeleted)
                {
                    continue;
                }

                if (isSupplemental && billed.IsBilled(laborItem))
                {
                    continue;
                }

                // Labor is billed as one unit carrying the whole amount: the actual total once
                // hours are logged, the estimated total before that.
                var laborAmount = RoundMoney(laborItem.ActualHours > 0
                    ? laborItem.ActualCustomerTotal
                    : laborItem.CustomerTotal);

                // The undiscounted labor price is the override when one is set, otherwise hours
                // times the customer rate, using actual hours when logged.
                invoice.LineItems.Add(new InvoiceLineItem
                {
                    Description = laborItem.Description,
                    ItemType = InvoiceLineItemType.Labor,
                    Quantity = 1,
                    UnitPrice = laborAmount,
                    OriginalUnitPrice = laborItem.DiscountPercent > 0 || laborItem.DiscountAmount > 0
                        ? laborItem.CustomerPriceOverride
                            ?? ((laborItem.ActualHours > 0 ? laborItem.ActualHours : laborItem.EstimatedHours)
                                * laborItem.CustomerRate)
                        : null,
                    DiscountPercent = laborItem.DiscountPercent,
                    DiscountAmount = laborItem.DiscountAmount,
                    Notes = laborItem.Notes,
                    SortOrder = sortOrder++,
                    LaborItemSyncId = laborItem.SyncId
                });
            }

            foreach (var customCharge in invoice.Job.CustomCharges ?? Enumerable.Empty<CustomCharge>())
            {
                if (customCharge.IsDeleted)
                {
                    continue;
                }

                if (isSupplemental && billed.IsBilled(customCharge))
                {
                    continue;
                }

                // Custom charges bill as a single unit at their effective price. The charge's
                // description becomes the line note.
                invoice.LineItems.Add(new InvoiceLineItem
                {
                    Description = customCharge.Name,
                    ItemType = InvoiceLineItemType.Other,
                    Quantity = 1,
                    UnitPrice = RoundMoney(customCharge.EffectivePrice),
                    OriginalUnitPrice = customCharge.DiscountPercent > 0 || customCharge.DiscountAmount > 0
                        ? customCharge.Price
                        : null,
                    DiscountPercent = customCharge.DiscountPercent,
                    DiscountAmount = customCharge.DiscountAmount,
                    Notes = customCharge.Description,
                    SortOrder = sortOrder++,
                    CustomChargeSyncId = customCharge.SyncId
                });
            }

            // Per-unit tier credits on a supplemental invoice are added as
            // negative invoice lines.
            if (isSupplemental)
            {
                // Prices are resolved again and the delta recomputed against the same billed set.
                // Only its tier credits are used here.
                var effective = await _jobPricingService.GetResolvedPricesAsync(invoice.Job.Id);
                var creditDelta = await _invoicedLineService.ComputeUnbilledDeltaAsync(
                    invoice.Job, billed, effective!);

                foreach (var tc in creditDelta.TierCredits)
                {
                    // Each credit is a line with a negative price. Example: 10 units at 1.50
                    // credit each subtract 15.00 from the line total.
                    invoice.LineItems.Add(new InvoiceLineItem
                    {
                        Description = $"Tier price adjustment — {tc.ItemName} " +
                                      (tc.IsReversal
                                          ? "(reversal — returned items dropped the combined quantity below the price tier)"
                                          : "(combined quantity reached a lower price tier)"),
                        ItemType = InvoiceLineItemType.Material,
                        Quantity = tc.Quantity,
                        UnitPrice = -tc.PerUnitCredit,
                        SortOrder = sortOrder++,
                        JobItemId = tc.JobItemId,
                        JobItemSyncId = tc.JobItemSyncId
                    });
                }
            }

            // The subtotal is rebuilt from the lines, replacing the draft's figure. The discount
            // is rounded on its own and subtracted, and the result is floored at zero. Example:
            // lines of 1,000.00 and a factor of 0.9 give 900.00.
            var lineItemTotal = RoundMoney(invoice.LineItems.Sum(li => li.Quantity * li.UnitPrice));
            invoice.Subtotal = Math.Max(0m, lineItemTotal - RoundMoney(lineItemTotal * (1m - discountFactor)));
            // Recomputed only when a taxable subtotal exists and tax applies. Null stays null, and
            // an exempt zero stays zero. Example: materials of 500 and labor of 300, with only
            // materials taxed and a factor of 0.9, give 450.
            if (invoice.TaxableSubtotal.HasValue && invoice.TaxRate > 0m)
            {
                invoice.TaxableSubtotal = RoundMoney(Math.Max(0m, invoice.LineItems
                    .Where(li => (li.ItemType == InvoiceLineItemType.Material && invoice.Job.TaxMaterials) ||
                                 (li.ItemType == InvoiceLineItemType.Labor && invoice.Job.TaxLabor) ||
                                 (li.ItemType == InvoiceLineItemType.Other && invoice.Job.TaxCustomCharges))
                    .Sum(li => li.Quantity * li.UnitPrice)) * discountFactor);
            }

            // Store credit above what the invoice can still settle goes
            // back to the customer's balance.
            if (invoice.StoreCreditApplied > 0m && invoice.Job.Customer != null)
            {
                // With the subtotal rebuilt, the credit may now exceed what remains. Example:
                // credit 300 against a Total of 250 with nothing paid returns 50 to the customer
                // and keeps 250.
                var settleable = Math.Max(0m, invoice.Total - invoice.AmountPaid);
                if (invoice.StoreCreditApplied > settleable)
                {
                    invoice.Job.Customer.StoreCreditBalance +=
                        invoice.StoreCreditApplied - settleable;
                    invoice.Job.Customer.IsPendingSync = true;
                    invoice.StoreCreditApplied = settleable;
                }
            }

        }

        // A pre-invoice down payment or store credit can settle part or
        // all of the balance — settle from what's actually applied.
        if (invoice.AmountPaid > 0 || invoice.StoreCreditApplied > 0)
        {
            // This applies to every finalized invoice. Any cash or credit on it replaces Sent with
            // Paid, or with PartiallyPaid when more than half a cent is still due.
            if (invoice.BalanceDue <= 0.005m)
            {
                invoice.Status = InvoiceStatus.Paid;
                invoice.PaidDate = DateTime.UtcNow;
            }
            else
            {
                invoice.Status = InvoiceStatus.PartiallyPaid;
            }
        }

        var userName = $"{user.FirstName} {user.LastName}".Trim();
        // Outside counter-sales mode, a Completed job moves to Invoiced when an invoice is
        // finalized. In counter-sales mode, CreateFromJobAsync already moved it at creation.
        if (invoice.Job != null
            && invoice.Job.Status == JobStatus.Completed
            && !await IsCounterSalesModeAsync(invoice.Job.OrganizationId))
        {
            var completedJob = invoice.Job;
            // As in PublishDraftJobForInvoiceAsync, the definition id changes only when the job
            // already uses one and the organization has a matching system definition.
            if (completedJob.JobStatusDefinitionId.HasValue)
            {
                var definition = await _jobStatusService.GetSystemStatusDefinitionAsync(
                    completedJob.OrganizationId, JobStatus.Invoiced);
                if (definition != null)
                {
                    completedJob.JobStatusDefinitionId = definition.Id;
                }
            }
            completedJob.Status = JobStatus.Invoiced;
            completedJob.CompletedDate ??= DateTime.UtcNow;
            completedJob.ModifiedBy = user.Email;
            AddJobUpdate(
                completedJob.Id,
                JobUpdateType.StatusChange,
                $"Status changed from {JobStatus.Completed.GetDisplayName()} to {JobStatus.Invoiced.GetDisplayName()} (invoice {invoice.InvoiceNumber} finalized)",
                user.Email!,
                userName,
                JobStatus.Completed,
                JobStatus.Invoiced);
        }

        // Single source of truth for PaymentStatus — derives from
        // Job.Invoices including any pre-set AmountPaid (down payment,
        // modal payment, etc.).
        if (invoice.Job != null)
        {
            // Runs after the status move, so a fully settled invoice can carry the job straight on
            // from Invoiced to Paid.
            await UpdateJobPaymentStatusAsync(invoice.Job, user.Email!);
        }

        // The finalized entry is written for every job invoice, separately from any status-change
        // entry above.
        if (invoice.JobId.HasValue)
        {
            AddJobUpdate(
                invoice.JobId.Value,
                JobUpdateType.Payment,
                $"Invoice {invoice.InvoiceNumber} finalized",
                user.Email!,
                userName);
        }

        if (invoice.SalesOrderId.HasValue)
        {
            AddSalesOrderUpdate(
                invoice.SalesOrderId.Value,
                SalesOrderUpdateType.GeneralNote,
                $"Invoice {invoice.InvoiceNumber} finalized",
                user.Email!,
                userName);
        }
    }

    /// <summary>
    /// Updates the payment status of a job based on its linked invoices.
    /// </summary>
    public async Task UpdateJobPaymentStatusAsync(Job job, string modifiedBy)
    {
        // LoadAsync queries the job's invoices, but rows that are already tracked keep their
        // in-memory values. The rollup therefore sees unsaved changes made earlier in the same
        // operation.
        await _context.Entry(job)
            .Collection(j => j.Invoices)
            .LoadAsync();

        // Cancelled invoices are never counted. Consolidated sources are counted only through the
        // fallback below.
        var activeInvoices = job.Invoices
            .Where(i => i.Status != InvoiceStatus.Cancelled &&
                        i.Status != InvoiceStatus.Consolidated)
            .ToList();

        // Job-level views must NOT fall back to cancelled invoices — that
        // would falsely flag a job whose only invoice was voided as "Partial".
        if (!activeInvoices.Any())
        {
            // Falls back to consolidated sources only when they are all the job has. A job billed
            // purely through a consolidated invoice then reports from those sources, whose
            // AmountPaid the payment cascade sets to Total once the consolidated invoice is fully
            // paid.
            var consolidatedInvoices = job.Invoices
                .Where(i => i.Status == InvoiceStatus.Consolidated)
                .ToList();

            if (consolidatedInvoices.Any())
            {
                activeInvoices = consolidatedInvoices;
            }
        }

        if (!activeInvoices.Any())
        {
            // A job with no invoices left, for example after its only invoice is voided, is
            // Unpaid. Its job status is left untouched.
            job.PaymentStatus = "Unpaid";
        }
        else if (activeInvoices.All(i => i.BalanceDue <= 0.005m))
        {
            // Every active invoice is within half a cent of settled. Only Invoiced and Outstanding
            // jobs move to Paid, and other statuses such as Completed are left as they are.
            job.PaymentStatus = "Paid";

            if (job.Status == JobStatus.Invoiced || job.Status == JobStatus.Outstanding)
            {
                job.Status = JobStatus.Paid;
            }
        }
        else if (activeInvoices.Any(i => i.AmountPaid > 0 || i.StoreCreditApplied > 0))
        {
            // Some money is on at least one active invoice but not everything is settled. A job
            // already marked Paid drops back to Invoiced.
            job.PaymentStatus = "Partial";

            if (job.Status == JobStatus.Paid)
            {
                job.Status = JobStatus.Invoiced;
            }
        }
        else
        {
            // No cash or credit on any active invoice. As with Partial, a Paid job drops back to
            // Invoiced.
            job.PaymentStatus = "Unpaid";

            if (job.Status == JobStatus.Paid)
            {
                job.Status = JobStatus.Invoiced;
            }
        }

        job.ModifiedBy = modifiedBy;
        // The job is flagged for sync on every call, even when neither status changed.
        job.IsPendingSync = true;
    }

    /// <summary>
    /// Rounds to two decimals with halves away from zero. Example: 2.345 becomes 2.35 and -2.345
    /// becomes -2.35, whereas the default to-even rounding would give 2.34.
    /// </summary>
    public static decimal RoundMoney(decimal value) =>
        Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The configuration summaries of a job's selections, keyed by the
    /// priced job-line id. Computed from the selection rows, so it stamps
    /// onto every invoice line — first and supplemental.
    /// </summary>
    public async Task<Dictionary<int, string>> GetJobConfigurationSummariesAsync(Job? job)
    {
        // Only saved, non-deleted lines with a positive id are kept. A null job or no such lines
        // returns an empty map without a query.
        var lineIds = (job?.Items ?? new List<JobItem>())
            .Where(i => !i.IsDeleted && i.Id > 0)
            .Select(i => i.Id)
            .ToList();
        if (lineIds.Count == 0)
        {
            return new Dictionary<int, string>();
        }

        // Ordered by id, so each line's selections reach the formatter in id order.
        var selections = await _context.JobItemModifierSelections
            .Where(s => lineIds.Contains(s.JobItemId))
            .OrderBy(s => s.Id)
            .ToListAsync();

        // Lines with no selections have no key, so GetValueOrDefault gives their invoice lines a
        // null ConfigurationSummary.
        return selections
            .GroupBy(s => s.JobItemId)
            .ToDictionary(g => g.Key, g => AddOnBreakdownFormatter.Format(g));
    }

    /// <summary>
    /// Applies down payment from job to invoice by creating an InvoicePayment.
    /// </summary>
    /// <returns>True if down payment was applied, false otherwise.</returns>
    public static bool ApplyDownPaymentToInvoice(Job job, Invoice invoice, ApplicationUser user)
    {
        // Only a positive down payment that hasn't been applied yet
        if (job.DownPaymentAmount == null ||
            job.DownPaymentAmount <= 0 ||
            job.DownPaymentAppliedUtc != null)
        {
            // Returns false for a null, zero or negative amount and for one already stamped as
            // applied. Each down payment therefore lands on a single invoice until
            // CreateFromJobAsync clears the stamp while replacing a draft.
            return false;
        }

        // Prepare notes with original down payment note plus application note
        var paymentNote = string.IsNullOrWhiteSpace(job.DownPaymentNote)
            ? "Down payment received prior to invoicing"
            : $"Down payment — {job.DownPaymentNote}";

        // Truncate to 500 chars to fit InvoicePayment.Notes limit
        if (paymentNote.Length > 500)
            paymentNote = paymentNote.Substring(0, 500);

        // Initialize Payments collection if needed
        invoice.Payments ??= new List<InvoicePayment>();

        // Add payment record
        invoice.Payments.Add(new InvoicePayment
        {
            Amount = job.DownPaymentAmount.Value,
            PaymentDate = job.DownPaymentDate ?? DateTime.Today,
            PaymentMethod = job.DownPaymentMethod,
            ReferenceNumber = "Down payment",
            Notes = paymentNote,
            CreatedBy = user.Email,
            CreatedDate = DateTime.UtcNow
        });

        // Update AmountPaid
        invoice.AmountPaid += job.DownPaymentAmount.Value;

        // Mark down payment as applied
        job.DownPaymentAppliedUtc = DateTime.UtcNow;

        // The stamp set just above turns any second call into a no-op. The "Down payment"
        // reference is the marker CreateFromJobAsync looks for.
        return true;
    }

    // ------------------------------------------------------------------
    // Audit helpers
    // ------------------------------------------------------------------

    public void AddJobUpdate(
        int jobId,
        JobUpdateType type,
        string description,
        string userEmail,
        string userName,
        JobStatus? oldStatus = null,
        JobStatus? newStatus = null)
    {
        // Only stages the entry, which is saved with the calling operation's SaveChangesAsync. Old
        // and new status stay null for entries that are not status changes.
        var update = new JobUpdate
        {
            JobId = jobId,
            UpdateType = type,
            Description = description,
            CreatedDate = DateTime.UtcNow,
            CreatedBy = userEmail,
            CreatedByName = userName,
            OldStatus = oldStatus,
            NewStatus = newStatus
        };

        _context.JobUpdates.Add(update);
    }

    /// <summary>
    /// Sales order counterpart of AddJobUpdate. Its statuses are strings, matching
    /// SalesOrder.PaymentStatus, and it is staged the same way.
    /// </summary>
    public void AddSalesOrderUpdate(
        int salesOrderId,
        SalesOrderUpdateType type,
        string description,
        string userEmail,
        string userName,
        string? oldStatus = null,
        string? newStatus = null)
    {
        var update = new SalesOrderUpdate
        {
            SalesOrderId = salesOrderId,
            UpdateType = type,
            Description = description,
            CreatedDate = DateTime.UtcNow,
            CreatedBy = userEmail,
            CreatedByName = userName,
            OldStatus = oldStatus,
            NewStatus = newStatus
        };

        _context.SalesOrderUpdates.Add(update);
    }
}
