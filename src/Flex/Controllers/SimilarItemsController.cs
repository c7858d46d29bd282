/*
 * Serves placeholder pages for defining relationships between item templates. Each action only
 * sets a Title and a Message in ViewData and renders a view.
 */
using Flex.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Flex.Models;
using Microsoft.AspNetCore.Identity;

namespace Flex.Controllers;

/// <summary>
/// The class-level ViewInventory policy applies to every action below.
/// </summary>
[Authorize(Policy = "ViewInventory")]
public class SimilarItemsController : Controller
{
    private readonly ApplicationDbContext _context;
    private readonly UserManager<ApplicationUser> _userManager;

    public SimilarItemsController(ApplicationDbContext context, UserManager<ApplicationUser> userManager)
    {
        _context = context;
        _userManager = userManager;
    }

    public IActionResult Index()
    {
        ViewData["Title"] = "Similar Items";
        ViewData["Message"] = "This feature is coming soon. You'll be able to define relationships between item templates for alternative suggestions and upselling.";
        // Index renders its default view, while Configure and Suggestions below pass their Title
        // and Message to the shared ComingSoon view.
        return View();
    }

    public IActionResult Configure()
    {
        ViewData["Title"] = "Configure Similar Items";
        ViewData["Message"] = "This feature is coming soon. You'll be able to set up which items can be used as alternatives or upgrades.";
        return View("ComingSoon");
    }

    public IActionResult Suggestions(int? itemTemplateId)
    {
        ViewData["Title"] = "Item Suggestions";
        ViewData["Message"] = "This feature is coming soon. You'll be able to view and manage alternative items for any template.";
        return View("ComingSoon");
    }
}
