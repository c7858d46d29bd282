/*
 * Turns posted forms into invoices: one action builds a standalone invoice from free-form line
 * items, and a GET/POST pair shows and submits a form that bills a job. Each action first resolves
 * the signed-in user, and every database query here is filtered by that user's organization. The
 * POST actions copy the view model into a request object, pass it to the invoice service, then
 * switch on the returned outcome to either redirect with a TempData message or redisplay the form
 * with errors. The GET action checks guard conditions and service-built defaults before it fills
 * the form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using Flex.Models;
using Flex.ViewModels;
using Flex.ViewModels.Invoices;
using Flex.Data;
using Flex.Services;
using Flex.Helpers;

namespace Flex.Controllers
{
    public partial class InvoicesController : Controller
    {
        // ── Add new invoice ────────────────────────────────────────────────

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInvoices")]
        public async Task<IActionResult> Create(CreateStandaloneInvoiceViewModel model)
        {
            _logger.LogInformation("Create POST action started for standalone invoice");

            // The user is needed below for its OrganizationId, which scopes every lookup, and its
            // Id, which goes to the service.
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                _logger.LogWarning("User is null in Create POST");
                return Challenge();
            }

            // Clears any binding or validation error on Description so it cannot block the post;
            // the value is still copied into the request.
            ModelState.Remove("Description");

            // Passes if at least one row has a non-blank description. For example, rows "Labor"
            // and "" pass, and both rows are still sent to the service, because the mapping below
            // does not filter them.
            if (model.LineItems == null || !model.LineItems.Any(li => !string.IsNullOrWhiteSpace(li.Description)))
            {
                ModelState.AddModelError("", "At least one line item is required.");
            }

            // ViewBag does not survive the post, so the customer and state lists must be rebuilt
            // before the form is redisplayed.
            if (!ModelState.IsValid)
            {
                // Logs each failing field as "key: message, message" and joins the fields with ";
                // ". The empty key holds the line-item error added above.
                _logger.LogWarning("ModelState is invalid. Errors: {Errors}",
                    string.Join("; ", ModelState
                        .Where(x => x.Value!.Errors.Count > 0)
                        .Select(x => x.Key + ": " + string.Join(", ", x.Value!.Errors.Select(e => e.ErrorMessage)))));

                // Feeds the customer picker, limited to the user's organization and sorted by
                // name.
                ViewBag.Customers = await _context.Customers
                    .Where(c => c.OrganizationId == user.OrganizationId)
                    .OrderBy(c => c.Name)
                    .ToListAsync();

                ViewBag.AvailableStates = await _stateService.GetAvailableStatesAsync(user.OrganizationId);
                return View(model);
            }

            var request = new CreateStandaloneInvoiceRequest
            {
                InvoiceNumber = model.InvoiceNumber,
                CustomerId = model.CustomerId,
                CustomerAddressId = model.CustomerAddressId,
                InvoiceDate = model.InvoiceDate,
                DueDate = model.DueDate,
                Description = model.Description,
                TaxRate = model.TaxRate,
                PaymentTerms = model.PaymentTerms,
                Notes = model.Notes,
                PaymentInstructions = model.PaymentInstructions,
                ApplyStoreCredit = model.ApplyStoreCredit,
                StoreCreditToApply = model.StoreCreditToApply,
                LineItems = (model.LineItems ?? new List<InvoiceLineItemViewModel>())
                    .Select(li => new StandaloneInvoiceLineRequest
                    {
                        Description = li.Description,
                        ItemType = li.ItemType,
                        Quantity = li.Quantity,
                        UnitOfMeasure = li.UnitOfMeasure,
                        UnitPrice = li.UnitPrice
                    })
                    .ToList()
            };

            // The service receives both the organization and the user id, so the customer lookup
            // and audit data do not depend on posted values.
            var result = await _invoiceService.CreateStandaloneAsync(request, user.OrganizationId, user.Id);

            switch (result.Outcome)
            {
                case CreateStandaloneOutcome.CustomerNotFound:
                    return NotFound();

                case CreateStandaloneOutcome.Success:
                    TempData["Success"] = "Standalone invoice created successfully!";
                    // Success is expected to carry a non-null Invoice. The user lands on its
                    // details page.
                    return RedirectToAction(nameof(Details), new { id = result.Invoice!.Id });

                default:
                    // Covers every outcome other than the two above. If Error is null, the message
                    // ends after the colon.
                    ModelState.AddModelError("", "An error occurred while creating the invoice: " + result.Error?.Message);

                    // This branch reloads only the customer list before redisplaying the form.
                    ViewBag.Customers = await _context.Customers
                        .Where(c => c.OrganizationId == user.OrganizationId)
                        .OrderBy(c => c.Name)
                        .ToListAsync();
                    return View(model);
            }
        }

        // ── Generate invoice from job ──────────────────────────────────────

        public async Task<IActionResult> Generate(int? id)
        {
            // A missing route id gives 404 before any database work.
            if (id == null) return NotFound();

            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Challenge();

            // Loads the job and its customer, items, labor, charges, organization, status and
            // invoices. The organization filter means a job id from another organization also
            // gives 404.
            var job = await _context.Jobs
                .Include(j => j.Customer)
                .Include(j => j.Items).ThenInclude(ji => ji.ItemTemplate)
                .Include(j => j.LaborItems).ThenInclude(li => li.LaborRate)
                .Include(j => j.CustomCharges)
                .Include(j => j.Organization)
                .Include(j => j.JobStatusDefinition)
                .Include(j => j.Invoices)
                .FirstOrDefaultAsync(j => j.Id == id && j.OrganizationId == user.OrganizationId);

            if (job == null) return NotFound();

            // A non-null message means invoicing is blocked for this job. The user is sent back to
            // the job's page in the Jobs controller with the reason shown.
            var invoiceGenerationGuardMessage = GetInvoiceGenerationBlockReason(job);
            if (invoiceGenerationGuardMessage != null)
            {
                TempData["Error"] = invoiceGenerationGuardMessage;
                return RedirectToAction("Details", "Jobs", new { id = job.Id });
            }

            // The service works out the numbers, dates, totals, store credit and any existing
            // draft that the steps below depend on.
            var defaults = await _invoiceService.BuildGenerateDefaultsAsync(job);

            // Draft guard — redirect BEFORE building the view model
            if (defaults.PendingDraftInvoiceId is int draftId)
            {
                TempData["Info"] = "A draft invoice already exists for this job. You can edit it below.";
                return RedirectToAction(nameof(Details), new { id = draftId });
            }

            // When the service marks the invoice as supplemental, the user is told about earlier
            // billing before the form is shown.
            if (defaults.IsSupplementalInvoice)
            {
                // Nothing remains to bill, so the user is redirected to the first finalized
                // invoice with the earlier total formatted as currency.
                if (defaults.NothingLeftToBill)
                {
                    TempData["Warning"] =
                        $"Invoice(s) already exist for this job totaling {defaults.PreviouslyInvoicedTotal:C}. " +
                        $"Everything on the ticket has been billed — there is no uninvoiced amount remaining.";
                    return RedirectToAction("Details", new { id = defaults.FirstFinalizedInvoiceId });
                }

                // Subtotal here is the uninvoiced remainder. For example, with 1,000.00 already
                // invoiced and a subtotal of 250.00, the message shows both amounts and the form
                // bills only the 250.00.
                TempData["Info"] =
                    $"Creating supplemental invoice #{defaults.InvoiceSequenceNumber}. " +
                    $"Previous invoices total: {defaults.PreviouslyInvoicedTotal:C}. " +
                    $"Uninvoiced amount: {defaults.Subtotal:C}.";
            }

            // The loaded Job entity is attached so the view can render its items, labor and
            // charges.
            var viewModel = new GenerateInvoiceViewModel
            {
                JobId = job.Id,
                Job = job,
                CustomerId = defaults.CustomerId,
                InvoiceNumber = defaults.InvoiceNumber,
                InvoiceDate = defaults.InvoiceDate,
                DueDate = defaults.DueDate,
                Subtotal = defaults.Subtotal,
                TaxRate = defaults.TaxRate,
                TaxableSubtotal = defaults.TaxableSubtotal,
                Terms = defaults.Terms,
                PaymentInstructions = defaults.PaymentInstructions,
                IsSupplementalInvoice = defaults.IsSupplementalInvoice,
                PreviouslyInvoicedTotal = defaults.PreviouslyInvoicedTotal,
                InvoiceSequenceNumber = defaults.InvoiceSequenceNumber,
            };

            // Store credit is filled in only when the job has a customer. The amount to apply
            // starts at 0, so no credit is used unless the user enters an amount.
            if (job.Customer != null)
            {
                viewModel.StoreCreditAvailable = defaults.StoreCreditAvailable;
                viewModel.StoreCreditToApply = 0;
            }

            return View(viewModel);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInvoices")]
        public async Task<IActionResult> Generate(GenerateInvoiceViewModel model)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Challenge();

            // On invalid input the job is reloaded for the view with fewer includes than the GET
            // action. If it is not found in the user's organization, Job stays null.
            if (!ModelState.IsValid)
            {
                model.Job = await _context.Jobs
                    .Include(j => j.Customer)
                    .Include(j => j.Items).ThenInclude(ji => ji.ItemTemplate)
                    .Include(j => j.LaborItems).ThenInclude(li => li.LaborRate)
                    .Include(j => j.CustomCharges)
                    .FirstOrDefaultAsync(j => j.Id == model.JobId && j.OrganizationId == user.OrganizationId);

                return View(model);
            }

            // ActorDisplayName comes from the identity name and can be null when the identity has
            // no name.
            var request = new GenerateInvoiceRequest
            {
                CustomerId = model.CustomerId,
                InvoiceNumber = model.InvoiceNumber,
                InvoiceDate = model.InvoiceDate,
                DueDate = model.DueDate,
                Subtotal = model.Subtotal,
                TaxRate = model.TaxRate,
                TaxableSubtotal = model.TaxableSubtotal,
                Terms = model.Terms,
                Notes = model.Notes,
                PaymentInstructions = model.PaymentInstructions,
                ApplyStoreCredit = model.ApplyStoreCredit,
                StoreCreditToApply = model.StoreCreditToApply,
                ActorDisplayName = User.Identity?.Name,
            };

            var result = await _invoiceService.CreateFromJobAsync(model.JobId, user.OrganizationId, request, user.Id);

            // Reflect the service's authoritative values back into the model
            model.Subtotal          = request.Subtotal;
            // This is done before the switch, so the default branch redisplays the request's
            // values as they stand after the service call, not the posted ones.
            model.TaxableSubtotal   = request.TaxableSubtotal;
            model.TaxRate           = request.TaxRate;

            switch (result.Outcome)
            {
                case CreateFromJobOutcome.JobNotFound:
                    return NotFound();

                case CreateFromJobOutcome.GenerationBlocked:
                    TempData["Error"] = result.Message;
                    return RedirectToAction("Details", "Jobs", new { id = result.JobId });

                // The service reports a duplicate number together with the id of an existing
                // invoice, and the user is taken to that invoice.
                case CreateFromJobOutcome.InvoiceNumberExists:
                    TempData["Info"] = result.Message;
                    return RedirectToAction(nameof(Details), new { id = result.InvoiceId });

                // The service found a draft for this job. Its id is used to open the draft instead
                // of creating another invoice.
                case CreateFromJobOutcome.PendingDraftExists:
                    TempData["Warning"] = result.Message;
                    return RedirectToAction(nameof(Details), new { id = result.InvoiceId });

                // Nothing to bill sends the user back to the job page, unlike the GET action,
                // which redirects to an invoice.
                case CreateFromJobOutcome.NothingToBill:
                    TempData["Warning"] = result.Message;
                    return RedirectToAction("Details", "Jobs", new { id = result.JobId });

                case CreateFromJobOutcome.Success:
                    TempData["Success"] = "Invoice generated successfully!";
                    return RedirectToAction(nameof(Details), new { id = result.Invoice!.Id });

                default:
                    // For database errors, the inner message is searched case-sensitively for
                    // "UNIQUE" and treated as a duplicate invoice number. Otherwise the inner
                    // message, or the outer one if there is no inner exception, is shown.
                    if (result.Error is DbUpdateException dbEx)
                    {
                        string msg = "An error occurred while generating the invoice. ";
                        if (dbEx.InnerException != null && dbEx.InnerException.Message.Contains("UNIQUE"))
                        {
                            msg += "This invoice number may already exist. Please try again.";
                        }
                        else
                        {
                            msg += "Details: " + (dbEx.InnerException?.Message ?? dbEx.Message);
                        }
                        ModelState.AddModelError("", msg);
                    }
                    else
                    {
                        ModelState.AddModelError("", "An unexpected error occurred: " + result.Error?.Message);
                    }

                    // The redisplay needs the job again, this time including its invoices.
                    model.Job = await _context.Jobs
                        .Include(j => j.Customer)
                        .Include(j => j.Items).ThenInclude(ji => ji.ItemTemplate)
                        .Include(j => j.LaborItems).ThenInclude(li => li.LaborRate)
                        .Include(j => j.CustomCharges)
                        .Include(j => j.Invoices)
                        .FirstOrDefaultAsync(j => j.Id == model.JobId && j.OrganizationId == user.OrganizationId);

                    return View(model);
            }
        }

    }
}
