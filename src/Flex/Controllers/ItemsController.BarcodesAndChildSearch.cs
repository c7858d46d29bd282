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
    /// Adds a barcode to an item template and syncs it to the items based on that template
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> AddBarcodeToItemTemplate(int itemTemplateId, string barcodeValue, string barcodeType, bool forceAdd = false, bool isPrimary = false)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user?.OrganizationId == null) return Unauthorized();

        try
        {
            var template = await _context.ItemTemplates.FirstOrDefaultAsync(t => t.Id == itemTemplateId && t.OrganizationId == user.OrganizationId);
            if (template == null) return Json(new { ok = false, error = "Item not found" });

            // Check for barcode conflicts first
            var conflictInfo = await _templateBarcodeService.CheckBarcodeConflictAsync(barcodeValue, barcodeType, user.OrganizationId, itemTemplateId);
            
            // A null conflict result means the value is free for this template.
            if (conflictInfo != null)
            {
                // An exact value-and-type match always blocks the add, and forceAdd cannot
                // override it.
                if (conflictInfo.HasExactMatch)
                {
                    return Json(new { ok = false, hasConflict = true, error = $"This barcode already exists for '{conflictInfo.ConflictingItemName}' with barcode type '{conflictInfo.ConflictingBarcodeType}'." });
                }
                else if (conflictInfo.HasValueMatch && !forceAdd)
                {
                    // A match on value only asks the user to confirm. Resending the request with
                    // forceAdd = true skips this check.
                    return Json(new { 
                        ok = false, 
                        hasConflict = true, 
                        conflictingItemName = conflictInfo.ConflictingItemName,
                        conflictingBarcodeType = conflictInfo.ConflictingBarcodeType,
                        message = $"This barcode value already exists for '{conflictInfo.ConflictingItemName}' with barcode type '{conflictInfo.ConflictingBarcodeType}'. Do you want to add it anyway?"
                    });
                }
            }

            // Use TemplateBarcodeService to handle barcode addition and syncing
            var barcode = await _templateBarcodeService.AddBarcodeAsync(itemTemplateId, barcodeValue, barcodeType, isPrimary, user.OrganizationId);
            
            // Sync barcode to all existing items based on this template
            await _templateBarcodeService.SyncBarcodesToItemsAsync(itemTemplateId, user.OrganizationId);
            
            // The barcode is added before syncing, so the sync includes it in what is pushed to
            // existing items.
            _logger.LogInformation("Added barcode {BarcodeValue} to item {ItemId} and synced to inventory", barcodeValue, itemTemplateId);
            
            return Json(new { ok = true, barcodeId = barcode.Id });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error adding barcode to item {ItemId}", itemTemplateId);
            // Failures in the add or the sync return ok = false. A barcode saved before a failed
            // sync is not removed here.
            return Json(new { ok = false, error = "Failed to add barcode: " + ex.Message });
        }
    }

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
