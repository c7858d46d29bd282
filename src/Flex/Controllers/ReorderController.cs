/*
 * Serves an organization's reorder pages: low-stock items, stock alerts, vendor reorder email
 * drafts, and per-item stock thresholds. Each action reads the OrganizationId claim, returns 401
 * when it is missing, and filters every query and check by that organization. Alert scans, alert
 * updates and email text are handled by IStockAlertService, while thresholds are read and saved
 * directly through ApplicationDbContext. Threshold create and edit posts set the organization and
 * audit fields from the user's claims. Their template and location ids are checked against the
 * organization before anything is saved.
 */
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers;

/// <summary>
/// The policy applies to every action, so only users who satisfy ManageInventory reach any of these
/// endpoints.
/// </summary>
[Authorize(Policy = "ManageInventory")]
public class ReorderController : Controller
{
    private readonly ApplicationDbContext _context;
    private readonly IStockAlertService _stockAlertService;

    public ReorderController(
        ApplicationDbContext context,
        IStockAlertService stockAlertService)
    {
        _context = context;
        _stockAlertService = stockAlertService;
    }

    // GET: Reorder
    public async Task<IActionResult> Index()
    {
        // A missing or empty claim gives 401. A claim that is present but not numeric makes the
        // int.Parse calls below throw.
        var organizationId = User.FindFirst("OrganizationId")?.Value;
        if (string.IsNullOrEmpty(organizationId))
        {
            return Unauthorized();
        }

        // Check and create alerts if needed
        await _stockAlertService.CheckAndCreateAlertsAsync(int.Parse(organizationId));

        // Get low stock items
        var lowStockItems = await _stockAlertService.GetLowStockItemsWithQuantitiesAsync(int.Parse(organizationId));

        // The alert check above runs first, so alerts for items that are now low exist before the
        // low-stock list is read and shown.
        return View(lowStockItems);
    }

    // GET: Reorder/Alerts
    public async Task<IActionResult> Alerts()
    {
        var organizationId = User.FindFirst("OrganizationId")?.Value;
        if (string.IsNullOrEmpty(organizationId))
        {
            return Unauthorized();
        }

        // Lists only what the service returns as active for this organization. Acknowledging or
        // dismissing an alert redirects back here.
        var alerts = await _stockAlertService.GetActiveAlertsAsync(int.Parse(organizationId));
        return View(alerts);
    }

    // POST: Reorder/AcknowledgeAlert
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> AcknowledgeAlert(int id, string notes)
    {
        var organizationId = User.FindFirst("OrganizationId")?.Value;
        if (string.IsNullOrEmpty(organizationId))
        {
            return Unauthorized();
        }

        // An id from another organization gives the same 404 as an id that does not exist. Any is
        // enough here because the entity itself is not needed.
        var alert = await _context.StockAlerts
            .AnyAsync(a => a.Id == id && a.OrganizationId == int.Parse(organizationId));

        if (!alert)
        {
            return NotFound();
        }

        // The Name claim value is passed as the acting user, along with the free-text notes from
        // the form.
        var username = User.FindFirst(System.Security.Claims.ClaimTypes.Name)?.Value;
        await _stockAlertService.AcknowledgeAlertAsync(id, username!, notes);

        return RedirectToAction(nameof(Alerts));
    }

    // POST: Reorder/DismissAlert
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DismissAlert(int id, string notes)
    {
        var organizationId = User.FindFirst("OrganizationId")?.Value;
        if (string.IsNullOrEmpty(organizationId))
        {
            return Unauthorized();
        }

        var alert = await _context.StockAlerts
            .AnyAsync(a => a.Id == id && a.OrganizationId == int.Parse(organizationId));

        if (!alert)
        {
            return NotFound();
        }

        var username = User.FindFirst(System.Security.Claims.ClaimTypes.Name)?.Value;
        // Follows the same organization check and redirect as AcknowledgeAlert, but calls the
        // dismiss path of the service.
        await _stockAlertService.DismissAlertAsync(id, username!, notes);

        return RedirectToAction(nameof(Alerts));
    }

    // GET: Reorder/GenerateEmail
    public async Task<IActionResult> GenerateEmail(string vendorName)
    {
        var organizationId = User.FindFirst("OrganizationId")?.Value;
        if (string.IsNullOrEmpty(organizationId))
        {
            return Unauthorized();
        }

        // The email body comes from the vendor name alone. The separate vendor lookup below only
        // fills in its id and contact email.
        var emailContent = await _stockAlertService.GenerateReorderEmailAsync(
            int.Parse(organizationId), vendorName);

        // Matches on exact name within the organization. If no vendor has that name, VendorId and
        // VendorEmail are null, but the generated content is still shown.
        var vendor = await _context.Vendors
            .FirstOrDefaultAsync(v => v.OrganizationId == int.Parse(organizationId) && v.Name == vendorName);

        ViewBag.VendorName = vendorName;
        ViewBag.VendorId = vendor?.Id;
        ViewBag.VendorEmail = vendor?.ContactEmail;
        ViewBag.EmailContent = emailContent;

        return View();
    }

    // Threshold Management

    // GET: Reorder/Thresholds
    public async Task<IActionResult> Thresholds()
    {
        var organizationId = User.FindFirst("OrganizationId")?.Value;
        if (string.IsNullOrEmpty(organizationId))
        {
            return Unauthorized();
        }

        // Template and location are included so the list view can show their details, not just the
        // foreign keys.
        var thresholds = await _context.ItemStockThresholds
            .Include(t => t.ItemTemplate)
            .Include(t => t.Location)
            .Where(t => t.OrganizationId == int.Parse(organizationId))
            .ToListAsync();

        return View(thresholds);
    }

    // GET: Reorder/CreateThreshold
    public async Task<IActionResult> CreateThreshold()
    {
        var organizationId = User.FindFirst("OrganizationId")?.Value;
        if (string.IsNullOrEmpty(organizationId))
        {
            return Unauthorized();
        }

        // Only non-draft templates are offered, sorted by name for the picker. The same two
        // queries are repeated wherever the form is shown again.
        ViewBag.ItemTemplates = await _context.ItemTemplates
            .Where(t => t.OrganizationId == int.Parse(organizationId) && !t.IsDraft)
            .OrderBy(t => t.Name)
            .ToListAsync();

        ViewBag.Locations = await _context.Locations
            .Where(l => l.OrganizationId == int.Parse(organizationId))
            .OrderBy(l => l.Name)
            .ToListAsync();

        return View();
    }

    // POST: Reorder/CreateThreshold
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> CreateThreshold(ItemStockThreshold threshold)
    {
        var organizationId = User.FindFirst("OrganizationId")?.Value;
        if (string.IsNullOrEmpty(organizationId))
        {
            return Unauthorized();
        }

        // Remove validation for navigation properties
        ModelState.Remove("Organization");
        ModelState.Remove("ItemTemplate");
        ModelState.Remove("Location");
        // CreatedBy and UpdatedBy are dropped from validation as well, because the server fills
        // them in below rather than taking them from the form.
        ModelState.Remove("CreatedBy");
        ModelState.Remove("UpdatedBy");

        // Whatever organization id the form posted is overwritten, so a threshold is always saved
        // under the caller's own organization.
        threshold.OrganizationId = int.Parse(organizationId);
        threshold.CreatedBy = User.FindFirst(System.Security.Claims.ClaimTypes.Name)?.Value ?? User.Identity!.Name!;
        threshold.UpdatedBy = User.FindFirst(System.Security.Claims.ClaimTypes.Name)?.Value ?? User.Identity!.Name!;

        // A failed check adds a model-level error, which makes ModelState.IsValid false and sends
        // the form back instead of saving.
        if (!await ThresholdReferencesBelongToOrganizationAsync(threshold, int.Parse(organizationId)))
        {
            ModelState.AddModelError(string.Empty, "The selected item template or location is not available.");
        }

        if (ModelState.IsValid)
        {
            _context.Add(threshold);
            await _context.SaveChangesAsync();
            return RedirectToAction(nameof(Thresholds));
        }

        // On the invalid path the dropdown lists must be loaded again, because ViewBag does not
        // carry over from the GET request.
        ViewBag.ItemTemplates = await _context.ItemTemplates
            .Where(t => t.OrganizationId == int.Parse(organizationId) && !t.IsDraft)
            .OrderBy(t => t.Name)
            .ToListAsync();

        ViewBag.Locations = await _context.Locations
            .Where(l => l.OrganizationId == int.Parse(organizationId))
            .OrderBy(l => l.Name)
            .ToListAsync();

        return View(threshold);
    }

    // GET: Reorder/EditThreshold/5
    public async Task<IActionResult> EditThreshold(int? id)
    {
        // A request with no id gives 404 before the claim is even read.
        if (id == null)
        {
            return NotFound();
        }

        var organizationId = User.FindFirst("OrganizationId")?.Value;
        if (string.IsNullOrEmpty(organizationId))
        {
            return Unauthorized();
        }

        // Scoping by organization means another organization's threshold id gives 404 rather than
        // showing its values.
        var threshold = await _context.ItemStockThresholds
            .FirstOrDefaultAsync(t => t.Id == id && t.OrganizationId == int.Parse(organizationId));

        if (threshold == null)
        {
            return NotFound();
        }

        ViewBag.ItemTemplates = await _context.ItemTemplates
            .Where(t => t.OrganizationId == int.Parse(organizationId) && !t.IsDraft)
            .OrderBy(t => t.Name)
            .ToListAsync();

        ViewBag.Locations = await _context.Locations
            .Where(l => l.OrganizationId == int.Parse(organizationId))
            .OrderBy(l => l.Name)
            .ToListAsync();

        return View(threshold);
    }

    // POST: Reorder/EditThreshold/5
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> EditThreshold(int id, ItemStockThreshold threshold)
    {
        // The route id and the posted Id must agree, so one record cannot be edited through
        // another record's URL.
        if (id != threshold.Id)
        {
            return NotFound();
        }

        var organizationId = User.FindFirst("OrganizationId")?.Value;
        if (string.IsNullOrEmpty(organizationId))
        {
            return Unauthorized();
        }

        // This confirms the stored row belongs to the caller before the posted entity is attached
        // and saved.
        var existsInOrganization = await _context.ItemStockThresholds
            .AnyAsync(t => t.Id == id && t.OrganizationId == int.Parse(organizationId));

        if (!existsInOrganization)
        {
            return NotFound();
        }

        // Remove validation for navigation properties
        ModelState.Remove("Organization");
        ModelState.Remove("ItemTemplate");
        ModelState.Remove("Location");
        ModelState.Remove("CreatedBy");
        ModelState.Remove("UpdatedBy");

        threshold.OrganizationId = int.Parse(organizationId);
        // Only UpdatedBy is refreshed here. CreatedBy is left as it was bound from the request.
        threshold.UpdatedBy = User.FindFirst(System.Security.Claims.ClaimTypes.Name)?.Value ?? User.Identity!.Name!;

        if (!await ThresholdReferencesBelongToOrganizationAsync(threshold, int.Parse(organizationId)))
        {
            ModelState.AddModelError(string.Empty, "The selected item template or location is not available.");
        }

        if (ModelState.IsValid)
        {
            try
            {
                // Update attaches the posted entity and marks all of its properties as modified,
                // so every column is written from the form values.
                _context.Update(threshold);
                await _context.SaveChangesAsync();
            }
            catch (DbUpdateConcurrencyException)
            {
                // If the row disappeared between the check and the save, the result is 404. Any
                // other concurrency conflict is rethrown.
                if (!ItemStockThresholdExists(threshold.Id))
                {
                    return NotFound();
                }
                else
                {
                    throw;
                }
            }
            return RedirectToAction(nameof(Thresholds));
        }

        ViewBag.ItemTemplates = await _context.ItemTemplates
            .Where(t => t.OrganizationId == int.Parse(organizationId) && !t.IsDraft)
            .OrderBy(t => t.Name)
            .ToListAsync();

        ViewBag.Locations = await _context.Locations
            .Where(l => l.OrganizationId == int.Parse(organizationId))
            .OrderBy(l => l.Name)
            .ToListAsync();

        return View(threshold);
    }

    // POST: Reorder/DeleteThreshold/5
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DeleteThreshold(int id)
    {
        var organizationId = User.FindFirst("OrganizationId")?.Value;
        if (string.IsNullOrEmpty(organizationId))
        {
            return Unauthorized();
        }

        var threshold = await _context.ItemStockThresholds
            .FirstOrDefaultAsync(t => t.Id == id && t.OrganizationId == int.Parse(organizationId));

        // A missing id or another organization's id simply redirects, with nothing deleted.
        if (threshold != null)
        {
            _context.ItemStockThresholds.Remove(threshold);
            await _context.SaveChangesAsync();
        }

        return RedirectToAction(nameof(Thresholds));
    }

    /// <summary>
    /// This check is not scoped by organization. It is only reached after the id was already
    /// confirmed to belong to the caller.
    /// </summary>
    private bool ItemStockThresholdExists(int id)
    {
        return _context.ItemStockThresholds.Any(e => e.Id == id);
    }

    private async Task<bool> ThresholdReferencesBelongToOrganizationAsync(ItemStockThreshold threshold, int organizationId)
    {
        // The cast lets one null test work whether ItemTemplateId is declared as int or int?.
        var itemTemplateId = (int?)threshold.ItemTemplateId;
        var locationId = threshold.LocationId;

        // For example, template 7 belongs to organization 3, and organization 5 posts
        // ItemTemplateId 7: the lookup finds no match and the method returns false.
        if (itemTemplateId != null && !await _context.ItemTemplates
            .AnyAsync(t => t.Id == itemTemplateId && t.OrganizationId == organizationId))
        {
            return false;
        }

        if (locationId != null && !await _context.Locations
            .AnyAsync(l => l.Id == locationId && l.OrganizationId == organizationId))
        {
            return false;
        }

        // If both ids are null, or each one belongs to the organization, the threshold passes this
        // check.
        return true;
    }
}
