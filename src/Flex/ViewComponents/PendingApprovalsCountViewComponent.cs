/*
 * Supplies the view with the number of pending transfer approvals for the signed-in user's
 * organization, found by resolving the user through UserManager and then asking the approval
 * service.
 */
using Flex.Models;
using Flex.Services;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;

namespace Flex.ViewComponents;

public class PendingApprovalsCountViewComponent : ViewComponent
{
    private readonly ITransferApprovalService _approvalService;
    private readonly UserManager<ApplicationUser> _userManager;

    public PendingApprovalsCountViewComponent(
        ITransferApprovalService approvalService,
        UserManager<ApplicationUser> userManager)
    {
        _approvalService = approvalService;
        _userManager = userManager;
    }

    public async Task<IViewComponentResult> InvokeAsync()
    {
        var user = await _userManager.GetUserAsync(HttpContext.User);
        // When no user can be resolved, the view gets a count of zero instead of an error, so it
        // still renders.
        if (user == null) return View(0);

        // Use OrganizationId scoping for SaaS compatibility
        var count = await _approvalService.GetPendingApprovalsCount(user.OrganizationId);
        return View(count);
    }
}
