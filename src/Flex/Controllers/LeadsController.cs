/*
 * Serves an organization-scoped lead inbox where users list, view, create, triage, answer, rate
 * and convert leads. Every action first resolves the signed-in user and issues a challenge if
 * there is none. It then passes that user's OrganizationId to ILeadService, which does the reading
 * and writing. Write actions map a NotFound outcome to 404 and report success or error through
 * TempData before redirecting, mostly back to Details. Two private helpers query the user table
 * directly to build assignee names and the assignee dropdown.
 */
using System.Collections.Concurrent;
using Flex.Data;
using Flex.Extensions;
using Flex.Filters;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Leads;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers;

/// <summary>
/// The Google Local Services lead inbox — triage, reply, feedback, and
/// conversion into the native customer/job record.
/// </summary>
[Authorize(Policy = "ViewLeads")]
[RequiresModule("google-lsa-leads")]
public class LeadsController : Controller
{
    private readonly ILeadService _leads;
    private readonly UserManager<ApplicationUser> _userManager;
    /// <summary>
    /// Used only by the two user-lookup helpers; all lead data goes through _leads.
    /// </summary>
    private readonly ApplicationDbContext _context;

    public LeadsController(ILeadService leads, UserManager<ApplicationUser> userManager, ApplicationDbContext context)
    {
        _leads = leads;
        _userManager = userManager;
        _context = context;
    }

    /// <summary>
    /// Defaults to the Open filter on page 1, so a bare inbox URL shows open leads.
    /// </summary>
    public async Task<IActionResult> Index(LeadInboxFilter filter = LeadInboxFilter.Open, string? search = null, int page = 1)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null)
        {
            return Challenge();
        }

        var result = await _leads.ListAsync(user.OrganizationId,
            new LeadListQuery { Filter = filter, Search = search, Page = page });

        ViewData["Filter"] = filter;
        ViewData["Search"] = search;
        // The names map has no IsActive filter, so leads assigned to deactivated users still show
        // a readable assignee.
        ViewData["UserNames"] = await UserNamesAsync(user.OrganizationId);
        return View(result);
    }

    public async Task<IActionResult> Details(int id)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null)
        {
            return Challenge();
        }

        // The lookup is keyed by organization as well as id; a null result becomes 404.
        var lead = await _leads.GetAsync(user.OrganizationId, id);
        if (lead is null)
        {
            return NotFound();
        }

        // The current assignee id is passed so the dropdown keeps that user even if they are no
        // longer active.
        ViewData["Users"] = await UserSelectAsync(user.OrganizationId, lead.AssignedUserId);
        ViewData["UserNames"] = await UserNamesAsync(user.OrganizationId);
        return View(lead);
    }

    [Authorize(Policy = "ManageLeads")]
    public async Task<IActionResult> Create()
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null)
        {
            return Challenge();
        }

        ViewData["Users"] = await UserSelectAsync(user.OrganizationId, null);
        return View(new CreateLeadRequest());
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageLeads")]
    public async Task<IActionResult> Create(CreateLeadRequest request)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null)
        {
            return Challenge();
        }

        // On failure the form is shown again with the posted values and a model error. The
        // dropdown must be rebuilt because ViewData does not survive the post.
        var result = await _leads.CreateManualAsync(request, user.OrganizationId, user);
        if (!result.Succeeded)
        {
            ModelState.AddModelError(string.Empty, result.Error ?? "The lead could not be saved.");
            ViewData["Users"] = await UserSelectAsync(user.OrganizationId, request.AssignedUserId);
            return View(request);
        }

        TempData["Success"] = "Lead added.";
        // A successful result is expected to carry the new lead, hence the null-forgiving
        // operator.
        return RedirectToAction(nameof(Details), new { id = result.Lead!.Id });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageLeads")]
    public async Task<IActionResult> Triage(int id, UpdateLeadTriageRequest request)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null)
        {
            return Challenge();
        }

        // Form fields left blank bind as null. Here they become empty strings, so the triage form
        // sends explicit values, while SetStatus sends a request with only Status set and these
        // fields null. An empty AssignedUserId matches the "Unassigned" option's value.
        request.ContactName ??= string.Empty;
        request.ContactEmail ??= string.Empty;
        request.Notes ??= string.Empty;
        request.AssignedUserId ??= string.Empty;

        var result = await _leads.UpdateTriageAsync(id, request, user.OrganizationId, user);
        if (result.Outcome == LeadWriteOutcome.NotFound)
        {
            return NotFound();
        }

        if (result.Succeeded)
        {
            TempData["Success"] = "Lead updated.";
        }
        else
        {
            TempData["Error"] = result.Error;
        }

        // Success and failure both redirect; errors travel in TempData rather than ModelState, so
        // the Details page shows them after the redirect.
        return RedirectToAction(nameof(Details), new { id });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageLeads")]
    public async Task<IActionResult> Reply(int id, string text)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null)
        {
            return Challenge();
        }

        // The reply text goes to the service unchanged; the success message says the send to
        // Google happens later.
        var result = await _leads.QueueReplyAsync(id, text, user.OrganizationId, user);
        if (result.Outcome == LeadWriteOutcome.NotFound)
        {
            return NotFound();
        }

        if (result.Succeeded)
        {
            TempData["Success"] = "Reply queued. Flex sends it to Google within a minute.";
        }
        else
        {
            TempData["Error"] = result.Error;
        }

        return RedirectToAction(nameof(Details), new { id });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageLeads")]
    public async Task<IActionResult> Feedback(int id, LeadFeedbackRequest request,
        string? satisfiedReason, string? dissatisfiedReason)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null)
        {
            return Challenge();
        }

        // The form has separate reason inputs for each answer type, and only the one matching the
        // answer is kept. A satisfied answer takes satisfiedReason, a dissatisfied one takes
        // dissatisfiedReason, and any other answer clears the reason to null.
        request.Reason = LeadWriteBackRules.IsSatisfied(request.Answer)
            ? satisfiedReason
            : LeadWriteBackRules.IsDissatisfied(request.Answer)
                ? dissatisfiedReason
                : null;

        var result = await _leads.QueueFeedbackAsync(id, request, user.OrganizationId, user);
        if (result.Outcome == LeadWriteOutcome.NotFound)
        {
            return NotFound();
        }

        if (result.Succeeded)
        {
            TempData["Success"] = "Feedback queued. Flex sends it to Google within a minute.";
        }
        else
        {
            TempData["Error"] = result.Error;
        }

        return RedirectToAction(nameof(Details), new { id });
    }

    /// <summary>Quick status change from the inbox or details.</summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageLeads")]
    public async Task<IActionResult> SetStatus(int id, LeadStatus status, string? returnTo = null)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null)
        {
            return Challenge();
        }

        // Reuses the triage path with a request where only Status is set.
        var result = await _leads.UpdateTriageAsync(id, new UpdateLeadTriageRequest { Status = status },
            user.OrganizationId, user);
        if (result.Outcome == LeadWriteOutcome.NotFound)
        {
            return NotFound();
        }

        if (result.Succeeded)
        {
            TempData["Success"] = $"Lead marked {status}.";
        }
        else
        {
            TempData["Error"] = result.Error;
        }

        // Only the exact, case-sensitive value "index" returns to the inbox; null or anything else
        // goes to Details.
        return returnTo == "index" ? RedirectToAction(nameof(Index)) : RedirectToAction(nameof(Details), new { id });
    }

    [Authorize(Policy = "ManageLeads")]
    public async Task<IActionResult> Convert(int id)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null)
        {
            return Challenge();
        }

        // Checked before the lead lookup, so a user without both permissions gets 403 whether or
        // not the id exists.
        if (!CanConvert())
        {
            return Forbid();
        }

        var lead = await _leads.GetAsync(user.OrganizationId, id);
        if (lead is null)
        {
            return NotFound();
        }

        // A converted lead skips the form and goes straight to Details.
        if (lead.Status == LeadStatus.Converted)
        {
            return RedirectToAction(nameof(Details), new { id });
        }

        var matches = await _leads.FindCustomerMatchesAsync(user.OrganizationId, id);
        ViewData["Lead"] = lead;
        ViewData["Matches"] = matches;
        // The form is prefilled from the lead. A single customer match is preselected; with zero
        // or several matches the choice is left to the user. The normalized phone is preferred
        // over the raw one.
        var request = new ConvertLeadRequest
        {
            ExistingCustomerId = matches.Count == 1 ? matches[0].CustomerId : null,
            NewCustomerName = lead.ContactName,
            NewCustomerPhone = lead.ContactPhoneNormalized ?? lead.ContactPhone,
            NewCustomerEmail = lead.ContactEmail,
            JobDescription = lead.Summary,
        };
        return View(request);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageLeads")]
    public async Task<IActionResult> Convert(int id, ConvertLeadRequest request,
        string customerChoice = "new")
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null)
        {
            return Challenge();
        }

        if (!CanConvert())
        {
            return Forbid();
        }

        // The radio value decides the customer. For example, "existing-42" yields 42, while "new"
        // or "existing-abc" yields null. This overwrites any ExistingCustomerId bound from the
        // form.
        request.ExistingCustomerId = customerChoice.StartsWith("existing-", StringComparison.Ordinal)
            && int.TryParse(customerChoice["existing-".Length..], out var pickedId)
                ? pickedId
                : null;

        var result = await _leads.ConvertAsync(id, request, user.OrganizationId, user);
        if (result.Outcome == LeadWriteOutcome.NotFound)
        {
            return NotFound();
        }

        if (!result.Succeeded)
        {
            // The lead is fetched again to redisplay the form; if it can no longer be found, the
            // result is 404.
            var lead = await _leads.GetAsync(user.OrganizationId, id);
            if (lead is null)
            {
                return NotFound();
            }

            ModelState.AddModelError(string.Empty, result.Error ?? "The lead could not be converted.");
            ViewData["Lead"] = lead;
            ViewData["Matches"] = await _leads.FindCustomerMatchesAsync(user.OrganizationId, id);
            return View(request);
        }

        // Conversion of an already converted lead still counts as success, only with a different
        // message.
        if (result.AlreadyConverted)
        {
            TempData["Success"] = "This lead was already converted.";
        }
        else
        {
            // For example, linking an existing customer and opening a job gives "Lead converted:
            // customer linked and a draft job opened."
            TempData["Success"] = result.JobId.HasValue
                ? "Lead converted: customer " + (result.CustomerCreated ? "created" : "linked") + " and a draft job opened."
                : "Lead converted to a customer.";
        }

        // A warning is shown under the Error key alongside the success message, not instead of it.
        if (result.Warning is not null)
        {
            TempData["Error"] = result.Warning;
        }

        // Goes to the new job when one was opened, otherwise to the customer.
        return result.JobId.HasValue
            ? RedirectToAction("Details", "Jobs", new { id = result.JobId.Value })
            : RedirectToAction("Details", "Customers", new { id = result.CustomerId });
    }

    /// <summary>
    /// Conversion creates or links customers and jobs, so both permissions are required on top of
    /// the ManageLeads policy.
    /// </summary>
    private bool CanConvert()
        => User.HasPermission("ManageCustomers") && User.HasPermission("ManageJobs");

    /// <summary>userId -> display name for the users in this org (assignee names in the UI).</summary>
    private async Task<Dictionary<string, string>> UserNamesAsync(int orgId)
        => await _context.Users.AsNoTracking()
            .Where(u => u.OrganizationId == orgId)
            .Select(u => new
            {
                u.Id,
                Name = ((u.FirstName ?? "") + " " + (u.LastName ?? "")).Trim(),
                u.Email,
            })
            .ToDictionaryAsync(u => u.Id, u => string.IsNullOrEmpty(u.Name) ? (u.Email ?? u.Id) : u.Name);

    /// <summary>
    /// Builds the assignee dropdown: active users of the organization plus the currently selected
    /// user even if inactive, sorted by display text, with "Unassigned" first.
    /// </summary>
    private async Task<List<SelectListItem>> UserSelectAsync(int orgId, string? selected)
    {
        // The `u.Id == selected` clause keeps a deactivated current assignee selectable, so saving
        // the form does not silently drop them.
        var users = await _context.Users.AsNoTracking()
            .Where(u => u.OrganizationId == orgId && (u.IsActive || u.Id == selected))
            .Select(u => new
            {
                u.Id,
                Name = ((u.FirstName ?? "") + " " + (u.LastName ?? "")).Trim(),
                u.Email,
            })
            .ToListAsync();
        // The text is the trimmed full name, falling back to email when the name is empty.
        var items = users
            .Select(u => new SelectListItem(string.IsNullOrEmpty(u.Name) ? u.Email : u.Name, u.Id, u.Id == selected))
            .OrderBy(i => i.Text)
            .ToList();
        // Inserted after sorting so it stays at the top. Its value is an empty string, and it is
        // selected when selected is null or empty.
        items.Insert(0, new SelectListItem("Unassigned", "", string.IsNullOrEmpty(selected)));
        return items;
    }
}
