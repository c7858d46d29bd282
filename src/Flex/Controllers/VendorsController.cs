/*
 * Lists, creates and edits vendors for the signed-in user's organization. Reads query
 * ApplicationDbContext filtered by OrganizationId. Writes go through IVendorService, whose outcome
 * picks a TempData message and a redirect. Viewing needs the ViewPurchaseOrders policy on the
 * class; the create and edit actions also need ManageVendors.
 */
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.PurchaseOrders;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers;

/// <summary>
/// The organization's vendors (Import/Vendors and the menu lead here): the list, and create and
/// edit through the shared <see cref="IVendorService"/>.
/// </summary>
[Authorize(Policy = "ViewPurchaseOrders")]
public class VendorsController : Controller
{
    private readonly ApplicationDbContext _context;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly IVendorService _vendors;

    public VendorsController(ApplicationDbContext context, UserManager<ApplicationUser> userManager, IVendorService vendors)
    {
        _context = context;
        _userManager = userManager;
        _vendors = vendors;
    }

    // GET: Vendors
    public async Task<IActionResult> Index()
    {
        var user = await _userManager.GetUserAsync(User);
        // An unknown user gets a 401 rather than a page.
        if (user == null)
            return Unauthorized();

        // Only this organization's vendors, sorted by name.
        var vendors = await _context.Vendors
            .Where(v => v.OrganizationId == user.OrganizationId)
            .OrderBy(v => v.Name)
            .ToListAsync();
        return View(vendors);
    }

    // POST: Vendors/Create
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageVendors")]
    public async Task<IActionResult> Create(VendorWriteRequest request)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
            return Unauthorized();

        // Success and failure both redirect to Index; the message travels in TempData to the next
        // request.
        var result = await _vendors.CreateAsync(request, user);
        if (result.Outcome == VendorWriteOutcome.Success)
            TempData["Success"] = result.Message;
        else
            TempData["Error"] = result.Message;
        return RedirectToAction(nameof(Index));
    }

    // GET: Vendors/Edit/5
    [Authorize(Policy = "ManageVendors")]
    public async Task<IActionResult> Edit(int id)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
            return Unauthorized();

        // Both the id and the organization must match, so another organization's vendor gives 404,
        // just like a missing one.
        var vendor = await _context.Vendors.FirstOrDefaultAsync(v => v.Id == id && v.OrganizationId == user.OrganizationId);
        return vendor == null ? NotFound() : View(vendor);
    }

    // POST: Vendors/Edit/5
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageVendors")]
    public async Task<IActionResult> Edit(int id, VendorWriteRequest request)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
            return Unauthorized();

        var result = await _vendors.UpdateAsync(id, request, user);
        // A NotFound outcome gives a 404.
        if (result.Outcome == VendorWriteOutcome.NotFound)
            return NotFound();
        // Other failures redirect to the Edit GET action, which reloads the stored vendor, so the
        // posted values are not shown again.
        if (result.Outcome != VendorWriteOutcome.Success)
        {
            TempData["Error"] = result.Message;
            return RedirectToAction(nameof(Edit), new { id });
        }

        TempData["Success"] = result.Message;
        return RedirectToAction(nameof(Index));
    }
}
