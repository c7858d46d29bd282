/*
 * Creates, edits, finalizes, voids and deletes invoices and records payments on them, keeping
 * jobs, sales orders, customer store credit and consolidated invoices in step through one shared
 * ApplicationDbContext. A job invoice starts as a draft from CreateFromJobAsync. It gets its line
 * items from the job's unbilled delta in FinalizeInvoiceCoreAsync, reached through MarkSentAsync,
 * and moves to Paid or PartiallyPaid as RecordPaymentAsync applies cash and store credit;
 * standalone invoices are created already sent with their own lines. The paths that touch balances
 * first take a database lock from BalanceLock and commit it only after a successful save, so an
 * early return disposes it uncommitted. Job payment status is set only by ApplyJobPaymentStatus,
 * which re-derives it from the job's invoices, and webhook events go out only after a successful
 * save.
 */
using System.Data.Common;
using System.Text.Json;
using Flex.Data;
using Flex.Extensions;
using Flex.Models;
using Flex.ViewModels.Invoices;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// Holds no state of its own beyond the injected services. Every operation works through the one
/// _context, so entities loaded by one helper (a job, its invoices, a customer) are the same
/// tracked instances another helper changes. All of them are persisted by the caller's single
/// SaveChangesAsync.
/// </summary>
public class InvoiceService : IInvoiceService
{
	private readonly ApplicationDbContext _context;
	private readonly ILogger<InvoiceService> _logger;
	private readonly ISalesOrderTransferService _salesOrderTransferService;
	private readonly IJobTransferService _jobTransferService;
	private readonly IInvoicedLineService _invoicedLineService;
	private readonly IJobPricingService _jobPricingService;
	private readonly IJobStatusService _jobStatusService;
	/// <summary>
	/// Supplies unit names per item template for the material lines built at finalization.
	/// </summary>
	private readonly ISubUnitStockService _subUnits;
	/// <summary>Optional: emits invoice.created / invoice.paid / invoice.deleted to
	/// the org's registered webhooks. Null-safe.</summary>
	private readonly IWebhookEmitter? _webhooks;

	/// <summary>
	/// Marker written into ReferenceNumber of the synthetic payment that ApplyDownPaymentToInvoice
	/// seeds. CreateFromJobAsync and DeleteDraftAsync look for this exact value to tell the down
	/// payment apart from real payments and to hand it back to the job.
	/// </summary>
	private const string DownPaymentReference = "Down payment";

	/// <summary>
	/// Upper bound on the trimmed processor name accepted by ValidateProcessorFields; a longer name
	/// adds a validation error rather than being cut.
	/// </summary>
	private const int ProcessorNameMaxLength = 50;

	/// <summary>
	/// Upper bound on the processor transaction id, checked in ValidateProcessorFields after
	/// RecordPaymentAsync has trimmed it.
	/// </summary>
	private const int ProcessorTransactionIdMaxLength = 100;

	/// <summary>
	/// The webhook emitter defaults to null so the service can be built without one, and each emit
	/// site checks for null before calling it.
	/// </summary>
	public InvoiceService(
		ApplicationDbContext context,
		ILogger<InvoiceService> logger,
		ISalesOrderTransferService salesOrderTransferService,
		IJobTransferService jobTransferService,
		IInvoicedLineService invoicedLineService,
		IJobPricingService jobPricingService,
		IJobStatusService jobStatusService,
		ISubUnitStockService subUnits,
		IWebhookEmitter? webhooks = null)
	{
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
	/// Snapshot sent with invoice webhooks, with Status sent as the enum member name.
	/// DeleteDraftAsync builds it before removing the invoice, so the deleted event carries the
	/// invoice as it stood.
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

	/// <summary>
	/// Every public write operation starts here, so a missing actor throws
	/// InvalidOperationException before any lookup or change. The returned user supplies the email
	/// stamped into CreatedBy and ModifiedBy and the name written to history entries.
	/// </summary>
	private async Task<ApplicationUser> RequireUserAsync(string actorUserId)
	{
		var user = await _context.Users.FindAsync(actorUserId);
		if (user == null)
		{
			throw new InvalidOperationException($"Actor user '{actorUserId}' was not found.");
		}

		return user;
	}

	/// <summary>
	/// Builds the form defaults for generating a job invoice and writes nothing: it reads the job's
	/// invoices untracked, picks the next number and sequence, and chooses between the full job
	/// total and the unbilled delta. The customer and line collections are read from the passed
	/// job, and null ones count as zero or fall back to defaults.
	/// </summary>
	public async Task<GenerateInvoiceDefaults> BuildGenerateDefaultsAsync(Job job, DateTime? invoiceDate = null)
	{
		// Every invoice on the job (drafts included) counts toward the series number; only
		// finalized ones make the next invoice a supplemental.
		var existingInvoices = await _context.Invoices
			.AsNoTracking()
			.Where(i => i.JobId == job.Id)
			.OrderBy(i => i.InvoiceSequenceNumber ?? 1)
			.ToListAsync();

		// Drafts and voided (Cancelled) invoices are left out. PreviouslyInvoicedTotal therefore
		// sums only subtotals that were actually sent out, and FirstFinalizedInvoiceId is the
		// lowest-sequence finalized invoice because of the ordering above.
		var finalizedInvoices = existingInvoices
			.Where(i => i.Status != InvoiceStatus.Draft && i.Status != InvoiceStatus.Cancelled)
			.ToList();
		var hasPriorInvoice = finalizedInvoices.Count > 0;

		// Example: for job number 1042 with two existing invoices of any status, nextSequence is 3
		// and the number is INV-1042-3; with none it is 1 and the number is plain INV-1042.
		// CreateFromJobAsync uses the same count-plus-one rule when it stamps
		// InvoiceSequenceNumber.
		var nextSequence = existingInvoices.Count > 0 ? existingInvoices.Count + 1 : 1;
		var nextInvoiceNumber = nextSequence == 1
			? $"INV-{job.JobNumber}"
			: $"INV-{job.JobNumber}-{nextSequence}";

		var defaults = new GenerateInvoiceDefaults
		{
			JobId = job.Id,
			CustomerId = job.CustomerId,
			InvoiceNumber = nextInvoiceNumber,
			IsSupplementalInvoice = hasPriorInvoice,
			PreviouslyInvoicedTotal = finalizedInvoices.Sum(i => i.Subtotal),
			InvoiceSequenceNumber = nextSequence,
			StoreCreditAvailable = job.Customer?.StoreCreditBalance ?? 0,
			PendingDraftInvoiceId = existingInvoices.FirstOrDefault(i => i.Status == InvoiceStatus.Draft)?.Id,
			FirstFinalizedInvoiceId = finalizedInvoices.FirstOrDefault()?.Id
		};

		var nothingTaxable = job.TaxMaterials && job.TaxLabor && job.TaxCustomCharges;
		decimal? supplementalTaxable = null;
		// The full job price is the default; the supplemental branch below replaces it with the
		// unbilled delta.
		defaults.Subtotal = job.TotalPrice;

		if (hasPriorInvoice)
		{
			// The billed line sets describe what earlier invoices already covered, and
			// ComputeDeltaWithCreditsAsync compares them with the job's current resolved prices.
			var billed = await _invoicedLineService.GetBilledLineSetsAsync(job.Id);
			var delta = await ComputeDeltaWithCreditsAsync(job, billed);
			// Nothing is left to bill when there are no tier credits and either no unbilled lines
			// or a delta under five cents. CreateFromJobAsync applies the same test to refuse
			// generation with NothingToBill, so the form and the server agree.
			defaults.NothingLeftToBill = delta.TierCredits.Count == 0
				&& (!delta.HasUnbilledLines || delta.Subtotal < 0.05m);

			// A supplemental starts from the unbilled delta rather than the job total.
			defaults.Subtotal = delta.Subtotal;
			if (!nothingTaxable)
			{
				supplementalTaxable = delta.TaxableSubtotal;
			}
		}
		else if (!nothingTaxable)
		{
			// First-invoice taxable base: each category the job taxes adds its current total, and
			// labor uses the actual customer total once hours are logged, the estimate otherwise.
			// Example: taxable materials of 200.00, untaxed labor and a discount factor of 0.9
			// give 180.00.
			var taxableBase = 0m;
			if (job.TaxMaterials)
			{
				taxableBase += job.Items?.Sum(m => m.TotalPrice) ?? 0m;
			}
			if (job.TaxLabor)
			{
				taxableBase += job.LaborItems?.Sum(l => l.ActualHours > 0 ? l.ActualCustomerTotal : l.CustomerTotal) ?? 0m;
			}
			if (job.TaxCustomCharges)
			{
				taxableBase += job.CustomCharges?.Sum(c => c.EffectivePrice) ?? 0m;
			}
			supplementalTaxable = taxableBase * job.JobDiscountFactor;
		}

		// Organization settings are optional, and every read below falls back when no row exists.
		var organizationSettings = await _context.OrganizationSettings
			.AsNoTracking()
			.FirstOrDefaultAsync(s => s.OrganizationId == job.OrganizationId);

		// Tax exemption is read from the loaded customer only, so a job without a loaded customer
		// is treated as not exempt.
		var isTaxExempt = job.Customer?.IsTaxExempt == true;
		var paymentTerms = job.Customer?.PaymentTerms ?? PaymentTerms.DueOnReceipt;
		var invoiceDateValue = (invoiceDate ?? DateTime.Today).Date;

		defaults.InvoiceDate = invoiceDateValue;
		// The due date follows the customer's terms, or DueOnReceipt when no customer is loaded.
		// In that case the terms text comes from the organization default instead, so text and due
		// date can differ for a job without a customer.
		defaults.DueDate = DueDateFor(invoiceDateValue, paymentTerms);
		defaults.Terms = job.Customer != null
			? PaymentTermsText(paymentTerms)
			: organizationSettings?.DefaultPaymentTerms ?? "Due on Receipt";
		defaults.PaymentInstructions = organizationSettings?.DefaultPaymentInstructions ?? string.Empty;
		// An exempt customer zeroes both the rate and the taxable base, overriding whatever was
		// computed above.
		defaults.TaxRate = isTaxExempt ? 0m : job.TaxRate;
		defaults.TaxableSubtotal = isTaxExempt ? 0m : supplementalTaxable;

		return defaults;
	}

	/// <summary>
	/// Net due date for an invoice dated <paramref name="invoiceDate"/>; due-on-receipt
	/// terms (no number of days) fall due on the invoice date.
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
	/// Display text stored on invoices for each payment-terms option.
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

	/// <summary>
	/// Suggests the next standalone invoice number plus default dates, terms, tax rate and
	/// instructions from the organization settings, and writes nothing. Only the most recently
	/// created standalone invoice is examined. Each candidate number is checked against all of the
	/// organization's invoice numbers, ignoring case, until a free one is found.
	/// </summary>
	public async Task<StandaloneInvoiceDefaults> BuildStandaloneDefaultsAsync(int orgId, DateTime? invoiceDate = null)
	{
		// Get the last standalone invoice to suggest next number
		var lastInvoice = await _context.Invoices
			.AsNoTracking()
			.Where(i => i.OrganizationId == orgId && i.IsStandalone)
			.OrderByDescending(i => i.CreatedDate)
			.FirstOrDefaultAsync();

		// Continue a numeric INV-SA-000001 series; otherwise start a dated INV-SA-yyyyMMdd-001 one.
		string suggestedNumber;
		int nextNum;
		// The numeric series continues only when the rest of the last number after INV-SA- parses
		// as an int. Example: INV-SA-000041 gives 41, and the loop tries INV-SA-000042, then
		// INV-SA-000043 if that is taken. A dated number leaves a hyphen in the remainder, so
		// TryParse fails and the dated series below is used.
		if (lastInvoice != null && lastInvoice.InvoiceNumber.StartsWith("INV-SA-")
			&& int.TryParse(lastInvoice.InvoiceNumber.Replace("INV-SA-", ""), out int lastNum))
		{
			nextNum = lastNum + 1;

			// Skip numbers that are already taken
			do
			{
				// The post-increment makes the next pass try the following number when this one is
				// taken; D6 pads to six digits.
				suggestedNumber = $"INV-SA-{nextNum++:D6}";
			}
			while (await InvoiceNumberTakenAsync(orgId, suggestedNumber));
		}
		else
		{
			nextNum = 1;

			// Skip numbers that are already taken
			do
			{
				// Dated series: the local date plus a three-digit counter that starts at 001 on
				// each call, so the first free slot for today is suggested. The counter uses
				// DateTime.Now, local time, as does the DateTime.Today default for invoiceDate.
				suggestedNumber = $"INV-SA-{DateTime.Now:yyyyMMdd}-{nextNum++:D3}";
			}
			while (await InvoiceNumberTakenAsync(orgId, suggestedNumber));
		}

		var organizationSettings = await _context.OrganizationSettings
			.AsNoTracking()
			.FirstOrDefaultAsync(s => s.OrganizationId == orgId);

		// The organization's stored terms text is parsed back to the enum so DueDateFor can be
		// applied; missing or unrecognised text gives DueOnReceipt and a due date equal to the
		// invoice date.
		var paymentTerms = ParsePaymentTerms(organizationSettings?.DefaultPaymentTerms);
		var invoiceDateValue = (invoiceDate ?? DateTime.Today).Date;

		return new StandaloneInvoiceDefaults
		{
			InvoiceNumber = suggestedNumber,
			InvoiceDate = invoiceDateValue,
			DueDate = DueDateFor(invoiceDateValue, paymentTerms),
			PaymentTerms = paymentTerms,
			TaxRate = organizationSettings?.DefaultTaxRate ?? 0m,
			PaymentInstructions = organizationSettings?.DefaultPaymentInstructions ?? string.Empty
		};
	}

	/// <summary>
	/// Parses a stored payment-terms string back to its enum value. Empty and
	/// unrecognized values — including "Due on Receipt" — map to DueOnReceipt.
	/// </summary>
	public static PaymentTerms ParsePaymentTerms(string? terms) => terms?.Trim() switch
	{
		"Net 15" => PaymentTerms.Net15,
		"Net 30" => PaymentTerms.Net30,
		"Net 45" => PaymentTerms.Net45,
		"Net 60" => PaymentTerms.Net60,
		"COD" => PaymentTerms.COD,
		"Prepaid" => PaymentTerms.Prepaid,
		_ => PaymentTerms.DueOnReceipt
	};

	/// <summary>
	/// Creates a draft invoice for a job and moves the job along, returning an outcome instead of
	/// throwing for expected refusals. Order matters. The job, block reasons and a pending draft
	/// are checked first, and a same-numbered draft is deleted so it can be regenerated. The
	/// supplemental delta then overrides the caller's amounts, and the down payment is seeded
	/// before store credit is capped against it. Only after that are job status and fulfilment
	/// updated and everything saved together.
	/// </summary>
	public async Task<CreateFromJobResult> CreateFromJobAsync(
		int jobId,
		int orgId,
		GenerateInvoiceRequest model,
		string actorUserId)
	{
		var user = await RequireUserAsync(actorUserId);
		var result = new CreateFromJobResult { JobId = jobId };

		// Scoping by orgId makes a job from another organization report JobNotFound, the same as a
		// missing id.
		var job = await _context.Jobs.FirstOrDefaultAsync(j => j.Id == jobId && j.OrganizationId == orgId);
		if (job == null)
		{
			result.Outcome = CreateFromJobOutcome.JobNotFound;
			return result;
		}

		var generationBlockedReason = GetInvoiceGenerationBlockReason(job);
		if (generationBlockedReason != null)
		{
			result.Outcome = CreateFromJobOutcome.GenerationBlocked;
			result.Message = generationBlockedReason;
			return result;
		}

		// One draft per job at a time: a second generate would bill the same delta twice.
		// Finish or delete the pending one first.
		var pendingDraft = await _context.Invoices.FirstOrDefaultAsync(i =>
			i.JobId == jobId
			&& i.Status == InvoiceStatus.Draft
			&& i.InvoiceNumber != model.InvoiceNumber);
		// A draft carrying the number being generated is not counted here because that one is
		// replaced below. The pending draft's id is returned so the caller can point the user to
		// it.
		if (pendingDraft != null)
		{
			result.Outcome = CreateFromJobOutcome.PendingDraftExists;
			result.Message =
				"A draft invoice already exists for this job. Finish or delete it first.";
			result.InvoiceId = pendingDraft.Id;
			return result;
		}

		// Numbers are matched within this job here. A non-draft holder of the number stops
		// generation with InvoiceNumberExists, while a draft holder is deleted and regenerated.
		var existingInvoiceWithSameNumber = await _context.Invoices
			.FirstOrDefaultAsync(i => i.InvoiceNumber == model.InvoiceNumber && i.JobId == jobId);
		if (existingInvoiceWithSameNumber != null)
		{
			if (existingInvoiceWithSameNumber.Status == InvoiceStatus.Draft)
			{
				// If the draft being replaced carried the job's down payment, the job's applied
				// stamp is cleared. ApplyDownPaymentToInvoice then seeds the down payment into the
				// new invoice instead of it leaving with the deleted draft.
				if (job.DownPaymentAppliedUtc.HasValue && await _context.InvoicePayments.AnyAsync(p =>
						p.InvoiceId == existingInvoiceWithSameNumber.Id
						&& p.ReferenceNumber == DownPaymentReference))
				{
					job.DownPaymentAppliedUtc = null;
				}

				// Store credit on the old draft goes back to the customer before the draft is
				// removed, because the new invoice may apply credit again.
				await ReleaseInvoiceStoreCreditAsync(existingInvoiceWithSameNumber, model.ActorDisplayName,
					$"Store credit released from regenerated draft invoice {existingInvoiceWithSameNumber.InvoiceNumber}");
				_logger.LogInformation(
					"Deleting existing draft invoice {InvoiceNumber} for job {JobId} before creating new one",
					model.InvoiceNumber, jobId);
				_context.Invoices.Remove(existingInvoiceWithSameNumber);
				// This save commits the deletion and the released credit on their own, before the
				// new invoice exists, so the count below no longer includes the removed draft.
				await _context.SaveChangesAsync();
			}
			else
			{
				_logger.LogWarning("Invoice {InvoiceNumber} already exists for job {JobId} with status {Status}",
					model.InvoiceNumber, jobId, existingInvoiceWithSameNumber.Status);
				result.Outcome = CreateFromJobOutcome.InvoiceNumberExists;
				result.Message = $"Invoice {model.InvoiceNumber} already exists.";
				result.InvoiceId = existingInvoiceWithSameNumber.Id;
				return result;
			}
		}

		// Example: a job with two invoices left after any regeneration gets sequence 3. The count
		// includes drafts and voided invoices, matching BuildGenerateDefaultsAsync.
		var existingInvoiceCount = await _context.Invoices.CountAsync(i => i.JobId == jobId);
		var invoiceSequenceNumber = existingInvoiceCount + 1;
		result.InvoiceSequenceNumber = invoiceSequenceNumber;

		// Supplemental = true once something has actually been invoiced — draft and
		// cancelled invoices don't count.
		var isSupplemental = await _context.Invoices
			.AnyAsync(i => i.JobId == jobId && i.Status != InvoiceStatus.Draft &&
			               i.Status != InvoiceStatus.Cancelled);
		if (isSupplemental)
		{
			// Supplemental invoices bill only what hasn't been billed yet — the delta
			// against everything already invoiced, tier credits included. An empty delta
			// (nothing unbilled) bills nothing at all.
			await _context.Entry(job).Collection(j => j.Items).LoadAsync();
			await _context.Entry(job).Collection(j => j.LaborItems).LoadAsync();
			await _context.Entry(job).Collection(j => j.CustomCharges).LoadAsync();

			var billed = await _invoicedLineService.GetBilledLineSetsAsync(job.Id);
			var deltaNow = await ComputeDeltaWithCreditsAsync(job, billed);

			if (deltaNow.TierCredits.Count == 0
				&& (!deltaNow.HasUnbilledLines || deltaNow.Subtotal < 0.05m))
			{
				result.Outcome = CreateFromJobOutcome.NothingToBill;
				result.Message =
					"Everything on the ticket has been billed — there is no uninvoiced amount remaining.";
				return result;
			}

			// Tax-exempt customers are billed no tax
			var customerTaxExempt = await _context.Customers
				.AsNoTracking()
				.Where(c => c.Id == job.CustomerId)
				.Select(c => c.IsTaxExempt == true)
				.FirstOrDefaultAsync();

			// For a supplemental invoice the caller's subtotal and taxable base are replaced by
			// the server-side delta, so a stale form cannot bill lines twice. A first invoice
			// keeps the amounts the caller sent.
			model.Subtotal = deltaNow.Subtotal;
			model.TaxableSubtotal = customerTaxExempt ? 0 : deltaNow.TaxableSubtotal;
			if (customerTaxExempt)
			{
				model.TaxRate = 0m;
			}
		}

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
			CreatedBy = user.Email,
			CreatedDate = DateTime.UtcNow,
			InvoiceSequenceNumber = invoiceSequenceNumber
		};

		// Seeded into the invoice before the store-credit adjustment below, which caps
		// the credit at the balance left after the down payment.
		var downPaymentApplied = ApplyDownPaymentToInvoice(job, invoice, user);

		Customer? appliedCustomer = null;
		if (model.ApplyStoreCredit && model.StoreCreditToApply > 0)
		{
			// The customer whose credit is applied is looked up by the request's CustomerId, not
			// taken from the job.
			appliedCustomer = await _context.Customers.FindAsync(model.CustomerId);

			// Only a customer of this organization can have its credit applied.
			if (appliedCustomer != null && appliedCustomer.OrganizationId != orgId)
			{
				appliedCustomer = null;
			}

			// Credit is applied only when the customer holds at least the requested amount. It is
			// then capped at the balance left after the down payment and floored at zero. Example:
			// a Total of 500.00 with a 200.00 down payment and 400.00 requested applies 300.00 and
			// takes 300.00 off the customer's balance.
			if (appliedCustomer != null && appliedCustomer.StoreCreditBalance >= model.StoreCreditToApply)
			{
				var creditApplied = Math.Max(0, Math.Min(model.StoreCreditToApply, invoice.Total - invoice.AmountPaid));
				invoice.StoreCreditApplied = creditApplied;
				appliedCustomer.StoreCreditBalance -= creditApplied;
				appliedCustomer.ModifiedDate = DateTime.UtcNow;
				appliedCustomer.ModifiedBy = user.Email;
				appliedCustomer.IsPendingSync = true;
			}
		}

		_context.Invoices.Add(invoice);

		// Counter sale mode (the default): the job's items are sold as a direct sale and the
		// job jumps to Invoiced. Off: an invoice is a billing document mid-job, so a draft
		// estimate is published and a job still before Completed keeps its status.
		var counterSalesMode = await IsCounterSalesModeAsync(orgId);

		// Outside counter sale mode a Draft job is first published as an estimate or a scheduled
		// job; PublishDraftJobForInvoiceAsync ignores any other status.
		if (!counterSalesMode)
		{
			await PublishDraftJobForInvoiceAsync(job, user);
		}

		// Called in both modes, because it checks the mode again itself and returns at once
		// outside counter sale mode.
		await FulfillJobItemsForInvoiceAsync(job, user);

		// Job fields are changed only in tracked state here and are saved together with the
		// invoice in the single SaveChangesAsync below.
		ApplyInvoiceStatusJump(job, counterSalesMode);
		job.ModifiedBy = user.Email;
		job.IsPendingSync = true;

		if (downPaymentApplied)
		{
			await UpdateJobPaymentStatusAsync(job, user.Email!);
		}

		try
		{
			// The invoice, customer credit, job status, fulfilment changes and history entries all
			// persist in this one save, and the created webhook is emitted only after it succeeds.
			await _context.SaveChangesAsync();
			result.Outcome = CreateFromJobOutcome.Success;
			result.Invoice = invoice;
			if (_webhooks != null)
			{
				await _webhooks.EmitAsync(invoice.OrganizationId, "invoice.created", BuildInvoiceWebhookData(invoice));
			}
			return result;
		}
		catch (DbUpdateException ex)
		{
			// A failed save is reported as SaveFailed with the exception attached instead of being
			// rethrown. The inner exception's message is logged because it carries the database's
			// own error.
			_logger.LogError(ex,
				"DbUpdateException generating invoice for job {JobId}. InvoiceNumber: {InvoiceNumber}, InvoiceSequence: {Sequence}. Inner exception: {InnerException}",
				jobId, model.InvoiceNumber, invoiceSequenceNumber, ex.InnerException?.Message);
			result.Outcome = CreateFromJobOutcome.SaveFailed;
			result.Error = ex;
			return result;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Unexpected error generating invoice for job {JobId}", jobId);
			result.Outcome = CreateFromJobOutcome.SaveFailed;
			result.Error = ex;
			return result;
		}
	}

	/// <summary>
	/// Duplicate check used by standalone creation, number suggestion and draft edits, spanning
	/// every invoice in the organization, standalone or not. exceptId leaves out the invoice being
	/// edited; when it is null no row is left out. The stored number is uppercased in the query and
	/// compared with the trimmed, uppercased input, so INV-100 and inv-100 collide.
	/// </summary>
	private Task<bool> InvoiceNumberTakenAsync(
		int orgId,
		string number,
		int? exceptId = null,
		CancellationToken ct = default)
	{
		// Case-insensitive duplicate check — 'inv-100' and 'INV-100' are the same
		// document.
		var upper = number.Trim().ToUpperInvariant();
		return _context.Invoices
			.AsNoTracking()
			.AnyAsync(
				i => i.OrganizationId == orgId
					&& i.Id != exceptId
					&& i.InvoiceNumber.ToUpper() == upper,
				ct);
	}

	/// <summary>
	/// Creates a standalone invoice, with no job, that is already Sent and has its lines built from
	/// the request. When store credit is applied, the customer's balance is locked for the whole
	/// operation. The lock is committed after the save and disposed in the finally, so an early
	/// return leaves it uncommitted.
	/// </summary>
	public async Task<CreateStandaloneResult> CreateStandaloneAsync(
		CreateStandaloneInvoiceRequest model,
		int orgId,
		string actorUserId)
	{
		var user = await RequireUserAsync(actorUserId);
		var result = new CreateStandaloneResult();

		_logger.LogInformation("Creating standalone invoice with {LineItemCount} line items",
			model.LineItems?.Count ?? 0);

		// Serialize the store-credit flow with other writers of the customer's balance.
		var invoiceLock = model.ApplyStoreCredit && model.CustomerId > 0
			? await Services.Payments.BalanceLock.BeginAsync(_context, orgId,
				new Services.Payments.BalanceLockScope { CustomerIds = new[] { model.CustomerId } })
			: null;

		try
		{
			// Check if invoice number already exists for this org
			if (await InvoiceNumberTakenAsync(orgId, model.InvoiceNumber))
			{
				result.Outcome = CreateStandaloneOutcome.DuplicateNumber;
				return result;
			}

			// Calculate subtotal from line items (lines without a description are skipped)
			decimal subtotal = 0;
			// The subtotal is the plain sum of quantity times unit price over lines that have a
			// description. The loop below keeps exactly the same lines, so the subtotal matches
			// the stored lines. Example: 2 × 15.00 and 1 × 7.50 give 37.50.
			foreach (var lineItem in model.LineItems ?? new List<StandaloneInvoiceLineRequest>())
			{
				if (string.IsNullOrWhiteSpace(lineItem.Description)) continue;

				var total = lineItem.Quantity * lineItem.UnitPrice;
				subtotal += total;
				_logger.LogInformation("Line item: {Description} - Qty: {Qty} - Price: {Price}",
					lineItem.Description, lineItem.Quantity, lineItem.UnitPrice);
			}

			_logger.LogInformation("Calculated subtotal: {Subtotal}", subtotal);

			// Here the terms text is the enum's display name, whereas job invoices get their text
			// from PaymentTermsText.
			var selectedTerms = model.PaymentTerms.GetDisplayName();

			// Apply tax-exempt override if the customer is tax-exempt
			decimal taxRate;
			// A customer from another organization stops creation with CustomerNotFound. An id
			// that finds no customer falls through with the requested rate, and an exempt customer
			// forces the rate to zero.
			if (model.CustomerId > 0)
			{
				var customer = await _context.Customers.FindAsync(model.CustomerId);
				if (customer != null && customer.OrganizationId != orgId)
				{
					result.Outcome = CreateStandaloneOutcome.CustomerNotFound;
					return result;
				}
				taxRate = customer?.IsTaxExempt == true ? 0 : model.TaxRate;
			}
			else
			{
				taxRate = model.TaxRate;
			}

			// Sent from the start: standalone invoices skip the draft stage, and the line building
			// in FinalizeInvoiceCoreAsync applies only to invoices with a job.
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
				Subtotal = subtotal,
				TaxRate = taxRate,
				Terms = selectedTerms,
				Notes = model.Notes,
				PaymentInstructions = model.PaymentInstructions,
				OrganizationId = orgId,
				CreatedBy = user.Email,
			};

			// Add line items (lines without a description are skipped)
			int sortOrder = 0;
			foreach (var lineItem in model.LineItems ?? new List<StandaloneInvoiceLineRequest>())
			{
				if (string.IsNullOrWhiteSpace(lineItem.Description)) continue;

				invoice.LineItems.Add(new InvoiceLineItem
				{
					Description = lineItem.Description,
					ItemType = lineItem.ItemType,
					Quantity = lineItem.Quantity,
					UnitOfMeasure = lineItem.UnitOfMeasure,
					UnitPrice = lineItem.UnitPrice,
					SortOrder = sortOrder++,
				});
			}

			Customer? creditCustomer = null;
			if (model.ApplyStoreCredit && model.StoreCreditToApply > 0 && model.CustomerId > 0)
			{
				// FindAsync returns the customer already tracked from the tax lookup above without
				// querying again.
				creditCustomer = await _context.Customers.FindAsync(model.CustomerId);
			}

			// Credit is applied only when the customer's balance covers the request, and the
			// applied amount is capped at the invoice Total. Example: 50.00 requested on a 37.50
			// total applies 37.50, and with at most half a cent then due the invoice is created as
			// Paid.
			if (creditCustomer != null && creditCustomer.StoreCreditBalance >= model.StoreCreditToApply)
			{
				var creditApplied = Math.Min(model.StoreCreditToApply, invoice.Total);
				invoice.StoreCreditApplied = creditApplied;
				creditCustomer.StoreCreditBalance -= creditApplied;
				creditCustomer.ModifiedDate = DateTime.UtcNow;
				creditCustomer.ModifiedBy = user.Email;
				creditCustomer.IsPendingSync = true;

				if (creditApplied > 0 && invoice.BalanceDue <= 0.005m)
				{
					invoice.Status = InvoiceStatus.Paid;
					invoice.PaidDate = DateTime.UtcNow;
				}
			}

			_context.Invoices.Add(invoice);
			try
			{
				// Saving and then committing the lock makes the new invoice, its lines and the
				// customer's reduced balance visible together.
				await _context.SaveChangesAsync();
				if (invoiceLock != null)
				{
					await invoiceLock.CommitAsync();
				}

				_logger.LogInformation("Invoice created successfully with ID: {InvoiceId}", invoice.Id);
				result.Outcome = CreateStandaloneOutcome.Success;
				result.Invoice = invoice;
				if (_webhooks != null)
				{
					await _webhooks.EmitAsync(invoice.OrganizationId, "invoice.created", BuildInvoiceWebhookData(invoice));
				}
			}
			catch (Exception ex)
			{
				// An exception from the save or the commit ends as SaveFailed, and the finally
				// then disposes the lock without a commit.
				_logger.LogError(ex, "Error creating standalone invoice. Inner exception: {InnerException}",
					ex.InnerException?.Message);
				result.Outcome = CreateStandaloneOutcome.SaveFailed;
				result.Error = ex;
			}

			return result;
		}
		finally
		{
			// Disposal runs on every path, including the DuplicateNumber and CustomerNotFound
			// early returns.
			if (invoiceLock != null)
			{
				await invoiceLock.DisposeAsync();
			}
		}
	}

	/// <summary>
	/// Voids (cancels) a sent invoice that has no recorded payments, returns its store credit and
	/// re-derives the job's payment status. The invoice and its customer are locked before the
	/// payment state is read, and the lock is committed only after the save. Any refusal returns
	/// while the await using disposes the lock uncommitted.
	/// </summary>
	public async Task<InvoiceOperationResult> VoidAsync(int invoiceId, int orgId, string? reason, string actorUserId)
	{
		var user = await RequireUserAsync(actorUserId);
		// Lock the invoice (plus its customer) before reading its payment state.
		await using var paymentLock = await BeginPaymentLockAsync(orgId, [invoiceId], lockCustomer: true);

		var invoice = await _context.Invoices
			.Include(i => i.Job)
			.FirstOrDefaultAsync(i => i.Id == invoiceId && i.OrganizationId == orgId);

		if (invoice == null)
		{
			return InvoiceOperationResult.Fail("Invoice not found.");
		}

		// The refusals run in this order: already voided, merged into a consolidated invoice,
		// itself a consolidated invoice, still a draft (which is deleted instead), then any amount
		// paid.
		if (invoice.Status == InvoiceStatus.Cancelled)
		{
			return InvoiceOperationResult.Fail("This invoice is already voided.");
		}

		if (invoice.Status == InvoiceStatus.Consolidated)
		{
			return InvoiceOperationResult.Fail("This invoice was consolidated — void the consolidated invoice instead.");
		}

		if (invoice.IsConsolidatedInvoice)
		{
			return InvoiceOperationResult.Fail("Consolidated invoices cannot be voided while their source invoices reference them.");
		}

		if (invoice.Status == InvoiceStatus.Draft)
		{
			return InvoiceOperationResult.Fail("Drafts don't need voiding — delete the draft instead.");
		}

		// Recorded payments would remain against a voided invoice, so they must be
		// deleted (or refunded) first.
		if (invoice.AmountPaid > 0)
		{
			return InvoiceOperationResult.Fail(
				"This invoice has recorded payments. Delete or refund them before voiding.");
		}

		var storeCreditReleaseNotes = $"Store credit released from voided invoice {invoice.InvoiceNumber}";
		// The credit goes back to the customer's balance and is then zeroed on the invoice. Any
		// later release on this invoice therefore finds nothing to return.
		await ReleaseInvoiceStoreCreditAsync(invoice, user.Email, storeCreditReleaseNotes);
		invoice.StoreCreditApplied = 0;

		invoice.Status = InvoiceStatus.Cancelled;
		invoice.ModifiedDate = DateTime.UtcNow;

		if (invoice.JobId != null)
		{
			// The optional reason is trimmed into the job's history entry; a blank reason leaves
			// just the voided text.
			var updateDescription = string.IsNullOrWhiteSpace(reason)
				? $"Invoice {invoice.InvoiceNumber} voided"
				: $"Invoice {invoice.InvoiceNumber} voided — {reason.Trim()}";
			AddJobUpdate(invoice.JobId.Value, JobUpdateType.Payment, updateDescription,
				user.Email, $"{user.FirstName} {user.LastName}".Trim());

			// The payment status is re-derived from the job's invoices, where the now-cancelled
			// invoice no longer counts as live.
			var job = await _context.Jobs
				.Include(j => j.Invoices)
				.FirstOrDefaultAsync(j => j.Id == invoice.JobId.Value);
			if (job != null)
			{
				await UpdateJobPaymentStatusAsync(job, user.Email);
			}
		}

		await _context.SaveChangesAsync();
		if (paymentLock != null)
		{
			await paymentLock.CommitAsync();
		}

		_logger.LogInformation("Invoice {InvoiceNumber} (id {InvoiceId}) voided by {User}. Reason: {Reason}",
			invoice.InvoiceNumber, invoice.Id, user.Email, reason ?? "(none)");
		return InvoiceOperationResult.Ok($"Invoice {invoice.InvoiceNumber} voided.", invoice);
	}

	/// <summary>
	/// Deletes a draft invoice and undoes what generating it did. Store credit goes back to the
	/// customer and a seeded down payment goes back to the job. The job's payment status and status
	/// are re-derived without this invoice, and a sales order whose only invoice it was returns to
	/// Pending. Each refusal sets Outcome and a user-facing Message on the result, which starts as
	/// NotFound.
	/// </summary>
	public async Task<DeleteDraftInvoiceResult> DeleteDraftAsync(
		int invoiceId,
		int orgId,
		string actorUserId,
		string? auditNote = null,
		CancellationToken cancellationToken = default)
	{
		var user = await RequireUserAsync(actorUserId);
		var result = new DeleteDraftInvoiceResult { InvoiceId = invoiceId, Outcome = DeleteDraftInvoiceOutcome.NotFound };

		// Lock the invoice and its customer so returning store credit and the down payment
		// serializes with concurrent payments and voids.
		await using var paymentLock = await BeginPaymentLockAsync(orgId, [invoiceId], lockCustomer: true);

		var invoice = await _context.Invoices
			.Include(i => i.Payments)
			.Include(i => i.Job)
			.FirstOrDefaultAsync(i => i.Id == invoiceId && i.OrganizationId == orgId, cancellationToken);

		if (invoice == null)
		{
			result.Message = "Invoice not found.";
			return result;
		}

		// These are filled in before the refusal checks, so every outcome past not-found reports
		// which invoice, job and sales order were involved.
		result.InvoiceNumber = invoice.InvoiceNumber;
		result.JobId = invoice.JobId;
		result.SalesOrderId = invoice.SalesOrderId;

		if (invoice.Status != InvoiceStatus.Draft)
		{
			result.Outcome = DeleteDraftInvoiceOutcome.NotDraft;
			result.Status = invoice.Status;
			result.Message = $"Only a draft invoice can be deleted. Invoice {invoice.InvoiceNumber} is {invoice.Status}; void it instead.";
			return result;
		}

		if (invoice.IsConsolidatedInvoice)
		{
			result.Outcome = DeleteDraftInvoiceOutcome.Consolidated;
			result.Message = "A consolidated invoice cannot be deleted while its source invoices reference it.";
			return result;
		}

		// The seeded down-payment line does not block deletion; any other payment on the invoice,
		// or any row in Payments pointing at it, does.
		var hasPayment = invoice.Payments.Any(p => p.ReferenceNumber != DownPaymentReference)
			|| await _context.Payments.AnyAsync(p => p.InvoiceId == invoiceId, cancellationToken);
		if (hasPayment)
		{
			result.Outcome = DeleteDraftInvoiceOutcome.HasPayments;
			result.Message = $"Draft invoice {invoice.InvoiceNumber} has recorded payments and cannot be deleted. Remove or refund them first.";
			return result;
		}

		var userName = $"{user.FirstName} {user.LastName}".Trim();
		var suffix = string.IsNullOrWhiteSpace(auditNote) ? string.Empty : $" ({auditNote.Trim()})";
		var webhookData = BuildInvoiceWebhookData(invoice);

		var job = invoice.Job;
		// Clearing the applied stamp lets the next generated invoice seed the down payment again
		// through ApplyDownPaymentToInvoice.
		if (job != null && job.DownPaymentAppliedUtc.HasValue
			&& invoice.Payments.Any(p => p.ReferenceNumber == DownPaymentReference))
		{
			job.DownPaymentAppliedUtc = null;
			result.DownPaymentReturned = true;
		}

		// The returned amount is read before the release and is zero for an invoice without a
		// customer id, the case ReleaseInvoiceStoreCreditAsync skips.
		result.StoreCreditReturned = invoice.CustomerId.HasValue ? Math.Max(0, invoice.StoreCreditApplied) : 0;
		await ReleaseInvoiceStoreCreditAsync(invoice, user.Email, $"Store credit released from deleted draft invoice {invoice.InvoiceNumber}");

		if (job != null)
		{
			// job.Invoices still holds the draft at this point, so it is filtered out explicitly;
			// ModifiedBy prefers the email and falls back to the display name.
			await _context.Entry(job).Collection(j => j.Invoices).LoadAsync(cancellationToken);
			// Recompute the job's payment status as if this invoice were already gone.
			ApplyJobPaymentStatus(job, job.Invoices.Where(i => i.Id != invoice.Id), user.Email ?? userName);

			// A job marked Paid that is no longer fully paid goes back to Invoiced.
			if (job.Status == JobStatus.Paid && job.PaymentStatus != "Paid")
			{
				job.Status = JobStatus.Invoiced;
			}

			AddJobUpdate(job.Id, JobUpdateType.Payment,
				$"Draft invoice {invoice.InvoiceNumber} deleted{suffix}",
				user.Email ?? string.Empty, userName);

			// Outside counter sale mode, a job whose only invoice was this draft returns to Completed.
			if (!job.Invoices.Any(i => i.Id != invoice.Id && i.Status != InvoiceStatus.Cancelled)
				&& (job.Status == JobStatus.Invoiced || job.Status == JobStatus.Paid)
				&& !await IsCounterSalesModeAsync(orgId))
			{
				var previousStatus = job.Status;
				if (job.JobStatusDefinitionId != null)
				{
					var completedStatusDefinition = await _jobStatusService.GetSystemStatusDefinitionAsync(job.OrganizationId, JobStatus.Completed);
					if (completedStatusDefinition != null)
					{
						job.JobStatusDefinitionId = completedStatusDefinition.Id;
					}
				}

				job.Status = JobStatus.Completed;
				job.ModifiedBy = user.Email;

				AddJobUpdate(job.Id, JobUpdateType.StatusChange,
					$"Status changed from {previousStatus.GetDisplayName()} to {JobStatus.Completed.GetDisplayName()} (draft invoice {invoice.InvoiceNumber} deleted; no other invoice)",
					user.Email ?? string.Empty, userName, previousStatus, JobStatus.Completed);
			}
		}

		if (invoice.SalesOrderId.HasValue)
		{
			// The sales order goes back to Pending when this draft was its only invoice, and
			// its history records the deletion either way.
			var salesOrder = await _context.SalesOrders
				.Include(s => s.Invoices)
				.FirstOrDefaultAsync(s => s.Id == invoice.SalesOrderId.Value && s.OrganizationId == orgId, cancellationToken);
			if (salesOrder != null)
			{
				// Only a PaymentStatus of Invoiced is reset, so a Partial or Paid sales order
				// keeps its status; the history entry is written either way with the old and new
				// values.
				var hasOtherInvoice = salesOrder.Invoices.Any(i => i.Id != invoice.Id && i.Status != InvoiceStatus.Cancelled);
				var oldPaymentStatus = salesOrder.PaymentStatus;
				if (!hasOtherInvoice && salesOrder.PaymentStatus == "Invoiced")
				{
					salesOrder.PaymentStatus = "Pending";
					salesOrder.UpdatedById = user.Id;
					salesOrder.UpdatedDate = DateTime.UtcNow;
				}

				AddSalesOrderUpdate(salesOrder.Id, SalesOrderUpdateType.PaymentUpdate,
					$"Draft invoice {invoice.InvoiceNumber} deleted{suffix}",
					user.Email ?? string.Empty, userName,
					oldPaymentStatus, salesOrder.PaymentStatus);
			}
		}

		// Removal is queued last so the status changes above and the delete commit in one save,
		// and the lock is committed only after that save succeeds.
		_context.Invoices.Remove(invoice);

		try
		{
			await _context.SaveChangesAsync(cancellationToken);
			if (paymentLock != null)
			{
				await paymentLock.CommitAsync(cancellationToken);
			}
		}
		catch (DbUpdateException ex)
		{
			_logger.LogError(ex,
				"Deleting draft invoice {InvoiceNumber} (id {InvoiceId}) failed", invoice.InvoiceNumber, invoiceId);
			result.Outcome = DeleteDraftInvoiceOutcome.SaveFailed;
			result.Message = "The draft invoice could not be deleted.";
			result.Error = ex;
			return result;
		}

		_logger.LogInformation("Draft invoice {InvoiceNumber} (id {InvoiceId}) deleted by {User}{Suffix}",
			invoice.InvoiceNumber, invoiceId, user.Email, suffix);
		// The webhook uses the snapshot taken before removal and is sent only after a successful
		// save.
		if (_webhooks != null)
		{
			await _webhooks.EmitAsync(orgId, "invoice.deleted", webhookData);
		}

		result.Outcome = DeleteDraftInvoiceOutcome.Success;
		// The message lists what came back. Example: with 25.5 of credit and a down payment
		// returned it reads "Draft invoice X deleted; 25.50 in store credit returned to the
		// customer; the down payment is back on the job."
		var extras = new List<string>();
		if (result.StoreCreditReturned > 0)
		{
			extras.Add($"{result.StoreCreditReturned.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)} in store credit returned to the customer");
		}
		if (result.DownPaymentReturned)
		{
			extras.Add("the down payment is back on the job");
		}
		result.Message = $"Draft invoice {invoice.InvoiceNumber} deleted" +
			(extras.Count > 0 ? $"; {string.Join("; ", extras)}" : string.Empty) + ".";
		return result;
	}

	/// <summary>
	/// Patches a draft's header fields. A null request field leaves the stored value alone, while a
	/// whitespace Terms, Notes or PaymentInstructions clears that field to null. A supplied Totals
	/// block replaces the subtotal, taxable base and tax override, optionally guarded by the
	/// client's row version.
	/// </summary>
	public async Task<InvoiceOperationResult> UpdateDraftAsync(
		int invoiceId,
		int orgId,
		UpdateInvoiceDraftRequest request,
		string actorUserId,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(request);

		var user = await RequireUserAsync(actorUserId);

		var invoice = await _context.Invoices
			.FirstOrDefaultAsync(i => i.Id == invoiceId && i.OrganizationId == orgId, cancellationToken);
		if (invoice == null)
		{
			return InvoiceOperationResult.Fail("Invoice not found.");
		}
		if (invoice.Status != InvoiceStatus.Draft)
		{
			return InvoiceOperationResult.Fail("Only draft invoices can be edited.");
		}

		// A number that is supplied but blank is refused, so the number can never be cleared. A
		// tax rate, when given, must lie between 0 and 100 inclusive.
		if (request.InvoiceNumber is not null && string.IsNullOrWhiteSpace(request.InvoiceNumber))
		{
			return InvoiceOperationResult.Fail("Invoice number is required.");
		}
		if (request.TaxRate is < 0m or > 100m)
		{
			return InvoiceOperationResult.Fail("Tax rate must be between 0 and 100.");
		}

		// The duplicate check runs only when the trimmed number differs from the current one
		// ignoring case, and the draft itself is left out through exceptId. A change of case alone
		// is stored without a check.
		var newNumber = request.InvoiceNumber is not null
			&& !string.Equals(request.InvoiceNumber.Trim(), invoice.InvoiceNumber, StringComparison.OrdinalIgnoreCase);
		if (newNumber && await InvoiceNumberTakenAsync(orgId, request.InvoiceNumber!, invoice.Id, cancellationToken))
		{
			return InvoiceOperationResult.Fail($"Invoice {request.InvoiceNumber!.Trim()} already exists.");
		}

		if (request.InvoiceNumber is not null)
		{
			invoice.InvoiceNumber = request.InvoiceNumber.Trim();
		}
		if (request.InvoiceDate.HasValue)
		{
			invoice.InvoiceDate = request.InvoiceDate.Value;
		}
		if (request.DueDate.HasValue)
		{
			invoice.DueDate = request.DueDate.Value;
		}
		if (request.TaxRate.HasValue)
		{
			invoice.TaxRate = request.TaxRate.Value;
		}
		if (request.Terms is not null)
		{
			invoice.Terms = string.IsNullOrWhiteSpace(request.Terms) ? null : request.Terms;
		}
		if (request.Notes is not null)
		{
			invoice.Notes = string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes;
		}
		if (request.PaymentInstructions is not null)
		{
			invoice.PaymentInstructions = string.IsNullOrWhiteSpace(request.PaymentInstructions)
				? null
				: request.PaymentInstructions;
		}

		var totals = request.Totals;
		if (totals != null)
		{
			invoice.Subtotal = totals.Subtotal;
			invoice.TaxableSubtotal = totals.TaxableSubtotal;
			invoice.TaxAmountOverride = totals.TaxAmountOverride;
			// When the client sends the row version it rendered, a write committed since
			// then rejects this stale totals update instead of being overwritten.
			if (totals.ExpectedRowVersion != null)
			{
				_context.Entry(invoice).OriginalValues["RowVersion"] = totals.ExpectedRowVersion;
			}
		}

		invoice.ModifiedBy = user.Email;
		invoice.ModifiedDate = DateTime.UtcNow;
		invoice.IsPendingSync = true;
		try
		{
			await _context.SaveChangesAsync(cancellationToken);
		}
		catch (DbUpdateConcurrencyException)
		{
			// A concurrency failure means either the row was deleted or a newer write exists.
			// Re-reading untracked tells the two apart, so the caller gets not-found or a conflict
			// it can reload from.
			var stillExists = await _context.Invoices.AsNoTracking()
				.AnyAsync(i => i.Id == invoiceId && i.OrganizationId == orgId, cancellationToken);
			return stillExists
				? InvoiceOperationResult.ConflictResult(
					"The invoice was modified by another user. Please reload and try again.")
				: InvoiceOperationResult.Fail("Invoice not found.");
		}
		return InvoiceOperationResult.Ok($"Invoice {invoice.InvoiceNumber} updated.", invoice);
	}

	/// <summary>
	/// Re-bases a draft's Subtotal on what is still unbilled on its job, using the same delta as
	/// supplemental generation. Only Subtotal and the modified stamps change here; line items come
	/// from FinalizeInvoiceCoreAsync.
	/// </summary>
	public async Task<InvoiceOperationResult> RefreshDraftFromJobAsync(
		int invoiceId,
		int orgId,
		string actorUserId,
		CancellationToken cancellationToken = default)
	{
		var user = await RequireUserAsync(actorUserId);

		var invoice = await _context.Invoices
			.Include(i => i.Job)
			.FirstOrDefaultAsync(i => i.Id == invoiceId && i.OrganizationId == orgId, cancellationToken);
		if (invoice == null)
		{
			return InvoiceOperationResult.Fail("Invoice not found.");
		}
		if (invoice.Status != InvoiceStatus.Draft)
		{
			return InvoiceOperationResult.Fail("Only draft invoices can be updated this way.", invoice);
		}
		if (invoice.Job == null)
		{
			return InvoiceOperationResult.Fail("This invoice is not linked to a job.", invoice);
		}

		// The delta computation needs the job's line collections, which the Include above does not
		// bring in.
		await _context.Entry(invoice.Job).Collection(j => j.Items).LoadAsync(cancellationToken);
		await _context.Entry(invoice.Job).Collection(j => j.LaborItems).LoadAsync(cancellationToken);
		await _context.Entry(invoice.Job).Collection(j => j.CustomCharges).LoadAsync(cancellationToken);

		var billed = await _invoicedLineService.GetBilledLineSetsAsync(invoice.Job.Id, cancellationToken);
		var delta = await ComputeDeltaWithCreditsAsync(invoice.Job, billed);

		// The draft's subtotal becomes what is still unbilled on the job.
		invoice.Subtotal = delta.Subtotal;

		invoice.ModifiedBy = user.Email;
		invoice.ModifiedDate = DateTime.UtcNow;
		invoice.IsPendingSync = true;
		await _context.SaveChangesAsync(cancellationToken);

		return InvoiceOperationResult.Ok("Draft invoice updated to match the current job total.", invoice);
	}

	/// <summary>
	/// Records a cash payment, a store-credit application or both against a sent invoice, and
	/// carries the effect to the job, the sales order and any consolidated sources. The modal entry
	/// point checks for overpayment and applies credit before cash; the full-page path adds cash
	/// first and writes a timestamped note. Both share the lock, idempotency check, status
	/// refusals, validation, single save, sales-order recalculation after the save and the paid
	/// webhook.
	/// </summary>
	public async Task<RecordPaymentResult> RecordPaymentAsync(int invoiceId, int orgId, PaymentRequest model, string actorUserId)
	{
		var user = await RequireUserAsync(actorUserId);
		var result = new RecordPaymentResult();
		var isModal = model.EntryPoint == PaymentEntryPoint.Modal;

		Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction? paymentLock;
		try
		{
			// The customer is locked as well only when store credit is being applied, since only
			// then is its balance changed.
			paymentLock = await BeginPaymentLockAsync(orgId, [invoiceId], model.ApplyStoreCredit);
		}
		catch (DbException ex)
		{
			// Lock contention (e.g. SQLite's "database is locked") is reported as a failed
			// save instead of bubbling up.
			_logger.LogError(ex, "Could not lock invoice {InvoiceId} to record a payment", invoiceId);
			result.Outcome = RecordPaymentOutcome.SaveFailed;
			result.Message = "The payment could not be saved. Please try again.";
			result.Error = ex;
			return result;
		}

		// The lock is disposed exactly once, in the finally below.
		try
		{
			Invoice? invoice;
			if (isModal)
			{
				// The modal query includes the sales order's invoices so the order's totals can be
				// re-summed in memory. The full-page query includes the order's customer instead
				// and loads the order's invoices separately later.
				invoice = await _context.Invoices
				.Include(i => i.Job)
					.ThenInclude(j => j != null ? j.Customer : null)
				.Include(i => i.SalesOrder)
					.ThenInclude(so => so != null ? so.Invoices : null)
				.Include(i => i.Customer)
				.Include(i => i.ConsolidatedIntoInvoice)
				.FirstOrDefaultAsync(i => i.Id == invoiceId && i.OrganizationId == orgId);
			}
			else
			{
				invoice = await _context.Invoices
				.Include(i => i.Job)
					.ThenInclude(j => j != null ? j.Customer : null)
				.Include(i => i.Customer)
				.Include(i => i.SalesOrder)
					.ThenInclude(so => so != null ? so.Customer : null)
				.Include(i => i.ConsolidatedIntoInvoice)
				.FirstOrDefaultAsync(i => i.Id == invoiceId && i.OrganizationId == orgId);
			}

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

			// Both values are trimmed, with blank turned into null, before the idempotency lookup
			// and before being stored on the payment.
			var processorTransactionId = string.IsNullOrWhiteSpace(model.ProcessorTransactionId)
				? null
				: model.ProcessorTransactionId.Trim();
			var processorName = string.IsNullOrWhiteSpace(model.ProcessorName)
				? null
				: model.ProcessorName.Trim();

			// Idempotency BEFORE anything mutates the invoice: a retry looks exactly like
			// an overpayment (balance already reduced by the recorded payment).
			if (processorTransactionId != null && model.Processor == PaymentProcessor.Other
				&& processorName != null)
			{
				// A retry with the same organization, processor, name and transaction id returns
				// the earlier payment. It comes back as Success with AlreadyRecorded on this
				// invoice, or as TransactionConflict when that payment belongs to another invoice.
				// Only processor Other is looked up, the only processor that validation lets carry
				// a transaction id.
				var existing = await FindProcessorPaymentAsync(orgId, model.Processor, processorName, processorTransactionId);
				if (existing != null)
				{
					return ExistingProcessorPayment(result, existing, invoice.Id, processorTransactionId);
				}
			}

			// Captured before any change, so the paid webhook fires only on the move into Paid and
			// not on a later payment to an invoice already paid.
			var wasAlreadyPaid = invoice.Status == InvoiceStatus.Paid;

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

			// Payments on drafts or voided invoices would corrupt AR balances.
			if (invoice.Status == InvoiceStatus.Draft)
			{
				result.Outcome = RecordPaymentOutcome.Draft;
				result.Message = "This invoice is still a draft. Finalize it before recording payments.";
				return result;
			}

			if (invoice.Status == InvoiceStatus.Cancelled)
			{
				result.Outcome = RecordPaymentOutcome.Cancelled;
				result.Message = "This invoice was voided, so payments cannot be recorded on it.";
				return result;
			}
			// ===== VALIDATION =====
			// A payment, store credit, or both may be applied
			var hasPayment = model.PaymentAmount > 0;
			var hasStoreCredit = model.ApplyStoreCredit && model.StoreCreditToApply > 0;

			// Must have either payment or store credit
			if (!hasPayment && !hasStoreCredit)
			{
				result.ValidationErrors.Add(new KeyValuePair<string, string>(string.Empty,
					isModal ? "Please enter a payment amount or apply store credit." : "Either a payment amount or store credit must be applied."));
			}

			// Only require payment method if entering payment amount
			if (hasPayment && string.IsNullOrWhiteSpace(model.PaymentMethod))
			{
				result.ValidationErrors.Add(new KeyValuePair<string, string>(nameof(model.PaymentMethod),
					"Payment method is required when entering a payment amount."));
			}

			ValidateProcessorFields(model, hasPayment, processorTransactionId, result.ValidationErrors);

			// The caller can also flag its own validation failure. The error list may then be
			// empty, and Message, the first error's value, is null.
			if (result.ValidationErrors.Count > 0 || model.CallerValidationFailed)
			{
				result.Outcome = RecordPaymentOutcome.ValidationFailed;
				result.Message = result.ValidationErrors.FirstOrDefault().Value;
				return result;
			}
			// ===== END VALIDATION =====

			var soIdsToRecalculate = new HashSet<int>();
			int? modalSalesOrderId = null;

			if (isModal)
			{
				// Get customer for store credit
				Customer? customer;
				// A standalone invoice carries its customer directly; a job or sales-order invoice
				// takes the customer from the job first, then from the sales order.
				if (invoice.IsStandalone)
				{
					customer = invoice.Customer;
				}
				else
				{
					customer = invoice.Job?.Customer ?? invoice.SalesOrder?.Customer;
				}

				// Store-credit portion that will actually be applied, used to bound the
				// payment check.
				decimal previewStoreCreditApplied = (hasStoreCredit && customer != null)
					? Math.Min(Math.Min(model.StoreCreditToApply, customer.StoreCreditBalance), invoice.BalanceDue)
					: 0;

				// Check for overpayment (include store credit that will actually be applied)
				if (model.PaymentAmount > invoice.BalanceDue - previewStoreCreditApplied + 0.005m)
				{
					// Example: balance due 100.00 with 30.00 of credit requested and 20.00 on the
					// customer's balance gives a preview credit of 20.00. A payment up to 80.005
					// then passes, and 80.01 is refused as an overpayment.
					result.Outcome = RecordPaymentOutcome.Overpayment;
					result.Message = $"That would overpay the invoice — the balance due is {invoice.BalanceDue:C}.";
					return result;
				}

				// Apply store credit first.
				if (hasStoreCredit && customer != null)
				{
					// Modal credit is not all-or-nothing: it takes what the customer holds, up to
					// the request and up to the balance due, so a partly funded request still
					// applies the available part.
					var creditToApply = Math.Min(model.StoreCreditToApply, customer.StoreCreditBalance);
					// Cap to balance due (nothing to apply if already fully paid)
					creditToApply = Math.Min(creditToApply, invoice.BalanceDue);
					
					if (creditToApply > 0)
					{
						customer.StoreCreditBalance -= creditToApply;
						customer.ModifiedBy = user.Email;
						customer.ModifiedDate = DateTime.UtcNow;
						customer.IsPendingSync = true;

						invoice.StoreCreditApplied += creditToApply;
					}
				}

				// Record cash payment if any
				if (hasPayment)
				{
					var payment = new InvoicePayment
					{
						InvoiceId = invoice.Id,
						Amount = model.PaymentAmount,
						PaymentDate = model.PaymentDate,
						PaymentMethod = model.PaymentMethod,
						ReferenceNumber = model.ReferenceNumber,
						CreatedBy = user.Email,
						CreatedDate = DateTime.UtcNow
					};
					// Processor fields are copied only for a processor other than None.
					ApplyProcessorFields(payment, model, processorTransactionId);
					_context.InvoicePayments.Add(payment);
					result.Payment = payment;

					invoice.AmountPaid += model.PaymentAmount;
				}

				// Update invoice status
				if (invoice.BalanceDue <= 0.005m)
				{
					// Up to half a cent of residue counts as settled. Modal payments stamp
					// PaidDate with the current UTC time, while the full-page path uses the
					// entered payment date.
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

				// Capture pre-update statuses for update history descriptions
				var oldJobPaymentStatus = invoice.Job?.PaymentStatus;
				var oldSoPaymentStatus = invoice.SalesOrder?.PaymentStatus;

				if (invoice.Job != null)
				{
					await UpdateJobPaymentStatusAsync(invoice.Job, user.Email);
				}

				// For a consolidated invoice, the source invoices are settled when this one became
				// Paid; otherwise their job and sales-order statuses are refreshed. Affected sales
				// orders are queued in soIdsToRecalculate.
				await CascadeConsolidatedPaymentAsync(invoice, invoice.Status == InvoiceStatus.Paid, model.PaymentDate, user.Email, soIdsToRecalculate);

				// Update sales order if linked
				modalSalesOrderId = invoice.SalesOrderId;
				// The sales order is re-summed across all of its included invoices, this one among
				// them with its new amounts. Consolidated invoices are skipped because their sales
				// orders are handled by the cascade. Example: an order total of 300.00 with 120.00
				// paid and 30.00 of credit is Partial, 300.00 or more is Paid, and nothing at all
				// is Pending.
				if (invoice.SalesOrderId != null && invoice.SalesOrder != null && !invoice.IsConsolidatedInvoice)
				{
					var so = invoice.SalesOrder;
					var soAmountPaid = so.Invoices.Sum(i => i.AmountPaid);
					var soStoreCredit = so.Invoices.Sum(i => i.StoreCreditApplied);
					var soTotalPaid = soAmountPaid + soStoreCredit;

					so.AmountPaid = soAmountPaid;
					so.StoreCreditApplied = soStoreCredit;
					if (soTotalPaid >= so.TotalAmount)
					{
						so.PaymentStatus = "Paid";
					}
					else if (soTotalPaid > 0)
					{
						so.PaymentStatus = "Partial";
					}
					else
					{
						so.PaymentStatus = "Pending";
					}

					so.IsPendingSync = true;
				}

				// ===== JOB/SO UPDATE HISTORY (Modal Version) =====
				var userName = $"{user.FirstName} {user.LastName}".Trim();

				// Log payment
				if (invoice.JobId != null)
				{
					if (hasPayment)
					{
						AddJobUpdate(invoice.JobId.Value, JobUpdateType.Payment,
							$"Payment of {model.PaymentAmount:C} recorded via {model.PaymentMethod} on invoice {invoice.InvoiceNumber}",
							user.Email, userName);
					}
					if (hasStoreCredit && model.StoreCreditToApply > 0)
					{
						AddJobUpdate(invoice.JobId.Value, JobUpdateType.Payment,
							$"Store credit of {model.StoreCreditToApply:C} applied to invoice {invoice.InvoiceNumber}",
							user.Email, userName);
					}
					// Log payment status change
					if (invoice.Job?.PaymentStatus != oldJobPaymentStatus)
					{
						AddJobUpdate(invoice.JobId.Value, JobUpdateType.StatusChange,
							$"Payment status changed from {oldJobPaymentStatus ?? "None"} to {invoice.Job?.PaymentStatus}",
							user.Email, userName);
					}
				}

				// Log payment on sales order
				if (modalSalesOrderId != null)
				{
					if (hasPayment)
					{
						AddSalesOrderUpdate(modalSalesOrderId.Value, SalesOrderUpdateType.PaymentUpdate,
							$"Payment of {model.PaymentAmount:C} recorded via {model.PaymentMethod} on invoice {invoice.InvoiceNumber}",
							user.Email, userName);
					}
					if (hasStoreCredit && model.StoreCreditToApply > 0)
					{
						AddSalesOrderUpdate(modalSalesOrderId.Value, SalesOrderUpdateType.PaymentUpdate,
							$"Store credit of {model.StoreCreditToApply:C} applied to invoice {invoice.InvoiceNumber}",
							user.Email, userName);
					}
					// Log payment status change on sales order
					if (invoice.SalesOrder?.PaymentStatus != oldSoPaymentStatus)
					{
						AddSalesOrderUpdate(modalSalesOrderId.Value, SalesOrderUpdateType.PaymentUpdate,
							$"Payment status changed from {oldSoPaymentStatus} to {invoice.SalesOrder?.PaymentStatus}",
							user.Email, userName, oldSoPaymentStatus?.ToString(), invoice.SalesOrder?.PaymentStatus.ToString());
					}
				}
			}
			else
			{
				// Full page view
				_logger.LogInformation("Recording payment - Invoice {InvoiceId} current AmountPaid: {CurrentAmount}, Adding: {PaymentAmount}",
					invoice.Id, invoice.AmountPaid, model.PaymentAmount);

				// CHECK: Compare edited amount + store credit to balance BEFORE updating
				var balanceDueBefore = invoice.BalanceDue;
				// isPartialPayment compares the entered cash plus the requested credit with the
				// balance before anything changes. It is used only to choose the wording of the
				// note written below.
				var totalPaymentAndCredit = model.PaymentAmount + (model.ApplyStoreCredit ? model.StoreCreditToApply : 0);
				var isPartialPayment = totalPaymentAndCredit < balanceDueBefore;
				
				_logger.LogInformation("Payment comparison - Amount: {PaymentAmount}, StoreCreditToApply: {StoreCredit}, Balance Due Before: {BalanceDue}, Is Partial: {IsPartial}",
					model.PaymentAmount, model.ApplyStoreCredit ? model.StoreCreditToApply : 0, balanceDueBefore, isPartialPayment);

				// UPDATE invoice
				if (model.PaymentAmount > 0)
				{
					// Cash is added before credit, so the credit below is capped by the balance
					// left after this payment.
					invoice.AmountPaid += model.PaymentAmount;
				}
				invoice.ModifiedBy = user.Email;

				invoice.IsPendingSync = true;

				// Apply store credit
				if (model.ApplyStoreCredit && model.StoreCreditToApply > 0)
				{
					var customer = invoice.IsStandalone
						? invoice.Customer
						: invoice.Job?.Customer ?? invoice.SalesOrder?.Customer;

					// Full-page credit is all-or-nothing on the customer's side: nothing is
					// applied unless the balance covers the whole request, and then at most the
					// remaining balance due is taken. Example: 50.00 requested, 80.00 held and
					// 30.00 still due after cash apply 30.00.
					if (customer != null && customer.StoreCreditBalance >= model.StoreCreditToApply)
					{
						var creditApplied = Math.Min(model.StoreCreditToApply, invoice.BalanceDue);
						invoice.StoreCreditApplied += creditApplied;
						customer.StoreCreditBalance -= creditApplied;
						customer.ModifiedDate = DateTime.UtcNow;
						customer.ModifiedBy = user.Email;
						customer.IsPendingSync = true;
					}
				}

				// Create payment record for cash amount only
				if (model.PaymentAmount > 0)
				{
					var payment = new InvoicePayment
					{
						InvoiceId = invoice.Id,
						Amount = model.PaymentAmount,
						PaymentDate = model.PaymentDate,
						PaymentMethod = model.PaymentMethod,
						ReferenceNumber = model.ReferenceNumber,
						CreatedBy = user.Email,
						CreatedDate = DateTime.UtcNow
					};
					ApplyProcessorFields(payment, model, processorTransactionId);
					_context.InvoicePayments.Add(payment);
					result.Payment = payment;
				}

				// Check if invoice is now fully paid (including store credit)
				bool isConsolidatedFullyPaid = false;
				if (invoice.BalanceDue <= 0.005m)
				{
					invoice.Status = InvoiceStatus.Paid;
					// PaidDate is the entered payment date here, and only a consolidated invoice
					// settled by this payment cascades as fully paid.
					invoice.PaidDate = model.PaymentDate;
					isConsolidatedFullyPaid = invoice.IsConsolidatedInvoice;
				}
				else if (invoice.AmountPaid > 0 || invoice.StoreCreditApplied > 0)
				{
					invoice.Status = InvoiceStatus.PartiallyPaid;
				}

				// CASCADE: Update Job payment status
				if (!invoice.IsStandalone && invoice.Job != null)
				{
					await UpdateJobPaymentStatusAsync(invoice.Job, user.Email);
				}

				await CascadeConsolidatedPaymentAsync(invoice, isConsolidatedFullyPaid, model.PaymentDate, user.Email, soIdsToRecalculate);

				// CASCADE: Update Sales Order payment status
				if (invoice.SalesOrderId != null && !invoice.IsConsolidatedInvoice)
				{
					// Loaded fresh with its invoices because the full-page query did not include
					// them; the order is also queued for recalculation after the save.
					var so = await _context.SalesOrders
						.Include(so => so.Invoices)
						.FirstOrDefaultAsync(so => so.Id == invoice.SalesOrderId);

					if (so != null)
					{
						var soAmountPaid = so.Invoices.Sum(i => i.AmountPaid);
						var soStoreCredit = so.Invoices.Sum(i => i.StoreCreditApplied);
						var soTotalPaid = soAmountPaid + soStoreCredit;

						so.AmountPaid = soAmountPaid;
						so.StoreCreditApplied = soStoreCredit;
						// Determine SO payment status based on totals
						if (soTotalPaid >= so.TotalAmount)
						{
							so.PaymentStatus = "Paid";
						}
						else if (soTotalPaid > 0)
						{
							so.PaymentStatus = "Partial";
						}
						else
						{
							so.PaymentStatus = "Pending";
						}

						so.IsPendingSync = true;
						
						// Mark for recalculation at the end (after SaveChanges)
						soIdsToRecalculate.Add(so.Id);
						
						_logger.LogInformation("Synced payment to sales order {SalesOrderId}: AmountPaid = {AmountPaid}, Status = {Status}",
							so.Id, so.AmountPaid, so.PaymentStatus);
					}
				}

				// The invoice and its job are forced to Modified, so every property is written in
				// the save and not only those that change tracking detected.
				_context.Entry(invoice).State = EntityState.Modified;
				if (!invoice.IsStandalone && invoice.Job != null)
				{
					_context.Entry(invoice.Job).State = EntityState.Modified;
				}

				// Append payment note with timestamp
				var paymentType = isPartialPayment ? "Partial payment" : "Payment";
				// Example note: "Partial payment of 40.00 received on" the payment date at the
				// current local time, "via Card (Ref: 123)", with the amount formatted as currency
				// in the current culture. It is prepended with a blank line, so the newest note
				// comes first.
				var paymentNote = $"{paymentType} of {model.PaymentAmount:C} received on {model.PaymentDate:d} at {DateTime.Now:h:mm tt}";
				if (!string.IsNullOrWhiteSpace(model.PaymentMethod))
				{
					paymentNote += $" via {model.PaymentMethod}";
				}
				if (!string.IsNullOrWhiteSpace(model.ReferenceNumber))
				{
					paymentNote += $" (Ref: {model.ReferenceNumber})";
				}
				
				// Prepend payment note to existing notes
				invoice.Notes = string.IsNullOrWhiteSpace(invoice.Notes) 
					? paymentNote 
					: paymentNote + "\n\n" + invoice.Notes;
			}

			// The modal path's sales order is recalculated after the save as well
			if (modalSalesOrderId != null)
			{
				// The modal path queues its sales order here, consolidated or not, so the transfer
				// service recalculates it after the save.
				soIdsToRecalculate.Add(modalSalesOrderId.Value);
			}

			int changeCount;
			try
			{
				// The one save persists the invoice, payment, customer, job, sales orders and
				// history entries, and the lock is committed right after it.
				changeCount = await _context.SaveChangesAsync();
				if (paymentLock != null)
				{
					await paymentLock.CommitAsync();
				}
				_logger.LogInformation("Payment saved on invoice {InvoiceId}: AmountPaid {AmountPaid}, Status {Status}, {ChangeCount} entities modified",
					invoice.Id, invoice.AmountPaid, invoice.Status, changeCount);
			}
			catch (Exception saveEx)
			{
				_logger.LogError(saveEx, "Error recording payment for invoice {InvoiceId}", invoice.Id);
				result.Outcome = RecordPaymentOutcome.SaveFailed;
				// The payment is cleared from the result because it was never stored.
				result.Payment = null;

				// Reset ChangeTracker to remove the failed statuses
				_context.ChangeTracker.Clear();

				result.Error = saveEx;
				return result;
			}

			result.Outcome = RecordPaymentOutcome.Success;

			// Recalculate linked SOs after payment save
			foreach (var soId in soIdsToRecalculate)
			{
				try
				{
					// Each queued sales order is recalculated on its own after the commit. A
					// failure is logged and neither changes the Success outcome nor stops the
					// remaining orders.
					await _salesOrderTransferService.RecalculateSalesOrderStatusAsync(soId);
				}
				catch (Exception ex)
				{
					// The payment is already saved; a failure here must not masquerade as one.
					_logger.LogError(ex,
						"Payment on invoice {InvoiceId} was saved, but recalculating sales order {SalesOrderId} failed",
						invoice.Id, soId);
				}
			}

			if (_webhooks != null && !wasAlreadyPaid && invoice.Status == InvoiceStatus.Paid)
			{
				await _webhooks.EmitAsync(invoice.OrganizationId, "invoice.paid", BuildInvoiceWebhookData(invoice));
			}

			return result;
		}
		finally
		{
			// The lock is disposed on every exit from the try, whether the payment was committed,
			// refused or failed.
			if (paymentLock != null)
			{
				await paymentLock.DisposeAsync();
			}
		}
	}

	/// <summary>
	/// Mirrors an invoice's post-payment state onto the source invoices it was
	/// consolidated from: fully paid settles each source's recorded amounts to its
	/// total; anything less re-derives every source's Job/SO payment status. Queues
	/// impacted SOs into <paramref name="soIdsToRecalculate"/> for post-save recalculation.
	/// </summary>
	private async Task CascadeConsolidatedPaymentAsync(
		Invoice invoice,
		bool fullyPaid,
		DateTime paidDate,
		string? modifiedBy,
		HashSet<int> soIdsToRecalculate)
	{
		// Only a consolidated invoice with a stored source list does anything. The list is JSON,
		// an array of invoice ids such as [12,15], and malformed text throws a JsonException from
		// the deserializer.
		if (!invoice.IsConsolidatedInvoice || string.IsNullOrEmpty(invoice.SourceInvoiceIds))
		{
			return;
		}

		var sourceResult = JsonSerializer.Deserialize<List<int>>(invoice.SourceInvoiceIds);
		_logger.LogInformation("Deserialized {Count} source invoice IDs: {Ids}",
			sourceResult?.Count ?? 0,
			sourceResult != null ? string.Join(", ", sourceResult) : "none");
		if (sourceResult == null || !sourceResult.Any())
		{
			_logger.LogWarning("No source invoice IDs found for consolidated invoice {InvoiceId}", invoice.Id);
			return;
		}

		// Sources are looked up within the consolidated invoice's organization only; ids that
		// match nothing are skipped, which the logged count shows.
		var sourceInvoices = await _context.Invoices
			.Include(i => i.Job)
			.Include(i => i.SalesOrder)
				.ThenInclude(so => so!.Invoices)
			.Where(i => i.OrganizationId == invoice.OrganizationId && sourceResult.Contains(i.Id))
			.ToListAsync();

		_logger.LogInformation("Loaded {Count} source invoices from database", sourceInvoices.Count);

		if (fullyPaid)
		{
			// Mark all source invoices as fully paid
			_logger.LogInformation("Consolidated invoice is FULLY PAID - updating all source invoices");
			foreach (var sourceInvoice in sourceInvoices)
			{
				_logger.LogInformation("Updating source invoice {InvoiceId} (Job: {JobId}, SO: {SOId})",
					sourceInvoice.Id, sourceInvoice.JobId ?? 0, sourceInvoice.SalesOrderId ?? 0);
				sourceInvoice.PaidDate = paidDate;
				// Settling sets each source's AmountPaid to its Total and leaves its Status as it
				// is. Job status re-derivation falls back to consolidated invoices when a job has
				// nothing live, so these amounts are what it reads.
				sourceInvoice.AmountPaid = sourceInvoice.Total;
				sourceInvoice.ModifiedBy = modifiedBy;
				sourceInvoice.IsPendingSync = true;
				_context.Entry(sourceInvoice).State = EntityState.Modified;

				// Ensure Job and SO are also updated
				if (sourceInvoice.Job != null)
				{
					await UpdateJobPaymentStatusAsync(sourceInvoice.Job, modifiedBy!);
					_context.Entry(sourceInvoice.Job).State = EntityState.Modified;
				}

				if (sourceInvoice.SalesOrder != null)
				{
					_logger.LogInformation("Updating SalesOrder {SOId} from its invoices", sourceInvoice.SalesOrder.Id);
					sourceInvoice.SalesOrder.AmountPaid = sourceInvoice.SalesOrder.Invoices.Sum(i => i.AmountPaid);
					// The sales order is re-summed from its invoices' amounts and store credit, so
					// it stays Partial while other linked invoices still have balances.
					sourceInvoice.SalesOrder.StoreCreditApplied = sourceInvoice.SalesOrder.Invoices.Sum(i => i.StoreCreditApplied);
					// Example: a sales order totalling 500.00 whose invoices now sum to 350.00
					// paid plus 150.00 of credit becomes Paid; at 400.00 in all it becomes
					// Partial.
					sourceInvoice.SalesOrder.PaymentStatus = sourceInvoice.SalesOrder.AmountPaid + sourceInvoice.SalesOrder.StoreCreditApplied >= sourceInvoice.SalesOrder.TotalAmount ? "Paid" : "Partial";
					sourceInvoice.SalesOrder.IsPendingSync = true;
					soIdsToRecalculate.Add(sourceInvoice.SalesOrder.Id);
					_context.Entry(sourceInvoice.SalesOrder).State = EntityState.Modified;
				}
			}
			_logger.LogInformation("Marked {Count} source invoices as fully paid for consolidated invoice {InvoiceId}", sourceInvoices.Count, invoice.Id);
		}
		else
		{
			// Update payment status on Job/SO based on partial payment
			_logger.LogInformation("Consolidated invoice is PARTIALLY PAID - updating Job/SO payment status");
			foreach (var sourceInvoice in sourceInvoices)
			{
				if (sourceInvoice.Job != null)
				{
					await UpdateJobPaymentStatusAsync(sourceInvoice.Job, modifiedBy!);
					_context.Entry(sourceInvoice.Job).State = EntityState.Modified;
				}

				// In the partial case the sources keep their amounts. A sales order already Paid
				// is left alone, and any other becomes Partial even when nothing has been summed
				// yet.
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

	/// <summary>
	/// Acquires the payment path's serialization lock for <paramref name="invoiceIds"/>.
	/// </summary>
	/// <param name="lockCustomer">
	/// Also locks the customers reachable from <paramref name="invoiceIds"/>.
	/// </param>
	public Task<Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction> BeginPaymentLockAsync(
		int orgId, IReadOnlyCollection<int> invoiceIds, bool lockCustomer) =>
		Services.Payments.BalanceLock.BeginAsync(_context, orgId, new Services.Payments.BalanceLockScope { InvoiceIds = invoiceIds, IncludeCustomers = lockCustomer });

	/// <summary>
	/// Mirrors a payment change on a consolidated invoice onto the invoices it was
	/// consolidated from. A consolidated invoice newly fully paid settles the sources;
	/// one no longer paid re-derives each previously settled source's amount paid from
	/// its own payments, and the Job/SO payment status is recomputed.
	/// </summary>
	public async Task ApplyConsolidatedPaymentChangeAsync(
		Invoice invoice, bool wasPaid, string? modifiedBy)
	{
		if (!invoice.IsConsolidatedInvoice || string.IsNullOrEmpty(invoice.SourceInvoiceIds))
		{
			return;
		}

		var soIds = new HashSet<int>();
		// Three cases: a newly Paid invoice settles its sources through the cascade, one still
		// Paid does nothing, and one not Paid re-derives the sources below, unsettling their
		// amounts first if it was Paid before.
		if (invoice.Status == InvoiceStatus.Paid)
		{
			if (!wasPaid)
			{
				await CascadeConsolidatedPaymentAsync(invoice, true,
					invoice.PaidDate ?? DateTime.UtcNow, modifiedBy, soIds);
			}
			return;
		}

		var sourceResult = JsonSerializer.Deserialize<List<int>>(invoice.SourceInvoiceIds) ?? new List<int>();
		var sources = await _context.Invoices
			.Include(i => i.Job)
			.Include(i => i.Payments)
			.Include(i => i.SalesOrder)
				.ThenInclude(so => so != null ? so.Invoices : null)
			.Where(i => i.OrganizationId == invoice.OrganizationId && sourceResult.Contains(i.Id))
			.ToListAsync();

		if (wasPaid)
		{
			// Unsettle: each source's amount paid comes back from its own recorded payments.
			foreach (var payment in sources)
			{
				// Example: a source with a Total of 200.00 and 50.00 of its own recorded payments
				// goes back to 50.00 paid; payments above the total are capped at 200.00.
				payment.AmountPaid = Math.Min(
					payment.Payments.Sum(p => p.Amount),
					payment.Total);
				payment.PaidDate = null;
				payment.ModifiedBy = modifiedBy;
				payment.ModifiedDate = DateTime.UtcNow;
				payment.IsPendingSync = true;
			}
		}

		// Several sources can share a job, and Distinct drops repeats of the same tracked job so
		// each is re-derived once.
		foreach (var job in sources
			.Select(i => i.Job)
			.OfType<Job>()
			.Distinct())
		{
			await UpdateJobPaymentStatusAsync(job, modifiedBy);
		}

		// True when the consolidated invoice has any cash or credit on it; it then keeps a sales
		// order with nothing summed at Partial instead of Pending.
		var storeCreditActive = invoice.AmountPaid > 0 || invoice.StoreCreditApplied > 0;
		foreach (var so in sources
			.Select(i => i.SalesOrder)
			.OfType<SalesOrder>()
			.Distinct())
		{
			// Recompute from the sales order's invoices (loaded via the include above).
			so.AmountPaid = so.Invoices.Sum(i => i.AmountPaid);
			so.StoreCreditApplied = so.Invoices.Sum(i => i.StoreCreditApplied);
			var soTotalPaid = so.AmountPaid + so.StoreCreditApplied;
			so.PaymentStatus = soTotalPaid >= so.TotalAmount
				? "Paid"
				: soTotalPaid > 0 || storeCreditActive ? "Partial" : "Pending";
			so.IsPendingSync = true;
		}
	}

	/// <summary>
	/// Finds an existing payment on the invoice's own org by its processor identity —
	/// (org, processor, processor-name, processor-transaction-id) is the contract.
	/// </summary>
	private Task<InvoicePayment?> FindProcessorPaymentAsync(
		int orgId, PaymentProcessor processor, string processorName, string transactionId)
	{
		// Processor names compare case-insensitively.
		var name = processorName.ToUpperInvariant();
		// Untracked lookup ordered by Id, so the earliest matching payment wins. The name matches
		// when the stored value uppercased equals the uppercased input, or when it equals the
		// input exactly, and a payment without a processor name never matches.
		return _context.InvoicePayments.AsNoTracking()
			.Where(p => p.Invoice.OrganizationId == orgId
				&& p.Processor == processor
				&& p.ProcessorTransactionId == transactionId
				&& p.ProcessorName != null
				&& (p.ProcessorName.ToUpper() == name
					|| p.ProcessorName == processorName))
			.OrderBy(p => p.Id)
			.FirstOrDefaultAsync();
	}

	private static RecordPaymentResult ExistingProcessorPayment(
		RecordPaymentResult result, InvoicePayment existing, int invoiceId, string transactionId)
	{
		// Same business key on a different invoice: report a conflict rather than
		// answering "already recorded" for a payment that belongs elsewhere.
		if (existing.InvoiceId != invoiceId)
		{
			result.Outcome = RecordPaymentOutcome.TransactionConflict;
			result.Message = $"Processor transaction '{transactionId}' is already recorded on another invoice.";
			return result;
		}

		// Same invoice: the retry succeeds without recording anything and returns the original,
		// untracked payment from the lookup.
		result.Outcome = RecordPaymentOutcome.Success;
		result.AlreadyRecorded = true;
		result.Payment = existing;
		result.Message = "This processor payment was already recorded.";
		return result;
	}

	private static void ValidateProcessorFields(
		PaymentRequest model, bool hasPayment, string? transactionId,
		List<KeyValuePair<string, string>> errors)
	{
		void Add(string field, string message) => errors.Add(new(field, message));
		// An undefined enum value gets one error and stops, so no further field errors pile up for
		// it.
		if (!Enum.IsDefined(model.Processor))
		{
			Add(nameof(model.Processor), "Unknown payment processor.");
			return;
		}

		if (model.Processor == PaymentProcessor.None)
		{
			// None = manual entry; processor identifying fields are not accepted.
			if (transactionId != null || model.ProcessorFee is not null
				|| !string.IsNullOrWhiteSpace(model.ProcessorName))
			{
				Add(nameof(model.Processor), "Set the processor when sending a processor name, transaction id or fee.");
			}
			return;
		}

		// Any processor other than None and Other is refused with a single error.
		if (model.Processor != PaymentProcessor.Other)
		{
			Add(nameof(model.Processor), "Square and Stripe are reserved for Flex's built-in connectors. Send processor Other with processorName.");
			return;
		}

		// Processor Other requires a positive amount, a name of at most 50 trimmed characters, a
		// transaction id of at most 100 characters and, when given, a fee between 0 and the
		// payment amount; each failing rule adds its own error.
		if (!hasPayment)
		{
			Add(nameof(model.PaymentAmount), "A processor payment needs an amount greater than zero.");
		}

		if (string.IsNullOrWhiteSpace(model.ProcessorName))
		{
			Add(nameof(model.ProcessorName), "Name the processor (for example Helcim) when the processor is Other.");
		}
		else if (model.ProcessorName!.Trim().Length > ProcessorNameMaxLength)
		{
			Add(nameof(model.ProcessorName), $"The processor name can be at most {ProcessorNameMaxLength} characters.");
		}

		if (transactionId != null && transactionId.Length > ProcessorTransactionIdMaxLength)
		{
			Add(nameof(model.ProcessorTransactionId),
				$"The processor transaction id can be at most {ProcessorTransactionIdMaxLength} characters.");
		}

		if (model.ProcessorFee is { } fee)
		{
			// Example: a 100.00 payment accepts a fee of 3.20 or of 100.00 but refuses 100.01 or
			// -1. Without a payment only a negative fee is refused here, since the missing amount
			// is already reported.
			if (fee < 0 || (hasPayment && fee > model.PaymentAmount))
			{
				Add(nameof(model.ProcessorFee), "The processor fee must be between 0 and the payment amount.");
			}
		}
	}

	private static void ApplyProcessorFields(
		InvoicePayment payment, PaymentRequest model, string? transactionId)
	{
		// Manual entries store no processor fields, so the payment keeps its defaults.
		if (model.Processor == PaymentProcessor.None)
		{
			return;
		}

		payment.Processor = model.Processor;
		payment.ProcessorName = model.ProcessorName?.Trim();
		payment.ProcessorTransactionId = transactionId;
		payment.ProcessorFee = model.ProcessorFee;
		// A payment recorded without a fee is marked Pending rather than zero, so a fee of 0 and a
		// missing fee stay distinct.
		payment.FeeStatus = model.ProcessorFee is null
			? PaymentFeeStatus.Pending
			: PaymentFeeStatus.Known;
	}

	/// <summary>
	/// Finalizes a draft and saves, or, for an invoice already past draft, only touches its
	/// modified stamps before saving. Returns null when the invoice is not in the organization. The
	/// includes load everything FinalizeInvoiceCoreAsync reads: job lines with item templates for
	/// descriptions, the job's customer for releasing excess credit, and the existing line items it
	/// checks before building new ones.
	/// </summary>
	public async Task<Invoice?> MarkSentAsync(int invoiceId, int orgId, string actorUserId)
	{
		var user = await RequireUserAsync(actorUserId);

		var invoice = await _context.Invoices
			.Include(i => i.LineItems)
			.Include(i => i.Customer)
			.Include(i => i.SalesOrder)
				.ThenInclude(so => so!.Customer)
			.Include(i => i.Job)
				.ThenInclude(j => j!.Items)
				.ThenInclude(ji => ji.ItemTemplate)
			.Include(i => i.Job)
				.ThenInclude(j => j!.LaborItems)
			.Include(i => i.Job)
				.ThenInclude(j => j!.CustomCharges)
			.Include(i => i.Job)
				.ThenInclude(j => j!.Customer)
			.Include(i => i.Organization)
			.Include(i => i.InvoiceNotes)
			.FirstOrDefaultAsync(i => i.Id == invoiceId && i.OrganizationId == orgId);

		if (invoice == null)
		{
			return null;
		}

		if (invoice.Status == InvoiceStatus.Draft)
		{
			await FinalizeInvoiceCoreAsync(invoice, user);
		}
		else
		{
			invoice.ModifiedBy = user.Email;
			invoice.IsPendingSync = true;
		}

		await _context.SaveChangesAsync();
		return invoice;
	}

	/// <summary>
	/// The uninvoiced residual of the job against what was already billed. The set-based
	/// math lives in <see cref="IInvoicedLineService.ComputeUnbilledDeltaAsync"/>; this
	/// supplies the job's current resolved prices.
	/// </summary>
	public async Task<UnbilledDelta> ComputeDeltaWithCreditsAsync(Job job, BilledLineSets billed)
	{
		// Prices are resolved by the pricing service first, so the delta compares the billed lines
		// with current prices, tier credits included.
		var resolvedPrices = await _jobPricingService.GetResolvedPricesAsync(job.Id);
		return await _invoicedLineService.ComputeUnbilledDeltaAsync(job, billed, resolvedPrices);
	}

	/// <summary>
	/// The org's counter sale mode setting. Defaults to true (counter sale mode) when the
	/// org has no settings row yet.
	/// </summary>
	public async Task<bool> IsCounterSalesModeAsync(int organizationId)
	{
		// Selecting a nullable bool tells a missing settings row (null, which defaults to counter
		// sale mode) apart from a stored false; a plain bool would read a missing row as false.
		var counterSalesMode = await _context.OrganizationSettings
			.AsNoTracking()
			.Where(s => s.OrganizationId == organizationId)
			.Select(s => (bool?)s.CounterSalesMode)
			.FirstOrDefaultAsync();
		return counterSalesMode ?? true;
	}

	public static string? GetInvoiceGenerationBlockReason(Job job)
	{
		// Returns the first reason generation is refused, or null when it is allowed: a cancelled
		// job, or an estimate with several options and none chosen.
		if (job.Status == JobStatus.Cancelled)
		{
			return "Invoices cannot be generated for cancelled jobs.";
		}

		if (job.HasMultipleOptions && !job.SelectedOptionId.HasValue)
		{
			return "An estimate option must be selected before generating an invoice.";
		}

		return null;
	}

	/// <summary>
	/// Counter-sale fulfilment — sells the job's items as a direct sale when the invoice
	/// is generated. No-op outside counter sale mode.
	/// </summary>
	public async Task FulfillJobItemsForInvoiceAsync(Job job, ApplicationUser user)
	{
		if (!await IsCounterSalesModeAsync(job.OrganizationId))
		{
			return;
		}

		// Item2 of the transfer result is the number of items sold, and a history note is added
		// only when at least one item was sold.
		var directSold = (await _jobTransferService.CreateDirectSaleAsync(job.Id, user.Id, $"{user.FirstName} {user.LastName}".Trim())).Item2;
		if (directSold > 0)
		{
			AddJobUpdate(job.Id, JobUpdateType.GeneralNote, $"{directSold} item(s) marked as sold (direct sale) during invoice generation", user.Email, $"{user.FirstName} {user.LastName}".Trim());
		}
	}

	public static void ApplyInvoiceStatusJump(Job job, bool counterSalesMode)
	{
		// Counter sale mode always moves the job to Invoiced. Otherwise a job still before
		// Completed keeps its status and only a later one jumps. JobStatusDefinitionId is not
		// touched here.
		if (!counterSalesMode && JobLifecycle.IsBeforeCompleted(job.Status))
		{
			return;
		}

		job.Status = JobStatus.Invoiced;
		// Stamp the completed date if the job hasn't been completed yet via the normal flow.
		job.CompletedDate ??= DateTime.UtcNow;
	}

	public async Task PublishDraftJobForInvoiceAsync(Job job, ApplicationUser user)
	{
		// Generating an invoice publishes a draft estimate; any other status is left alone.
		if (job.Status != JobStatus.Draft)
		{
			return;
		}

		// A draft with a scheduled date becomes Scheduled, otherwise Estimated. A job that uses
		// status definitions gets the organization's system definition for that status when one
		// exists.
		var publishedStatus = job.ScheduledDate.HasValue ? JobStatus.Scheduled : JobStatus.Estimated;
		if (job.JobStatusDefinitionId != null)
		{
			var publishedStatusDefinition = await _jobStatusService.GetSystemStatusDefinitionAsync(job.OrganizationId, publishedStatus);
			if (publishedStatusDefinition != null)
			{
				job.JobStatusDefinitionId = publishedStatusDefinition.Id;
			}
		}

		job.Status = publishedStatus;
		job.ModifiedBy = user.Email;
		AddJobUpdate(job.Id, JobUpdateType.StatusChange,
			$"Estimate published (invoice generated) — status changed from {JobStatus.Draft.GetDisplayName()} to {publishedStatus.GetDisplayName()}",
			user.Email, $"{user.FirstName} {user.LastName}".Trim(), JobStatus.Draft, publishedStatus);
	}

	/// <summary>
	/// Adds an invoice's applied store credit back to its customer's balance and appends an audit
	/// line to the customer's credit notes, one line per release. The line holds UTC timestamp,
	/// amount, user email and reason, separated by pipes. Nothing happens without credit, a
	/// customer id or a found customer. invoice.StoreCreditApplied is left unchanged, so a caller
	/// that keeps the invoice must zero it, as VoidAsync does.
	/// </summary>
	public async Task ReleaseInvoiceStoreCreditAsync(Invoice invoice, string? userEmail, string reason)
	{
		if (invoice.StoreCreditApplied <= 0 || !invoice.CustomerId.HasValue)
		{
			return;
		}

		var customer = await _context.Customers.FindAsync(invoice.CustomerId.Value);
		if (customer == null)
		{
			return;
		}

		customer.StoreCreditBalance += invoice.StoreCreditApplied;
		var auditLine = $"{DateTime.UtcNow:O}|{invoice.StoreCreditApplied}|{userEmail}|{reason}";
		customer.StoreCreditNotes = string.IsNullOrEmpty(customer.StoreCreditNotes)
			? auditLine
			: $"{customer.StoreCreditNotes}\n{auditLine}";
		customer.ModifiedDate = DateTime.UtcNow;

		_logger.LogInformation("Released {Amount} store credit from invoice {InvoiceNumber} back to customer {CustomerId} ({Reason})",
			invoice.StoreCreditApplied, invoice.InvoiceNumber, invoice.CustomerId.Value, reason);
	}

	/// <summary>
	/// Turns a draft into a Sent invoice and, for a job invoice with no lines yet, builds its lines
	/// from the job. A first invoice gets every line; a supplemental gets only unbilled lines plus
	/// tier adjustments. Subtotal, taxable base and store credit are then recomputed from those
	/// lines, and status is settled against any down payment or credit. A Completed job moves to
	/// Invoiced outside counter sale mode, the job's payment status is re-derived, and the caller
	/// saves.
	/// </summary>
	public async Task FinalizeInvoiceCoreAsync(Invoice invoice, ApplicationUser user)
	{
		invoice.Status = InvoiceStatus.Sent;
		invoice.SentDate = DateTime.UtcNow;
		invoice.ModifiedBy = user.Email;
		invoice.IsPendingSync = true;

		// A draft that already has lines keeps them untouched, so finalizing here neither rebuilds
		// nor duplicates lines.
		if (invoice.Job != null && !invoice.LineItems.Any())
		{
			int sortOrder = 0;

			// Supplemental means that some other invoice on the job, not this one, is neither a
			// draft nor voided: the rule generation uses, with the invoice itself left out.
			var isSupplemental = await _context.Invoices
				.AnyAsync(i => i.JobId == invoice.Job.Id && i.Id != invoice.Id
					&& i.Status != InvoiceStatus.Draft && i.Status != InvoiceStatus.Cancelled);

			// A supplemental invoice bills ONLY the uninvoiced delta — if it copied every
			// current line, the whole job would be invoiced twice.
			BilledLineSets billed = isSupplemental
				? await _invoicedLineService.GetBilledLineSetsAsync(invoice.Job.Id)
				: new BilledLineSets();

			// A first invoice uses the job's JobDiscountFactor, while a supplemental derives the
			// factor from DiscountPercent alone. Example: 10 percent gives 0.9, no discount gives
			// 1, and anything over 100 percent is floored at 0.
			var discountFactor = isSupplemental
				? (invoice.Job.DiscountPercent is > 0 ? Math.Max(0m, 1m - (invoice.Job.DiscountPercent.Value / 100m)) : 1m)
				: invoice.Job.JobDiscountFactor;
			invoice.JobDiscountFactor = discountFactor;
			// A supplemental without an effective discount stores no discount percent or note.
			invoice.JobDiscountPercent = isSupplemental && discountFactor >= 1m
				? null
				: invoice.Job.DiscountPercent;
			invoice.JobDiscountNote = !isSupplemental || discountFactor < 1m
				? invoice.Job.DiscountNote
				: null;

			// Resolved-configuration summaries for the invoice PDF, keyed by line id.
			var configSummaries = await GetJobConfigurationSummariesAsync(invoice.Job);

			// Unit names are fetched once for all live item templates, so each material line looks
			// its name up in memory.
			var subUnitInfo = await _subUnits.GetInfoForChildrenAsync(
				(invoice.Job.Items ?? Enumerable.Empty<JobItem>()).Where(i => !i.IsDeleted).Select(i => i.ItemTemplateId));
			foreach (var item in invoice.Job.Items ?? Enumerable.Empty<JobItem>())
			{
				if (item.IsDeleted)
				{
					continue;
				}
				// Supplemental: bill only the items that weren't already billed.
				if (isSupplemental && billed.IsBilled(item))
				{
					continue;
				}
				// The unit price is the line total divided by the quantity, rounded to cents, and
				// a zero quantity gives a zero price. Example: 10.00 for 3 units gives 3.33, so
				// the line multiplies back to 9.99 in the subtotal.
				var unitPrice = item.Quantity > 0 ? RoundMoney(item.TotalPrice / item.Quantity) : 0m;
				// The job item id and sync id link the line back to its job item;
				// OriginalUnitPrice is set only when the item carries a discount and is null
				// otherwise.
				invoice.LineItems.Add(new InvoiceLineItem
				{
					Description = item.ItemTemplate?.Name ?? "Item",
					ItemType = InvoiceLineItemType.Material,
					Quantity = item.Quantity,
					UnitOfMeasure = subUnitInfo.TryGetValue(item.ItemTemplateId, out var subUnit) ? subUnit.UnitName : null,
					UnitPrice = unitPrice,
					OriginalUnitPrice = item.DiscountPercent > 0 || item.DiscountAmount > 0 ? item.UnitPrice : null,
					DiscountPercent = item.DiscountPercent,
					DiscountAmount = item.DiscountAmount,
					Notes = item.Notes,
					ConfigurationSummary = configSummaries.GetValueOrDefault(item.Id),
					SortOrder = sortOrder++,
					JobItemId = item.Id,
					JobItemSyncId = item.SyncId
				});
			}

			foreach (var labor in invoice.Job.LaborItems ?? Enumerable.Empty<LaborItem>())
			{
				if (labor.IsDeleted)
				{
					continue;
				}
				// Supplemental: bill only the labor not yet billed.
				if (isSupplemental && billed.IsBilled(labor))
				{
					continue;
				}
				// Labor bills as one unit, at the actual customer total once hours are logged and
				// at the estimated total otherwise, rounded to cents. When discounted, the
				// original price is the override if set, otherwise hours times the customer rate.
				var laborAmount = RoundMoney(labor.ActualHours > 0
					? labor.ActualCustomerTotal
					: labor.CustomerTotal);
				invoice.LineItems.Add(new InvoiceLineItem
				{
					Description = labor.Description,
					ItemType = InvoiceLineItemType.Labor,
					Quantity = 1,
					UnitPrice = laborAmount,
					OriginalUnitPrice = labor.DiscountPercent > 0 || labor.DiscountAmount > 0
						? labor.CustomerPriceOverride
							?? (labor.ActualHours > 0 ? labor.ActualHours : labor.EstimatedHours) * labor.CustomerRate
						: null,
					DiscountPercent = labor.DiscountPercent,
					DiscountAmount = labor.DiscountAmount,
					Notes = labor.Notes,
					SortOrder = sortOrder++,
					LaborItemSyncId = labor.SyncId
				});
			}

			foreach (var charge in invoice.Job.CustomCharges ?? Enumerable.Empty<CustomCharge>())
			{
				if (charge.IsDeleted)
				{
					continue;
				}
				// Supplemental: bill only the charges not yet billed.
				if (isSupplemental && billed.IsBilled(charge))
				{
					continue;
				}
				// A custom charge bills its effective price as one unit, keeping the list price as
				// the original only when discounted.
				var chargeAmount = RoundMoney(charge.EffectivePrice);
				invoice.LineItems.Add(new InvoiceLineItem
				{
					Description = charge.Name,
					ItemType = InvoiceLineItemType.Other,
					Quantity = 1,
					UnitPrice = chargeAmount,
					OriginalUnitPrice = charge.DiscountPercent > 0 || charge.DiscountAmount > 0 ? charge.Price : null,
					DiscountPercent = charge.DiscountPercent,
					DiscountAmount = charge.DiscountAmount,
					Notes = charge.Description,
					SortOrder = sortOrder++,
					CustomChargeSyncId = charge.SyncId
				});
			}

			// Supplemental: add a tier price adjustment line for every tier credit (or
			// reversal) in the unbilled delta.
			if (isSupplemental)
			{
				// Tier credits come from a fresh delta against current resolved prices. Each
				// becomes a material line at minus its per-unit credit, so a positive credit
				// lowers the subtotal, and its description says whether a tier was reached or
				// reversed.
				var resolvedPricesForCredits = await _jobPricingService
					.GetResolvedPricesAsync(invoice.Job.Id);
				var creditDelta = await _invoicedLineService
					.ComputeUnbilledDeltaAsync(invoice.Job, billed, resolvedPricesForCredits);
				foreach (var tierCredit in creditDelta.TierCredits)
				{
					invoice.LineItems.Add(new InvoiceLineItem
					{
						Description = "Tier price adjustment — " + tierCredit.ItemName + " " +
							(tierCredit.IsReversal
								? "(reversal — returned items dropped the combined quantity below the price tier)"
								: "(combined quantity reached a lower price tier)"),
						ItemType = InvoiceLineItemType.Material,
						Quantity = tierCredit.Quantity,
						UnitPrice = -tierCredit.PerUnitCredit,
						SortOrder = sortOrder++,
						JobItemId = tierCredit.JobItemId,
						JobItemSyncId = tierCredit.JobItemSyncId
					});
				}
			}

			// Recompute subtotal from line items, net of the job-level discount.
			var rawSubtotal = RoundMoney(invoice.LineItems.Sum(li => li.Quantity * li.UnitPrice));
			// Example: lines summing to 100.00 with a factor of 0.9 give 100.00 − 10.00 = 90.00.
			// The discount is rounded on its own, and the result is floored at zero so negative
			// tier lines cannot take the subtotal below nothing.
			invoice.Subtotal = Math.Max(0m, rawSubtotal - RoundMoney(rawSubtotal * (1m - discountFactor)));

			// Recompute TaxableSubtotal (it was set before line items existed)
			if (invoice.TaxableSubtotal != null && invoice.TaxRate > 0)
			{
				// Recomputed only when a taxable base was set and the rate is positive: the lines
				// of each category the job taxes are summed, floored at zero, discounted and
				// rounded. Example: material lines of 50.00 and labor of 30.00, with only
				// materials taxed and a 0.9 factor, give 45.00.
				invoice.TaxableSubtotal = RoundMoney(Math.Max(0, invoice.LineItems
					.Where(li =>
						(li.ItemType == InvoiceLineItemType.Material && invoice.Job.TaxMaterials) ||
						(li.ItemType == InvoiceLineItemType.Labor && invoice.Job.TaxLabor) ||
						(li.ItemType == InvoiceLineItemType.Other && invoice.Job.TaxCustomCharges))
					.Sum(li => li.Quantity * li.UnitPrice)) * discountFactor);
			}

			// If store credit exceeds the new balance, release the excess
			if (invoice.StoreCreditApplied > 0 && invoice.Job.Customer != null)
			{
				// Example: 300.00 of credit on an invoice whose rebuilt Total is 280.00, with a
				// 30.00 down payment, leaves 250.00 remaining. So 50.00 goes back to the
				// customer's balance and 250.00 stays applied.
				var remainingBalance = Math.Max(0, invoice.Total - invoice.AmountPaid);
				if (invoice.StoreCreditApplied > remainingBalance)
				{
					// Credit exceeds new total - release excess back to customer
					var excess = invoice.StoreCreditApplied - remainingBalance;
					invoice.Job.Customer.StoreCreditBalance += excess;
					invoice.Job.Customer.IsPendingSync = true;
					invoice.StoreCreditApplied = remainingBalance;
				}
			}
		}

		// Update invoice status if amounts achieve full settlement
		if (invoice.AmountPaid > 0 || invoice.StoreCreditApplied > 0)
		{
			// With any cash or credit on it, the finalized invoice goes straight to Paid when at
			// most half a cent remains, and to PartiallyPaid otherwise; an invoice with neither
			// stays Sent.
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

		// Outside counter sale mode, finalizing an invoice on a completed job moves the job
		// to Invoiced.
		if (invoice.Job != null
			&& invoice.Job.Status == JobStatus.Completed
			&& !await IsCounterSalesModeAsync(invoice.Job.OrganizationId))
		{
			// In counter sale mode generation already jumped the job to Invoiced, so only the
			// other mode moves a Completed job here, taking the system Invoiced definition when
			// the job uses status definitions.
			var completedJob = invoice.Job;

			if (completedJob.JobStatusDefinitionId != null)
			{
				var invoicedStatusDefinition = await _jobStatusService.GetSystemStatusDefinitionAsync(completedJob.OrganizationId, JobStatus.Invoiced);
				if (invoicedStatusDefinition != null)
				{
					completedJob.JobStatusDefinitionId = invoicedStatusDefinition.Id;
				}
			}

			completedJob.Status = JobStatus.Invoiced;
			completedJob.CompletedDate ??= DateTime.UtcNow;
			completedJob.ModifiedBy = user.Email;
			AddJobUpdate(completedJob.Id, JobUpdateType.StatusChange,
				$"Status changed from {JobStatus.Completed.GetDisplayName()} to {JobStatus.Invoiced.GetDisplayName()} (invoice {invoice.InvoiceNumber} finalized)",
				user.Email, userName, JobStatus.Completed, JobStatus.Invoiced);
		}

		if (invoice.Job != null)
		{
			// The payment status is re-derived after the status move, so a fully paid invoice can
			// take the job on from Invoiced to Paid.
			await UpdateJobPaymentStatusAsync(invoice.Job, user.Email);
		}
		if (invoice.JobId.HasValue)
			AddJobUpdate(invoice.JobId.Value, JobUpdateType.Payment,
				$"Invoice {invoice.InvoiceNumber} finalized", user.Email, userName);
		if (invoice.SalesOrderId.HasValue)
			AddSalesOrderUpdate(invoice.SalesOrderId.Value, SalesOrderUpdateType.GeneralNote,
				$"Invoice {invoice.InvoiceNumber} finalized", user.Email, userName);
	}

	public async Task UpdateJobPaymentStatusAsync(Job job, string? modifiedBy)
	{
		// The invoices are loaded from the database into the tracked job, so the re-derivation
		// sees saved invoices alongside tracked changes made in this context.
		await _context.Entry(job).Collection(j => j.Invoices).LoadAsync();
		ApplyJobPaymentStatus(job, job.Invoices, modifiedBy);
	}

	/// <summary>
	/// Derives the job's payment status from its live invoices (falling back to the
	/// consolidated ones when that is all the job has), moving the job between Invoiced
	/// and Paid to match.
	/// </summary>
	private static void ApplyJobPaymentStatus(Job job, IEnumerable<Invoice> invoices, string? modifiedBy)
	{
		var allInvoices = invoices.ToList();
		var activeInvoices = allInvoices
			.Where(i => i.Status != InvoiceStatus.Cancelled && i.Status != InvoiceStatus.Consolidated)
			.ToList();
		// Cancelled and consolidated invoices are not live. Only when a job has no live invoice
		// are its consolidated ones used, since they carry the amounts settled through their
		// consolidated invoice.
		if (!activeInvoices.Any())
		{
			var consolidatedInvoices = allInvoices
				.Where(i => i.Status == InvoiceStatus.Consolidated)
				.ToList();
			if (consolidatedInvoices.Any())
			{
				activeInvoices = consolidatedInvoices;
			}
		}

		if (!activeInvoices.Any())
		{
			job.PaymentStatus = "Unpaid";
		}
		else if (activeInvoices.All(i => i.BalanceDue <= 0.005m))
		{
			// Example: two live invoices each with at most half a cent due give Paid and move an
			// Invoiced or Outstanding job to Paid. If one still owes and either has cash or credit
			// on it, the status is Partial, otherwise Unpaid, and either of those moves a Paid job
			// back to Invoiced.
			job.PaymentStatus = "Paid";
			if (job.Status == JobStatus.Invoiced || job.Status == JobStatus.Outstanding)
			{
				job.Status = JobStatus.Paid;
			}
		}
		else if (activeInvoices.Any(i => i.AmountPaid > 0 || i.StoreCreditApplied > 0))
		{
			job.PaymentStatus = "Partial";
			if (job.Status == JobStatus.Paid)
			{
				job.Status = JobStatus.Invoiced;
			}
		}
		else
		{
			job.PaymentStatus = "Unpaid";
			if (job.Status == JobStatus.Paid)
			{
				job.Status = JobStatus.Invoiced;
			}
		}

		// ModifiedBy and the sync flag are stamped on every call, even when nothing changed.
		job.ModifiedBy = modifiedBy;
		job.IsPendingSync = true;
	}

	/// <summary>
	/// Seeds an invoice's Payments with the job's down payment as a synthetic line and
	/// stamps the job as applied. Returns false when the job carries no unapplied down
	/// payment.
	/// </summary>
	public static bool ApplyDownPaymentToInvoice(Job job, Invoice invoice, ApplicationUser user)
	{
		// The is-not-greater-than-zero test turns away a null, zero or negative amount. A stamped
		// job has already given its down payment to an invoice, so the down payment is not seeded
		// twice.
		if (job.DownPaymentAmount is not > 0 || job.DownPaymentAppliedUtc is not null)
		{
			return false;
		}

		var note = string.IsNullOrWhiteSpace(job.DownPaymentNote)
			? "Down payment received prior to invoicing"
			: $"Down payment — {job.DownPaymentNote}";
		// The note, prefix included, is cut to at most 500 characters.
		if (note.Length > 500) note = note[..500];

		invoice.Payments ??= new List<InvoicePayment>();
		invoice.Payments.Add(new InvoicePayment
		{
			Amount = job.DownPaymentAmount.Value,
			PaymentDate = job.DownPaymentDate ?? DateTime.Today,
			PaymentMethod = job.DownPaymentMethod,
			ReferenceNumber = DownPaymentReference,
			Notes = note,
			CreatedBy = user.Email,
			CreatedDate = DateTime.UtcNow
		});
		// The amount counts as paid on the invoice at once, before any store credit is applied.
		// The stamp marks the job's down payment as used until a deleted or regenerated draft
		// clears it.
		invoice.AmountPaid += job.DownPaymentAmount.Value;
		job.DownPaymentAppliedUtc = DateTime.UtcNow;
		return true;
	}

	/// <summary>
	/// Rounds to cents with halves going away from zero, unlike the banker's rounding that
	/// Math.Round uses by default. Example: 2.345 gives 2.35 and -2.345 gives -2.35.
	/// </summary>
	public static decimal RoundMoney(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

	/// <summary>
	/// Builds a configuration summary for each job item that has modifier selections, keyed by job
	/// item id. Deleted items and unsaved ones (Id of 0 or less) are skipped, and a job without
	/// such items returns an empty map without querying. Items without selections are absent, so
	/// GetValueOrDefault gives null for them. Selections are ordered by Id so each summary is
	/// formatted in a stable order.
	/// </summary>
	public async Task<Dictionary<int, string>> GetJobConfigurationSummariesAsync(Job job)
	{
		var lineIds = (job?.Items ?? new List<JobItem>())
			.Where(i => !i.IsDeleted && i.Id > 0)
			.Select(i => i.Id)
			.ToList();
		if (lineIds.Count == 0)
		{
			return new();
		}

		var selections = await _context.JobItemModifierSelections
			.Where(s => lineIds.Contains(s.JobItemId))
			.OrderBy(s => s.Id)
			.ToListAsync();

		return selections
			.GroupBy(s => s.JobItemId)
			.ToDictionary(g => g.Key, g => AddOnBreakdownFormatter.Format(g));
	}

	/// <summary>
	/// Queues a history entry on the context without saving. It persists with the caller's
	/// SaveChangesAsync and is dropped if that save fails or the tracker is cleared.
	/// </summary>
	public void AddJobUpdate(int jobId, JobUpdateType type, string description, string? userEmail, string? userName,
		JobStatus? oldStatus = null, JobStatus? newStatus = null)
	{
		_context.JobUpdates.Add(new JobUpdate
		{
			JobId = jobId,
			UpdateType = type,
			Description = description,
			CreatedDate = DateTime.UtcNow,
			CreatedBy = userEmail,
			CreatedByName = userName,
			OldStatus = oldStatus,
			NewStatus = newStatus
		});
	}

	/// <summary>
	/// Works like AddJobUpdate for sales orders, except that statuses are free text here, such as
	/// the payment statuses Pending, Partial and Paid.
	/// </summary>
	public void AddSalesOrderUpdate(int salesOrderId, SalesOrderUpdateType type, string description, string? userEmail,
		string? userName, string? oldStatus = null, string? newStatus = null)
	{
		_context.SalesOrderUpdates.Add(new SalesOrderUpdate
		{
			SalesOrderId = salesOrderId,
			UpdateType = type,
			Description = description,
			CreatedDate = DateTime.UtcNow,
			CreatedBy = userEmail,
			CreatedByName = userName,
			OldStatus = oldStatus,
			NewStatus = newStatus
		});
	}
}
