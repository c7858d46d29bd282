/*
 * Gives the view the signed-in user and that user's role names through ViewBag.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Flex.Models;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;

namespace Flex.ViewComponents;

public class QuickActionsViewComponent : ViewComponent
{
    private readonly UserManager<ApplicationUser> _userManager;

    public QuickActionsViewComponent(UserManager<ApplicationUser> userManager)
    {
        _userManager = userManager;
    }

    public async Task<IViewComponentResult> InvokeAsync()
    {
        var user = await _userManager.GetUserAsync(HttpContext.User);
        // With no resolved user, ViewBag.User stays null but roles is an empty list rather than
        // null, so the view can read roles without a null check.
        var roles = user != null ? await _userManager.GetRolesAsync(user) : new List<string>();
        
        ViewBag.User = user;
        ViewBag.Roles = roles;
        
        return View();
    }
}
