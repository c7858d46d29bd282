/*
 * Exposes invoice data to MCP clients as three tools: a filtered, cursor-paged list of invoice
 * headers, a single invoice with its lines and payments, and creation of a draft invoice from a
 * job. Each tool checks a permission through the caller context before touching data. The two read
 * tools build on Scoped(), which restricts every query to the caller's organization. Creation
 * loads the job, asks the invoice service for the same defaults the Generate Invoice page uses,
 * overlays any supplied arguments, and hands the request to the service, turning each non-success
 * outcome into an McpException.
 */
using System.ComponentModel;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Invoices;
using Microsoft.EntityFrameworkCore;
using ModelContextProtocol.Server;

namespace Flex.Mcp.Tools;

/// <summary>Read access to the invoice desk, plus one mutation: a draft invoice
/// from a job. There is deliberately no update/finalize/void/send/pay tool.</summary>
[McpServerToolType]
public sealed class InvoiceTools
{
    private readonly ApplicationDbContext _db;
    /// <summary>
    /// Supplies the organization id, permission checks, the acting user and the API key name; every
    /// tool reads the organization from here rather than from its arguments.
    /// </summary>
    private readonly IMcpCallerContext _caller;
    private readonly IInvoiceService _invoices;

    public InvoiceTools(ApplicationDbContext db, IMcpCallerContext caller, IInvoiceService invoices)
    {
        _db = db;
        _caller = caller;
        _invoices = invoices;
    }

    [McpServerTool(Name = "list_invoices", ReadOnly = true, OpenWorld = false),
     Description("List invoice headers, oldest first, one page at a time. Filters combine with AND. "
         + "Requires ViewInvoices.")]
    public async Task<McpPage<McpInvoiceSummary>> ListInvoices(
        [Description("Optional invoice status (name such as Draft, Sent, Paid, Cancelled).")]
        string? status = null,
        [Description("Optional: only invoices billing this job.")]
        int? jobId = null,
        [Description("Optional: only invoices billed to this customer.")]
        int? customerId = null,
        [Description("Optional: only invoices created or modified at/after this ISO-8601 UTC instant.")]
        DateTime? updatedSince = null,
        [Description("Optional cursor: the nextCursor from the previous page. Omit for the first page.")]
        string? after = null,
        [Description("Optional page size, 1-200 (default 50).")]
        int? limit = null,
        CancellationToken ct = default)
    {
        // The permission check runs before any query is built.
        _caller.RequirePermission("ViewInvoices");

        IQueryable<Invoice> query = Scoped();
        if (!string.IsNullOrWhiteSpace(status))
        {
            // TryParse alone accepts numeric text such as "99" even when no member has that value,
            // so IsDefined is needed to reject it.
            if (!Enum.TryParse(status.Trim(), ignoreCase: true, out InvoiceStatus parsed)
                || !Enum.IsDefined(typeof(InvoiceStatus), parsed))
            {
                throw new ModelContextProtocol.McpException(
                    $"Unknown status. Expected one of: {string.Join(", ", Enum.GetNames(typeof(InvoiceStatus)))}.");
            }

            query = query.Where(i => i.Status == parsed);
        }
        // Zero or negative ids skip the filter entirely instead of matching nothing.
        if (jobId is > 0) { int id = jobId.Value; query = query.Where(i => i.JobId == id); }
        if (customerId is > 0) { int id = customerId.Value; query = query.Where(i => i.CustomerId == id); }
        if (updatedSince is DateTime since)
        {
            // Converts the instant so it compares against stored UTC timestamps; see ToUtc for how
            // each DateTimeKind is handled.
            DateTime utc = ToUtc(since);
            // Invoices never modified fall back to their creation time, so a new invoice counts as
            // updated when it was created.
            query = query.Where(i => (i.ModifiedDate ?? i.CreatedDate) >= utc);
        }

        // SyncId is the cursor key. The summaries here are built with null customer name and job
        // number.
        return await McpPaging.PageAsync(query, after, limit,
            i => i.SyncId,
            i => McpMappers.InvoiceSummary(i, customerName: null, jobNumber: null),
            ct);
    }

    [McpServerTool(Name = "get_invoice", ReadOnly = true, OpenWorld = false),
     Description("Get one invoice with its lines and payments summary. Requires ViewInvoices.")]
    public async Task<McpInvoiceDetail> GetInvoice(
        [Description("Invoice id from list_invoices.")] int id,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ViewInvoices");

        // Because it starts from Scoped(), an invoice belonging to another organization is treated
        // the same as a missing one. AsSplitQuery loads lines and payments in separate queries
        // instead of joining both collections into one row set.
        Invoice? invoice = await Scoped()
            .Include(i => i.LineItems)
            .Include(i => i.Payments)
            .AsSplitQuery()
            .FirstOrDefaultAsync(i => i.Id == id, ct);

        if (invoice is null)
        {
            throw new ModelContextProtocol.McpException("The requested invoice does not exist.");
        }

        // Id breaks ties between lines with equal SortOrder, so the order stays stable across
        // calls.
        List<McpInvoiceLine> lines = invoice.LineItems
            .OrderBy(l => l.SortOrder).ThenBy(l => l.Id)
            .Select(l => new McpInvoiceLine(
                l.Id, l.Description, l.ItemType.ToString(), l.Quantity, l.UnitPrice,
                l.DiscountPercent, l.Total, l.SortOrder))
            .ToList();

        // Payments are listed chronologically, with Id breaking ties on the same date.
        List<McpInvoicePayment> payments = invoice.Payments
            .OrderBy(p => p.PaymentDate).ThenBy(p => p.Id)
            .Select(p => new McpInvoicePayment(
                p.Id, p.Amount, p.PaymentDate, p.PaymentMethod, p.ReferenceNumber))
            .ToList();

        // AppliedCreditsTotal is the sum of every payment amount: payments of 40 and 60 give 100,
        // and an invoice with no payments gives a count of 0 and a total of 0.
        return new McpInvoiceDetail(
            McpMappers.InvoiceSummary(invoice, customerName: null, jobNumber: null),
            lines,
            PaymentCount: payments.Count,
            AppliedCreditsTotal: payments.Sum(p => p.Amount),
            Payments: payments,
            invoice.Terms,
            invoice.Notes,
            invoice.TaxRate);
    }

    [McpServerTool(Name = "create_invoice_from_job", ReadOnly = false, OpenWorld = false),
     Description("Create a draft invoice for a job. Requires ManageInvoices. Bills the job's full price — or, "
         + "once a finalized invoice exists, only its unbilled remainder. Every omitted field defaults exactly "
         + "as the Generate Invoice page does. The result is a Draft. Attributed to the API key's creator.")]
    public async Task<McpInvoiceSummary> CreateInvoiceFromJob(
        [Description("Job id to bill.")] int jobId,
        [Description("Optional invoice number; a sequence number is generated when omitted.")]
        string? invoiceNumber = null,
        [Description("Optional invoice date (defaults to today).")] DateTime? invoiceDate = null,
        [Description("Optional due date (defaults from the job's terms); cannot precede the invoice date.")]
        DateTime? dueDate = null,
        [Description("Optional tax rate percent; the job's customer tax-exempt flag overrides to 0.")]
        decimal? taxRate = null,
        [Description("Optional payment terms text.")] string? terms = null,
        [Description("Optional notes.")] string? notes = null,
        [Description("Optional payment instructions.")] string? paymentInstructions = null,
        [Description("When true, apply the customer's store credit to the invoice.")] bool applyStoreCredit = false,
        [Description("Store credit amount to apply when applyStoreCredit is true.")] decimal storeCreditToApply = 0m,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageInvoices");
        // The organization id and acting user are resolved before the job lookup, which filters on
        // that organization.
        int organizationId = _caller.OrganizationId;
        ApplicationUser actor = await _caller.RequireActorAsync(ct);

        // The job is loaded with its customer, items with templates, labor items and custom
        // charges before the defaults are built from it.
        Job? job = await _db.Jobs
            .AsNoTracking()
            .Include(j => j.Customer)
            .Include(j => j.Items).ThenInclude(ji => ji.ItemTemplate)
            .Include(j => j.LaborItems)
            .Include(j => j.CustomCharges)
            .AsSplitQuery()
            .FirstOrDefaultAsync(j => j.Id == jobId && j.OrganizationId == organizationId, ct);
        if (job is null)
        {
            throw new ModelContextProtocol.McpException("The requested job does not exist.");
        }

        // Only the date part of a supplied invoice date is passed. The resolved invoice date comes
        // back from the defaults, not straight from the argument.
        GenerateInvoiceDefaults defaults = await _invoices.BuildGenerateDefaultsAsync(job, invoiceDate?.Date);
        DateTime resolvedInvoiceDate = defaults.InvoiceDate;
        // The time of day is dropped, so a due date later on the same calendar day as the invoice
        // date still passes the check below.
        DateTime resolvedDueDate = (dueDate ?? defaults.DueDate).Date;
        if (resolvedDueDate < resolvedInvoiceDate)
        {
            throw new ModelContextProtocol.McpException("The due date cannot precede the invoice date.");
        }

        // Tax exempt always wins.
        bool taxExempt = job.Customer?.IsTaxExempt == true;

        // Supplied values win over the defaults. Notes has no default fallback, and a blank
        // invoiceNumber counts as omitted. A storeCreditToApply of 50 with applyStoreCredit false
        // is sent as 0.
        GenerateInvoiceRequest request = new()
        {
            CustomerId = defaults.CustomerId,
            InvoiceNumber = string.IsNullOrWhiteSpace(invoiceNumber)
                ? defaults.InvoiceNumber
                : invoiceNumber.Trim(),
            InvoiceDate = resolvedInvoiceDate,
            DueDate = resolvedDueDate,
            Subtotal = defaults.Subtotal,
            TaxableSubtotal = defaults.TaxableSubtotal,
            TaxRate = taxExempt ? 0m : taxRate ?? defaults.TaxRate,
            Terms = terms ?? defaults.Terms,
            Notes = notes,
            PaymentInstructions = paymentInstructions ?? defaults.PaymentInstructions,
            ApplyStoreCredit = applyStoreCredit,
            StoreCreditToApply = applyStoreCredit ? storeCreditToApply : 0m,
            ActorDisplayName = ActorDisplayName(actor),
        };

        // The service performs the write and reports the outcome; nothing is saved through _db in
        // this method.
        CreateFromJobResult result = await _invoices.CreateFromJobAsync(
            job.Id, organizationId, request, actor.Id);

        switch (result.Outcome)
        {
            case CreateFromJobOutcome.Success:
                // On success the invoice is taken to be present. This summary, unlike the read
                // tools, carries the customer name and job number from the loaded job.
                return McpMappers.InvoiceSummary(result.Invoice!, job.Customer?.Name, job.JobNumber);
            case CreateFromJobOutcome.JobNotFound:
                throw new ModelContextProtocol.McpException("The requested job does not exist.");
            default:
                // Any other outcome reports the service's message, or a generic one when it gives
                // none.
                throw new ModelContextProtocol.McpException(result.Message ?? "The invoice could not be created.");
        }
    }

    /// <summary>Attribution text: the creator's UserName when one exists,
    /// plus the key's name.</summary>
    private string ActorDisplayName(ApplicationUser actor) => !string.IsNullOrEmpty(actor.UserName)
        ? $"{actor.UserName} via API key '{_caller.KeyName}'"
        : $"API key '{_caller.KeyName}'";

    /// <summary>
    /// Base query for the read tools: untracked invoices with customer and job loaded, limited to
    /// the caller's organization.
    /// </summary>
    private IQueryable<Invoice> Scoped()
    {
        int organizationId = _caller.OrganizationId;
        return _db.Invoices
            .AsNoTracking()
            .Include(i => i.Customer)
            .Include(i => i.Job)
            .Where(i => i.OrganizationId == organizationId);
    }

    /// <summary>
    /// Unspecified values are relabelled as UTC without shifting the clock time. Local values are
    /// converted using the server's time zone.
    /// </summary>
    private static DateTime ToUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
    };
}
