/*
 * Serves inventory endpoints for location lookups, two bulk repairs of item data, and barcode
 * management, along with request models and small helpers. Each action first loads the signed-in
 * user through _userManager and limits every query or service call to that user's OrganizationId.
 * The two repair actions change tracked items inside one database transaction, record each change
 * through _changeLogService, save once, commit, and report the outcome through TempData before
 * redirecting to Index. The barcode actions hand conflict checks, creation, removal and primary
 * selection to _barcodeService and answer with JSON; the ones that change data catch exceptions
 * and return success = false with the exception message.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Flex.Models;
using Flex.Services;
using Flex.Helpers;
using Flex.Data;
using System.Text.Json;

namespace Flex.Controllers;

public partial class InventoryController : Controller
{
    // Request models
    public class QuickMoveRequest
    {
        public int ItemId { get; set; }
        /// <summary>
        /// Nullable, so a request that leaves the location out binds to null instead of failing.
        /// </summary>
        public int? LocationId { get; set; }
    }

    public class BulkQuickMoveRequest
    {
        /// <summary>
        /// Starts as an empty list, so a body that leaves out ItemIds binds to zero ids rather than
        /// null.
        /// </summary>
        public List<int> ItemIds { get; set; } = new List<int>();
        public int? LocationId { get; set; }
    }

    public class DeleteItemRequest
    {
        public int ItemId { get; set; }
    }

    public class BulkDeleteRequest
    {
        /// <summary>
        /// Starts empty, so a body without ItemIds binds to an empty list rather than null.
        /// </summary>
        public List<int> ItemIds { get; set; } = new List<int>();
    }

    public class UpdateDirectCategoriesRequest
    {
        public int ItemId { get; set; }
        /// <summary>
        /// Has no default, unlike the other id lists, so a body without CategoryIds leaves it null,
        /// which callers can tell apart from an empty list.
        /// </summary>
        public List<int>? CategoryIds { get; set; }
    }

    /// <summary>
    /// Treats two items as equal when their Id values match, so set operations over items loaded
    /// separately collapse copies of the same row.
    /// </summary>
    private class ItemIdComparer : IEqualityComparer<Item>
    {
        public bool Equals(Item? x, Item? y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            // Reached only when the two references differ, so here a single null means the items
            // are unequal.
            if (x == null || y == null)
            {
                return false;
            }

            return x.Id == y.Id;
        }

        public int GetHashCode(Item obj)
        {
            // Uses the Id itself as the hash, which agrees with Equals: items with equal Ids
            // always land in the same bucket.
            return obj.Id;
        }
    }

    // API endpoints

    [HttpGet]
    [Authorize(Policy = "ViewInventory")]
    public async Task<IActionResult> GetDescendantLocationIds(int locationId)
    {
        var user = await _userManager.GetUserAsync(User);
        // Gives NotFound both when there is no user and when the location belongs to another
        // organization, so both cases get the same response.
        if (user == null || !await _context.Locations.AnyAsync(l => l.Id == locationId && l.OrganizationId == user.OrganizationId))
        {
            return NotFound();
        }

        // Runs only after the location is known to belong to the caller's organization.
        var locationIds = await InventoryHelpers.GetAllDescendantLocationIds(_context, locationId);
        return Json(locationIds);
    }

    [HttpPost]
    [Authorize(Policy = "ManageInventory")]
    public async Task<IActionResult> FixBundleItemTemplates()
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
            return Forbid();

        // Find all bundle items that don't have templates but should
        var itemsToFix = await _context.Items
            .Include(i => i.Bundle)
            .ThenInclude(b => b.BundleTemplate)
            .ThenInclude(bt => bt.Items)
            .Where(i => !i.IsDeleted && 
                       i.OrganizationId == user.OrganizationId && 
                       i.BundleId.HasValue && 
                       !i.TemplateId.HasValue &&
                       i.Bundle != null &&
                       i.Bundle.BundleTemplate != null)
            .ToListAsync();

        // Stops early with an info message, so no transaction is opened when there is nothing to
        // repair.
        if (!itemsToFix.Any())
        {
            TempData["InfoMessage"] = "No bundle items without templates found.";
            return RedirectToAction(nameof(Index));
        }

        using var transaction = await _context.Database.BeginTransactionAsync();
        try
        {
            int fixedCount = 0;
            // Items without a name match are left unchanged and only logged, so fixedCount can be
            // less than itemsToFix.Count.
            foreach (var item in itemsToFix)
            {
                // Find matching template item by name and bundle template
                var bundleTemplateItem = item.Bundle?.BundleTemplate.Items
                    .FirstOrDefault(bti => bti.Name == item.Name && bti.ItemTemplateId.HasValue);

                if (bundleTemplateItem != null)
                {
                    // Sets the property on a tracked entity; nothing is written until the single
                    // SaveChangesAsync after the loop.
                    item.TemplateId = bundleTemplateItem.ItemTemplateId;
                    _logger.LogInformation($"Fixed TemplateId for item {item.Id} '{item.Name}' - set to {bundleTemplateItem.ItemTemplateId}");
                    fixedCount++;

                    // Log the fix
                    await _changeLogService.LogItemChangeAsync(item, ChangeType.Updated, user.Id, 
                        oldValues: $"TemplateId: null", 
                        newValues: $"TemplateId: {bundleTemplateItem.ItemTemplateId}");
                }
                else
                {
                    _logger.LogWarning($"Could not find matching bundle template item for {item.Id} '{item.Name}'");
                }
            }

            // Saving once after the loop and then committing means any exception rolls back the
            // whole batch and no item keeps a partial fix.
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();

            TempData["SuccessMessage"] = $"Fixed {fixedCount} bundle items by setting their template references.";
        }
        catch (Exception ex)
        {
            await transaction.RollbackAsync();
            _logger.LogError(ex, "Error fixing bundle item templates");
            TempData["ErrorMessage"] = "An error occurred while fixing bundle item templates.";
        }

        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    [Authorize(Policy = "ManageInventory")]
    public async Task<IActionResult> CleanupItemsWithoutTemplates()
    {
        var user = await _userManager.GetUserAsync(User);

        // Find all items without templates
        var itemsWithoutTemplates = await _context.Items
            .Where(i => !i.IsDeleted && user != null && i.OrganizationId == user.OrganizationId && 
                       !i.TemplateId.HasValue)
            .ToListAsync();
        
        if (!itemsWithoutTemplates.Any())
        {
            TempData["InfoMessage"] = "No items without templates found.";
            return RedirectToAction(nameof(Index));
        }

        using var transaction = await _context.Database.BeginTransactionAsync();
        try
        {
            // Log the cleanup action for each item
            foreach (var item in itemsWithoutTemplates)
            {
                // Records the change before the flag is set, so each item is written to the change
                // log as still active.
                await _changeLogService.LogItemChangeAsync(item, ChangeType.Updated, user?.Id,
                    oldValues: "Status: Active, Template: None",
                    newValues: "Status: Deleted (Cleanup - No Template)");

                // Mark the item as deleted
                item.IsDeleted = true;
            }

            // Items are marked deleted through IsDeleted rather than removed, so the rows stay in
            // the table.
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();

            // Clear the change tracker to remove any deleted entities that might be referenced in the view
            _context.ChangeTracker.Clear();

            TempData["SuccessMessage"] = $"Successfully cleaned up {itemsWithoutTemplates.Count} items without templates.";
            _logger.LogInformation("User {UserId} cleaned up {Count} items without templates", user?.Id, itemsWithoutTemplates.Count);

            return RedirectToAction(nameof(Index));
        }
        catch (Exception ex)
        {
            await transaction.RollbackAsync();
            _logger.LogError(ex, "Error during cleanup of items without templates");
            TempData["ErrorMessage"] = "An error occurred while cleaning up items. Please try again.";
            return RedirectToAction(nameof(Index));
        }
    }

    [HttpGet]
    [Authorize(Policy = "ViewInventory")]
    public async Task<IActionResult> GetItemBarcodes(int itemId)
    {
        var user = await _userManager.GetUserAsync(User);
        // Filters on the caller's organization as well as the id, so an item from another
        // organization gives NotFound.
        var item = await _context.Items
            .Include(i => i.Barcodes)
            .FirstOrDefaultAsync(i => i.Id == itemId && i.OrganizationId == user.OrganizationId);
        
        if (item == null)
        {
            return NotFound();
        }

        // Sends only four fields of each barcode, so the JSON holds no navigation properties.
        return Json(item.Barcodes.Select(b => new
        {
            b.Id,
            b.BarcodeValue,
            b.Type,
            b.IsPrimary
        }));
    }

    [HttpGet]
    [Authorize(Policy = "ViewInventory")]
    public async Task<IActionResult> GetBarcodeTypes()
    {
        var user = await _userManager.GetUserAsync(User);

        // Get types used by organization
        var usedTypes = await _barcodeService.GetDistinctBarcodeTypesAsync(user.OrganizationId);

        // Common enterprise barcode types
        var commonTypes = new[] { "Internal", "UPC", "EAN", "SKU", "Serial Number", "Lot Number", "QR Code" };

        // Combine and order
        var allTypes = usedTypes.Union(commonTypes).Distinct().OrderBy(t => t).ToList();

        return Json(allTypes);
    }

    [HttpPost]
    [Authorize(Policy = "ManageInventory")]
    public async Task<IActionResult> AddBarcode(int itemId, string barcodeValue, string barcodeType, bool isPrimary = false, bool forceAdd = false)
    {
        try
        {
            var user = await _userManager.GetUserAsync(User);
            var item = await _context.Items.FirstOrDefaultAsync(i => i.Id == itemId && i.OrganizationId == user.OrganizationId);
            if (item == null)
            {
                return NotFound();
            }

            // Check for conflicts
            var conflictInfo = await _barcodeService.CheckBarcodeConflictAsync(barcodeValue, barcodeType, user.OrganizationId, itemId);
            // An exact match blocks the add even when forceAdd is true; only a value match can be
            // overridden.
            if (conflictInfo != null && conflictInfo.HasExactMatch)
            {
                return Json(new { 
                    success = false, 
                    hasConflict = true, 
                    message = $"This barcode already exists for '{conflictInfo.ConflictingItemName}' with barcode type '{conflictInfo.ConflictingBarcodeType}'." 
                });
            }
            else if (conflictInfo != null && conflictInfo.HasValueMatch && !forceAdd)
            {
                return Json(new { 
                    success = false, 
                    hasValueConflict = true, 
                    conflictingItem = conflictInfo.ConflictingItemName,
                    conflictingBarcodeType = conflictInfo.ConflictingBarcodeType,
                    message = $"This barcode value already exists for '{conflictInfo.ConflictingItemName}' with barcode type '{conflictInfo.ConflictingBarcodeType}'. Do you want to add it anyway?" 
                });
            }

            // Add the barcode (or force add if user confirmed)
            var barcode = await _barcodeService.AddBarcodeAsync(itemId, barcodeValue, barcodeType, isPrimary, user.OrganizationId);
            return Json(new { success = true, barcode = new { barcode.Id, barcode.BarcodeValue, barcode.Type, barcode.IsPrimary } });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error adding barcode to item {ItemId}", itemId);
            // Returns the exception message inside a normal JSON result, so the client has to read
            // success instead of the HTTP status.
            return Json(new { success = false, message = ex.Message });
        }
    }

    [HttpPost]
    [Authorize(Policy = "ManageInventory")]
    public async Task<IActionResult> RemoveBarcode(int barcodeId)
    {
        try
        {
            var user = await _userManager.GetUserAsync(User);
            var success = await _barcodeService.RemoveBarcodeAsync(barcodeId, user.OrganizationId);
            // The service's false covers both a missing barcode and one it refuses to remove, so
            // the client gets a single message for both.
            if (!success)
            {
                return Json(new { success = false, message = "Barcode not found or cannot be deleted" });
            }

            return Json(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error removing barcode {BarcodeId}", barcodeId);
            return Json(new { success = false, message = ex.Message });
        }
    }

    [HttpPost]
    [Authorize(Policy = "ManageInventory")]
    public async Task<IActionResult> SetPrimaryBarcode(int barcodeId, int itemId)
    {
        try
        {
            var user = await _userManager.GetUserAsync(User);
            // Passes itemId together with barcodeId so the service can tie the primary choice to
            // that item within the organization.
            var success = await _barcodeService.SetPrimaryBarcodeAsync(barcodeId, itemId, user.OrganizationId);
            if (!success)
            {
                return Json(new { success = false, message = "Unable to set primary barcode" });
            }

            return Json(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error setting primary barcode {BarcodeId} for item {ItemId}", barcodeId, itemId);
            return Json(new { success = false, message = ex.Message });
        }
    }

    [HttpPost]
    [Authorize(Policy = "ManageInventory")]
    public async Task<IActionResult> GenerateInternalBarcode(int itemId)
    {
        try
        {
            var user = await _userManager.GetUserAsync(User);
            var item = await _context.Items.FirstOrDefaultAsync(i => i.Id == itemId && i.OrganizationId == user.OrganizationId);
            if (item == null)
            {
                return NotFound();
            }

            // Asks the service for the next generated value for this organization with the "INT"
            // prefix.
            var barcodeValue = await _barcodeService.GenerateNextInternalBarcodeAsync(user.OrganizationId, "INT");
            // A generated internal barcode is always added with type "Internal" and set as
            // primary.
            var barcode = await _barcodeService.AddBarcodeAsync(itemId, barcodeValue, "Internal", isPrimary: true, user.OrganizationId);

            return Json(new { success = true, barcode = new { barcode.Id, barcode.BarcodeValue, barcode.Type, barcode.IsPrimary } });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error generating internal barcode for item {ItemId}", itemId);
            return Json(new { success = false, message = ex.Message });
        }
    }

    // Helper method to parse a JSON array of ids
    internal static List<int>? ParseJsonIntList(string json)
    {
        // Null and empty input both return null without calling the serializer.
        if (string.IsNullOrEmpty(json))
        {
            return null;
        }

        try
        {
            // The JSON text "[1,2]" gives a two-item list, "[]" gives an empty list, and the
            // literal "null" gives null.
            return System.Text.Json.JsonSerializer.Deserialize<List<int>>(json);
        }
        catch
        {
            // Any parse failure, such as "abc" or a non-integer element, returns null, the same as
            // empty input.
            return null;
        }
    }
}
