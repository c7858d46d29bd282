/*
 * Lets an organization manager list, add, edit, reorder and activate or deactivate the
 * organization's job types, and passes every write to IJobTypeService. Opening the list first
 * seeds the organization's default types. Add and edit share the Form view, and a failed write
 * re-shows that view with the service's message on the named field. Moves and activation changes
 * redirect to the list with a TempData message.
 */
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Jobs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;

namespace Flex.Controllers;

/// <summary>
/// Management screen for the organization's job types. A dispatcher uses it to
/// add and edit types, activate or deactivate them, and move them up or down.
/// </summary>
[Authorize(Policy = "ManageOrganizations")]
public class JobTypesController : Controller
{
    private readonly IJobTypeService _jobTypes;
    private readonly UserManager<ApplicationUser> _userManager;

    public JobTypesController(IJobTypeService jobTypes, UserManager<ApplicationUser> userManager)
    {
        _jobTypes = jobTypes;
        _userManager = userManager;
    }

    public async Task<IActionResult> Index()
    {
        ApplicationUser? user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Challenge();
        }
        // Seed the default types lazily, when someone first opens the list.
        await _jobTypes.EnsureDefaultsAsync(user.OrganizationId, user.Email);
        // Listing comes after seeding so the very first visit already shows the defaults.
        var rows = await _jobTypes.ListAsync(user.OrganizationId);
        return View(rows);
    }

    /// <summary>
    /// The blank form needs no user or service lookup; the user is resolved only when the form is
    /// posted.
    /// </summary>
    public IActionResult Create()
    {
        var model = new JobTypeFormViewModel();
        return View("Form", model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(JobTypeFormViewModel model)
    {
        ApplicationUser? user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Challenge();
        }
        JobTypeWriteResult result = await _jobTypes.CreateAsync(model.ToRequest(), user);
        if (!result.Succeeded)
        {
            // Offer to bring back the deactivated type rather than telling the
            // dispatcher to do something the application could do for them.
            if (result.Outcome == JobTypeWriteOutcome.Duplicate && result.JobType != null)
            {
                // InactiveMatchId points the form at the existing type, and it is set only when
                // the service returned both a Duplicate outcome and the matching type.
                model.InactiveMatchId = result.JobType.Id;
            }
            // A null ErrorField becomes an empty key, so the message shows as a model-wide error
            // instead of under one input.
            ModelState.AddModelError(result.ErrorField ?? string.Empty, result.Message ?? "Could not add the job type.");
            return View("Form", model);
        }
        TempData["Success"] = result.Message;
        return RedirectToAction(nameof(Index));
    }

    public async Task<IActionResult> Edit(int id)
    {
        ApplicationUser? user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Challenge();
        }
        // No single-item lookup is used here: the type is found in the organization's list, so an
        // id missing from that list gives a 404.
        var rows = await _jobTypes.ListAsync(user.OrganizationId);
        JobTypeListRow? row = rows.FirstOrDefault(r => r.Id == id);
        if (row == null)
        {
            return NotFound();
        }
        // Besides the editable fields, OriginalName keeps the name as it was loaded and JobCount
        // carries the row's job count.
        var model = new JobTypeFormViewModel
        {
            Id = row.Id,
            Name = row.Name,
            Description = row.Description,
            OriginalName = row.Name,
            JobCount = row.JobCount,
        };
        return View("Form", model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Edit(int id, JobTypeFormViewModel model)
    {
        ApplicationUser? user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Challenge();
        }
        JobTypeWriteResult result = await _jobTypes.UpdateAsync(id, model.ToRequest(), user);
        // NotFound is tested before Succeeded, so an unknown id yields a 404 instead of a form
        // error.
        if (result.Outcome == JobTypeWriteOutcome.NotFound)
        {
            return NotFound();
        }
        if (!result.Succeeded)
        {
            // The route id is copied onto the model so the re-shown form keeps editing the same
            // type.
            model.Id = id;
            ModelState.AddModelError(result.ErrorField ?? string.Empty, result.Message ?? "Could not save the job type.");
            return View("Form", model);
        }
        TempData["Success"] = result.Message;
        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Move(int id, bool up)
    {
        ApplicationUser? user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Challenge();
        }
        // The up flag chooses the direction. A failed move only leaves an error message, and the
        // list is read again after the redirect.
        JobTypeWriteResult result = await _jobTypes.MoveAsync(id, up, user);
        if (!result.Succeeded)
        {
            TempData["Error"] = result.Message;
        }
        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SetActive(int id, bool active)
    {
        ApplicationUser? user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Challenge();
        }
        JobTypeWriteResult result = await _jobTypes.SetActiveAsync(id, active, user);
        // Success text goes under the Success key and failure text under Error, so exactly one of
        // the two is set.
        TempData[result.Succeeded ? "Success" : "Error"] = result.Message;
        return RedirectToAction(nameof(Index));
    }
}
