/*
 * Lets an organization manager list, add, edit, reorder and switch on or off the organization's
 * progress tags, and hands every write to IJobProgressTagService. Each action first resolves the
 * signed-in ApplicationUser and challenges when none is found. That user's OrganizationId scopes
 * every read, and the user itself goes with every write. Writes return a
 * JobProgressTagWriteResult. Successes redirect to Index with a TempData message, while failed add
 * and edit posts re-show their form with the entered values and a rebuilt list of group names.
 */
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Jobs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;

namespace Flex.Controllers;

/// <summary>
/// Management screen for the organization's progress tags: add, edit, reorder,
/// and activate or deactivate them.
/// </summary>
[Authorize(Policy = "ManageOrganizations")]
public class JobProgressTagsController : Controller
{
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly IJobProgressTagService _tags;

    public JobProgressTagsController(UserManager<ApplicationUser> userManager, IJobProgressTagService tags)
    {
        _userManager = userManager;
        _tags = tags;
    }

    /// <summary>
    /// The add row starts empty here; Create re-renders this same view with the posted values when
    /// a save fails.
    /// </summary>
    public async Task<IActionResult> Index()
    {
        ApplicationUser? user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Challenge();
        }
        return View(await BuildIndexAsync(user.OrganizationId, new JobProgressTagFormViewModel()));
    }

    /// <summary>
    /// The add form sits inside the index page, whose view model carries it as NewTag, so its
    /// fields post under that prefix and the binding prefix strips it off.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create([Bind(Prefix = "NewTag")] JobProgressTagFormViewModel model)
    {
        ApplicationUser? user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Challenge();
        }
        JobProgressTagWriteResult result = await _tags.CreateAsync(ToRequest(model), user);
        if (!result.Succeeded)
        {
            TempData["Error"] = result.Message;
            // Re-renders Index instead of redirecting so the entered name, group and colour
            // survive; the tag list and group names are read again for the page.
            return View("Index", await BuildIndexAsync(user.OrganizationId, model));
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
        // The lookup is made within the user's organization, and a null result becomes a 404
        // instead of an empty form.
        JobProgressTag? tag = await _tags.GetAsync(id, user.OrganizationId);
        if (tag == null)
        {
            return NotFound();
        }
        return View(new JobProgressTagFormViewModel
        {
            Id = tag.Id,
            Name = tag.Name,
            GroupName = tag.GroupName,
            ColorHex = tag.ColorHex,
            AutoApplyOn = tag.AutoApplyOn,
            IsActive = tag.IsActive,
            GroupNames = await GroupNamesAsync(user.OrganizationId),
        });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Edit(int id, JobProgressTagFormViewModel model)
    {
        ApplicationUser? user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Challenge();
        }
        // ToRequest copies neither Id nor IsActive, so an edit never changes whether a tag is
        // active; in this controller only SetActive does that.
        JobProgressTagWriteResult result = await _tags.UpdateAsync(id, ToRequest(model), user);
        // NotFound is tested before Succeeded so a missing tag gives a 404 instead of a field
        // error on the form.
        if (result.Outcome == JobProgressTagWriteOutcome.NotFound)
        {
            return NotFound();
        }
        if (!result.Succeeded)
        {
            // The result names the field that failed; addressing the model error by
            // that name marks the right field in the re-shown form.
            ModelState.AddModelError(ToProperty(result.ErrorField), result.Message ?? "Could not save the tag.");
            // The route id is put back on the model and GroupNames is rebuilt, so the re-shown
            // form still edits the same tag and still offers the group list.
            model.Id = id;
            model.GroupNames = await GroupNamesAsync(user.OrganizationId);
            return View(model);
        }
        TempData["Success"] = result.Message;
        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Move(int id, int direction)
    {
        ApplicationUser? user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Challenge();
        }
        // Only a failure leaves a message; either way the browser is sent back to the list, which
        // reads the order again.
        JobProgressTagWriteResult result = await _tags.MoveAsync(id, direction, user);
        if (!result.Succeeded)
        {
            TempData["Error"] = result.Message;
        }
        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SetActive(int id, bool isActive)
    {
        ApplicationUser? user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Challenge();
        }
        JobProgressTagWriteResult result = await _tags.SetActiveAsync(id, isActive, user);
        if (result.Succeeded)
        {
            TempData["Success"] = result.Message;
        }
        else
        {
            TempData["Error"] = result.Message;
        }
        return RedirectToAction(nameof(Index));
    }

    private async Task<JobProgressTagsIndexViewModel> BuildIndexAsync(int organizationId, JobProgressTagFormViewModel newTag)
    {
        // Inactive tags are included so they stay listed for reactivation and their group names
        // stay on offer.
        var tags = await _tags.ListAsync(organizationId, includeInactive: true);
        var groups = GroupNames(tags);
        // The add row offers the same group names the rows render.
        newTag.GroupNames = groups;
        return new JobProgressTagsIndexViewModel { Tags = tags, NewTag = newTag, GroupNames = groups };
    }

    /// <summary>
    /// Distinct, trimmed group names, so a tag can share a group with one that
    /// already exists rather than spell the group two ways.
    /// </summary>
    private async Task<List<string>> GroupNamesAsync(int organizationId)
    {
        var tags = await _tags.ListAsync(organizationId, includeInactive: true);
        return GroupNames(tags);
    }

    private static List<string> GroupNames(IEnumerable<JobProgressTag> tags)
    {
        // Trimming comes before the case-insensitive Distinct, and the first spelling seen is
        // kept; for example, groups "Field", " field ", "Office" and a blank one give ["Field",
        // "Office"].
        return tags.Where(t => !string.IsNullOrWhiteSpace(t.GroupName))
            .Select(t => t.GroupName!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static JobProgressTagWriteRequest ToRequest(JobProgressTagFormViewModel model)
    {
        return new JobProgressTagWriteRequest
        {
            Name = model.Name,
            GroupName = model.GroupName,
            ColorHex = model.ColorHex,
            AutoApplyOn = model.AutoApplyOn,
        };
    }

    /// <summary>
    /// The model property for a validation failure from the service.
    /// </summary>
    private static string ToProperty(string? field)
    {
        // An unknown or null field maps to an empty key, which attaches the message to the model
        // as a whole, as in a validation summary, instead of to one input.
        return field switch
        {
            "name" => nameof(JobProgressTagFormViewModel.Name),
            "groupName" => nameof(JobProgressTagFormViewModel.GroupName),
            "colorHex" => nameof(JobProgressTagFormViewModel.ColorHex),
            "autoApplyOn" => nameof(JobProgressTagFormViewModel.AutoApplyOn),
            _ => string.Empty,
        };
    }
}
