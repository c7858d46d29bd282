/*
 * Builds the screen for choosing which of a customer's unpaid invoices to merge into one. It
 * checks the signed-in user, loads the customer only within that user's organization, queries
 * candidate invoices, counts each invoice's line items from its job, its sales order or its own
 * lines, and passes a view model to the view. With selectAll set, every listed invoice marked as
 * consolidatable is preselected.
 */
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers
{
    public partial class InvoicesController : Controller
    {
        /// <summary>
        /// Returns Unauthorized when no user is signed in, and NotFound when the customer does not
        /// exist or belongs to another organization.
        /// </summary>
        private async Task<IActionResult> CombineInvoices(int customerId, bool selectAll)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
                return Unauthorized();

            // Addresses are included so the first address can supply the default address id below.
            var customer = await _context.Customers
                .Include(c => c.Addresses)
                .FirstOrDefaultAsync(c => c.Id == customerId && c.OrganizationId == user.OrganizationId);

            if (customer == null)
                return NotFound();

            // Get all outstanding invoices for this customer
            var invoices = await _context.Invoices
                .Include(i => i.Job)
                .Include(i => i.SalesOrder)
                .Include(i => i.LineItems)
                .Include(i => i.ConsolidatedIntoInvoice)
                .Where(i => i.OrganizationId == user.OrganizationId &&
                           (i.CustomerId == customerId ||
                            (i.Job != null && i.Job.CustomerId == customerId) ||
                            (i.SalesOrder != null && i.SalesOrder.CustomerId == customerId)) &&
                           (i.Subtotal + (i.TaxAmountOverride ?? ((i.TaxableSubtotal ?? i.Subtotal) * i.TaxRate / 100m))) > i.AmountPaid &&
                           !i.IsConsolidatedInvoice &&
                           (i.Status == InvoiceStatus.Open || i.Status == InvoiceStatus.PartiallyPaid ||
                            i.Status == InvoiceStatus.Overdue || i.Status == InvoiceStatus.Sent || i.Status == InvoiceStatus.Pending ||
                            i.Status == InvoiceStatus.Draft))
                .OrderBy(i => i.InvoiceDate)
                .ToListAsync();

            // The query above matches invoices linked to the customer directly, through a job or
            // through a sales order. It computes the total in the database as the subtotal plus
            // the tax override, or else the taxable subtotal (falling back to the subtotal) times
            // the rate over 100. For example, a subtotal of 100 at rate 8 gives 108, so an invoice
            // with 108 paid is left out.
            var availableInvoices = new List<InvoiceSelectionItem>();
            foreach (var invoice in invoices)
            {
                int lineItemCount;
                // A job takes precedence: an invoice with both a job and a sales order counts only
                // the job's lines.
                if (invoice.Job != null)
                {
                    // Explicitly load the items collection to ensure it's populated
                    if (invoice.Job.Items == null)
                    {
                        // Only a null Items collection triggers the loads, so if Items is already
                        // populated the other two collections are not loaded here and count as
                        // zero while null.
                        await _context.Entry(invoice.Job)
                            .Collection(j => j.Items)
                            .LoadAsync();

                        // Also load labor items and custom charges
                        await _context.Entry(invoice.Job)
                            .Collection(j => j.LaborItems)
                            .LoadAsync();

                        await _context.Entry(invoice.Job)
                            .Collection(j => j.CustomCharges)
                            .LoadAsync();
                    }

                    // For example, 3 items, 2 labor items and 1 custom charge give a count of 6.
                    lineItemCount = (invoice.Job.Items?.Count ?? 0) +
                                   (invoice.Job.LaborItems?.Count ?? 0) +
                                   (invoice.Job.CustomCharges?.Count ?? 0);
                }
                else if (invoice.SalesOrder != null)
                {
                    // Explicitly load the items collection to ensure it's populated
                    if (invoice.SalesOrder.Items == null)
                    {
                        await _context.Entry(invoice.SalesOrder)
                            .Collection(so => so.Items)
                            .LoadAsync();
                    }

                    lineItemCount = invoice.SalesOrder.Items?.Count ?? 0;
                }
                else
                {
                    // LineItems was eager-loaded by the query, so no explicit load is needed.
                    lineItemCount = invoice.LineItems?.Count ?? 0;
                }

                availableInvoices.Add(new InvoiceSelectionItem
                {
                    InvoiceId = invoice.Id,
                    InvoiceNumber = invoice.InvoiceNumber,
                    InvoiceDate = invoice.InvoiceDate,
                    Total = invoice.Total,
                    AmountPaid = invoice.AmountPaid,
                    BalanceDue = invoice.BalanceDue,
                    Status = invoice.Status,
                    JobNumber = invoice.Job?.JobNumber,
                    SalesOrderNumber = invoice.SalesOrder?.OrderNumber,
                    LineItemCount = lineItemCount,
                    CanConsolidate = invoice.Status != InvoiceStatus.Consolidated,
                    ConsolidatedIntoInvoiceNumber = invoice.ConsolidatedIntoInvoice?.InvoiceNumber
                });
            }

            // The name falls back to Name when CompanyName is null, and the address id is null
            // when the customer has no addresses.
            var viewModel = new CombineInvoicesViewModel
            {
                CustomerId = customerId,
                CustomerName = customer.CompanyName ?? customer.Name,
                AvailableInvoices = availableInvoices,
                CustomerAddressId = customer.Addresses.FirstOrDefault()?.Id,
                Terms = GetPaymentTermsString(customer.PaymentTerms)
            };

            if (selectAll)
            {
                // Preselection uses the same CanConsolidate flag the list shows, keeping the
                // selection consistent with what the view offers.
                viewModel.SelectedInvoiceIds = availableInvoices
                    .Where(i => i.CanConsolidate)
                    .Select(i => i.InvoiceId)
                    .ToList();
            }

            return View(viewModel);
        }
    }
}
