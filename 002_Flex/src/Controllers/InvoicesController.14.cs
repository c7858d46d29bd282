using Flex.Data;
using Flex.Models;
using Flex.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;

namespace Flex.Controllers;

[Authorize(Policy = "ViewInvoices")]
public class InvoicesController : Controller
{
    private readonly ApplicationDbContext _context;
    private readonly UserManager<ApplicationUser> _userManager;

    public InvoicesController(ApplicationDbContext context, UserManager<ApplicationUser> userManager)
    {
        _context = context;
        _userManager = userManager;
    }

    // GET: Invoices
    public async Task<IActionResult> Index(string? statusFilter, DateTime? dateFrom, DateTime? dateTo, int? customerId = null)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Challenge();
        }

        var invoicesQuery = _context
            .Invoices
            .Include(i => i.Job).ThenInclude(j => j!.Customer)
            .Include(i => i.SalesOrder).ThenInclude(so => so!.Customer)
            .Include(i => i.Customer)
            .Where(i => i.OrganizationId == user.OrganizationId);

        // Optional customer filter
        if (customerId.HasValue)
        {
            invoicesQuery = invoicesQuery.Where(i =>
                i.CustomerId == customerId.Value ||
                (i.Job != null && i.Job.CustomerId == customerId.Value) ||
                (i.SalesOrder != null && i.SalesOrder.CustomerId == customerId.Value));

            // Set customer name for view
            var customerName = await _context.Customers
                .Where(c => c.Id == customerId.Value && c.OrganizationId == user.OrganizationId)
                .Select(c => c.Name)
                .FirstOrDefaultAsync();
            ViewData["CustomerName"] = customerName;
            ViewData["CustomerId"] = customerId.Value;
        }

        // Status filter
        if (!string.IsNullOrEmpty(statusFilter))
        {
            switch (statusFilter.ToLower())
            {
                case "unpaid":
                    invoicesQuery = invoicesQuery.Where(i => i.Status != InvoiceStatus.Paid && i.Status != InvoiceStatus.Void);
                    ViewData["StatusFilter"] = "Unpaid";
                    break;
                case "paid":
                    invoicesQuery = invoicesQuery.Where(i => i.Status == InvoiceStatus.Paid);
                    ViewData["StatusFilter"] = "Paid";
                    break;
                case "overdue":
                    invoicesQuery = invoicesQuery.Where(i => i.Status == InvoiceStatus.Overdue || (i.DueDate < DateTime.Today && i.Status != InvoiceStatus.Paid && i.Status != InvoiceStatus.Void));
                    ViewData["StatusFilter"] = "Overdue";
                    break;
                case "draft":
                    invoicesQuery = invoicesQuery.Where(i => i.Status == InvoiceStatus.Draft);
                    ViewData["StatusFilter"] = "Draft";
                    break;
            }
        }

        // Date range
        if (dateFrom.HasValue)
        {
            var fromDate = dateFrom.Value.Date;
            invoicesQuery = invoicesQuery.Where(i => i.InvoiceDate >= fromDate);
            ViewData["DateFrom"] = fromDate;
        }
        if (dateTo.HasValue)
        {
            var toExclusive = dateTo.Value.Date.AddDays(1);
            invoicesQuery = invoicesQuery.Where(i => i.InvoiceDate < toExclusive);
            ViewData["DateTo"] = dateTo.Value.Date;
        }

        var invoices = await invoicesQuery
            .OrderByDescending(i => i.InvoiceDate)
            .ToListAsync();

        // For customer filter dropdown: all customers of the organization
        var allCustomers = await _context.Customers
            .Where(c => c.OrganizationId == user.OrganizationId)
            .OrderBy(c => c.Name)
            .Select(c => new { Id = c.Id, Name = c.Name })
            .ToListAsync();

        // Build customer counts: only customers with 2+ outstanding invoices that still have a balance due
        var outstandingInvoices = await _context.Invoices
            .Include(i => i.Job)
            .Include(i => i.SalesOrder)
            .Where(i => i.OrganizationId == user.OrganizationId
                && i.Subtotal + (i.TaxAmountOverride ?? (i.TaxableSubtotal ?? i.Subtotal) * i.TaxRate / 100) > i.AmountPaid
                && !i.IsConsolidatedInvoice
                && (i.Status == InvoiceStatus.Sent
                    || i.Status == InvoiceStatus.Viewed
                    || i.Status == InvoiceStatus.Pending
                    || i.Status == InvoiceStatus.PartiallyPaid
                    || i.Status == InvoiceStatus.Overdue
                    || i.Status == InvoiceStatus.Draft))
            .ToListAsync();

        var customersWithOutstandingInvoices = outstandingInvoices
            .GroupBy(i => i.CustomerId ?? i.Job?.CustomerId ?? i.SalesOrder?.CustomerId ?? 0)
            .Where(g => g.Key > 0 && g.Count() >= 2)
            .Select(g => new { CustomerId = g.Key, Count = g.Count() })
            .ToList();

        var customerIdsWithOutstanding = customersWithOutstandingInvoices.Select(x => x.CustomerId).ToList();
        var customers = await _context.Customers
            .Where(c => c.OrganizationId == user.OrganizationId && customerIdsWithOutstanding.Contains(c.Id))
            .OrderBy(c => c.Name)
            .ToListAsync();

        var customersWithOutstanding = customers.Select(c => new {
            Id = c.Id,
            Name = c.Name,
            InvoiceCount = customersWithOutstandingInvoices.First(x => x.CustomerId == c.Id).Count
        }).ToList();

        // Status counts for the current customer and date range
        var countsQuery = _context.Invoices
            .Where(i => i.OrganizationId == user.OrganizationId);

        if (customerId.HasValue)
        {
            countsQuery = countsQuery.Where(i =>
                i.CustomerId == customerId.Value ||
                (i.Job != null && i.Job.CustomerId == customerId.Value) ||
                (i.SalesOrder != null && i.SalesOrder.CustomerId == customerId.Value));
        }
        if (dateFrom.HasValue)
        {
            var fromDate = dateFrom.Value.Date;
            countsQuery = countsQuery.Where(i => i.InvoiceDate >= fromDate);
        }
        if (dateTo.HasValue)
        {
            var toExclusive = dateTo.Value.Date.AddDays(1);
            countsQuery = countsQuery.Where(i => i.InvoiceDate < toExclusive);
        }

        var today = DateTime.Today;
        ViewData["InvoiceStatusCounts"] = new Dictionary<string, int>
        {
            ["all"] = await countsQuery.CountAsync(),
            ["unpaid"] = await countsQuery.CountAsync(i => i.Status != InvoiceStatus.Paid && i.Status != InvoiceStatus.Void),
            ["overdue"] = await countsQuery.CountAsync(i => i.Status == InvoiceStatus.Overdue || (i.DueDate < today && i.Status != InvoiceStatus.Paid && i.Status != InvoiceStatus.Void)),
            ["paid"] = await countsQuery.CountAsync(i => i.Status == InvoiceStatus.Paid)
        };

        ViewBag.Customers = allCustomers;
        ViewBag.CustomersWithOutstandingInvoices = customersWithOutstanding;
        ViewBag.CurrentCustomerId = customerId;
        ViewBag.CurrentStatusFilter = statusFilter;

        return View(invoices);
    }

    // GET: Invoices/Details/5
    public async Task<IActionResult> Details(int? id)
    {
        if (id == null)
        {
            return NotFound();
        }

        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Challenge();
        }

        var invoice = await _context
            .Invoices
            .Include(i => i.Job).ThenInclude(j => j!.Customer)
            .Include(i => i.SalesOrder).ThenInclude(so => so!.Customer)
            .Include(i => i.Customer)
            .Include(i => i.LineItems)
            .FirstOrDefaultAsync(i => i.Id == id && i.OrganizationId == user.OrganizationId);

        if (invoice == null)
        {
            return NotFound();
        }

        ViewBag.Organization = user.Organization;
        var customerStripeSettings = await _context.CustomerStripeSettings
            .Where(s => s.OrganizationId == user.OrganizationId && s.CustomerId == invoice.CustomerId)
            .FirstOrDefaultAsync();
        ViewBag.CustomerStripeSettings = customerStripeSettings;
        return View(invoice);
    }

    // GET: Invoices/Create
    public async Task<IActionResult> Create()
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Challenge();
        }

        // Set due date from organization default
        var dueDate = DateTime.Today.AddDays(user.Organization?.DefaultInvoiceDueDays ?? 30);
        var invoiceNumber = await GenerateInvoiceNumberAsync(user.OrganizationId);

        var invoice = new Invoice
        {
            InvoiceNumber = invoiceNumber,
            DueDate = dueDate,
            TaxRate = user.Organization?.DefaultTaxRate ?? 0
        };

        await PopulateDropdownsAsync(user.OrganizationId);
        return View(invoice);
    }

    // POST: Invoices/Create
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(Invoice invoice, string? LineItemsJson)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Challenge();
        }

        // Check page restriction
        if (!await PageAccessService.CanAccessPageAsync(user, "/Invoices/Create", _context))
        {
            TempData["ErrorMessage"] = "You don't have permission to create invoices.";
            return RedirectToAction(nameof(Index));
        }

        // Validate line items
        var lineItems = new List<InvoiceLineItem>();
        var subtotal = 0m;
        var taxableSubtotal = 0m;

        if (!string.IsNullOrWhiteSpace(LineItemsJson))
        {
            var parsedItems = System.Text.Json.JsonSerializer.Deserialize<List<InvoiceLineItemInput>>(LineItemsJson);
            if (parsedItems != null)
            {
                foreach (var item in parsedItems)
                {
                    if (string.IsNullOrWhiteSpace(item.Description))
                    {
                        continue;
                    }

                    var lineItem = new InvoiceLineItem
                    {
                        Description = item.Description,
                        Quantity = item.Quantity > 0 ? item.Quantity : 1,
                        UnitPrice = item.UnitPrice,
                        IsTaxable = item.IsTaxable,
                        SortOrder = lineItems.Count
                    };
                    lineItem.LineTotal = lineItem.Quantity * lineItem.UnitPrice;
                    lineItems.Add(lineItem);

                    subtotal += lineItem.LineTotal;
                    if (item.IsTaxable)
                    {
                        taxableSubtotal += lineItem.LineTotal;
                    }
                }
            }
        }

        // Validate: must have at least one line item OR a job/sales order
        if (!lineItems.Any() && invoice.JobId == null && invoice.SalesOrderId == null)
        {
            ModelState.AddModelError("", "Please add at least one line item or link a job/sales order.");
            await PopulateDropdownsAsync(user.OrganizationId);
            return View(invoice);
        }

        await ValidateLinkedRecordsAsync(invoice, user.OrganizationId);

        if (ModelState.IsValid)
        {
            invoice.OrganizationId = user.OrganizationId;
            invoice.Subtotal = subtotal;
            invoice.TaxableSubtotal = taxableSubtotal > 0 ? taxableSubtotal : null;
            
            // Calculate total
            var taxAmount = invoice.TaxAmountOverride ?? (invoice.TaxableSubtotal ?? 0) * invoice.TaxRate / 100;
            invoice.Total = subtotal + taxAmount;
            
            // Auto-populate customer if not set
            if (!invoice.CustomerId.HasValue)
            {
                if (invoice.JobId != null)
                {
                    var job = await _context.Jobs.FirstOrDefaultAsync(j => j.Id == invoice.JobId && j.OrganizationId == user.OrganizationId);
                    invoice.CustomerId = job?.CustomerId;
                }
                else if (invoice.SalesOrderId != null)
                {
                    var salesOrder = await _context.SalesOrders.FirstOrDefaultAsync(so => so.Id == invoice.SalesOrderId && so.OrganizationId == user.OrganizationId);
                    invoice.CustomerId = salesOrder?.CustomerId;
                }
            }

            _context.Invoices.Add(invoice);
            await _context.SaveChangesAsync();

            // Save line items
            foreach (var lineItem in lineItems)
            {
                lineItem.InvoiceId = invoice.Id;
            }
            _context.InvoiceLineItems.AddRange(lineItems);
            await _context.SaveChangesAsync();

            TempData["Success"] = "Invoice created successfully.";
            return RedirectToAction(nameof(Details), new { id = invoice.Id });
        }

        await PopulateDropdownsAsync(user.OrganizationId);
        return View(invoice);
    }

    // GET: Invoices/Edit/5
    public async Task<IActionResult> Edit(int? id)
    {
        if (id == null)
        {
            return NotFound();
        }

        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Challenge();
        }

        // Check page restriction
        if (!await PageAccessService.CanAccessPageAsync(user, "/Invoices/Edit", _context))
        {
            TempData["ErrorMessage"] = "You don't have permission to edit invoices.";
            return RedirectToAction(nameof(Index));
        }

        var invoice = await _context.Invoices
            .Include(i => i.LineItems)
            .FirstOrDefaultAsync(i => i.Id == id && i.OrganizationId == user.OrganizationId);

        if (invoice == null)
        {
            return NotFound();
        }

        await PopulateDropdownsAsync(user.OrganizationId);
        return View(invoice);
    }

    // POST: Invoices/Edit/5
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Edit(int id, Invoice invoice, string? LineItemsJson)
    {
        if (id != invoice.Id)
        {
            return NotFound();
        }

        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Challenge();
        }

        // Check page restriction
        if (!await PageAccessService.CanAccessPageAsync(user, "/Invoices/Edit", _context))
        {
            TempData["ErrorMessage"] = "You don't have permission to edit invoices.";
            return RedirectToAction(nameof(Index));
        }

        var existingInvoice = await _context.Invoices
            .Include(i => i.LineItems)
            .FirstOrDefaultAsync(i => i.Id == id && i.OrganizationId == user.OrganizationId);

        if (existingInvoice == null)
        {
            return NotFound();
        }

        // Validate and process line items
        var subtotal = 0m;
        var taxableSubtotal = 0m;
        var lineItems = new List<InvoiceLineItem>();

        if (!string.IsNullOrWhiteSpace(LineItemsJson))
        {
            var parsedItems = System.Text.Json.JsonSerializer.Deserialize<List<InvoiceLineItemInput>>(LineItemsJson);
            if (parsedItems != null)
            {
                foreach (var item in parsedItems)
                {
                    if (string.IsNullOrWhiteSpace(item.Description))
                    {
                        continue;
                    }

                    var lineItem = new InvoiceLineItem
                    {
                        Description = item.Description,
                        Quantity = item.Quantity > 0 ? item.Quantity : 1,
                        UnitPrice = item.UnitPrice,
                        IsTaxable = item.IsTaxable,
                        SortOrder = lineItems.Count
                    };
                    lineItem.LineTotal = lineItem.Quantity * lineItem.UnitPrice;
                    lineItems.Add(lineItem);

                    subtotal += lineItem.LineTotal;
                    if (item.IsTaxable)
                    {
                        taxableSubtotal += lineItem.LineTotal;
                    }
                }
            }
        }

        // Validate: must have at least one line item OR a job/sales order
        if (!lineItems.Any() && invoice.JobId == null && invoice.SalesOrderId == null)
        {
            ModelState.AddModelError("", "Please add at least one line item or link a job/sales order.");
            await PopulateDropdownsAsync(user.OrganizationId);
            return View(invoice);
        }

        await ValidateLinkedRecordsAsync(invoice, user.OrganizationId);

        if (ModelState.IsValid)
        {
            // Update calculated fields
            invoice.Subtotal = subtotal;
            invoice.TaxableSubtotal = taxableSubtotal > 0 ? taxableSubtotal : null;
            
            // Calculate total
            var taxAmount = invoice.TaxAmountOverride ?? (invoice.TaxableSubtotal ?? 0) * invoice.TaxRate / 100;
            invoice.Total = subtotal + taxAmount;

            invoice.OrganizationId = existingInvoice.OrganizationId;
            _context.Entry(existingInvoice).CurrentValues.SetValues(invoice);

            // Delete removed line items
            var existingLineItemIds = existingInvoice.LineItems.Select(li => li.Id).ToList();
            var newLineItemIds = lineItems.Where(li => li.Id > 0).Select(li => li.Id).ToList();
            var toDelete = existingLineItemIds.Except(newLineItemIds);
            if (toDelete.Any())
            {
                var deleteItems = existingInvoice.LineItems.Where(li => toDelete.Contains(li.Id));
                _context.InvoiceLineItems.RemoveRange(deleteItems);
            }

            // Update or add line items
            foreach (var lineItem in lineItems)
            {
                lineItem.InvoiceId = existingInvoice.Id;
                
                if (lineItem.Id > 0)
                {
                    var existingItem = existingInvoice.LineItems.FirstOrDefault(li => li.Id == lineItem.Id);
                    if (existingItem != null)
                    {
                        _context.Entry(existingItem).CurrentValues.SetValues(lineItem);
                    }
                }
                else
                {
                    _context.InvoiceLineItems.Add(lineItem);
                }
            }

            await _context.SaveChangesAsync();

            TempData["Success"] = "Invoice updated successfully.";
            return RedirectToAction(nameof(Details), new { id = invoice.Id });
        }

        await PopulateDropdownsAsync(user.OrganizationId);
        return View(invoice);
    }

    // POST: Invoices/UpdateStatus
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> UpdateStatus(int id, InvoiceStatus status)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Challenge();
        }

        var invoice = await _context.Invoices.FirstOrDefaultAsync(i => i.Id == id && i.OrganizationId == user.OrganizationId);
        if (invoice == null)
        {
            return NotFound();
        }

        invoice.Status = status;
        await _context.SaveChangesAsync();

        TempData["Success"] = "Invoice status updated successfully.";
        return RedirectToAction(nameof(Details), new { id });
    }

    // GET: Invoices/PrintPdf/5
    public async Task<IActionResult> PrintPdf(int id)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Challenge();
        }

        var invoice = await _context
            .Invoices
            .Include(i => i.Job).ThenInclude(j => j!.Customer)
            .Include(i => i.SalesOrder).ThenInclude(so => so!.Customer)
            .Include(i => i.Customer)
            .FirstOrDefaultAsync(i => i.Id == id && i.OrganizationId == user.OrganizationId);

        if (invoice == null)
        {
            return NotFound();
        }

        var pdf = PdfService.GenerateInvoicePdf(invoice);
        return File(pdf, "application/pdf", $"Invoice_{invoice.InvoiceNumber}.pdf");
    }

    // GET: Invoices/PrintPdfInline/5 - returns PDF for embedding in email
    public async Task<IActionResult> PrintPdfInline(int id)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Challenge();
        }

        var invoice = await _context
            .Invoices
            .Include(i => i.Job).ThenInclude(j => j!.Customer)
            .Include(i => i.SalesOrder).ThenInclude(so => so!.Customer)
            .Include(i => i.Customer)
            .FirstOrDefaultAsync(i => i.Id == id && i.OrganizationId == user.OrganizationId);

        if (invoice == null)
        {
            return NotFound();
        }

        var pdf = PdfService.GenerateInvoicePdf(invoice);
        Response.Headers["Content-Disposition"] = $"inline; filename=Invoice_{invoice.InvoiceNumber}.pdf";
        return File(pdf, "application/pdf");
    }

    // POST: Invoices/Delete/5
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Delete(int id)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Challenge();
        }

        // Check page restriction
        if (!await PageAccessService.CanAccessPageAsync(user, "/Invoices/Delete", _context))
        {
            TempData["ErrorMessage"] = "You don't have permission to delete invoices.";
            return RedirectToAction(nameof(Index));
        }

        var invoice = await _context.Invoices.FirstOrDefaultAsync(i => i.Id == id && i.OrganizationId == user.OrganizationId);
        if (invoice == null)
        {
            return NotFound();
        }

        _context.Invoices.Remove(invoice);
        await _context.SaveChangesAsync();

        TempData["Success"] = "Invoice deleted.";
        return RedirectToAction(nameof(Index));
    }

    private async Task PopulateDropdownsAsync(int organizationId)
    {
        ViewData["Customers"] = await _context.Customers
            .Where(c => c.OrganizationId == organizationId)
            .OrderBy(c => c.Name)
            .Select(c => new SelectListItem { Value = c.Id.ToString(), Text = c.Name })
            .ToListAsync();

        // Only show active jobs and sales orders as options
        ViewData["Jobs"] = await _context.Jobs
            .Include(j => j.Customer)
            .Where(j => j.OrganizationId == organizationId && j.IsActive)
            .OrderByDescending(j => j.CreatedAt)
            .Select(j => new SelectListItem 
            { 
                Value = j.Id.ToString(), 
                Text = $"{j.Name} - {(j.Customer != null ? j.Customer.Name : "No Customer")}" 
            })
            .ToListAsync();

        ViewData["SalesOrders"] = await _context.SalesOrders
            .Include(so => so.Customer)
            .Where(so => so.OrganizationId == organizationId && so.IsActive)
            .OrderByDescending(so => so.CreatedAt)
            .Select(so => new SelectListItem 
            { 
                Value = so.Id.ToString(), 
                Text = $"SO #{so.SalesOrderNumber} - {(so.Customer != null ? so.Customer.Name : "No Customer")}" 
            })
            .ToListAsync();
    }

    private async Task ValidateLinkedRecordsAsync(Invoice invoice, int organizationId)
    {
        if (invoice.CustomerId.HasValue &&
            !await _context.Customers.AnyAsync(c => c.Id == invoice.CustomerId && c.OrganizationId == organizationId))
        {
            ModelState.AddModelError(nameof(Invoice.CustomerId), "The selected customer was not found.");
        }
        if (invoice.JobId != null &&
            !await _context.Jobs.AnyAsync(j => j.Id == invoice.JobId && j.OrganizationId == organizationId))
        {
            ModelState.AddModelError(nameof(Invoice.JobId), "The selected job was not found.");
        }
        if (invoice.SalesOrderId != null &&
            !await _context.SalesOrders.AnyAsync(so => so.Id == invoice.SalesOrderId && so.OrganizationId == organizationId))
        {
            ModelState.AddModelError(nameof(Invoice.SalesOrderId), "The selected sales order was not found.");
        }
    }

    private async Task<string> GenerateInvoiceNumberAsync(int organizationId)
    {
        var lastInvoice = await _context.Invoices
            .Where(i => i.OrganizationId == organizationId)
            .OrderByDescending(i => i.Id)
            .FirstOrDefaultAsync();

        int nextNumber = 1001; // Start from 1001 for invoices
        if (lastInvoice != null)
        {
            // Extract number from last invoice (e.g., "INV-1001" -> 1001)
            if (lastInvoice.InvoiceNumber.StartsWith("INV-") && 
                int.TryParse(lastInvoice.InvoiceNumber.Substring(4), out int lastNumber))
            {
                nextNumber = lastNumber + 1;
            }
        }

        return $"INV-{nextNumber}";
    }

    private class InvoiceLineItemInput
    {
        public string Description { get; set; } = string.Empty;
        public int Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public bool IsTaxable { get; set; }
    }
}
