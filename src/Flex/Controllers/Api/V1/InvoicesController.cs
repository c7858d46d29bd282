/*
 * Serves the versioned invoice API for the caller's organization: a filtered, paged list, a detail
 * view with lines and payments, creation from a job, and marking an invoice sent. Reads use
 * Scoped, which limits rows to OrganizationId and loads Customer and Job without tracking. The two
 * mutations first resolve the acting user and then hand the work to IInvoiceService. The list,
 * create and mark-sent responses all use the ToSummary projection.
 */
using Flex.Api;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Api.V1.Common;
using Flex.ViewModels.Api.V1.Invoices;
using Flex.ViewModels.Invoices;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers.Api.V1;

/// <summary>Invoices endpoints (list / detail / outbound mutations through the shared invoice service).</summary>
[Route("api/v1/invoices")]
[Authorize(Policy = "ViewInvoices")]
public sealed class InvoicesController : ApiV1ControllerBase
{
	/// <summary>
	/// Used only for reads here; every write goes through _invoiceService.
	/// </summary>
	private readonly ApplicationDbContext _db;
	private readonly IInvoiceService _invoiceService;

	public InvoicesController(ApplicationDbContext db, IInvoiceService invoiceService)
	{
		_db = db;
		_invoiceService = invoiceService;
	}

	[HttpGet]
	[ProducesResponseType(typeof(PagedResponse<InvoiceSummary>), StatusCodes.Status200OK)]
	[ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
	public Task<ActionResult<PagedResponse<InvoiceSummary>>> List(
		[FromQuery] InvoiceStatus? status,
		[FromQuery] int? jobId,
		[FromQuery] int? customerId,
		[FromQuery] DateTime? updatedSince,
		[FromQuery] string? after,
		[FromQuery] int? limit,
		CancellationToken ct)
	{
		// No status filter returns every status.
		IQueryable<Invoice> query = Scoped();
		if (status is { } s) query = query.Where(i => i.Status == s);
		// Zero or negative ids add no filter, so jobId=0 lists invoices for all jobs; customerId
		// below follows the same rule.
		if (jobId is > 0 and var j) query = query.Where(i => i.JobId == j);
		if (customerId is > 0 and var c) query = query.Where(i => i.CustomerId == c);
		// Invoices that were never modified fall back to CreatedDate, so a new invoice still
		// matches updatedSince.
		if (updatedSince is { } since)
		{
			DateTime sinceUtc = ApiQueryHelpers.AsUtc(since);
			query = query.Where(i => (i.ModifiedDate ?? i.CreatedDate) >= sinceUtc);
		}
		// Paging is keyed on SyncId, and ToSummary projects each row of the page.
		return Paged(query, after, limit, i => i.SyncId, ToSummary, ct);
	}

	[HttpGet("{id}")]
	[ProducesResponseType(typeof(InvoiceDetail), StatusCodes.Status200OK)]
	[ProducesResponseType(StatusCodes.Status304NotModified)]
	[ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
	public async Task<ActionResult<InvoiceDetail>> Get(string id, CancellationToken ct)
	{
		IQueryable<Invoice> query = Scoped();
		// The integer check runs first, so "42" matches Id and a GUID string matches SyncId; any
		// other text yields a null query and a 404 below.
		query = int.TryParse(id, out int numericId)
			? query.Where(i => i.Id == numericId)
			: Guid.TryParse(id, out Guid syncId)
				? query.Where(i => i.SyncId == syncId)
				: null!;
		if (query == null) return NotFoundProblem("The requested resource does not exist.");

		// A split query loads line items and payments in separate round trips, which avoids a
		// joined row for every line and payment pair.
		Invoice? invoice = await query
			.Include(i => i.LineItems)
			.Include(i => i.Payments)
			.AsSplitQuery()
			.FirstOrDefaultAsync(ct);
		if (invoice == null) return NotFoundProblem("The requested resource does not exist.");

		// Id breaks ties between equal SortOrder values, so the order stays stable across calls.
		List<InvoiceLineDto> lines = invoice.LineItems.OrderBy(l => l.SortOrder).ThenBy(l => l.Id)
			.Select(l => new InvoiceLineDto(l.Id, l.SyncId, l.Description, l.ItemType, l.Quantity, l.UnitOfMeasure,
				l.UnitPrice, l.OriginalUnitPrice, l.DiscountPercent, l.DiscountAmount, l.Total, l.Notes, l.SortOrder))
			.ToList();
		List<InvoicePaymentDto> payments = invoice.Payments.OrderBy(p => p.PaymentDate).ThenBy(p => p.Id)
			.Select(p => new InvoicePaymentDto(p.Id, p.SyncId, p.Amount, p.PaymentDate, p.PaymentMethod,
				p.ReferenceNumber))
			.ToList();
		// With payments of 50 and 25 the summary is count 2, total 75 and the later date; with no
		// payments the date is null, because Max on an empty list throws.
		var detail = new InvoiceDetail(ToSummary(invoice), lines,
			new PaymentsSummary(payments.Count, payments.Sum(p => p.Amount), payments.Count != 0 ? payments.Max(p => p.PaymentDate) : null, payments),
			invoice.Terms, invoice.Notes, invoice.PaymentInstructions, invoice.PaymentLinkUrl, invoice.TaxRate);
		return WithETag(detail);
	}

	[HttpPost("from-job")]
	[Idempotent]
	[Authorize(Policy = "ManageInvoices")]
	[ProducesResponseType(typeof(InvoiceSummary), StatusCodes.Status201Created)]
	[ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
	[ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
	[ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
	[ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status422UnprocessableEntity)]
	[ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
	public async Task<ActionResult<InvoiceSummary>> CreateFromJob([FromBody] CreateInvoiceFromJobRequest body, CancellationToken ct)
	{
		(var actor, var actorError) = await ResolveActorAsync();
		// An error from actor resolution is returned as is; past this check actor is non-null.
		if (actorError != null) return actorError;
		string actorUserId = actor!.Id;

		var organizationId = OrganizationId;
		// The organization filter makes another organization's job a 404, and the included
		// collections feed BuildGenerateDefaultsAsync.
		Job? job = await _db.Jobs.AsNoTracking().Where(j => j.Id == body.JobId && j.OrganizationId == organizationId)
			.Include(j => j.Customer)
			.Include(j => j.Items).ThenInclude(ji => ji.ItemTemplate)
			.Include(j => j.LaborItems)
			.Include(j => j.CustomCharges)
			.AsSplitQuery()
			.FirstOrDefaultAsync(ct);
		if (job == null) return NotFoundProblem("The requested job does not exist.");

		// The shared draft builder supplies the form defaults (tax rate / due date / terms);
		// the API applies any supplied overrides on top. A due date before the invoice date
		// is a caller error → 422 naming the field.
		GenerateInvoiceDefaults defaults = await _invoiceService.BuildGenerateDefaultsAsync(job, body.InvoiceDate?.Date);
		// The defaults builder received the body's invoice date truncated to midnight, so
		// invoiceDate is already date-only.
		DateTime invoiceDate = defaults.InvoiceDate;
		// A supplied due date is truncated as well, so a due date one day before the invoice date
		// fails with 422 whatever its time of day.
		DateTime dueDate = (body.DueDate ?? defaults.DueDate).Date;
		if (dueDate < invoiceDate)
		{
			return FieldValidationProblem("dueDate", "The due date cannot precede the invoice date.", StatusCodes.Status422UnprocessableEntity);
		}
		// A customer flagged tax-exempt forces a zero rate over any body TaxRate; a job without a
		// customer counts as not exempt.
		bool taxExempt = job.Customer?.IsTaxExempt == true;
		var request = new GenerateInvoiceRequest
		{
			CustomerId = defaults.CustomerId,
			InvoiceNumber = string.IsNullOrWhiteSpace(body.InvoiceNumber) ? defaults.InvoiceNumber : body.InvoiceNumber.Trim(),
			InvoiceDate = invoiceDate,
			DueDate = dueDate,
			Subtotal = defaults.Subtotal,
			TaxableSubtotal = defaults.TaxableSubtotal,
			TaxRate = taxExempt ? 0m : (body.TaxRate ?? defaults.TaxRate),
			Terms = body.Terms ?? defaults.Terms,
			Notes = body.Notes,
			PaymentInstructions = body.PaymentInstructions ?? defaults.PaymentInstructions,
			ApplyStoreCredit = body.ApplyStoreCredit,
			StoreCreditToApply = body.ApplyStoreCredit ? body.StoreCreditToApply : 0m,
			ActorDisplayName = await Actor.DisplayNameAsync()
		};

		// The service is given the job id and organization rather than the loaded entity.
		CreateFromJobResult result = await _invoiceService.CreateFromJobAsync(job.Id, organizationId, request, actorUserId);
		// A Location header is produced only when an invoice came back.
		string? location = result.Invoice == null ? null : $"/api/v1/invoices/{result.Invoice.Id}";
		// The job's customer name and job number are fallbacks for when the returned invoice's
		// navigations are null.
		return FromCreateFromJobResult(result, i => ToSummary(i, job.Customer?.Name, job.JobNumber), location);
	}

	// ---- Outbound lifecycle operations ---------------------------------

	[HttpPost("{id:int}/mark-sent")]
	[Idempotent]
	[Authorize(Policy = "ManageInvoices")]
	[ProducesResponseType(typeof(InvoiceSummary), StatusCodes.Status200OK)]
	[ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
	[ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
	public async Task<ActionResult<InvoiceSummary>> MarkSent(int id, CancellationToken ct)
	{
		(var actor, var actorError) = await ResolveActorAsync();
		if (actorError != null) return actorError;
		string actorUserId = actor!.Id;

		var organizationId = OrganizationId;
		// Projecting to a nullable status makes a missing row null; a non-nullable enum would
		// default to its zero value and hide the 404.
		InvoiceStatus? current = await _db.Invoices.AsNoTracking()
			.Where(i => i.Id == id && i.OrganizationId == organizationId)
			.Select(i => (InvoiceStatus?)i.Status)
			.FirstOrDefaultAsync(ct);
		if (current == null) return NotFoundProblem("The requested invoice does not exist.");
		// Voided and consolidated invoices are rejected with 409 before the service is called.
		if (current == InvoiceStatus.Cancelled) return ConflictProblem("A voided invoice cannot be marked sent.");
		if (current == InvoiceStatus.Consolidated)
			return ConflictProblem("This invoice was consolidated into another invoice; mark that one sent instead.");

		Invoice? invoice = await _invoiceService.MarkSentAsync(id, organizationId, actorUserId);
		// The service can still return null, for example if the invoice vanished after the status
		// check.
		if (invoice == null) return NotFoundProblem("The requested invoice does not exist.");
		return Ok(ToSummary(invoice));
	}

	/// <summary>
	/// Customer and Job are included so that ToSummary can read their names for list and detail
	/// rows.
	/// </summary>
	private IQueryable<Invoice> Scoped()
	{
		var organizationId = OrganizationId;
		return _db.Invoices.AsNoTracking()
			.Include(i => i.Customer)
			.Include(i => i.Job)
			.Where(i => i.OrganizationId == organizationId);
	}

	private static InvoiceSummary ToSummary(Invoice i) => ToSummary(i, null, null);

	/// <summary>
	/// Loaded navigation names take priority, and the supplied values fill in only where a
	/// navigation is null.
	/// </summary>
	private static InvoiceSummary ToSummary(Invoice i, string? customerName, string? jobNumber) =>
		new(i.Id, i.SyncId, i.InvoiceNumber, i.Status,
			i.CustomerId, i.Customer?.Name ?? customerName,
			i.JobId, i.Job?.JobNumber ?? jobNumber,
			i.SalesOrderId, i.Description, i.InvoiceDate, i.DueDate,
			i.Subtotal, i.TaxAmount, i.Total, i.AmountPaid, i.StoreCreditApplied, i.BalanceDue,
			i.IsConsolidatedInvoice, i.ConsolidatedIntoInvoiceId, i.SentDate, i.PaidDate,
			i.CreatedDate, i.ModifiedDate);
}
