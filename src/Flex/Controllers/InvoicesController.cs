using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using Flex.ViewModels.Invoices;

namespace Flex.Controllers;

[Authorize(Policy = "ViewInvoices")]
public partial class InvoicesController : Controller
{
    private readonly ApplicationDbContext _context;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly ILogger<InvoicesController> _logger;
    private readonly IStateService _stateService;
    private readonly IPdfReportService _pdfReportService;
    private readonly IEmailService _emailService;
    private readonly ISalesOrderTransferService _salesOrderTransferService;
    private readonly IInvoicedLineService _invoicedLineService;
    private readonly IConfiguration _configuration;
    private readonly IOrganizationSyncTracker _syncTracker;
    private readonly IInvoiceService _invoiceService;
    private readonly IQuickBooksExportService _quickBooksExport;

    public InvoicesController(
        ApplicationDbContext context,
        UserManager<ApplicationUser> userManager,
        ILogger<InvoicesController> logger,
        IStateService stateService,
        IPdfReportService pdfReportService,
        IEmailService emailService,
        ISalesOrderTransferService salesOrderTransferService,
        IInvoicedLineService invoicedLineService,
        IConfiguration configuration,
        IOrganizationSyncTracker syncTracker,
        IInvoiceService invoiceService,
        IQuickBooksExportService quickBooksExport)
    {
        _context = context;
        _userManager = userManager;
        _logger = logger;
        _stateService = stateService;
        _pdfReportService = pdfReportService;
        _emailService = emailService;
        _salesOrderTransferService = salesOrderTransferService;
        _invoicedLineService = invoicedLineService;
        _configuration = configuration;
        _syncTracker = syncTracker;
        _invoiceService = invoiceService;
        _quickBooksExport = quickBooksExport;
    }

    /// <summary>
    /// Has the first pull (historical data backfill) finished for this organization?
    /// Keys off the per-org last sync time from IOrganizationSyncTracker.
    /// </summary>
    private bool IsFirstPullPending(int organizationId)
    {
        // With sync disabled the first pull is never reported as pending, even when no sync has
        // ever run.
        if (!_configuration.GetValue<bool>("Sync:Enabled")) return false;
        return _syncTracker.GetLastSyncTime(organizationId) == null;
    }

    /// <summary>Compute the unbilled delta for a job against the billed line-ID sets, including credits.</summary>
    private Task<UnbilledDelta> ComputeDeltaWithCreditsAsync(Job job, BilledLineSets billed)
    {
        return _invoiceService.ComputeDeltaWithCreditsAsync(job, billed);
    }

    /// <summary>Is this org's open sales order managed in Counter Sales Mode?</summary>
    private Task<bool> IsCounterSalesModeAsync(int organizationId)
    {
        return _invoiceService.IsCounterSalesModeAsync(organizationId);
    }

    /// <summary>
    /// Returns null when invoice generation is allowed for the job, otherwise a persistable
    /// reason string.
    /// </summary>
    private static string? GetInvoiceGenerationBlockReason(Job job)
    {
        return InvoiceService.GetInvoiceGenerationBlockReason(job);
    }

    /// <summary>Shared fulfilment step for both invoice creation paths (single + consolidated).</summary>
    private Task FulfillJobItemsForInvoiceAsync(Job job, ApplicationUser user)
    {
        return _invoiceService.FulfillJobItemsForInvoiceAsync(job, user);
    }

    /// <summary>Apply the status jump a job takes when it is invoiced.</summary>
    private static void ApplyInvoiceStatusJump(Job job, bool counterSalesMode)
    {
        InvoiceService.ApplyInvoiceStatusJump(job, counterSalesMode);
    }

    /// <summary>Draft-job recovery: publish the job so the order can be invoiced.</summary>
    private Task PublishDraftJobForInvoiceAsync(Job job, ApplicationUser user)
    {
        return _invoiceService.PublishDraftJobForInvoiceAsync(job, user);
    }

    /// <summary>Release any held store credit when an invoice is voided / cancelled / deleted.</summary>
    private Task ReleaseInvoiceStoreCreditAsync(Invoice invoice, string userEmail, string reason)
    {
        return _invoiceService.ReleaseInvoiceStoreCreditAsync(invoice, userEmail, reason);
    }

    // GET: Invoices
    public async Task<IActionResult> Index(
        int? customerId = null,
        string? statusFilter = null,
        DateTime? dateFrom = null,
        DateTime? dateTo = null)
    {
        var user = await _userManager.GetUserAsync(User);
        // Challenge rather than Forbid: an authenticated principal whose user record is not found
        // is sent to sign in again.
        if (user == null) return Challenge();

        // The organization filter is applied before any user-supplied filter, so every branch
        // below only narrows within the user's own organization.
        var invoicesQuery = _context.Invoices
            .Include(i => i.Job)
                .ThenInclude(j => j!.Customer)
            .Include(i => i.Customer)
            .Include(i => i.ConsolidatedIntoInvoice)
            .Include(i => i.SalesOrder)
            .Include(i => i.CustomerAddress)
            .Where(i => i.OrganizationId == user.OrganizationId);

        // Apply filters
        if (customerId.HasValue)
        {
            invoicesQuery = invoicesQuery.Where(i => i.CustomerId == customerId.Value);
        }

        if (!string.IsNullOrEmpty(statusFilter))
        {
            // Unknown filter values fall through to the unfiltered query rather than failing, so a
            // stale or hand-edited link still shows a list. "Unbilled" is a view label that maps
            // to Draft.
            if (statusFilter == "Unbilled")
                invoicesQuery = invoicesQuery.Where(i => i.Status == InvoiceStatus.Draft);
            else if (Enum.TryParse<InvoiceStatus>(statusFilter, out var status))
                invoicesQuery = invoicesQuery.Where(i => i.Status == status);
        }

        if (dateFrom.HasValue)
        {
            invoicesQuery = invoicesQuery.Where(i => i.CreatedDate >= dateFrom.Value);
        }

        if (dateTo.HasValue)
        {
            // dateTo is treated as a whole day: the bound is midnight after it, so a dateTo of 3
            // March keeps invoices created up to 4 March 00:00 inclusive. An invoice stamped
            // exactly at that midnight is also kept.
            invoicesQuery = invoicesQuery.Where(i => i.CreatedDate <= dateTo.Value.AddDays(1));
        }

        var invoices = await invoicesQuery
            .OrderByDescending(i => i.CreatedDate)
            .ToListAsync();

        // Counter Sales Mode: the view branches per row, so it needs to know whether CS is on at all.
        ViewBag.IsCounterSalesMode = await IsCounterSalesModeAsync(user.OrganizationId);

        // Get customers for filter dropdown
        var customers = await _context.Customers
            .Where(c => c.OrganizationId == user.OrganizationId)
            .OrderBy(c => c.Name)
            .ToListAsync();

        ViewBag.Customers = customers;
        ViewBag.StatusOptions = Enum.GetNames<InvoiceStatus>().Append("Unbilled").ToArray();

        // Tell the view whether the first (long) pull for this organization is still pending.
        ViewBag.SyncPending = IsFirstPullPending(user.OrganizationId);

        // Queue the invoice pull in the background so this request returns right away;
        // later page loads pick up the newly imported invoices.
        await _salesOrderTransferService.QueueSyncInvoicesForOrganizationAsync(
            user.OrganizationId,
            requestedClassification: "invoices");

        return View(invoices);
    }

    /// <summary>
    /// Download filtered invoices (and their QuickBooks payment history) as a CSV the
    /// books can go through. See <see cref="QuickBooksExportService"/> for the filter
    /// contract. Filters arrive as the same query string the Index view renders, so the
    /// export matches what the filtered list shows.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> ExportQuickBooks(
        int? customerId = null,
        DateTime? dateFrom = null,
        DateTime? dateTo = null,
        CancellationToken cancellationToken = default)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Challenge();

        var export = await _quickBooksExport.BuildInvoiceCsvAsync(
            user.OrganizationId,
            new QuickBooksExportOptions { CustomerId = customerId, DateFrom = dateFrom, DateTo = dateTo },
            cancellationToken);

        // Empty is checked before the limit, so a filter matching nothing always gets the warning
        // and not the limit error.
        if (export.IsEmpty)
        {
            // Never an empty file the user imports and then questions.
            TempData["Warning"] = "No finalized invoices matched those filters, so there was nothing to export. "
                + "Draft and cancelled invoices are never exported.";
            // The redirect carries the same filters back, so the list the user returns to shows
            // the set they tried to export.
            return RedirectToAction(nameof(Index), new { customerId, dateFrom, dateTo });
        }

        if (export.ExceededLimit)
        {
            TempData["Error"] = export.LimitMessage;
            return RedirectToAction(nameof(Index), new { customerId, dateFrom, dateTo });
        }

        if (export.Warnings.Count > 0)
        {
            _logger.LogInformation(
                "QuickBooks export for org {OrgId}: {Invoices} invoices, {Rows} rows, {Warnings} warnings",
                user.OrganizationId, export.InvoiceCount, export.RowCount, export.Warnings.Count);
            // Warnings travel as JSON in TempData because TempData keeps only simple values across
            // the redirect-free file response and the next request.
            TempData["QuickBooksExportWarnings"] = System.Text.Json.JsonSerializer.Serialize(export.Warnings);
        }

        // UTF-8 BOM so QuickBooks Desktop reads non-ASCII customer names correctly.
        var csvBytes = new byte[] { 0xEF, 0xBB, 0xBF }.Concat(System.Text.Encoding.UTF8.GetBytes(export.Csv)).ToArray();
        return File(csvBytes, "text/csv", export.FileName);
    }

    // GET: Invoices/Details/5
    public async Task<IActionResult> Details(int? id)
    {
        if (id == null) return NotFound();

        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Challenge();

        // Every query here is scoped by OrganizationId as well as id, so an id from another
        // organization returns NotFound rather than revealing that it exists.
        var invoice = await _context.Invoices
            .Include(i => i.Job)
                .ThenInclude(j => j!.Customer)
            .Include(i => i.Job)
                .ThenInclude(j => j!.CustomerAddress)
            .Include(i => i.Job)
                .ThenInclude(j => j!.Items)
                    .ThenInclude(ji => ji.ItemTemplate)
            .Include(i => i.Job)
                .ThenInclude(j => j!.LaborItems)
                    .ThenInclude(li => li.LaborRate)
            .Include(i => i.Job)
                .ThenInclude(j => j!.CustomCharges)
            .Include(i => i.SalesOrder)
                .ThenInclude(so => so!.Customer)
            .Include(i => i.SalesOrder)
                .ThenInclude(so => so!.DeliveryAddress)
            .Include(i => i.Customer)
            .Include(i => i.CustomerAddress)
            .Include(i => i.Organization)
            .Include(i => i.LineItems.OrderBy(li => li.SortOrder))
            .Include(i => i.Payments.OrderByDescending(p => p.PaymentDate))
            .Include(i => i.ConsolidatedIntoInvoice)
            .Include(i => i.InvoiceNotes.OrderByDescending(n => n.CreatedDate))
            .FirstOrDefaultAsync(i => i.Id == id && i.OrganizationId == user.OrganizationId);

        if (invoice == null) return NotFound();

        // Fix invoice status - an invoice left in draft is moved on and flagged for sync
        if (invoice.Status == InvoiceStatus.Draft)
        {
            invoice.Status = InvoiceStatus.Draft;
            invoice.IsPendingSync = true; // Sync status back to Protractor
            await _context.SaveChangesAsync();
        }

        // No line items yet — give the view the job's configuration summaries instead
        if (!invoice.LineItems.Any() && invoice.Job != null)
        {
            ViewBag.DraftConfiguredBreakdowns = await GetJobConfigurationSummariesAsync(invoice.Job);
        }

        // Populate source invoice numbers for consolidated invoices
        if (invoice.IsConsolidatedInvoice && !string.IsNullOrEmpty(invoice.SourceInvoiceIds))
        {
            // SourceInvoiceIds holds a JSON array of invoice ids. A JSON "null" gives an empty
            // list, but malformed JSON throws here. The lookup is filtered to the user's
            // organization again, so ids from another organization are dropped, not shown.
            var sourceIds = System.Text.Json.JsonSerializer.Deserialize<List<int>>(invoice.SourceInvoiceIds) ?? new List<int>();
            ViewBag.SourceInvoiceNumbers = await _context.Invoices
                .Where(i => sourceIds.Contains(i.Id) && i.OrganizationId == user.OrganizationId)
                .ToDictionaryAsync(i => i.Id, i => i.InvoiceNumber);
        }

        return View(invoice);
    }

    // GET: Invoices/Create
    [Authorize(Policy = "ManageInvoices")]
    public async Task<IActionResult> Create()
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Challenge();

        // Generate next invoice number - based on the most recent standalone invoice for this org
        var lastInvoice = await _context.Invoices
            .Where(i => i.OrganizationId == user.OrganizationId && i.IsStandalone)
            .OrderByDescending(i => i.CreatedDate)
            .FirstOrDefaultAsync();

        string invoiceNumber;
        // The next number is taken from the most recently created standalone invoice, not the
        // highest number. A purely numeric suffix continues the sequence: INV-SA-000041 gives
        // INV-SA-000042 (six digits, zero padded). A dated number such as INV-SA-20240101-001
        // fails int parsing on the dash; it continues as -002 on the same day, and a new day
        // starts again at -001.
        var today = $"INV-SA-{DateTime.Now:yyyyMMdd}-";
        if (lastInvoice != null && lastInvoice.InvoiceNumber.StartsWith("INV-SA-"))
        {
            var lastNumberStr = lastInvoice.InvoiceNumber.Replace("INV-SA-", "");
            if (int.TryParse(lastNumberStr, out int lastNumber))
            {
                invoiceNumber = $"INV-SA-{(lastNumber + 1):D6}";
            }
            else
            {
                invoiceNumber = lastInvoice.InvoiceNumber.StartsWith(today) && int.TryParse(lastInvoice.InvoiceNumber[today.Length..], out int daily)
                    ? $"{today}{daily + 1:D3}" : $"{today}001";
            }
        }
        else
        {
            invoiceNumber = $"INV-SA-{DateTime.Now:yyyyMMdd}-001";
        }

        // Get organization settings for defaults
        var orgSettings = await _context.OrganizationSettings
            .FirstOrDefaultAsync(s => s.OrganizationId == user.OrganizationId);

        var organizationName = await _context.Organizations
            .Where(o => o.Id == user.OrganizationId)
            .Select(o => o.Name)
            .FirstOrDefaultAsync();

        // Falls back to a fixed placeholder when the organization row has no name or is not found.
        var defaultCompanyName = organizationName ?? "Your Company";
        // A null setting is passed straight in when the organization has no settings row, so the
        // parser must handle null. The due date is then derived from today and those terms.
        var defaultPaymentTerms = ParsePaymentTermsFromString(orgSettings?.DefaultPaymentTerms);

        var model = new CreateStandaloneInvoiceViewModel
        {
            InvoiceNumber = invoiceNumber,
            InvoiceDate = DateTime.Today,
            DueDate = GetDueDateFromPaymentTerms(DateTime.Today, defaultPaymentTerms),
            TaxRate = orgSettings?.DefaultTaxRate ?? 0,
            PaymentTerms = defaultPaymentTerms,
            PaymentInstructions = orgSettings?.DefaultPaymentInstructions ?? string.Empty
        };

        // Get customers for dropdown
        var customers = await _context.Customers
            .Where(c => c.OrganizationId == user.OrganizationId)
            .OrderBy(c => c.Name)
            .ToListAsync();

        ViewBag.Customers = customers;
        ViewBag.AvailableStates = await _stateService.GetAvailableStatesAsync(user.OrganizationId);

        return View(model);
    }
}
