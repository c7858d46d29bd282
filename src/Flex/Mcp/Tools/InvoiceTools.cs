/*
 * Exposes invoice operations as Model Context Protocol tools for an API-key caller. Each tool
 * first checks a permission on the caller context and reads invoices through an
 * organization-filtered, untracked query. It then validates and normalizes its arguments and hands
 * the actual work to the invoice service. Read tools map entities straight to summary or detail
 * records. Write tools resolve the acting user, build a request object for the service, and turn
 * the service's outcome into either a mapped summary or an McpException carrying a message for the
 * client. Customer and job names in write results come from the header loaded before the service
 * call, while amounts and status come from the invoice the service returns.
 */
using System.ComponentModel;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.Services.Payments;
using Flex.ViewModels.Invoices;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Flex.Mcp.Tools;

/// <summary>
/// The invoice tools: list and read invoices, bill a job or create a standalone invoice,
/// finalize, record payments, edit or refresh drafts, void and delete.
/// </summary>
[McpServerToolType]
public sealed class InvoiceTools(
    ApplicationDbContext db,
    IMcpCallerContext caller,
    IInvoiceService invoices)
{
    /// <summary>
    /// Upper bound on the trimmed length of a void reason. VoidInvoice checks it before any
    /// database work, and because the constant is internal, other code in the assembly can read the
    /// same limit.
    /// </summary>
    internal const int VoidReasonMaxLength = 1000;

    /// <summary>
    /// Pages over the caller's invoices by adding one Where per supplied filter, so all filters
    /// combine with AND. A blank status or number is treated as absent rather than rejected, and so
    /// is a job or customer id of zero or below.
    /// </summary>
    [McpServerTool(Name = "list_invoices", ReadOnly = true, OpenWorld = false),
     Description("List invoice headers, oldest first, one page at a time. Filters combine with AND. Requires ViewInvoices.")]
    public async Task<McpPage<McpInvoiceSummary>> ListInvoices(
        [Description("Optional invoice status (name such as Draft, Sent, Paid, Cancelled).")] string? status = null,
        [Description("Optional: only invoices billing this job.")] int? jobId = null,
        [Description("Optional: only invoices billed to this customer.")] int? customerId = null,
        [Description("Optional: only invoices with exactly this number (case-insensitive), e.g. INV-1001. Numbers are not guaranteed unique.")] string? invoiceNumber = null,
        [Description("Optional: only invoices created or modified at/after this ISO-8601 UTC instant.")] DateTime? updatedSince = null,
        [Description("Optional cursor: the nextCursor from the previous page. Omit for the first page.")] string? after = null,
        [Description("Optional page size, 1-200 (default 50).")] int? limit = null,
        CancellationToken ct = default)
    {
        // Checked first, before any argument is parsed or any query runs.
        caller.RequirePermission("ViewInvoices");
        IQueryable<Invoice> query = Scoped();

        if (!string.IsNullOrWhiteSpace(status))
        {
            // An unrecognized status is an error rather than an ignored filter, and the message
            // lists every InvoiceStatus name so the client can retry with a valid one.
            if (!McpEnum.TryParseName<InvoiceStatus>(status.Trim(), out var value))
                throw new McpException($"Unknown status. Expected one of: {string.Join(", ", Enum.GetNames(typeof(InvoiceStatus)))}.");
            query = query.Where(i => i.Status == value);
        }
        // The `is > 0` pattern treats null, zero and negative ids alike as no filter.
        if (jobId is > 0)
        {
            // Copying the value into a local means the query expression captures a plain int
            // instead of the nullable parameter.
            var job = jobId.Value;
            query = query.Where(i => i.JobId == job);
        }
        if (customerId is > 0)
        {
            var customer = customerId.Value;
            query = query.Where(i => i.CustomerId == customer);
        }
        if (!string.IsNullOrWhiteSpace(invoiceNumber))
        {
            // Both sides are upper-cased so the match ignores case. For example, ' inv-1001 '
            // becomes 'INV-1001' and matches a stored 'Inv-1001'. Several invoices can match,
            // since nothing here makes numbers unique.
            var number = invoiceNumber.Trim().ToUpper();
            query = query.Where(i => i.InvoiceNumber.ToUpper() == number);
        }
        // An invoice that was never modified falls back to its creation time, so a new invoice
        // counts as updated at the moment it was created.
        if (updatedSince is { } sinceValue)
        {
            // A Local value is converted, and an Unspecified one is read as already UTC, before
            // being compared with stored times.
            var since = ToUtc(sinceValue);
            query = query.Where(i => (i.ModifiedDate ?? i.CreatedDate) >= since);
        }

        // The page is keyed on SyncId: the previous cursor, the limit and the key selector go to
        // the shared pager, and each row is mapped with null for the customer-name and job-number
        // arguments that the write tools fill in.
        return await McpPaging.PageAsync(
            query, after, limit,
            i => i.SyncId,
            i => McpMappers.InvoiceSummary(i, null, null),
            ct);
    }

    /// <summary>
    /// Loads one invoice with its lines and payments, orders both for stable output, and works out
    /// which pay link to report.
    /// </summary>
    [McpServerTool(Name = "get_invoice", ReadOnly = true, OpenWorld = false),
     Description("Get one invoice with its lines and payments summary. paymentLinkUrl is the link the customer can pay at (the organization's pay link with this invoice's balance filled in) while the invoice is unpaid and the pay link is on; otherwise null. Requires ViewInvoices.")]
    public async Task<McpInvoiceDetail> GetInvoice(
        [Description("Invoice id from list_invoices.")] int id,
        CancellationToken ct = default)
    {
        caller.RequirePermission("ViewInvoices");

        // Lines and payments are loaded as split queries so the two collections do not multiply
        // each other's rows in a single join. An id belonging to another organization is filtered
        // out and reported exactly like a missing one.
        var invoice = await Scoped()
            .Include(i => i.LineItems)
            .Include(i => i.Payments)
            .AsSplitQuery()
            .FirstOrDefaultAsync(i => i.Id == id, ct);
        if (invoice is null)
            throw new McpException("The requested invoice does not exist.");

        // Lines sort by SortOrder, with Id breaking ties so that equal sort orders still come back
        // in a fixed order.
        var lines = invoice.LineItems
            .OrderBy(l => l.SortOrder)
            .ThenBy(l => l.Id)
            .Select(l => new McpInvoiceLine(
                l.Id, l.Description, l.ItemType.ToString(), l.Quantity, l.UnitPrice,
                l.DiscountPercent, l.Total, l.SortOrder))
            .ToList();
        // Payments are ordered by date, then by id. The count and total handed to the detail
        // record are both computed from this list, so they always agree with the payments
        // returned.
        var payments = invoice.Payments
            .OrderBy(p => p.PaymentDate)
            .ThenBy(p => p.Id)
            .Select(p => new McpInvoicePayment(
                p.Id, p.Amount, p.PaymentDate, p.PaymentMethod, p.ReferenceNumber,
                p.Processor.ToString(), p.ProcessorName, p.ProcessorTransactionId, p.ProcessorFee, p.FeeStatus.ToString()))
            .ToList();

        // The link stored on the invoice, else the organization's pay link resolved for this invoice.
        var payLink = invoice.PaymentLinkUrl;
        if (string.IsNullOrEmpty(payLink))
        {
            // The settings query runs only when the invoice carries no link of its own, which
            // saves a database round trip for invoices that already have one.
            var settings = await PaymentLinkTemplate.SettingsForAsync(db.OrganizationSettings, caller.OrganizationId, ct);
            payLink = PaymentLinkTemplate.ForInvoice(settings, invoice, true);
        }

        // The summary is mapped from the same loaded entity, and the payment count and sum come
        // from the ordered list above.
        return new McpInvoiceDetail(
            McpMappers.InvoiceSummary(invoice, null, null),
            lines, payments.Count, payments.Sum(p => p.Amount), payments,
            invoice.Terms, invoice.Notes, invoice.TaxRate, payLink);
    }

    /// <summary>
    /// Bills a job by taking the service's Generate Invoice defaults, overlaying whatever the
    /// client passed, and letting the service create the draft.
    /// </summary>
    [McpServerTool(Name = "create_invoice_from_job", ReadOnly = false, OpenWorld = false),
     Description("Create a draft invoice for a job. Requires ManageInvoices. Bills the job's full price — or, once a finalized invoice exists, only its unbilled remainder. Every omitted field defaults exactly as the Generate Invoice page does. The result is a Draft. Attributed to the API key's creator.")]
    public async Task<McpInvoiceSummary> CreateInvoiceFromJob(
        [Description("Job id to bill.")] int jobId,
        [Description("Optional invoice number; a sequence number is generated when omitted.")] string? invoiceNumber = null,
        [Description("Optional invoice date (defaults to today).")] DateTime? invoiceDate = null,
        [Description("Optional due date (defaults from the job's terms); cannot precede the invoice date.")] DateTime? dueDate = null,
        [Description("Optional tax rate percent; the job's customer tax-exempt flag overrides to 0.")] decimal? taxRate = null,
        [Description("Optional payment terms text.")] string? terms = null,
        [Description("Optional notes.")] string? notes = null,
        [Description("Optional payment instructions.")] string? paymentInstructions = null,
        [Description("When true, apply the customer's store credit to the invoice.")] bool applyStoreCredit = false,
        [Description("Store credit amount to apply when applyStoreCredit is true.")] decimal storeCreditToApply = 0m,
        CancellationToken ct = default)
    {
        caller.RequirePermission("ManageInvoices");
        var organizationId = caller.OrganizationId;
        // Resolves the user the work is attributed to. Its Id goes to the service and its login
        // name goes into the display string.
        var actor = await caller.RequireActorAsync(ct);

        // The job is read untracked with its customer, items and their templates, labor and custom
        // charges. The organization filter makes another tenant's job look missing.
        var job = await db.Jobs
            .Include(j => j.Customer)
            .Include(j => j.Items).ThenInclude(ji => ji.ItemTemplate)
            .Include(j => j.LaborItems)
            .Include(j => j.CustomCharges)
            .AsSplitQuery()
            .AsNoTracking()
            .FirstOrDefaultAsync(j => j.Id == jobId && j.OrganizationId == organizationId, ct);
        if (job is null)
            throw new McpException("The requested job does not exist.");

        // Only the date part of a supplied invoice date is passed, and null lets the defaults
        // choose. The due-date check below compares against the date the defaults settled on, not
        // the raw argument.
        var defaults = await invoices.BuildGenerateDefaultsAsync(job, invoiceDate?.Date);
        var issued = defaults.InvoiceDate;
        // A supplied due date is cut to its date part before the check. A due date one day before
        // the invoice date is refused; the same day is accepted.
        var due = (dueDate ?? defaults.DueDate).Date;
        if (due < issued)
            throw new McpException("The due date cannot precede the invoice date.");

        // A tax-exempt customer forces a rate of 0 whatever taxRate says. A job with no loaded
        // customer counts as not exempt.
        var taxExempt = job.Customer?.IsTaxExempt == true;
        // The subtotals always come from the defaults, so the client can change the number, dates,
        // rate and texts but not the amount billed. Notes has no default. The store-credit amount
        // is zeroed unless applyStoreCredit is true, so an amount sent on its own applies nothing.
        var request = new GenerateInvoiceRequest
        {
            CustomerId = defaults.CustomerId,
            InvoiceNumber = string.IsNullOrWhiteSpace(invoiceNumber)
                ? defaults.InvoiceNumber
                : invoiceNumber.Trim(),
            InvoiceDate = issued,
            DueDate = due,
            Subtotal = defaults.Subtotal,
            TaxableSubtotal = defaults.TaxableSubtotal,
            TaxRate = taxExempt ? 0m : (taxRate ?? defaults.TaxRate),
            Terms = terms ?? defaults.Terms,
            Notes = notes,
            PaymentInstructions = paymentInstructions ?? defaults.PaymentInstructions,
            ApplyStoreCredit = applyStoreCredit,
            StoreCreditToApply = applyStoreCredit ? storeCreditToApply : 0m,
            ActorDisplayName = ActorDisplayName(actor),
        };

        // The service receives the job id and organization again. If it reports the job missing,
        // the client sees the same message as the lookup above gives.
        var result = await invoices.CreateFromJobAsync(job.Id, organizationId, request, actor.Id);
        switch (result.Outcome)
        {
            case CreateFromJobOutcome.Success:
                // Customer name and job number come from the job loaded here, not from the created
                // invoice.
                return McpMappers.InvoiceSummary(result.Invoice!, job.Customer?.Name, job.JobNumber);
            case CreateFromJobOutcome.JobNotFound:
                throw new McpException("The requested job does not exist.");
            default:
                // Any other outcome passes on the service's message, or a generic one when the
                // service gives none.
                throw new McpException(result.Message ?? "The invoice could not be created.");
        }
    }

    /// <summary>
    /// Creates a standalone invoice. Every argument is validated locally first, then the customer,
    /// address and number are checked against the database, and only after that does the service
    /// save.
    /// </summary>
    [McpServerTool(Name = "create_invoice", ReadOnly = false, OpenWorld = false),
     Description("Create a standalone invoice (not tied to a job) from explicit lines. Requires ManageInvoices. The subtotal is the sum of the lines. Every omitted field defaults exactly as the New Invoice page does (next INV-SA number, today, the organization's default payment terms, tax rate and payment instructions; a tax-exempt customer is taxed at 0). Like that page, the invoice is created already finalized (status Sent) so record_payment can follow at once. To bill a job use create_invoice_from_job. Attributed to the API key's creator.")]
    public async Task<McpInvoiceSummary> CreateInvoice(
        [Description("Customer id to bill (an active customer in your organization).")] int customerId,
        [Description("Lines to bill, in display order. At least one.")] IReadOnlyList<McpNewInvoiceLine> lines,
        [Description("Optional invoice number; the next INV-SA-… number is used when omitted.")] string? invoiceNumber = null,
        [Description("Optional site address id (a location belonging to the customer) to print on the invoice.")] int? customerAddressId = null,
        [Description("Optional invoice date (defaults to today).")] DateTime? invoiceDate = null,
        [Description("Optional due date (defaults from the payment terms); cannot precede the invoice date.")] DateTime? dueDate = null,
        [Description("Optional short description shown in lists.")] string? description = null,
        [Description("Optional tax rate percent (defaults to the organization's rate; always 0 for a tax-exempt customer).")] decimal? taxRate = null,
        [Description("Optional payment terms: DueOnReceipt, Net15, Net30, Net45, Net60, COD or Prepaid (defaults to the organization's).")] string? paymentTerms = null,
        [Description("Optional notes shown to the customer.")] string? notes = null,
        [Description("Optional payment instructions (defaults to the organization's).")] string? paymentInstructions = null,
        [Description("When true, apply the customer's store credit to the invoice.")] bool applyStoreCredit = false,
        [Description("Store credit amount to apply when applyStoreCredit is true.")] decimal storeCreditToApply = 0m,
        CancellationToken ct = default)
    {
        caller.RequirePermission("ManageInvoices");
        var organizationId = caller.OrganizationId;
        var actor = await caller.RequireActorAsync(ct);

        // A null or empty list is refused before any line is looked at. The first bad line stops
        // the whole call, so no invoice is created with only some of its lines.
        if (lines is null || lines.Count == 0)
            throw new McpException("At least one line is required.");
        var parsedLines = new List<StandaloneInvoiceLineRequest>(lines.Count);
        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line.Description))
                throw new McpException("Every line needs a description.");
            // Quantity must be strictly positive, while a unit price of exactly 0 is allowed.
            if (line.Quantity <= 0m)
                throw new McpException($"Line '{line.Description}': quantity must be greater than zero.");
            if (line.UnitPrice < 0m)
                throw new McpException($"Line '{line.Description}': unit price cannot be negative.");

            // A missing itemType leaves Other in place, because the parse, which would overwrite
            // it, only runs when a type is given. A type that is given but not recognized is an
            // error.
            var itemType = InvoiceLineItemType.Other;
            if (!string.IsNullOrWhiteSpace(line.ItemType)
                && !McpEnum.TryParseName<InvoiceLineItemType>(line.ItemType, out itemType))
                throw new McpException($"Unknown itemType. Expected one of: {string.Join(", ", Enum.GetNames(typeof(InvoiceLineItemType)))}.");

            // The description is trimmed; quantity, unit of measure and price pass through
            // unchanged.
            parsedLines.Add(new StandaloneInvoiceLineRequest
            {
                Description = line.Description.Trim(),
                ItemType = itemType,
                Quantity = line.Quantity,
                UnitOfMeasure = line.UnitOfMeasure,
                UnitPrice = line.UnitPrice,
            });
        }

        // Null means the default terms from the standalone defaults are used later. An unknown
        // name is rejected with the list of valid names.
        PaymentTerms? parsedTerms = null;
        if (!string.IsNullOrWhiteSpace(paymentTerms))
        {
            if (!McpEnum.TryParseName<PaymentTerms>(paymentTerms.Trim(), out var value))
                throw new McpException($"Unknown paymentTerms. Expected one of: {string.Join(", ", Enum.GetNames(typeof(PaymentTerms)))}.");
            parsedTerms = value;
        }

        // Only a supplied rate is range-checked: 7.25 passes, while -1 or 150 is refused.
        if (taxRate is < 0m or > 100m)
            throw new McpException("taxRate must be between 0 and 100.");

        // Only an active, non-deleted customer in the caller's organization qualifies. Just its
        // name is read, for use in the result.
        var customer = await db.Customers.AsNoTracking()
            .Where(c => c.Id == customerId && c.OrganizationId == organizationId && c.IsActive && !c.IsDeleted)
            .Select(c => new { c.Name })
            .FirstOrDefaultAsync(ct);
        if (customer is null)
            throw new McpException("No customer with this id exists in your organization.");

        // The address must belong to this customer, and the customer has already been confirmed to
        // be in the caller's organization.
        if (customerAddressId is not null
            && !await db.CustomerAddresses.AnyAsync(a => a.Id == customerAddressId.Value && a.CustomerId == customerId, ct))
            throw new McpException("No site address with this id exists for the customer.");

        // The page's starting values; the payment terms work out the due date when none is given.
        var defaults = await invoices.BuildStandaloneDefaultsAsync(organizationId, invoiceDate?.Date);
        // The defaults were built from only the date part of any supplied invoice date, so issued
        // is a plain date.
        var issued = defaults.InvoiceDate;
        var terms = parsedTerms ?? defaults.PaymentTerms;
        // Without a due date, the chosen terms compute one from the issue date. Either way only
        // the date part is kept, and the result may not fall before the issue date.
        var due = (dueDate ?? InvoiceService.DueDateFor(issued, terms)).Date;
        if (due < issued)
            throw new McpException("The due date cannot precede the invoice date.");

        // A supplied number is trimmed. The uniqueness check looks only within the caller's
        // organization.
        var number = string.IsNullOrWhiteSpace(invoiceNumber) ? defaults.InvoiceNumber : invoiceNumber.Trim();
        // A clear error is given before saving. The DuplicateNumber outcome below maps to the same
        // message, so a clash the service reports reads the same way.
        var taken = await db.Invoices.AnyAsync(i => i.OrganizationId == organizationId && i.InvoiceNumber == number, ct);
        if (taken)
            throw new McpException($"Invoice {number} already exists.");

        // The tax rate falls back to the default rate. As in the job path, the store-credit amount
        // is zeroed unless the client asked to apply credit.
        var request = new CreateStandaloneInvoiceRequest
        {
            InvoiceNumber = number,
            CustomerId = customerId,
            CustomerAddressId = customerAddressId,
            InvoiceDate = issued,
            DueDate = due,
            Description = description,
            TaxRate = taxRate ?? defaults.TaxRate,
            PaymentTerms = terms,
            Notes = notes,
            PaymentInstructions = paymentInstructions ?? defaults.PaymentInstructions,
            ApplyStoreCredit = applyStoreCredit,
            StoreCreditToApply = applyStoreCredit ? storeCreditToApply : 0m,
            LineItems = parsedLines,
        };

        var result = await invoices.CreateStandaloneAsync(request, organizationId, actor.Id);
        switch (result.Outcome)
        {
            case CreateStandaloneOutcome.Success:
                // The customer name comes from the earlier lookup, and a standalone invoice has no
                // job number to report.
                return McpMappers.InvoiceSummary(result.Invoice!, customer.Name, null);
            case CreateStandaloneOutcome.DuplicateNumber:
                throw new McpException($"Invoice {number} already exists.");
            case CreateStandaloneOutcome.CustomerNotFound:
                throw new McpException("No customer with this id exists in your organization.");
            default:
                throw new McpException("The invoice could not be saved.");
        }
    }

    /// <summary>
    /// Finalizes an invoice after refusing voided and consolidated ones here, so each case gets its
    /// own message before the service is called.
    /// </summary>
    [McpServerTool(Name = "mark_invoice_sent", ReadOnly = false, OpenWorld = false),
     Description("Finalize a draft invoice (mark it sent): freezes its lines, records the send and moves it to Sent - the app's Finalize button, minus the customer email (Flex sends nothing; the user sends the invoice through their own channel). Calling it on an already-finalized invoice only refreshes its audit fields and returns it unchanged. A voided invoice is refused, and a consolidated member is finalized through its consolidated invoice. Only after this can record_payment take payments. Requires ManageInvoices. Same rules as POST /api/v1/invoices/{id}/mark-sent. Attributed to the API key's creator. Returns the invoice.")]
    public async Task<McpInvoiceSummary> MarkInvoiceSent(
        [Description("Invoice id from list_invoices.")] int invoiceId,
        CancellationToken ct = default)
    {
        caller.RequirePermission("ManageInvoices");
        var organizationId = caller.OrganizationId;
        var actor = await caller.RequireActorAsync(ct);

        // The untracked header is used only for the status checks and the names in the result. The
        // service is given just the id.
        var header = await Scoped().FirstOrDefaultAsync(i => i.Id == invoiceId, ct);
        if (header is null)
            throw new McpException("The requested invoice does not exist.");
        if (header.Status == InvoiceStatus.Cancelled)
            throw new McpException("A voided invoice cannot be marked sent.");
        if (header.Status == InvoiceStatus.Consolidated)
            throw new McpException("This invoice was consolidated into another invoice; mark that one sent instead.");

        // A null result from the service is reported as a missing invoice.
        var invoice = await invoices.MarkSentAsync(invoiceId, organizationId, actor.Id)
            ?? throw new McpException("The requested invoice does not exist.");
        return McpMappers.InvoiceSummary(invoice, header.Customer?.Name, header.Job?.JobNumber);
    }

    /// <summary>
    /// Records a payment or applies store credit. Signs and the processor name are checked here,
    /// and the service's validation messages are relayed to the client.
    /// </summary>
    [McpServerTool(Name = "record_payment", ReadOnly = false, OpenWorld = false),
     Description("Record a payment and/or apply store credit to a finalized invoice. Requires ManageInvoices. Same rules as the Record Payment dialog: at least one of amount or store credit is required, a payment needs a paymentMethod, and the total may not exceed the balance due (extra money belongs in store credit). A draft must be finalized first; a voided invoice is refused; a consolidated member is paid through the consolidated invoice. To record a payment your card processor took, also pass processor Other, processorName, processorTransactionId and processorFee (find the invoice by number with list_invoices invoiceNumber). Returns the updated invoice (status, amountPaid, balanceDue). Attributed to the API key's creator.")]
    public async Task<McpInvoiceSummary> RecordPayment(
        [Description("Invoice id from list_invoices.")] int invoiceId,
        [Description("Amount paid. May be 0 when only store credit is applied.")] decimal amount = 0m,
        [Description("How the customer paid, e.g. Cash, Check, CreditCard, Other. Required when amount is greater than 0.")] string? paymentMethod = null,
        [Description("Optional payment date, ISO-8601 UTC (defaults to now).")] DateTime? paymentDate = null,
        [Description("Optional check number or transaction reference.")] string? referenceNumber = null,
        [Description("When true, apply the customer's store credit to the invoice.")] bool applyStoreCredit = false,
        [Description("Store credit amount to apply when applyStoreCredit is true (capped at the balance due).")] decimal storeCreditToApply = 0m,
        [Description("Optional: Other to record a payment a card processor took (name it in processorName). Omit for a hand-entered payment. Square and Stripe are reserved for Flex's built-in connectors and refused. Required to send processorName, processorTransactionId or processorFee, and needs amount > 0.")] string? processor = null,
        [Description("The processor's name, required with processor Other, up to 50 characters, e.g. Helcim. Part of the apply-once key (case-insensitive).")] string? processorName = null,
        [Description("The processor's own id for the payment, up to 100 characters. The same processorName + id is recorded once per organization: repeating it for this invoice returns the invoice unchanged; for a different invoice it is an error.")] string? processorTransactionId = null,
        [Description("What the processor kept, 0 up to amount. Omit when not yet reported (the fee then stays unreported: repeating the transaction does not add it).")] decimal? processorFee = null,
        CancellationToken ct = default)
    {
        caller.RequirePermission("ManageInvoices");
        var organizationId = caller.OrganizationId;
        var actor = await caller.RequireActorAsync(ct);
        // Negative values are refused up front. An amount of zero is allowed so that store credit
        // alone can be applied.
        if (amount < 0m)
            throw new McpException("amount cannot be negative.");
        if (storeCreditToApply < 0m)
            throw new McpException("storeCreditToApply cannot be negative.");

        // None marks a hand-entered payment when no processor is given. An unknown name is
        // rejected with the list of names the enum defines.
        var parsedProcessor = PaymentProcessor.None;
        if (!string.IsNullOrWhiteSpace(processor)
            && !McpEnum.TryParseName<PaymentProcessor>(processor.Trim(), out parsedProcessor))
            throw new McpException($"Unknown processor. Expected one of: {string.Join(", ", Enum.GetNames(typeof(PaymentProcessor)))}.");

        // The header supplies the names for the result, and an invoice from another organization
        // fails here before the service is called.
        var header = await Scoped().FirstOrDefaultAsync(i => i.Id == invoiceId, ct);
        if (header is null)
            throw new McpException("The requested invoice does not exist.");

        // Blank text fields become null rather than empty strings, and the others are trimmed. The
        // fee passes through as given, including null. A missing payment date means the current
        // UTC time, and a supplied one goes through ToUtc. EntryPoint is fixed to Modal for every
        // call from this tool.
        var request = new PaymentRequest
        {
            Processor = parsedProcessor,
            ProcessorName = string.IsNullOrWhiteSpace(processorName) ? null : processorName.Trim(),
            ProcessorTransactionId = string.IsNullOrWhiteSpace(processorTransactionId) ? null : processorTransactionId.Trim(),
            ProcessorFee = processorFee,
            PaymentAmount = amount,
            PaymentDate = paymentDate is null ? DateTime.UtcNow : ToUtc(paymentDate.Value),
            PaymentMethod = string.IsNullOrWhiteSpace(paymentMethod) ? null : paymentMethod.Trim(),
            ReferenceNumber = string.IsNullOrWhiteSpace(referenceNumber) ? null : referenceNumber.Trim(),
            ApplyStoreCredit = applyStoreCredit,
            StoreCreditToApply = applyStoreCredit ? storeCreditToApply : 0m,
            EntryPoint = PaymentEntryPoint.Modal,
        };

        var paid = await invoices.RecordPaymentAsync(invoiceId, organizationId, request, actor.Id);
        switch (paid.Outcome)
        {
            case RecordPaymentOutcome.Success:
                return McpMappers.InvoiceSummary(paid.Invoice!, header.Customer?.Name, header.Job?.JobNumber);
            case RecordPaymentOutcome.InvoiceNotFound:
                throw new McpException("The requested invoice does not exist.");
            case RecordPaymentOutcome.ValidationFailed:
                // Validation messages are joined with spaces, skipping blank ones. If none remain,
                // the service's message is used, or a generic text when that is null too.
                var detail = paid.ValidationErrors.Select(e => e.Value).Where(m => !string.IsNullOrWhiteSpace(m)).ToList();
                throw new McpException(detail.Count > 0 ? string.Join(" ", detail) : paid.Message ?? "The payment is not valid.");
            case RecordPaymentOutcome.SaveFailed:
                throw new McpException("The payment could not be saved.");
            default:
                throw new McpException(paid.Message ?? "The payment could not be recorded.");
        }
    }

    /// <summary>
    /// Patches a draft's header, where each null argument means leave unchanged. That is why a
    /// blank invoice number is rejected here, while blank text fields are passed on as values that
    /// clear the field.
    /// </summary>
    [McpServerTool(Name = "update_invoice", ReadOnly = false, OpenWorld = false),
     Description("Edit a DRAFT invoice's header: invoiceNumber, invoiceDate, dueDate, taxRate, terms, notes, paymentInstructions. Only the fields you pass change. Only a draft can be edited (a finalized invoice is immutable — void it and issue a new one). Totals are not editable here: the subtotal comes from the job, so call refresh_invoice_from_job after changing the job's lines. Requires ManageInvoices. Same rules as PATCH /api/v1/invoices/{id}. Attributed to the API key's creator. Returns the invoice.")]
    public async Task<McpInvoiceSummary> UpdateInvoice(
        [Description("Invoice id from list_invoices.")] int invoiceId,
        [Description("New invoice number shown to the customer. Omit to leave unchanged; blank is rejected.")] string? invoiceNumber = null,
        [Description("New issue date, ISO-8601 (date part used). Omit to leave unchanged.")] DateTime? invoiceDate = null,
        [Description("New due date, ISO-8601 (date part used). Omit to leave unchanged.")] DateTime? dueDate = null,
        [Description("New tax rate as a percentage 0-100. Omit to leave unchanged.")] decimal? taxRate = null,
        [Description("New payment terms. Omit to leave unchanged; pass an empty string to clear.")] string? terms = null,
        [Description("New customer-facing notes. Omit to leave unchanged; pass an empty string to clear.")] string? notes = null,
        [Description("New payment instructions. Omit to leave unchanged; pass an empty string to clear.")] string? paymentInstructions = null,
        CancellationToken ct = default)
    {
        caller.RequirePermission("ManageInvoices");
        var organizationId = caller.OrganizationId;
        var actor = await caller.RequireActorAsync(ct);
        var header = await Scoped().FirstOrDefaultAsync(i => i.Id == invoiceId, ct);
        if (header is null)
            throw new McpException("The requested invoice does not exist.");
        // Null means unchanged, but an empty or whitespace number is an explicit value, and an
        // invalid one.
        if (invoiceNumber is not null && string.IsNullOrWhiteSpace(invoiceNumber))
            throw new McpException("Invoice number cannot be blank.");

        // The dates go to the service as given, without the ToUtc or date-part step other tools in
        // this class apply.
        var result = await invoices.UpdateDraftAsync(invoiceId, organizationId, new UpdateInvoiceDraftRequest
        {
            InvoiceNumber = invoiceNumber,
            InvoiceDate = invoiceDate,
            DueDate = dueDate,
            TaxRate = taxRate,
            Terms = terms,
            Notes = notes,
            PaymentInstructions = paymentInstructions,
        }, actor.Id, ct);
        // Either a failure flag or a missing invoice becomes an error carrying the service's
        // message.
        if (!result.Success || result.Invoice is null)
            throw new McpException(result.Message ?? "The invoice could not be updated.");
        return McpMappers.InvoiceSummary(result.Invoice, header.Customer?.Name, header.Job?.JobNumber);
    }

    /// <summary>
    /// Refreshes a draft's totals from its job. The header lookup rejects unknown or foreign ids
    /// before the service call and supplies the names for the result.
    /// </summary>
    [McpServerTool(Name = "refresh_invoice_from_job", ReadOnly = false, OpenWorld = false),
     Description("Recompute a DRAFT invoice's total from its job's current unbilled amount — the app's 'Update draft from job'. Use it after changing the job's lines (add_job_item/labor/charge etc.) so the draft's subtotal matches the job's remaining unbilled amount (including retroactive tier credits). Only a draft invoice that bills a job. Requires ManageInvoices. Same as POST /api/v1/invoices/{id}/refresh-from-job. Attributed to the API key's creator. Returns the refreshed invoice.")]
    public async Task<McpInvoiceSummary> RefreshInvoiceFromJob(
        [Description("Invoice id from list_invoices.")] int invoiceId,
        CancellationToken ct = default)
    {
        caller.RequirePermission("ManageInvoices");
        var organizationId = caller.OrganizationId;
        var actor = await caller.RequireActorAsync(ct);
        var header = await Scoped().FirstOrDefaultAsync(i => i.Id == invoiceId, ct);
        if (header is null)
            throw new McpException("The requested invoice does not exist.");
        var result = await invoices.RefreshDraftFromJobAsync(invoiceId, organizationId, actor.Id, ct);
        if (!result.Success || result.Invoice is null)
            throw new McpException(result.Message ?? "The invoice could not be refreshed.");
        return McpMappers.InvoiceSummary(result.Invoice, header.Customer?.Name, header.Job?.JobNumber);
    }

    /// <summary>
    /// Voids an invoice and records an audit note built from the optional reason.
    /// </summary>
    [McpServerTool(Name = "void_invoice", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false),
     Description("Void a finalized invoice - the app's Void button (same rules as POST /api/v1/invoices/{id}/void). Only a finalized invoice with no recorded payments can be voided (delete or refund its payments first); a draft is not voided but deleted (delete_draft_invoice); a consolidated invoice is voided as a whole, not through its members. Applied store credit is handed back to the customer and the job's payment status is recalculated. Voiding is permanent: the invoice stays visible with status Cancelled. Confirm with the user first. Requires ManageInvoices. Attributed to the API key's creator. Returns the voided invoice.")]
    public async Task<McpInvoiceSummary> VoidInvoice(
        [Description("Invoice id from list_invoices.")] int invoiceId,
        [Description("Optional reason, recorded on the job's history; at most 1000 characters.")] string? reason = null,
        CancellationToken ct = default)
    {
        caller.RequirePermission("ManageInvoices");
        // The trimmed length is checked, so surrounding spaces do not count: 1000 characters with
        // padding passes, 1001 does not. A null reason skips the check because the lifted
        // comparison with null is false.
        if (reason?.Trim().Length > VoidReasonMaxLength)
            throw new McpException($"reason must be at most {VoidReasonMaxLength} characters.");

        var organizationId = caller.OrganizationId;
        var actor = await caller.RequireActorAsync(ct);
        var header = await Scoped().FirstOrDefaultAsync(i => i.Id == invoiceId, ct);
        if (header is null)
            throw new McpException("The requested invoice does not exist.");

        // The untrimmed reason goes through the caller's AuditNote before reaching the service.
        var result = await invoices.VoidAsync(invoiceId, organizationId, caller.AuditNote(reason), actor.Id);
        if (!result.Success || result.Invoice is null)
            throw new McpException(result.Message ?? "The operation could not be completed.");
        return McpMappers.InvoiceSummary(result.Invoice, header.Customer?.Name, header.Job?.JobNumber);
    }

    /// <summary>
    /// Deletes a draft and reports what the service handed back: the job, the returned store credit
    /// and the returned down payment.
    /// </summary>
    [McpServerTool(Name = "delete_draft_invoice", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false),
     Description("Permanently delete a DRAFT invoice - the app's 'Delete Draft' button (same rules as DELETE /api/v1/invoices/{id}). Only a draft can be deleted: a finalized invoice is voided instead (void_invoice); a consolidated draft, or a draft carrying a payment other than the job's transferred down payment, is refused. The job's down payment returns to the job, applied store credit returns to the customer, and the job's payment status is recalculated; a job moved from Completed to Invoiced by this draft returns to Completed when no other non-voided invoice remains (counter-sales organizations keep Invoiced), and it can simply be invoiced again (create_invoice_from_job). There is no restore. Confirm with the user first. Requires ManageInvoices. Attributed to the API key's creator. Fires invoice.deleted.")]
    public async Task<McpDeletedInvoice> DeleteDraftInvoice(
        [Description("Invoice id from list_invoices (must be a Draft).")] int invoiceId,
        CancellationToken ct = default)
    {
        caller.RequirePermission("ManageInvoices");
        var organizationId = caller.OrganizationId;
        var actor = await caller.RequireActorAsync(ct);
        var header = await Scoped().FirstOrDefaultAsync(i => i.Id == invoiceId, ct);
        if (header is null)
            throw new McpException("The requested invoice does not exist.");

        // The client gives no reason for a deletion, so the audit note is built from null.
        var result = await invoices.DeleteDraftAsync(invoiceId, organizationId, actor.Id, caller.AuditNote(null), ct);
        switch (result.Outcome)
        {
            case DeleteDraftInvoiceOutcome.Success:
                // The service's invoice number is preferred, falling back to the number read from
                // the header before deletion.
                return new McpDeletedInvoice(
                    invoiceId, result.InvoiceNumber ?? header.InvoiceNumber, result.JobId,
                    result.StoreCreditReturned, result.DownPaymentReturned,
                    result.Message ?? "Draft invoice deleted.");
            case DeleteDraftInvoiceOutcome.NotFound:
                throw new McpException("The requested invoice does not exist.");
            case DeleteDraftInvoiceOutcome.NotDraft:
                // The invoice's current status from the service is named in the message, and the
                // client is pointed to void_invoice instead.
                throw new McpException($"Only a draft invoice can be deleted. This invoice is {result.Status}; void it with void_invoice instead.");
            default:
                throw new McpException(result.Message ?? "The draft invoice could not be deleted.");
        }
    }

    // --------------------------- helpers ---------------------------

    /// <summary>
    /// "{login} via API key '{name}'" when the owner has a login, else "API key '{name}'".
    /// </summary>
    private string ActorDisplayName(ApplicationUser actor)
        => string.IsNullOrEmpty(actor.UserName)
            ? $"API key '{caller.KeyName}'"
            : $"{actor.UserName} via API key '{caller.KeyName}'";

    /// <summary>Tenant scoping: an invoice in another organization is indistinguishable from a missing one.</summary>
    private IQueryable<Invoice> Scoped()
    {
        // The organization is read once into a local so the query captures a plain value.
        var organizationId = caller.OrganizationId;
        // The tools' invoice reads start here, apart from the number check in CreateInvoice, which
        // queries Invoices directly. Customer and job are included so results can name them
        // without another query.
        return db.Invoices.AsNoTracking()
            .Include(i => i.Customer)
            .Include(i => i.Job)
            .Where(i => i.OrganizationId == organizationId);
    }

    /// <summary>
    /// Converts a client time to UTC: a UTC value is kept, a Local value is converted, and an
    /// Unspecified value is relabelled as UTC without shifting. A time sent without an offset is
    /// therefore read as UTC exactly as written.
    /// </summary>
    private static DateTime ToUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
    };
}
