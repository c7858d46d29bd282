using System.Text.Json;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Items;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers;

[Authorize]
public partial class ItemsController : Controller
{
    /// <summary>
    /// Set a barcode as the primary barcode for an ItemTemplate.
    /// Syncs the template's barcodes to connected Items.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> SetPrimaryBarcode(int barcodeId, int itemTemplateId)
    {
        var user = await _userManager.GetUserAsync(User);
        // Signed-in users without an organisation get 401, since every action here is scoped to
        // one.
        if (user?.OrganizationId == null)
            return Unauthorized();

        try
        {
            var success = await _templateBarcodeService.SetPrimaryBarcodeAsync(barcodeId, itemTemplateId, user.OrganizationId);

            // A false result ends the request before any sync, so linked Items are only rewritten
            // after the primary actually changed.
            if (!success)
                return Json(new { success = false, message = "Failed to set primary barcode" });

            // Sync the new primary barcode to connected Items
            await _templateBarcodeService.SyncBarcodesToItemsAsync(itemTemplateId, user.OrganizationId);

            // Reaching this log means both the primary change and the sync to linked Items
            // completed.
            _logger.LogInformation("Set barcode {BarcodeId} as primary for item {ItemId} and synced to inventory",
                barcodeId, itemTemplateId);

            return Json(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error setting primary barcode {BarcodeId}", barcodeId);
            // Errors from either the primary change or the sync land here, so a failure message
            // can follow a primary change that was already saved.
            return Json(new { success = false, message = "Failed to set primary barcode" });
        }
    }

    /// <summary>
    /// Remove a barcode from an ItemTemplate.
    /// Syncs the template's barcodes to connected Items.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> RemoveBarcodeFromTemplate(int barcodeId)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user?.OrganizationId == null)
            return Unauthorized();

        try
        {
            // Get the barcode and its template before deletion
            var barcode = await _context.ItemTemplateBarcodes
                .FirstOrDefaultAsync(b => b.Id == barcodeId);

            if (barcode == null)
                return Json(new { success = false, message = "Barcode not found" });

            // The barcode lookup above is not scoped to the organisation; this template lookup is
            // what keeps another organisation's barcode from being removed.
            var item = await _context.ItemTemplates
                .FirstOrDefaultAsync(t => t.Id == barcode.ItemTemplateId && t.OrganizationId == user.OrganizationId);

            if (item == null)
                return Json(new { success = false, message = "Item not found" });

            // Captured before removal because the barcode row is deleted next and the template id
            // is still needed for the sync.
            var itemTemplateId = barcode.ItemTemplateId;

            // Remove the barcode
            var success = await _templateBarcodeService.RemoveBarcodeAsync(barcodeId, user.OrganizationId);

            if (!success)
                return Json(new { success = false, message = "Failed to remove barcode" });

            // Sync the updated barcode list to connected Items
            await _templateBarcodeService.SyncBarcodesToItemsAsync(itemTemplateId, user.OrganizationId);

            _logger.LogInformation("Removed barcode {BarcodeId} from item {ItemId} and synced to inventory",
                barcodeId, itemTemplateId);

            return Json(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error removing barcode {BarcodeId}", barcodeId);
            // Errors from either the removal or the sync land here, so a failure message can
            // follow a removal that was already saved.
            return Json(new { success = false, message = "Failed to remove barcode" });
        }
    }

    /// <summary>
    /// Search for child item templates filtered by parent's builder association.
    /// Returns templates suitable for use as children of the specified parent.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> SearchChildTemplates(int? templateBuilderId, int parentId, bool unassigned = false, string? term = null)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user?.OrganizationId == null)
            return Unauthorized();

        // Every filter below narrows this organisation-scoped set of templates allowed under the
        // given parent.
        var query = AssignableChildTemplates(user.OrganizationId, parentId);

        // Filter by builder if specified
        if (templateBuilderId.HasValue)
        {
            // An explicit builder wins over the unassigned flag; with neither set, templates of
            // every builder are returned.
            query = query.Where(t => t.TemplateBuilderId == templateBuilderId.Value);
        }
        else if (unassigned)
        {
            // Show only templates with no builder association
            query = query.Where(t => t.TemplateBuilderId == null);
        }

        // Filter by search term if provided
        if (!string.IsNullOrWhiteSpace(term))
        {
            // Both sides are lowered so the match ignores case, e.g. "bolt" finds "Hex Bolt".
            var lowerTerm = term.ToLower();
            query = query.Where(t => t.Name.ToLower().Contains(lowerTerm));
        }

        // Results are capped at 200 by name; price is null when a template has no "Unit Price"
        // property.
        var items = await query
            .OrderBy(t => t.Name)
            .Take(200)
            .Select(t => new
            {
                id = t.Id,
                name = t.Name,
                price = t.Properties.Where(p => p.PropertyName == "Unit Price").Select(p => p.PropertyValue).FirstOrDefault()
            })
            .ToListAsync();

        return Json(new { success = true, items });
    }
}
