/*
 * Serves the tag endpoints. Every action first resolves the signed-in user's record, returns a
 * Challenge if that record is missing, and scopes each ITagService call to the user's
 * OrganizationId. Search, SetCustomerTags and SetJobTags answer with JSON for in-page use. The
 * administration actions instead store a one-time TempData message and redirect to Index. The
 * class only requires sign-in, and each action adds its own policy or permission check on top.
 */
using Flex.Extensions;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Tags;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;

namespace Flex.Controllers;

/// <summary>
/// Tags: the autocomplete endpoint used by the job and customer detail surfaces, and the
/// Administration → Tags manager (list / create / rename / recolor / deactivate / merge /
/// delete-unused).
/// </summary>
[Authorize]
public class TagsController : Controller
{
    private readonly ITagService _tags;
    private readonly UserManager<ApplicationUser> _userManager;

    public TagsController(ITagService tags, UserManager<ApplicationUser> userManager)
    {
        _tags = tags;
        _userManager = userManager;
    }

    // GET: /Tags/Search?q=
    [HttpGet]
    public async Task<IActionResult> Search(string? q, CancellationToken ct)
    {
        // Either permission is enough. This check runs before the user lookup, so a caller with
        // neither permission gets 403 without a database read.
        if (!User.HasPermission("ViewCustomers") && !User.HasPermission("ViewJobs"))
            return Forbid();

        var user = await _userManager.GetUserAsync(User);
        if (user is null) return Challenge();

        // Results are capped at 20; q is passed through as given, including null.
        var tags = await _tags.SearchAsync(user.OrganizationId, q, 20, ct);
        // The projection sets the JSON keys to id, name and color.
        return Json(tags.Select(t => new { id = t.Id, name = t.Name, color = t.ColorHex }));
    }

    // POST: /Tags/SetCustomerTags
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageCustomers")]
    public async Task<IActionResult> SetCustomerTags(int customerId, List<string> names, CancellationToken ct)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null) return Challenge();

        // A missing names list becomes an empty list, so the service never receives null.
        var result = await _tags.SetCustomerTagsAsync(
            user.OrganizationId, customerId, names ?? new List<string>(), true, user.Id, ct);
        return SetResultJson(result);
    }

    // POST: /Tags/SetJobTags
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageJobs")]
    public async Task<IActionResult> SetJobTags(int jobId, List<string> names, CancellationToken ct)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null) return Challenge();

        var result = await _tags.SetJobTagsAsync(
            user.OrganizationId, jobId, names ?? new List<string>(), true, user.Id, ct);
        return SetResultJson(result);
    }

    private IActionResult SetResultJson(TagSetResult result)
    {
        // Every failure is reported with the same "Record not found." message and success = false,
        // still as a normal JSON response.
        if (!result.Succeeded)
            return Json(new { success = false, message = "Record not found." });

        // created and rejected come from the service result; each rejected pair is sent as a name
        // with its reason.
        return Json(new
        {
            success = true,
            tags = result.Tags.Select(t => new { id = t.Id, name = t.Name, color = t.ColorHex }),
            created = result.Created,
            rejected = result.Rejected.Select(r => new { name = r.Item1, reason = r.Item2 })
        });
    }

    // GET: /Tags (Administration)
    [HttpGet]
    [Authorize(Policy = "ManageOrganizations")]
    public async Task<IActionResult> Index(CancellationToken ct)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null) return Challenge();

        var tags = await _tags.ListWithUsageAsync(user.OrganizationId, ct);
        return View(tags);
    }

    [HttpPost, ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageOrganizations")]
    public async Task<IActionResult> Create(string name, string? colorHex, CancellationToken ct)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null) return Challenge();

        var result = await _tags.CreateAsync(user.OrganizationId, name, colorHex, user.Id, ct);
        return Report(result);
    }

    [HttpPost, ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageOrganizations")]
    public async Task<IActionResult> Update(int id, string name, string? colorHex, bool isActive, CancellationToken ct)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null) return Challenge();

        // A missing colorHex is sent to UpdateAsync as an empty string, whereas Create passes null
        // through to CreateAsync unchanged.
        var result = await _tags.UpdateAsync(user.OrganizationId, id, name, colorHex ?? string.Empty,
            isActive, ct);
        return Report(result);
    }

    [HttpPost, ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageOrganizations")]
    public async Task<IActionResult> Merge(int sourceId, int targetId, CancellationToken ct)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null) return Challenge();

        var result = await _tags.MergeAsync(user.OrganizationId, sourceId, targetId, ct);
        return Report(result);
    }

    [HttpPost, ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageOrganizations")]
    public async Task<IActionResult> Delete(int id, CancellationToken ct)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null) return Challenge();

        var result = await _tags.DeleteUnusedAsync(user.OrganizationId, id, ct);
        return Report(result);
    }

    private IActionResult Report(TagWriteResult result)
    {
        // The TempData key depends on Succeeded, so the Index view shows the service message once
        // as a success or error notice after the redirect.
        TempData[result.Succeeded ? "Success" : "Error"] = result.Message;
        return RedirectToAction(nameof(Index));
    }
}
