/*
 * Maps each lead-source page action to one call on the lead-source service, scoped to the
 * signed-in user's organization, then redirects back to the list. Every action first loads the
 * user and answers with Challenge when there is none. Write actions pass the service's result to
 * Report, which stores its message in TempData under Success or Error for the next Index request.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Flex.Models;
using Flex.Services;

namespace Flex.Controllers;

/// <summary>
/// Manages the organization's lead sources: listing them with their usage,
/// creating, renaming, activating, ordering, merging and deleting them.
/// </summary>
[Authorize(Policy = "ManageOrganizations")]
public class LeadSourcesController : Controller
{
    private readonly ILeadSourceService _leadSources;
    private readonly UserManager<ApplicationUser> _userManager;

    public LeadSourcesController(
        ILeadSourceService leadSources,
        UserManager<ApplicationUser> userManager)
    {
        _leadSources = leadSources;
        _userManager = userManager;
    }

    [HttpGet]
    public async Task<IActionResult> Index(CancellationToken ct)
    {
        var user = await _userManager.GetUserAsync(User);
        // A null user means no stored account matches the current principal, so Challenge asks the
        // caller to sign in again.
        if (user is null)
            return Challenge();

        // The organization id is taken from the user record, never from the request, so every
        // service call is limited to the caller's own organization.
        var sources = await _leadSources.ListWithUsageAsync(user.OrganizationId, ct);
        return View(sources);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(string? name, CancellationToken ct)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null)
            return Challenge();

        var result = await _leadSources.CreateAsync(user.OrganizationId, name, user.Id, ct);
        return Report(result);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Update(int id, string? name, bool isActive, CancellationToken ct)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null)
            return Challenge();

        // isActive is a plain bool, so a form that posts no value for it binds to false and the
        // source is deactivated.
        var result = await _leadSources.UpdateAsync(user.OrganizationId, id, name, isActive, ct);
        return Report(result);
    }

    /// <summary>Moves a source up or down in the ordering.</summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Move(int id, int delta, CancellationToken ct)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null)
            return Challenge();

        var result = await _leadSources.MoveAsync(user.OrganizationId, id, delta, ct);
        // Move shows only failures; a successful move redirects with no message, unlike the
        // actions that go through Report.
        if (!result.Succeeded)
            TempData["Error"] = result.Message;
        return RedirectToAction(nameof(Index));
    }

    /// <summary>Merges a source into another.</summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Merge(int sourceId, int targetId, CancellationToken ct)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null)
            return Challenge();

        var result = await _leadSources.MergeAsync(user.OrganizationId, sourceId, targetId, ct);
        return Report(result);
    }

    /// <summary>Deletes a source that isn't used.</summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Delete(int id, CancellationToken ct)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null)
            return Challenge();

        var result = await _leadSources.DeleteUnusedAsync(user.OrganizationId, id, ct);
        return Report(result);
    }

    private IActionResult Report(ViewModels.Customers.LeadSourceWriteResult result)
    {
        // Message holds either the confirmation or the failure reason, and Succeeded alone decides
        // which TempData key the redirected Index request finds it under.
        TempData[result.Succeeded ? "Success" : "Error"] = result.Message;
        return RedirectToAction(nameof(Index));
    }
}
