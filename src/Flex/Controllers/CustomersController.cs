/*
 * Serves the customer pages and JSON endpoints for the signed-in user's organization. Each action
 * first resolves the current ApplicationUser through UserManager and scopes its lookups by that
 * user's OrganizationId. Create and Edit posts are mapped by ToSaveRequest and handed to
 * ICustomerService, with AddServiceErrors turning a failed result into ModelState errors. The
 * other writes change tracked entities on ApplicationDbContext directly and commit them with
 * SaveChangesAsync: soft delete and restore, address book changes, quick create and quick edit,
 * and store credit. The store credit actions share one notes format: newline-separated records of
 * Date|Amount|User|Reason appended to StoreCreditNotes.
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
using Flex.Data;
using Flex.Extensions;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using Flex.ViewModels.Customers;

namespace Flex.Controllers
{
    /// <summary>
    /// Every action needs the ViewCustomers policy. An action that carries its own Authorize
    /// attribute must pass that policy as well, so the write actions need both. Actions with no
    /// attribute of their own, such as CreateQuick, GetStoreCredit and the debug endpoints, need
    /// only ViewCustomers.
    /// </summary>
    [Authorize(Policy = "ViewCustomers")]
    public class CustomersController : Controller
    {
        /// <summary>
        /// A single scoped context per request: every entity an action loads is tracked here, and
        /// its one or two SaveChangesAsync calls commit all staged changes together.
        /// </summary>
        private readonly ApplicationDbContext _context;
        private readonly UserManager<ApplicationUser> _userManager;
        /// <summary>
        /// Declared nullable, but every call site dereferences it with '!', so the actions that
        /// fill the state dropdown need it to be supplied.
        /// </summary>
        private readonly IStateService? _stateService;
        /// <summary>
        /// Owns validation and persistence for the full Create and Edit forms; the other writes in
        /// this controller bypass it.
        /// </summary>
        private readonly ICustomerService _customerService;

        public CustomersController(ApplicationDbContext context, UserManager<ApplicationUser> userManager, IStateService? stateService, ICustomerService customerService)
        {
            _context = context;
            _userManager = userManager;
            _stateService = stateService;
            _customerService = customerService;
        }

        // GET: Customers
        public async Task<IActionResult> Index(string searchString, string sortOrder, string currentFilter, CustomerType? typeFilter, CustomerStatus? flagFilter, bool? activeFilter, int? pageNumber)
        {
            // GetUserAsync resolves the user from the request's claims. Null means no matching
            // user, and Challenge starts the authentication challenge instead of running the
            // query.
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Challenge();

            // Echoed back so the view's links and the AJAX refresh keep the current order.
            ViewData["CurrentSort"] = sortOrder;
            // Clicking the Name header with no sort set flips it to descending; any other sort
            // falls back to Name ascending through the default case.
            ViewData["NameSortParm"] = String.IsNullOrEmpty(sortOrder) ? "name_desc" : "";
            // Each header link toggles on its own column: when that column is already ascending
            // the link asks for its _desc form, otherwise for ascending. Example: sortOrder
            // "email" gives EmailSortParm "email_desc", and "email_desc" gives "email" again.
            ViewData["CompanySortParm"] = sortOrder == "company" ? "company_desc" : "company";
            ViewData["EmailSortParm"] = sortOrder == "email" ? "email_desc" : "email";
            ViewData["PhoneSortParm"] = sortOrder == "phone" ? "phone_desc" : "phone";
            ViewData["BalanceSortParm"] = sortOrder == "balance" ? "balance_desc" : "balance";
            // "status" sorts on the IsActive flag, so ascending puts inactive customers (false)
            // ahead of active ones.
            ViewData["StatusSortParm"] = sortOrder == "status" ? "status_desc" : "status";
            // "difficult" sorts on the CustomerStatus enum, in the order of its underlying
            // numbers.
            ViewData["DifficultSortParm"] = sortOrder == "difficult" ? "difficult_desc" : "difficult";

            // A new search always starts at page 1. With no search, the previous filter is carried
            // forward through currentFilter, so paging keeps the same search.
            if (searchString != null)
            {
                pageNumber = 1;
            }
            else
            {
                searchString = currentFilter;
            }

            ViewData["CurrentFilter"] = searchString;
            // Filters go back to the view as their integer value in text, or an empty string, so
            // the dropdowns can reselect the same option.
            ViewData["TypeFilter"] = typeFilter.HasValue ? ((int)typeFilter.Value).ToString() : "";
            ViewData["FlagFilter"] = flagFilter.HasValue ? ((int)flagFilter.Value).ToString() : "";
            // bool.ToString gives "True"/"False"; lowercasing yields "true"/"false" to match the
            // view's option values, and null becomes "".
            ViewData["ActiveFilter"] = activeFilter?.ToString().ToLower() ?? "";

            // Base query for the list: the organization's non-deleted customers, with jobs (status
            // definition and invoices), sales orders (invoices) and direct invoices loaded for the
            // view. Each filter below narrows this same IQueryable, so all of them run as one SQL
            // statement.
            var customersQuery = _context.Customers
                .Include(c => c.Jobs)
                    .ThenInclude(j => j.JobStatusDefinition)
                .Include(c => c.Jobs)
                    .ThenInclude(j => j.Invoices)
                .Include(c => c.SalesOrders)
                    .ThenInclude(so => so.Invoices)
                .Include(c => c.Invoices)
                .Where(c => c.OrganizationId == user.OrganizationId && !c.IsDeleted);

            // Apply search filter
            if (!String.IsNullOrEmpty(searchString))
            {
                // Each field is lowercased in the query so matching ignores case. A null column
                // makes its own comparison false rather than leaving out the whole row.
                var needle = searchString.ToLower();
                customersQuery = customersQuery.Where(c =>
                    c.Name.ToLower().Contains(needle) ||
                    c.CompanyName.ToLower().Contains(needle) ||
                    c.Email.ToLower().Contains(needle) ||
                    c.Phone.ToLower().Contains(needle) ||
                    c.Address.ToLower().Contains(needle) ||
                    c.City.ToLower().Contains(needle) ||
                    c.PrimaryContact.ToLower().Contains(needle));
            }

            // Apply type filter
            if (typeFilter.HasValue)
            {
                // Both enums are compared as int so the filter becomes a plain integer comparison
                // in SQL.
                customersQuery = customersQuery.Where(c => (int)c.CustomerType == (int)typeFilter.Value);
            }

            // Apply flag filter
            if (flagFilter.HasValue)
            {
                // Selects a single CustomerStatus value; with no value, every status is listed.
                customersQuery = customersQuery.Where(c => (int)c.CustomerStatus == (int)flagFilter.Value);
            }

            // Apply active filter
            if (activeFilter.HasValue)
            {
                // true lists only active customers and false only inactive ones; null leaves both
                // in.
                customersQuery = customersQuery.Where(c => c.IsActive == activeFilter.Value);
            }

            // Apply sorting
            customersQuery = sortOrder switch
            {
                "name_desc" => customersQuery.OrderByDescending(c => c.Name),
                "company" => customersQuery.OrderBy(c => c.CompanyName),
                "company_desc" => customersQuery.OrderByDescending(c => c.CompanyName),
                "email" => customersQuery.OrderBy(c => c.Email),
                "email_desc" => customersQuery.OrderByDescending(c => c.Email),
                "phone" => customersQuery.OrderBy(c => c.Phone),
                "phone_desc" => customersQuery.OrderByDescending(c => c.Phone),
                "balance" => customersQuery.OrderBy(c => c.CurrentBalance),
                "balance_desc" => customersQuery.OrderByDescending(c => c.CurrentBalance),
                "status" => customersQuery.OrderBy(c => c.IsActive),
                "status_desc" => customersQuery.OrderByDescending(c => c.IsActive),
                "difficult" => customersQuery.OrderBy(c => c.CustomerStatus),
                "difficult_desc" => customersQuery.OrderByDescending(c => c.CustomerStatus),
                _ => customersQuery.OrderBy(c => c.Name),
            };

            // The full filtered list loads in one go along with its jobs, orders and invoices;
            // pageNumber is reset above but is never applied here.
            var customers = await customersQuery.ToListAsync();
            
            // Check if this is an AJAX request
            if (Request.Headers["X-Requested-With"] == "XMLHttpRequest")
            {
                // AJAX refreshes get only the table partial, built from the same filtered, sorted
                // list, so the page can swap the table without reloading.
                return PartialView("_CustomerTablePartial", customers);
            }
            
            // A normal navigation renders the full page with the same model.
            return View(customers);
        }

        // GET: Customers/Create
        [Authorize(Policy = "ManageCustomers")]
        public async Task<IActionResult> Create()
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Challenge();
            
            // States offered in the dropdown come from the organization's configuration.
            ViewBag.States = await _stateService!.GetAvailableStatesAsync(user.OrganizationId);
            // A fresh Customer lets the form start from the defaults set in the model class.
            return View(new Customer());
        }

        // POST: Customers/Create
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageCustomers")]
        public async Task<IActionResult> Create(Customer model,
            [Bind(Prefix = CustomerAddressRowsModel.Prefix)] List<CustomerAddressInput>? addressRows = null, bool addressRowsPosted = false)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Challenge();

            // These navigation and concurrency fields are not posted by the form; removing them
            // stops their validation from failing the create.
            ModelState.Remove("Organization");
            ModelState.Remove("Jobs");
            ModelState.Remove("RowVersion");

            // On failure the posted model is shown again with its errors, and nothing is sent to
            // the service.
            if (!ModelState.IsValid)
            {
                return View(model);
            }

            // The page's address rows (the _CustomerAddressRows partial) replace the flat address.
            var request = ToSaveRequest(model);
            // addressRowsPosted tells apart a form that sent the rows section with every row
            // removed, which yields an empty list, from a form with no rows section at all. Only
            // in the first case is request.Addresses replaced. A null binding with the flag set
            // still becomes an empty list.
            if (addressRowsPosted) request.Addresses = addressRows ?? new();
            // The service validates and saves under the user's organization, with the user's id
            // for auditing; the result carries an outcome, field errors and an optional message.
            CustomerWriteResult result = await _customerService.CreateAsync(request, user.OrganizationId, user.Id);
            if (result.Outcome == CustomerWriteOutcome.Success)
            {
                TempData["Success"] = "Customer created successfully!";
                // TempData survives the redirect, so Index can show the success banner once.
                return RedirectToAction(nameof(Index));
            }

            // Any non-success outcome redisplays the form with the service's messages attached.
            AddServiceErrors(result);
            return View(model);
        }

        // GET: Customers/Details/5
        public async Task<IActionResult> Details(int? id)
        {
            // A missing route id is answered with 404 before any database work.
            if (id == null)
            {
                return NotFound();
            }
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Challenge();

            // Details loads the full graph it shows: jobs with status, invoices and updates,
            // addresses, sales orders with invoices, direct invoices, and tags reached through the
            // CustomerTags join rows.
            var customer = await _context.Customers
                .Include(c => c.Jobs)
                    .ThenInclude(j => j.JobStatusDefinition)
                .Include(c => c.Jobs)
                    .ThenInclude(j => j.Invoices)
                .Include(c => c.Jobs)
                    .ThenInclude(j => j.Updates)
                .Include(c => c.Addresses)
                .Include(c => c.SalesOrders)
                    .ThenInclude(so => so.Invoices)
                .Include(c => c.Invoices)
                .Include(c => c.CustomerTags).ThenInclude(t => t.Tag)
                .FirstOrDefaultAsync(c => c.Id == id && c.OrganizationId == user.OrganizationId);
                
            // A customer id that exists in another organization gives the same 404 as one that
            // does not exist at all.
            if (customer == null)
            {
                return NotFound();
            }

            return View(customer);
        }

        // GET: Customers/Edit/5
        [Authorize(Policy = "ManageCustomers")]
        public async Task<IActionResult> Edit(int? id)
        {
            if (id == null)
            {
                return NotFound();
            }
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Challenge();

            // Only the customer row is loaded here; the edit form needs no related collections.
            var customer = await _context.Customers.FirstOrDefaultAsync(c => c.Id == id && c.OrganizationId == user.OrganizationId);
            if (customer == null)
            {
                return NotFound();
            }

            ViewBag.States = await _stateService!.GetAvailableStatesAsync(user.OrganizationId);
            return View(customer);
        }

        // POST: Customers/Edit/5
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageCustomers")]
        public async Task<IActionResult> Edit(int id, Customer model)
        {
            // The route id must match the posted model's Id; a mismatch returns 404 without
            // touching the database.
            if (id != model.Id)
            {
                return NotFound();
            }

            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Challenge();

            // Only the form's editable fields travel to the service; the Id goes separately as the
            // first argument to UpdateAsync.
            var request = ToSaveRequest(model);
            // RowVersion is copied on purpose so the service can detect a concurrent edit.
            request.RowVersion = model.RowVersion;
            CustomerWriteResult result = await _customerService.UpdateAsync(id, request, user.OrganizationId, user.Id);
            // Success redirects to Details, a NotFound outcome gives 404, and every other outcome
            // redisplays the form with errors.
            switch (result.Outcome)
            {
                case CustomerWriteOutcome.Success:
                    TempData["Success"] = "Customer updated successfully!";
                    // On success the service is expected to return the saved customer; its Id
                    // drives the redirect.
                    return RedirectToAction(nameof(Details), new { id = result.Customer!.Id });
                case CustomerWriteOutcome.NotFound:
                    return NotFound();
                default:
                    // The posted model, including its RowVersion, is shown again so the user can
                    // resubmit after reading the errors.
                    AddServiceErrors(result);
                    return View(model);
            }
        }

        /// <summary>
        /// Copies the posted form fields into a SaveCustomerRequest. Id, OrganizationId,
        /// RowVersion, balances, store credit and deletion fields are not copied, so callers add
        /// RowVersion or Addresses themselves when they need them.
        /// </summary>
        private static SaveCustomerRequest ToSaveRequest(Customer model)
        {
            return new SaveCustomerRequest
            {
                Name = model.Name,
                CompanyName = model.CompanyName,
                CustomerType = model.CustomerType,
                PrimaryContact = model.PrimaryContact,
                Email = model.Email,
                Phone = model.Phone,
                MobilePhone = model.MobilePhone,
                Address = model.Address,
                Address2 = model.Address2,
                City = model.City,
                State = model.State,
                PostalCode = model.PostalCode,
                Country = model.Country,
                TaxId = model.TaxId,
                IsTaxExempt = model.IsTaxExempt,
                PriceTier = model.PriceTier,
                PaymentTerms = model.PaymentTerms,
                CreditLimit = model.CreditLimit,
                IsActive = model.IsActive,
                CustomerStatus = model.CustomerStatus,
                WarningNotes = model.WarningNotes,
                Notes = model.Notes
            };
        }

        /// <summary>
        /// Moves the service's field-keyed errors into ModelState, so they appear next to the
        /// matching inputs.
        /// </summary>
        private void AddServiceErrors(CustomerWriteResult result)
        {
            foreach ((string key, string message) in result.ValidationErrors)
            {
                ModelState.AddModelError(key, message);
            }

            // Error messages are keyed by field when the service supplies them; otherwise one
            // form-level message is added so the failure is still shown.
            if (result.ValidationErrors.Count == 0)
            {
                // The service's own message is used when present; otherwise a generic text is
                // shown.
                ModelState.AddModelError(string.Empty, result.Message ?? "The customer could not be saved. Please try again.");
            }
        }

        /// <summary>
        /// A JSON endpoint for the list page: every outcome returns an object with success and
        /// message, and the HTTP status tells the result.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageCustomers")]
        public async Task<IActionResult> Delete(int id)
        {
            var user = await _userManager.GetUserAsync(User);
            // Returns a 401 JSON body rather than a challenge redirect, because the caller is
            // script rather than a browser page.
            if (user == null) return Unauthorized(new { success = false, message = "Unauthorized" });

            // The three collections are loaded for the blocking checks below. Already-deleted
            // customers are excluded, so a second delete of the same id gets 404.
            var customer = await _context.Customers
                .Include(c => c.Jobs)
                .Include(c => c.Invoices)
                .Include(c => c.SalesOrders)
                .FirstOrDefaultAsync(c => c.Id == id && c.OrganizationId == user.OrganizationId && !c.IsDeleted);

            if (customer == null)
            {
                return NotFound(new { success = false, message = "Customer not found" });
            }

            // Check for related records
            bool hasActiveJobs = customer.Jobs?.Any(j => 
                j.Status != JobStatus.Completed && 
                j.Status != JobStatus.Cancelled) ?? false;

            // Any invoice not Paid or Cancelled blocks deletion, whatever state its related job is
            // in.
            bool hasUnpaidInvoices = customer.Invoices?.Any(i => 
                i.Status != InvoiceStatus.Paid && 
                i.Status != InvoiceStatus.Cancelled) ?? false;

            // A sales order counts as active only when it is neither Complete nor Cancelled and
            // also not Paid, so an open order that is already fully paid does not block deletion.
            bool hasActiveSalesOrders = customer.SalesOrders?.Any(so =>
                so.Status != "Complete" && so.Status != "Cancelled" &&
                so.PaymentStatus != "Paid") ?? false;

            // Jobs other than Completed or Cancelled count as active. A null collection counts as
            // having none, because of the '?? false' on each check.
            if (hasActiveJobs || hasUnpaidInvoices || hasActiveSalesOrders)
            {
                // Reasons are listed in a fixed order. Example: active jobs plus active orders
                // gives "Cannot delete customer with active jobs, active sales orders. Please
                // complete or cancel these items first."
                var reasons = new List<string>();
                if (hasActiveJobs) reasons.Add("active jobs");
                if (hasUnpaidInvoices) reasons.Add("unpaid invoices");
                if (hasActiveSalesOrders) reasons.Add("active sales orders");

                return BadRequest(new 
                { 
                    success = false, 
                    message = $"Cannot delete customer with {string.Join(", ", reasons)}. Please complete or cancel these items first." 
                });
            }

            try
            {
                // Perform soft delete - marks the customer as deleted without removing from database
                customer.IsDeleted = true;
                // Soft delete: the row stays in the table and is filtered out by the !IsDeleted
                // checks in Index and Delete. Details, Edit and the address actions do not filter
                // on IsDeleted, so they can still open a deleted customer.
                customer.DeletedDate = DateTime.UtcNow;
                // The deleting user's email is stored as text, not as a user id.
                customer.DeletedBy = user.Email;
                
                // Save changes - this will apply the soft delete
                await _context.SaveChangesAsync();
                
                // The entity is tracked, so setting the three fields and saving issues an update,
                // not a delete.
                return Ok(new { success = true, message = $"Customer '{customer.Name}' has been deleted successfully." });
            }
            catch (Exception ex)
            {
                // Any failure during the save returns 500 with the exception's message in the JSON
                // body.
                return StatusCode(500, new { success = false, message = $"Error deleting customer: {ex.Message}" });
            }
        }
        // GET: Customers/DeletedCustomers
        [Authorize(Policy = "ManageDeletedCustomers")]
        public async Task<IActionResult> DeletedCustomers()
        {
            // Listing deleted customers needs its own policy, beyond ViewCustomers.
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Challenge();

            // Only soft-deleted rows of the organization are listed, most recently deleted first.
            var deletedCustomers = await _context.Customers
                .Where(c => c.OrganizationId == user.OrganizationId && c.IsDeleted)
                .OrderByDescending(c => c.DeletedDate)
                .ToListAsync();

            return View(deletedCustomers);
        }

        // POST: Customers/Restore/5
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageDeletedCustomers")]
        public async Task<IActionResult> Restore(int id)
        {
            // Like Delete, this returns JSON with a success flag and a matching HTTP status.
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized(new { success = false, message = "Unauthorized" });

            // Only rows still marked deleted match, so restoring a customer that is already active
            // gives 404.
            var customer = await _context.Customers
                .FirstOrDefaultAsync(c => c.Id == id && c.OrganizationId == user.OrganizationId && c.IsDeleted);

            if (customer == null)
            {
                return NotFound(new { success = false, message = "Customer not found" });
            }

            try
            {
                // Restore the customer
                customer.IsDeleted = false;
                // Restore clears both deletion stamps so the restored row matches one that was
                // never deleted.
                customer.DeletedDate = null;
                customer.DeletedBy = null;
                // ModifiedBy records who restored the customer.
                customer.ModifiedBy = user.Email;

                await _context.SaveChangesAsync();

                // The customer shows up again in Index because its IsDeleted filter now lets the
                // row through.
                return Ok(new { success = true, message = $"Customer '{customer.Name}' has been restored successfully." });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { success = false, message = $"Error restoring customer: {ex.Message}" });
            }
        }

        private bool CustomerExists(int id)
        {
            // Matches on Id alone, ignoring organization and the deleted flag, and runs
            // synchronously.
            return _context.Customers.Any(e => e.Id == id);
        }

        // Address Management Actions
        [Authorize(Policy = "ManageCustomers")]
        public async Task<IActionResult> ManageAddresses(int? id)
        {
            if (id == null)
            {
                return NotFound();
            }
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Challenge();

            // All addresses are loaded without a filter, so the page also lists those hidden by
            // DeleteAddress through IsActive = false.
            var customer = await _context.Customers
                .Include(c => c.Addresses)
                .FirstOrDefaultAsync(c => c.Id == id && c.OrganizationId == user.OrganizationId);
                
            if (customer == null)
            {
                return NotFound();
            }

            // The view needs the customer's id and name for its links and heading, since its model
            // is only the address collection.
            ViewData["CustomerId"] = customer.Id;
            ViewData["CustomerName"] = customer.Name;
            return View(customer.Addresses);
        }

        [Authorize(Policy = "ManageCustomers")]
        public async Task<IActionResult> CreateAddress(int? customerId)
        {
            if (customerId == null)
            {
                return NotFound();
            }
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Challenge();

            // Checks that the customer belongs to the user's organization before offering the
            // form.
            var customer = await _context.Customers.FirstOrDefaultAsync(c => c.Id == customerId && c.OrganizationId == user.OrganizationId);
            if (customer == null)
            {
                return NotFound();
            }

            // New addresses start active; every other field starts empty.
            var model = new CustomerAddressViewModel
            {
                CustomerId = customer.Id,
                IsActive = true
            };

            ViewData["CustomerName"] = customer.Name;
            ViewBag.States = await _stateService!.GetAvailableStatesAsync(user.OrganizationId);
            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageCustomers")]
        public async Task<IActionResult> CreateAddress(CustomerAddressViewModel model)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Challenge();

            // The customer's addresses are loaded so the mailing flag can be cleared on them and
            // the first-address rule below can be checked.
            var customer = await _context.Customers
                .Include(c => c.Addresses)
                .FirstOrDefaultAsync(c => c.Id == model.CustomerId && c.OrganizationId == user.OrganizationId);
            if (customer == null)
            {
                return NotFound();
            }

            // An invalid model skips every change and redisplays the form.
            if (ModelState.IsValid)
            {
                // If this is a mailing address, ensure no other mailing address exists
                if (model.IsMailingAddress)
                {
                    // The flags are cleared on tracked rows, so the next SaveChangesAsync writes
                    // these changes and the new row together.
                    foreach (var address in customer.Addresses)
                    {
                        address.IsMailingAddress = false;
                    }
                }

                // A customer's first address becomes the mailing address even when the box is
                // unchecked. Any() also counts inactive rows, so a customer whose only addresses
                // were removed does not get this automatic flag.
                var newAddress = new CustomerAddress
                {
                    CustomerId = model.CustomerId,
                    Name = model.Name,
                    Address = model.Address,
                    Address2 = model.Address2,
                    City = model.City,
                    State = model.State,
                    PostalCode = model.PostalCode,
                    Country = model.Country,
                    IsMailingAddress = model.IsMailingAddress || !customer.Addresses.Any(),
                    IsActive = model.IsActive,
                    Notes = model.Notes,
                    CreatedBy = user.Email,
                    Customer = customer,
                    RowVersion = BitConverter.GetBytes(0)
                };

                // Both the navigation and the CustomerId point at the same customer, so EF links
                // the new row to the tracked parent.
                _context.Add(newAddress);
                await _context.SaveChangesAsync();

                TempData["Success"] = "Address added successfully!";
                // After the save the user returns to the address list of the same customer.
                return RedirectToAction(nameof(ManageAddresses), new { id = model.CustomerId });
            }

            // The invalid path sets the heading name again, because the view reads it from
            // ViewData.
            ViewData["CustomerName"] = customer.Name;
            return View(model);
        }

        [Authorize(Policy = "ManageCustomers")]
        public async Task<IActionResult> EditAddress(int? id)
        {
            if (id == null)
            {
                return NotFound();
            }
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Challenge();

            // The address is scoped to the organization through its parent customer, since the
            // address row itself has no organization column here.
            var address = await _context.CustomerAddresses
                .Include(a => a.Customer)
                .FirstOrDefaultAsync(a => a.Id == id && a.Customer.OrganizationId == user.OrganizationId);
            if (address == null)
            {
                return NotFound();
            }

            // Copies the stored address into the view model that the edit form binds to.
            var model = new CustomerAddressViewModel
            {
                Id = address.Id,
                CustomerId = address.CustomerId,
                Name = address.Name,
                Address = address.Address,
                Address2 = address.Address2,
                City = address.City,
                State = address.State,
                PostalCode = address.PostalCode,
                Country = address.Country,
                IsMailingAddress = address.IsMailingAddress,
                IsActive = address.IsActive,
                Notes = address.Notes
            };

            ViewData["CustomerName"] = address.Customer.Name;
            ViewBag.States = await _stateService!.GetAvailableStatesAsync(user.OrganizationId);
            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageCustomers")]
        public async Task<IActionResult> EditAddress(int id, CustomerAddressViewModel model)
        {
            // The route id must match the posted model's Id; a mismatch returns 404.
            if (id != model.Id)
            {
                return NotFound();
            }

            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Challenge();

            // The customer's sibling addresses are loaded so the mailing flag can be moved onto
            // this address.
            var address = await _context.CustomerAddresses
                .Include(a => a.Customer)
                .ThenInclude(c => c.Addresses)
                .FirstOrDefaultAsync(a => a.Id == id && a.Customer.OrganizationId == user.OrganizationId);
            if (address == null)
            {
                return NotFound();
            }

            if (ModelState.IsValid)
            {
                // If this is now a mailing address, remove mailing flag from others
                if (model.IsMailingAddress && !address.IsMailingAddress)
                {
                    // Siblings are cleared only when this address turns into the mailing one.
                    // Unchecking the box changes only this row, and no other address is promoted
                    // in its place.
                    foreach (var otherAddress in address.Customer.Addresses.Where(a => a.Id != id))
                    {
                        otherAddress.IsMailingAddress = false;
                    }
                }

                // CustomerId is not copied from the model, so an edit cannot move the address to
                // another customer.
                address.Name = model.Name;
                address.Address = model.Address;
                address.Address2 = model.Address2;
                address.City = model.City;
                address.State = model.State;
                address.PostalCode = model.PostalCode;
                address.Country = model.Country;
                address.IsMailingAddress = model.IsMailingAddress;
                address.IsActive = model.IsActive;
                address.Notes = model.Notes;
                address.ModifiedBy = user.Email;

                try
                {
                    // One save writes this row and any sibling flags cleared above.
                    await _context.SaveChangesAsync();
                    TempData["Success"] = "Address updated successfully!";
                    return RedirectToAction(nameof(ManageAddresses), new { id = address.CustomerId });
                }
                catch (DbUpdateConcurrencyException)
                {
                    // If the row no longer exists it is treated as not found; any other
                    // concurrency conflict is rethrown to the caller.
                    if (!_context.CustomerAddresses.Any(a => a.Id == address.Id))
                    {
                        // The address was removed between the load and the save.
                        return NotFound();
                    }
                    else
                    {
                        // Any other concurrency conflict goes up unhandled to the caller.
                        throw;
                    }
                }
            }

            // The invalid path sets the heading name again for the redisplayed form.
            ViewData["CustomerName"] = address.Customer.Name;
            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageCustomers")]
        public async Task<IActionResult> DeleteAddress(int id)
        {
            // Removal is a form post that redirects back to the address list, with the result in
            // TempData.
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Challenge();

            // Loaded with its customer so the organization check can run through the navigation.
            var address = await _context.CustomerAddresses
                .Include(a => a.Customer)
                .FirstOrDefaultAsync(a => a.Id == id && a.Customer.OrganizationId == user.OrganizationId);
            if (address == null)
            {
                return NotFound();
            }

            // Kept so both redirects below can return to the right customer's list.
            var customerId = address.CustomerId;

            // Don't permanently delete the row: historical jobs hold address
            // references back to this row. Instead, soft-delete (IsActive=false)
            // so the address is hidden from pickers but existing references stay intact.
            int referencingJobCount = await _context.Jobs.CountAsync(j =>
                j.CustomerAddressId == id);

            // Any job that references the address, whatever its state, blocks removal. Example:
            // two jobs give "referenced by 2 job(s)."
            if (referencingJobCount > 0)
            {
                TempData["Error"] = $"Cannot delete this address because it is referenced by {referencingJobCount} job(s).";
                return RedirectToAction(nameof(ManageAddresses), new { id = customerId });
            }

            // Removal only sets IsActive to false; the row stays in place.
            address.IsActive = false;
            // ModifiedDate is stamped with the removal time.
            address.ModifiedDate = DateTime.UtcNow;
            await _context.SaveChangesAsync();
            // ManageAddresses still lists the row; the message refers to the pickers that show
            // only active addresses.
            TempData["Success"] = "Address removed. It will no longer appear in address pickers.";
            return RedirectToAction(nameof(ManageAddresses), new { id = customerId });
        }

        [HttpPost]
        [Route("api/Customers/CreateQuick")]
        public async Task<IActionResult> CreateQuick([FromBody] CreateCustomerQuickDto model)
        {
            // A JSON API at a fixed route with a JSON body: it creates a customer quickly from
            // another screen and returns 401 without a user.
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            // Fields not in the request get fixed defaults: Country "USA" when null, active, zero
            // credit limit and balance, Standard price tier. The flat address fields are stored on
            // the customer itself as well.
            var customer = new Customer
            {
                Name = model.Name,
                CompanyName = model.CompanyName,
                Email = model.Email,
                Phone = model.Phone,
                Address = model.Address,
                Address2 = model.Address2,
                City = model.City,
                State = model.State,
                PostalCode = model.PostalCode,
                Country = model.Country ?? "USA",
                CustomerType = model.CustomerType,
                PaymentTerms = model.PaymentTerms,
                IsTaxExempt = model.IsTaxExempt,
                OrganizationId = user.OrganizationId,
                CreatedBy = user.Email,
                IsActive = true,
                CreditLimit = 0,
                CurrentBalance = 0,
                PriceTier = PriceTier.Standard,
                RowVersion = BitConverter.GetBytes(0)
            };

            try
            {
                _context.Add(customer);
                // The customer is saved first so its generated Id exists before the address row
                // refers to it. If the second save fails, the customer has already been written.
                await _context.SaveChangesAsync();

                // Add billing address if provided
                if (!string.IsNullOrWhiteSpace(model.Address) || 
                    !string.IsNullOrWhiteSpace(model.City) || 
                    !string.IsNullOrWhiteSpace(model.State) || 
                    !string.IsNullOrWhiteSpace(model.PostalCode))
                {
                    // A non-blank Address, City, State or PostalCode triggers this row; Address2
                    // or Country alone does not. It is created active and as the mailing address,
                    // under the name "Main Address".
                    var billingAddress = new CustomerAddress
                    {
                        CustomerId = customer.Id,
                        Name = "Main Address",
                        Address = model.Address,
                        Address2 = model.Address2,
                        City = model.City,
                        State = model.State,
                        PostalCode = model.PostalCode,
                        Country = model.Country ?? "USA",
                        IsMailingAddress = true,
                        IsActive = true,
                        CreatedBy = user.Email,
                        Customer = customer,
                        RowVersion = BitConverter.GetBytes(0)
                    };

                    _context.Add(billingAddress);
                    // This second save writes the address separately from the customer saved
                    // above.
                    await _context.SaveChangesAsync();
                }

                // Returns the new id and names so the caller can select the new customer at once.
                return Ok(new { 
                    id = customer.Id, 
                    name = customer.Name,
                    companyName = customer.CompanyName,
                    message = "Customer created successfully" 
                });
            }
            catch (Exception ex)
            {
                // Any exception, from either save, becomes a 400 with the exception message.
                return BadRequest(new { error = $"Error creating customer: {ex.Message}" });
            }
        }

        [HttpGet("/api/debug/customer/{id}")]
        public async Task<IActionResult> DebugCustomerEmail(int id)
        {
            // A diagnostic read at an absolute route, scoped to the user's organization, that
            // shows how the Email column is stored.
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            // AsNoTracking because nothing is changed; the row is only inspected.
            var customer = await _context.Customers
                .AsNoTracking()
                .FirstOrDefaultAsync(c => c.Id == id && c.OrganizationId == user.OrganizationId);

            if (customer == null)
                return NotFound(new { error = "Customer not found" });

            // The flags tell apart null, empty and whitespace values that would all look blank.
            // Example: an Email of two spaces gives length 2, IsNull false, IsEmpty false and
            // IsWhiteSpace true. A null Email is shown as the text "(null)" with length 0.
            return Ok(new DebugCustomerDto
            {
                Id = customer.Id,
                Name = customer.Name,
                Email = customer.Email ?? "(null)",
                EmailLength = customer.Email?.Length ?? 0,
                EmailIsNull = customer.Email == null,
                EmailIsEmpty = string.IsNullOrEmpty(customer.Email),
                EmailIsWhiteSpace = string.IsNullOrWhiteSpace(customer.Email)
            });
        }

        [HttpGet("/api/debug/salesorder/{id}/customer")]
        public async Task<IActionResult> DebugSalesOrderCustomerEmail(int id)
        {
            // Gives the same email diagnostics as above, reached through a sales order of the
            // organization.
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            var salesOrder = await _context.SalesOrders
                .AsNoTracking()
                .Include(so => so.Customer)
                .Include(so => so.Items)
                .FirstOrDefaultAsync(so => so.Id == id && so.OrganizationId == user.OrganizationId);

            if (salesOrder == null)
                return NotFound(new { error = "Sales order not found" });

            // The order's stored CustomerId is reported along with customerIsNull true when the
            // Customer navigation came back empty.
            if (salesOrder.Customer == null)
                return Ok(new
                {
                    salesOrderId = salesOrder.Id,
                    customerId = salesOrder.CustomerId,
                    customerIsNull = true,
                    message = "Customer navigation property is NULL even though CustomerId is set"
                });

            // The same null, empty and whitespace checks as the customer endpoint, applied to the
            // order's customer.
            return Ok(new
            {
                salesOrderId = salesOrder.Id,
                customerId = salesOrder.CustomerId,
                customerIsNull = false,
                customerName = salesOrder.Customer.Name,
                customerEmail = salesOrder.Customer.Email ?? "(null)",
                emailLength = salesOrder.Customer.Email?.Length ?? 0,
                emailIsNull = salesOrder.Customer.Email == null,
                emailIsEmpty = string.IsNullOrEmpty(salesOrder.Customer.Email),
                emailIsWhiteSpace = string.IsNullOrWhiteSpace(salesOrder.Customer.Email)
            });
        }

        [HttpGet]
        public async Task<IActionResult> GetStoreCredit(int id)
        {
            // A JSON read for other screens that need a customer's current credit.
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            // An unknown id or one from another organization returns a balance of 0, not 404.
            var credit = await _context.Customers
                .Where(c => c.Id == id && c.OrganizationId == user.OrganizationId)
                .Select(c => c.StoreCreditBalance)
                .FirstOrDefaultAsync();

            // The JSON property name is fixed at storeCreditBalance, which callers read.
            return Json(new { storeCreditBalance = credit });
        }

        [HttpGet]
        [Authorize(Policy = "ManageCustomers")]
        public async Task<IActionResult> GetQuickEdit(int id)
        {
            // Provides the data for the quick-edit dialog; the dialog saves through
            // UpdateQuickEdit.
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            var customer = await _context.Customers
                .FirstOrDefaultAsync(c => c.Id == id && c.OrganizationId == user.OrganizationId);

            // A missing customer or one from another organization gives a plain 404.
            if (customer == null) return NotFound();

            // Enums are sent as their integers, a null IsTaxExempt is sent as false, and
            // canManageStoreCredit tells the client whether credit changes will be accepted.
            return Json(new {
                id = customer.Id,
                name = customer.Name,
                companyName = customer.CompanyName,
                customerType = (int)customer.CustomerType,
                customerStatus = (int)customer.CustomerStatus,
                primaryContact = customer.PrimaryContact,
                email = customer.Email,
                phone = customer.Phone,
                mobilePhone = customer.MobilePhone,
                notes = customer.Notes,
                isTaxExempt = customer.IsTaxExempt ?? false,
                storeCreditBalance = customer.StoreCreditBalance,
                canManageStoreCredit = User.HasPermission("ManageStoreCredit")
            });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageCustomers")]
        public async Task<IActionResult> UpdateQuickEdit(int id, string name, string companyName, CustomerType customerType, CustomerStatus customerStatus, string primaryContact, string email, string phone, string mobilePhone, string notes, bool isTaxExempt, decimal storeCreditBalance)
        {
            // Saves the quick-edit dialog from form fields. Validation failures come back as JSON
            // with success false and status 200; a missing user or customer gives 401 or 404.
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            // The name is checked before the customer is loaded, so a blank name never reaches the
            // database.
            if (string.IsNullOrWhiteSpace(name))
                return Json(new { success = false, message = "Customer name is required." });

            var customer = await _context.Customers
                .FirstOrDefaultAsync(c => c.Id == id && c.OrganizationId == user.OrganizationId);

            // A customer outside the user's organization gives the same 404 as a missing one.
            if (customer == null) return NotFound();

            // Credit changes only when the posted value differs from the stored one, so users
            // without ManageStoreCredit can still save the other fields as long as they send the
            // current balance back unchanged.
            if (storeCreditBalance != customer.StoreCreditBalance)
            {
                // The permission is checked here, not through an attribute, because only a change
                // to the credit needs it.
                var creditAuthorized = User.HasPermission("ManageStoreCredit");
                if (!creditAuthorized)
                    return Json(new { success = false, message = "You don't have permission to change store credit." });

                // The note records the signed difference, not the new total. Example: 20 to 35
                // logs 15, and 35 to 20 logs -15.
                var delta = storeCreditBalance - customer.StoreCreditBalance;
                // Unlike the other credit actions this reason is a fixed text, so it needs no '|'
                // escaping.
                var creditRecord = $"{DateTime.UtcNow:O}|{delta}|{user.Email}|Manual adjustment (dashboard edit)";
                // Appends the record with a newline separator, or starts the notes when they are
                // empty.
                customer.StoreCreditNotes = string.IsNullOrEmpty(customer.StoreCreditNotes)
                    ? creditRecord
                    : customer.StoreCreditNotes + "\n" + creditRecord;

                // The balance is set to the posted value; it is not recomputed from the delta.
                customer.StoreCreditBalance = storeCreditBalance;
            }

            // Only the name is trimmed and required; the other fields are stored exactly as
            // posted, including null.
            customer.Name = name.Trim();
            customer.CompanyName = companyName;
            customer.CustomerType = customerType;
            customer.CustomerStatus = customerStatus;
            customer.PrimaryContact = primaryContact;
            customer.Email = email;
            customer.Phone = phone;
            customer.MobilePhone = mobilePhone;
            customer.Notes = notes;
            customer.IsTaxExempt = isTaxExempt;
            // ModifiedDate and ModifiedBy are stamped on every save, even when no field actually
            // changed.
            customer.ModifiedDate = DateTime.UtcNow;
            customer.ModifiedBy = user.Email;

            // One save writes the credit change, its note and the field edits together.
            await _context.SaveChangesAsync();
            return Json(new { success = true });
        }

        /// <summary>
        /// The form-post variant used from the Details page: it validates, updates the balance and
        /// notes, and redirects back with a TempData message.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageStoreCredit")]
        public async Task<IActionResult> IssueStoreCredit(int id, decimal amount, string reason)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Challenge();
            
            // Zero or negative amounts are rejected before any database read. Amounts are stored
            // as posted, with no rounding.
            if (amount <= 0) 
            {
                TempData["Error"] = "Store credit amount must be greater than zero.";
                return RedirectToAction(nameof(Details), new { id });
            }

            var customer = await _context.Customers
                .FirstOrDefaultAsync(c => c.Id == id && c.OrganizationId == user.OrganizationId);

            // A missing customer or one from another organization gives 404, not a redirect with
            // an error.
            if (customer == null) return NotFound();

            // Update credit balance
            customer.StoreCreditBalance += amount;
            customer.ModifiedDate = DateTime.UtcNow;
            customer.ModifiedBy = user.Email;
            // IsPendingSync marks the customer row as changed since its last sync.
            customer.IsPendingSync = true;

            // Format: Date|Amount|IssuedBy|Reason
            var creditRecord = $"{DateTime.UtcNow:O}|{amount}|{user.Email}|{reason?.Replace("|", "-")}";
            // A null reason becomes an empty fourth field, because reason?.Replace gives null and
            // interpolation prints null as nothing. Example: existing notes "A" plus record "B"
            // become "A\nB".
            if (string.IsNullOrEmpty(customer.StoreCreditNotes))
            {
                customer.StoreCreditNotes = creditRecord;
            }
            else
            {
                customer.StoreCreditNotes += "\n" + creditRecord;
            }

            await _context.SaveChangesAsync();

            // The amount is formatted with the current culture's currency format.
            TempData["Success"] = $"Store credit of {amount:C} issued to {customer.Name}. Reason: {reason}";
            return RedirectToAction(nameof(Details), new { id });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageStoreCredit")]
        public async Task<IActionResult> IssueStoreCreditJson(int customerId, decimal amount, string reason, int? jobId = null)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Json(new { success = false, message = "Unauthorized" });

            if (amount <= 0)
                return Json(new { success = false, message = "Store credit amount must be greater than zero." });

            // Round to the nearest cent; amounts below half a cent become zero and are rejected.
            amount = Math.Round(amount, 2, MidpointRounding.AwayFromZero);
            // Example: 10.005 rounds to 10.01 and is accepted, while 0.004 rounds to 0.00 and is
            // rejected here.
            if (amount <= 0)
                return Json(new { success = false, message = "Store credit amount must be at least one cent." });

            // The reason is required here, unlike the form variant.
            if (string.IsNullOrWhiteSpace(reason))
                return Json(new { success = false, message = "A reason is required." });

            var customer = await _context.Customers
                .FirstOrDefaultAsync(c => c.Id == customerId && c.OrganizationId == user.OrganizationId);

            // A missing customer returns JSON with success false and status 200, so the client
            // shows the message.
            if (customer == null) return Json(new { success = false, message = "Customer not found." });

            // A job id that is missing, belongs to another customer or to another organization is
            // ignored without error; the credit is still issued, only the job note is skipped.
            if (jobId.HasValue && jobId.Value > 0)
            {
                // The job must match the id, the organization and this customer.
                var jobForCreditNote = await _context.Jobs
                    .FirstOrDefaultAsync(j => j.Id == jobId.Value && j.OrganizationId == user.OrganizationId && j.CustomerId == customerId);
                if (jobForCreditNote != null)
                {
                    // Both names are concatenated and trimmed, so missing names yield an empty
                    // string instead of stray spaces.
                    var senderName = (user.FirstName + " " + user.LastName).Trim();
                    // The job note is only staged here; the single SaveChangesAsync below writes
                    // it together with the balance change.
                    _context.JobUpdates.Add(new JobUpdate
                    {
                        JobId = jobForCreditNote.Id,
                        UpdateType = JobUpdateType.Payment,
                        Description = $"Store credit of {amount:C} issued to {customer.Name} by {senderName}. Reason: {reason.Trim()}",
                        IsInternal = false,
                        CreatedBy = user.Email,
                        CreatedByName = senderName
                    });
                }
            }

            // The rounded amount is added, so the balance and the note agree to the cent.
            customer.StoreCreditBalance += amount;
            customer.ModifiedDate = DateTime.UtcNow;
            customer.ModifiedBy = user.Email;

            // Notes are newline-separated records of Date|Amount|User|Reason. Any '|' in the
            // reason becomes '-' so each record always splits into exactly four fields.
            var creditRecord = $"{DateTime.UtcNow:O}|{amount}|{user.Email}|{reason.Trim().Replace("|", "-")}";
            customer.StoreCreditNotes = string.IsNullOrEmpty(customer.StoreCreditNotes)
                ? creditRecord
                : customer.StoreCreditNotes + "\n" + creditRecord;

            await _context.SaveChangesAsync();

            // Returns the new balance both as a raw number and in the current culture's currency
            // format, for display.
            return Json(new { success = true, newBalance = customer.StoreCreditBalance, newBalanceFormatted = customer.StoreCreditBalance.ToString("C") });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageStoreCredit")]
        public async Task<IActionResult> ReduceStoreCredit(int id, decimal amount, string reason)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Challenge();

            // Zero or negative amounts are rejected before the customer is loaded.
            if (amount <= 0) 
            {
                TempData["Error"] = "Reduction amount must be greater than zero.";
                return RedirectToAction(nameof(Details), new { id });
            }

            var customer = await _context.Customers
                .FirstOrDefaultAsync(c => c.Id == id && c.OrganizationId == user.OrganizationId);

            // A missing customer or one from another organization gives 404.
            if (customer == null) return NotFound();

            // Cap at current balance
            if (amount > customer.StoreCreditBalance)
            {
                // Example: a balance of 12 and a request of 20 reduces by 12, leaving 0, and the
                // note logs -12.
                amount = customer.StoreCreditBalance;
            }

            // Update credit balance
            customer.StoreCreditBalance -= amount;
            // A second guard: after the cap above the balance cannot go negative unless it was
            // already negative before this action.
            if (customer.StoreCreditBalance < 0) customer.StoreCreditBalance = 0;
            customer.ModifiedDate = DateTime.UtcNow;
            customer.ModifiedBy = user.Email;
            // IsPendingSync marks the customer row as changed since its last sync.
            customer.IsPendingSync = true;

            // Format: Date|-Amount|ReducedBy|Reason
            var creditRecord = $"{DateTime.UtcNow:O}|-{amount}|{user.Email}|{reason?.Replace("|", "-")}";
            // The note records the capped amount with a leading minus. Example: a balance of 0 and
            // a request of 5 logs "-0".
            if (string.IsNullOrEmpty(customer.StoreCreditNotes))
            {
                customer.StoreCreditNotes = creditRecord;
            }
            else
            {
                customer.StoreCreditNotes += "\n" + creditRecord;
            }

            await _context.SaveChangesAsync();

            // The message shows the capped amount and the new balance, not the amount requested.
            TempData["Success"] = $"Store credit reduced by {amount:C} for {customer.Name}. New balance: {customer.StoreCreditBalance:C}. Reason: {reason}";
            return RedirectToAction(nameof(Details), new { id });
        }

        // Issues store credit for an overpayment refund on a job or sales order,
        // adds it to the customer's balance and deducts it from the entity's recorded payments.
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageStoreCredit")]
        public async Task<IActionResult> ApplyStoreCredit([FromBody] ApplyStoreCreditRequest request)
        {
            // Takes a JSON body with CustomerId, Amount, EntityType and EntityId, and returns JSON
            // with success and message for every validation outcome.
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            // The customer is checked before the amount, so an unknown customer with a bad amount
            // reports the customer.
            var customer = await _context.Customers
                .FirstOrDefaultAsync(c => c.Id == request.CustomerId && c.OrganizationId == user.OrganizationId);

            if (customer == null)
                return Json(new { success = false, message = "Customer not found." });

            // The amount is not rounded, so fractions of a cent are added and deducted as sent.
            if (request.Amount <= 0)
                return Json(new { success = false, message = "Invalid credit amount." });

            // An entity type other than "Job" or "SalesOrder", or an id of zero or less, skips
            // every entity check and deduction; only the customer's balance and notes change.
            if (request.EntityType == "Job" && request.EntityId > 0)
            {
                // Only checks that the job exists in the organization; the job itself is not
                // loaded here.
                var job = await _context.Jobs.AnyAsync(j =>
                    j.Id == request.EntityId && j.OrganizationId == user.OrganizationId);
                if (!job) return Json(new { success = false, message = "Job not found." });
            }

            if (request.EntityType == "SalesOrder" && request.EntityId > 0)
            {
                var order = await _context.SalesOrders.AnyAsync(s =>
                    s.Id == request.EntityId && s.OrganizationId == user.OrganizationId);
                // An order id unknown to the organization stops the request before any change is
                // staged.
                if (!order) return Json(new { success = false, message = "Sales order not found." });
            }

            // Built from first and last name; when both are empty this becomes an empty string,
            // not null.
            var userName = (user.FirstName + " " + user.LastName).Trim();
            // This fixed reason contains no '|', so the note record below stays four fields
            // without escaping.
            var reason = "Item return overpayment refund";

            // Record the credit before deducting from payments
            customer.StoreCreditBalance += request.Amount;
            // Stamps who changed the customer and when, alongside the balance increase.
            customer.ModifiedDate = DateTime.UtcNow;
            customer.ModifiedBy = user.Email;
            // IsPendingSync marks the customer row as changed since its last sync.
            customer.IsPendingSync = true;

            // The record uses the same Date|Amount|User|Reason layout as the other credit actions.
            var creditRecord = $"{DateTime.UtcNow:O}|{request.Amount}|{user.Email}|{reason}";
            if (string.IsNullOrEmpty(customer.StoreCreditNotes))
                customer.StoreCreditNotes = creditRecord;
            else
                customer.StoreCreditNotes += "\n" + creditRecord;

            // Deduct from any existing invoice payment for this entity.
            // For SO refunds: also decrement SalesOrder.AmountPaid.
            List<Invoice> entityInvoices;
            // Invoices are picked by JobId or SalesOrderId under the organization, leaving
            // cancelled ones out.
            if (request.EntityType == "Job" && request.EntityId > 0)
            {
                entityInvoices = await _context.Invoices
                    .Where(i => i.JobId == request.EntityId
                        && i.OrganizationId == user.OrganizationId
                        && i.Status != InvoiceStatus.Cancelled)
                    .ToListAsync();
            }
            else if (request.EntityType == "SalesOrder" && request.EntityId > 0)
            {
                entityInvoices = await _context.Invoices
                    .Where(i => i.SalesOrderId == request.EntityId
                        && i.OrganizationId == user.OrganizationId
                        && i.Status != InvoiceStatus.Cancelled)
                    .ToListAsync();
            }
            else
            {
                // For any other entity type the list is empty, so the deduction loop below does
                // nothing.
                entityInvoices = new List<Invoice>();
            }

            // Walks the entity's non-cancelled, paid invoices in query order and takes up to the
            // credit amount from each until it is used up. Example: credit 30, invoices paid 20
            // and 25 become 0 and 15. Any credit left after all invoices are exhausted is not
            // deducted anywhere.
            var deductRemaining = request.Amount;
            // Invoices with nothing paid are skipped, so the credit only comes off payments that
            // exist.
            foreach (var inv in entityInvoices.Where(i => i.AmountPaid > 0))
            {
                // Stops once the whole credit has been deducted.
                if (deductRemaining <= 0) break;
                // Takes the smaller of what the invoice has paid and what is left to deduct.
                var deduct = Math.Min(inv.AmountPaid, deductRemaining);
                inv.AmountPaid -= deduct;
                inv.ModifiedDate = DateTime.UtcNow;
                // IsPendingSync marks each changed invoice as changed since its last sync.
                inv.IsPendingSync = true;
                // Marking each entity as Modified makes the update include all of its columns, not
                // only the ones changed here.
                _context.Entry(inv).State = EntityState.Modified;
                // Lowers the remaining amount by what this invoice took, which ends the loop once
                // it reaches zero.
                deductRemaining -= deduct;
            }

            if (request.EntityType == "Job" && request.EntityId > 0)
            {
                // A job note is written to the job's history, under the same fixed reason as the
                // credit record.
                _context.JobUpdates.Add(new JobUpdate
                {
                    JobId = request.EntityId,
                    UpdateType = JobUpdateType.Payment,
                    Description = $"Store credit of {request.Amount:C} issued to {customer.Name} by {userName}. Reason: {reason}",
                    IsInternal = false,
                    CreatedBy = user.Email,
                    CreatedByName = userName
                });
            }
            else if (request.EntityType == "SalesOrder" && request.EntityId > 0)
            {
                // FindAsync looks up by key only, so this load has no organization filter of its
                // own; it relies on the earlier existence check for this entity id.
                var salesOrder = await _context.SalesOrders.FindAsync(request.EntityId);
                // A null result skips the AmountPaid change but still adds the update note below.
                if (salesOrder != null)
                {
                    // The full request amount comes off the order's AmountPaid, on top of the
                    // invoice deductions above, and is floored at zero. Example: AmountPaid 50,
                    // credit 80 leaves 0.
                    salesOrder.AmountPaid -= request.Amount;
                    // AmountPaid is floored at zero after the subtraction.
                    if (salesOrder.AmountPaid < 0) salesOrder.AmountPaid = 0;
                    _context.Entry(salesOrder).State = EntityState.Modified;
                }
                // The order's history gets a payment update note under the same fixed reason.
                _context.SalesOrderUpdates.Add(new SalesOrderUpdate
                {
                    SalesOrderId = request.EntityId,
                    UpdateType = SalesOrderUpdateType.PaymentUpdate,
                    Description = $"Store credit of {request.Amount:C} issued to {customer.Name} by {userName}. Reason: {reason}",
                    IsInternal = false,
                    CreatedBy = user.Email,
                    CreatedByName = userName
                });
            }

            // One save commits the credit, the invoice deductions, the order change and the
            // history notes together.
            await _context.SaveChangesAsync();

            // The message echoes the requested amount in currency format.
            return Json(new { success = true, message = $"Store credit of {request.Amount:C} applied." });
        }
    }
}
