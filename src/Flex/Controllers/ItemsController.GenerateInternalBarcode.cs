/*
 * Creates an internal barcode for one item template in the caller's organization and returns it as
 * JSON. Control goes from the signed-in user's organization, through a template lookup limited to
 * that organization, to three barcode service calls in order: generate a value, attach it to the
 * template, then sync. Once the user has an organization, failures come back as JSON with success
 * false, not as an error status.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Controllers
{
public partial class ItemsController : Controller
{
[HttpPost]
public async Task<IActionResult> GenerateInternalBarcode(int itemTemplateId)
    {
        var user = await _userManager.GetUserAsync(User);

        // A missing user and a user without an organization both get a 401 here, before the try
        // block.
        if (user?.OrganizationId == null)
        {
            return Unauthorized();
        }

        try
        {
            // The organization filter means a template id from another organization is reported as
            // not found.
            var itemTemplate = await _context.ItemTemplates
                .FirstOrDefaultAsync(t => t.Id == itemTemplateId && t.OrganizationId == user.OrganizationId);

            if (itemTemplate == null)
            {
                return Json(new { success = false, error = "Item not found" });
            }

            var barcodeValue = await _templateBarcodeService.GenerateNextInternalBarcodeAsync(user.OrganizationId, "INT");
            
            var barcode = await _templateBarcodeService.AddBarcodeAsync(
                itemTemplateId,
                barcodeValue,
                type: "Internal",
                isPrimary: false,
                organizationId: user.OrganizationId);

            // Sync is called only after the add succeeds. An exception in generation, the add or
            // the sync is logged in the catch below and answered with a generic message.
            await _templateBarcodeService.SyncBarcodesToItemsAsync(itemTemplateId, user.OrganizationId);

            _logger.LogInformation("Generated internal barcode {BarcodeValue} for item {ItemId} and synced to inventory", 
                barcodeValue, itemTemplateId);
            
            return Json(new { success = true, barcode = barcodeValue });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error generating internal barcode for item {ItemId}", itemTemplateId);
            return Json(new { success = false, error = "Failed to generate barcode" });
        }
    }

}
}
