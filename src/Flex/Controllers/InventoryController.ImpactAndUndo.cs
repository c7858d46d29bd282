/*
 * Inventory controller actions handle bulk soft deletion, change-impact analysis, direct category
 * updates, per-item action history with undo and redo, and bundle viewing and breaking. Each
 * action first resolves the current user through the user manager, or calls CanUserAccessItem, and
 * stops with a not-found or failure response before touching data. Impact questions go to the
 * dependency service and history questions to the action history service, while writes go straight
 * through the shared EF Core context and are committed with SaveChangesAsync. Most JSON actions
 * catch exceptions, log them, and return success false rather than throwing to the client.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Markdig;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Requests;
using Microsoft.Extensions.Logging;

namespace Flex.Controllers
{
    public partial class InventoryController : Controller
    {
        /// <summary>
        /// Soft-deletes a batch of items in the caller's organization and returns the IDs actually
        /// deleted. IDs that are unknown, already deleted or owned by another organization are
        /// skipped, not reported as errors. For example, a request for 4, 7 and 9, where 9 belongs
        /// to another organization, deletes 4 and 7 and reports "Successfully deleted 2 item(s)."
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> BulkDeleteAjax([FromBody] BulkDeleteRequest request)
        {
            var currentUser = await _userManager.GetUserAsync(User);
            if (currentUser == null)
            {
                return Json(new { success = false, message = "Unauthorized" });
            }

            // A null or empty ID list is rejected before any query runs.
            if (request.ItemIds == null || !request.ItemIds.Any())
            {
                return Json(new { success = false, message = "No items selected." });
            }

            try
            {
                // Fetch items first to ensure security and existence
                var itemsToDelete = await _context.Items
                    .Where(i => request.ItemIds.Contains(i.Id) && !i.IsDeleted && i.OrganizationId == currentUser.OrganizationId)
                    .ToListAsync();

                // Every requested ID was filtered out, so nothing is written.
                if (!itemsToDelete.Any())
                {
                    return Json(new { success = false, message = "No valid items found." });
                }

                var deletedItemIds = new List<int>();

                // Soft delete each item
                foreach (var item in itemsToDelete)
                {
                    // Rows stay in the table with IsDeleted set, which is why the fetch above
                    // excludes items that are already deleted.
                    item.IsDeleted = true;
                    item.UpdatedAt = DateTime.UtcNow;
                    // The change log is written per item inside the loop, before the single save
                    // that persists all the flags together.
                    await _changeLogService.LogItemChangeAsync(item, ChangeType.Deleted, currentUser.Id);
                    deletedItemIds.Add(item.Id);
                }

                // One SaveChangesAsync covers every item, so the count in the reply is only
                // returned after all flags are saved.
                await _context.SaveChangesAsync();

                return Json(new { success = true, message = $"Successfully deleted {deletedItemIds.Count} item(s).", deletedItemIds = deletedItemIds });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error bulk deleting items");
                // The exception text is appended to the message and sent back to the caller.
                return Json(new { success = false, message = "Error deleting items: " + ex.Message });
            }
        }

        // Dependency impact analysis for parent changes
        [HttpPost]
        [Authorize(Policy = "ViewInventory")]
        public async Task<IActionResult> AnalyzeParentChangeImpact([FromBody] AnalyzeImpactRequest request)
        {
            // Returns the dependency service's analysis of moving an item under a different
            // parent, plus its HasConflicts flag, for display before the change is made.
            try
            {
                // Security: Verify user can access the item
                var canAccessItem = await CanUserAccessItem(request.ItemId);
                if (!canAccessItem)
                {
                    // An inaccessible item and a missing item get the same reply.
                    return Json(new { success = false, error = "Item not found" });
                }

                // Security: If new parent is specified, verify user can access it too
                if (request.NewParentId.HasValue)
                {
                    // A null NewParentId skips this check and is passed through to the analysis
                    // unchanged.
                    var canAccessNewParent = await CanUserAccessItem(request.NewParentId.Value);
                    if (!canAccessNewParent)
                    {
                        // The same "Item not found" text is used for an inaccessible parent, so
                        // the reply does not say which of the two IDs failed.
                        return Json(new { success = false, error = "Item not found" });
                    }
                }

                var analysis = await _dependencyService.AnalyzeParentChangeImpactAsync(request.ItemId, request.NewParentId);
                return Json(new { success = true, analysis, hasConflicts = analysis.HasConflicts });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error analyzing parent change impact for item {ItemId}", request.ItemId);
                return Json(new { success = false, error = ex.Message });
            }
        }

        /// <summary>
        /// Works like the parent analysis but asks about NewCategoryId, and only the item itself is
        /// access-checked.
        /// </summary>
        [HttpPost]
        [Authorize(Policy = "ViewInventory")]
        public async Task<IActionResult> AnalyzeCategoryChangeImpact([FromBody] AnalyzeImpactRequest request)
        {
            try
            {
                // Security: Verify user can access the item
                var canAccessItem = await CanUserAccessItem(request.ItemId);
                if (!canAccessItem)
                {
                    return Json(new { success = false, error = "Item not found" });
                }

                var analysis = await _dependencyService.AnalyzeCategoryChangeImpactAsync(request.ItemId, request.NewCategoryId);
                return Json(new { success = true, analysis, hasConflicts = analysis.HasConflicts });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error analyzing category change impact for item {ItemId}", request.ItemId);
                return Json(new { success = false, error = ex.Message });
            }
        }

        /// <summary>
        /// Replaces an item's user-selected categories and rebuilds its full category set. The
        /// selection is stored as JSON in DirectCategoryIds, while Item.Categories gets the union
        /// of template categories, the selection and the selection's ancestors. For example,
        /// template {1}, selection {5} and ancestor {2} store "[5]" and link categories 1, 2 and 5.
        /// </summary>
        [HttpPost]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> UpdateDirectCategories([FromBody] UpdateDirectCategoriesRequest request)
        {
            try
            {
                var user = await _userManager.GetUserAsync(User);
                if (user == null)
                {
                    return Json(new { success = false, error = "User not found" });
                }

                // Categories must be included here so the Clear below removes the existing links
                // in the join table.
                var item = await _context.Items
                    .Include(i => i.Categories)
                    .FirstOrDefaultAsync(i => i.Id == request.ItemId && i.OrganizationId == user.OrganizationId);

                if (item == null)
                {
                    return Json(new { success = false, error = "Item not found" });
                }

                // 1. Calculate Template Categories
                var templateCategoryIds = new HashSet<int>();
                // Items without a template, or whose template row is not found, contribute an
                // empty template set.
                if (item.TemplateId.HasValue)
                {
                    var template = await _context.ItemTemplates
                        .Include(it => it.Categories)
                        .FirstOrDefaultAsync(it => it.Id == item.TemplateId.Value);

                    if (template != null)
                    {
                        templateCategoryIds = template.Categories.Select(c => c.Id).ToHashSet();
                    }
                }

                // 2. Update Direct Categories JSON (People-Group)
                var directCategoryIds = request.CategoryIds ?? new List<int>();
                // Ancestors are resolved only from the user's selection, not from template
                // categories.
                var ancestorCategoryIds = await _categoryPropagationService.GetAncestorCategoryIdsAsync(new HashSet<int>(directCategoryIds));

                // 2b. Persist Direct Categories (without effective) to DirectCategoryIds
                // This ensures "Direct" section in Infra shows what user selected, not duplicated effective cats
                item.DirectCategoryIds = JsonSerializer.Serialize(directCategoryIds);
                // Note: We no longer split Ancestors into DirectCategoryIds (the People-Group), 
                // because DirectCategoryIds should now strictly be "User Selected Categories".
                // Using effective logic below for Item.Properties ensures properties still work.

                // 3. Update Effective Categories (Properties)

                // Calculate Effective Set = Template + User Direct + Ancestors of User Direct
                var allCategoryIds = new HashSet<int>(templateCategoryIds); // Includes Template
                // The HashSet keeps a category only once when it arrives from more than one
                // source.
                allCategoryIds.UnionWith(directCategoryIds); // Includes User Direct
                allCategoryIds.UnionWith(ancestorCategoryIds); // Includes Ancestors of User Direct

                // 4. Update Item.Categories (Navigation Property)
                var allCategories = await _context.ItemCategories
                    .Where(c => allCategoryIds.Contains(c.Id))
                    .ToListAsync();

                // The collection is fully replaced rather than diffed, so categories dropped from
                // the selection lose their link. IDs with no matching ItemCategories row still
                // stay in the JSON but get no link.
                item.Categories.Clear();
                foreach (var cat in allCategories)
                {
                    item.Categories.Add(cat);
                }

                item.UpdatedAt = DateTime.UtcNow;
                // The JSON column, the category links and UpdatedAt are saved in one call.
                await _context.SaveChangesAsync();

                _logger.LogInformation("Updated direct categories for item {ItemId}: {CategoryIds}",
                    item.Id, string.Join(", ", directCategoryIds));

                return Json(new { success = true, message = "Categories updated successfully" });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating direct categories for item {ItemId}", request.ItemId);
                return Json(new { success = false, error = ex.Message });
            }
        }

        // Action history endpoints
        [HttpGet]
        [Authorize(Policy = "ViewInventory")]
        public async Task<IActionResult> GetItemHistory(int itemId)
        {
            // Returns up to 50 history entries for an accessible item; the limit is the second
            // argument to the history service.
            try
            {
                // Security: Verify user can access the item
                var canAccessItem = await CanUserAccessItem(itemId);
                if (!canAccessItem)
                {
                    return Json(new { success = false, error = "Item not found" });
                }

                var history = await _actionHistoryService.GetItemHistoryAsync(itemId, 50);
                return Json(new { success = true, history });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting item history for {ItemId}", itemId);
                return Json(new { success = false, error = ex.Message });
            }
        }

        [HttpPost]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> UndoAction([FromBody] UndoActionRequest request)
        {
            // Undoes one recorded action. The action row is loaded first only to learn its ItemId,
            // because access is checked per item, not per action.
            try
            {
                // Security: Verify user can access the action's item
                var action = await _context.ActionHistory.FirstOrDefaultAsync(a => a.Id == request.ActionId);
                // A missing action and an inaccessible item both produce "Action not found".
                if (action == null || !await CanUserAccessItem(action.ItemId))
                {
                    return Json(new { success = false, error = "Action not found" });
                }

                var success = await _actionHistoryService.UndoActionAsync(request.ActionId);
                // The reply's success is the boolean from the history service, so a refused undo
                // returns success false with no error text.
                return Json(new { success });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error undoing action {ActionId}", request.ActionId);
                return Json(new { success = false, error = ex.Message });
            }
        }

        [HttpGet]
        [Authorize(Policy = "ViewInventory")]
        public async Task<IActionResult> GetUndoRedoState(int itemId)
        {
            // Reports whether undo and redo are currently possible for an item. Each flag is true
            // when the matching service call returns a non-null action, and both actions are
            // returned as well so the client can describe them.
            try
            {
                // Security: Verify user can access the item
                var canAccessItem = await CanUserAccessItem(itemId);
                if (!canAccessItem)
                {
                    return Json(new { success = false, error = "Item not found" });
                }

                var canUndo = await _actionHistoryService.GetLastUndoableActionAsync(itemId);
                var canRedo = await _actionHistoryService.GetLastRedoableActionAsync(itemId);

                return Json(new
                {
                    success = true,
                    canUndo = canUndo != null,
                    canRedo = canRedo != null,
                    lastUndoableAction = canUndo,
                    lastRedoableAction = canRedo
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting undo/redo state for item {ItemId}", itemId);
                return Json(new { success = false, error = ex.Message });
            }
        }

        [HttpPost]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> RedoAction([FromBody] RedoActionRequest request)
        {
            // Mirrors UndoAction: the action's item is checked for access, then the history
            // service decides whether the redo succeeds.
            try
            {
                // Security: Verify user can access the action's item
                var action = await _context.ActionHistory.FirstOrDefaultAsync(a => a.Id == request.ActionId);
                if (action == null || !await CanUserAccessItem(action.ItemId))
                {
                    return Json(new { success = false, error = "Action not found" });
                }

                var success = await _actionHistoryService.RedoActionAsync(request.ActionId);
                return Json(new { success });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error redoing action {ActionId}", request.ActionId);
                return Json(new { success = false, error = ex.Message });
            }
        }

        // Helper methods for impact analysis
        private async Task HandleCalculationConflictsAsync(int itemId, string resolutionStrategy)
        {
            // Applies a resolution strategy to every calculation the dependency service lists as
            // affected by the item. The strategy is matched case-insensitively: "disable" and
            // "archive" both clear IsEnabled, "delete" removes the row, and any other value leaves
            // calculations unchanged but still saves.
            var affectedCalculations = await _dependencyService.GetAffectedCalculationsAsync(itemId);

            foreach (var impact in affectedCalculations)
            {
                var calculation = await _context.PropertyCalculations.FirstOrDefaultAsync(c => c.Id == impact.CalculationId);
                // Affected entries whose calculation row no longer exists are skipped.
                if (calculation != null)
                {
                    switch (resolutionStrategy.ToLower())
                    {
                        case "disable":
                            calculation.IsEnabled = false;
                            break;
                        case "delete":
                            _context.PropertyCalculations.Remove(calculation);
                            break;
                        case "archive":
                            calculation.IsEnabled = false;
                            break;
                    }
                }
            }

            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Same strategies as HandleCalculationConflictsAsync, applied to the enabled calculations
        /// on the item's already loaded properties. It only changes tracked entities and never
        /// saves, so the caller must call SaveChangesAsync.
        /// </summary>
        private void HandlePropertyConflicts(Item item, string resolutionStrategy)
        {
            // Items whose Properties were not loaded or are null are left as they are.
            if (item.Properties == null) return;

            foreach (var property in item.Properties.Where(p => p.Calculations != null && p.Calculations.Any(c => c.IsEnabled)))
            {
                // The Where runs again here so calculations that are already disabled are not
                // touched. The empty-list fallback covers a null Calculations collection.
                foreach (var calc in property.Calculations?.Where(c => c.IsEnabled) ?? new List<PropertyCalculation>())
                {
                    switch (resolutionStrategy.ToLower())
                    {
                        case "disable":
                            calc.IsEnabled = false;
                            break;
                        case "delete":
                            _context.PropertyCalculations.Remove(calc);
                            break;
                        case "archive":
                            calc.IsEnabled = false;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Shows a non-deleted bundle with its template, location, and each item's properties and
        /// categories loaded for the view.
        /// </summary>
        [Authorize(Policy = "ViewInventory")]
        public async Task<IActionResult> BundleDetails(int id)
        {
            var bundle = await _context.Bundles
                .Include(b => b.BundleTemplate)
                .Include(b => b.Location)
                .Include(b => b.Items)
                .ThenInclude(i => i.Properties)
                .Include(b => b.Items)
                .ThenInclude(i => i.Categories)
                .FirstOrDefaultAsync(b => b.Id == id && !b.IsDeleted);

            if (bundle == null)
            {
                // Unknown and soft-deleted bundles both give 404.
                return NotFound();
            }

            // Check organization access
            var user = await _userManager.GetUserAsync(User);
            // A signed-in user from another organization gets Forbid, not the view.
            if (user != null && bundle.OrganizationId != user.OrganizationId)
            {
                return Forbid();
            }

            return View(bundle);
        }

        [HttpPost]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> BreakBundle(int bundleId)
        {
            // Breaks an active bundle: its items are detached and the bundle row is removed inside
            // one transaction.
            var user = await _userManager.GetUserAsync(User);
            // The organization filter is part of the query, so a bundle in another organization,
            // or a call with no user, produces "Bundle not found."
            var bundle = await _context.Bundles
                .Include(b => b.Items)
                .ThenInclude(i => i.Template)
                .FirstOrDefaultAsync(b => b.Id == bundleId && !b.IsDeleted && user != null && b.OrganizationId == user.OrganizationId);

            if (bundle == null)
            {
                return Json(new { success = false, message = "Bundle not found." });
            }

            // IsActive false makes the call stop without changes, whether or not the bundle still
            // exists.
            if (!bundle.IsActive)
            {
                return Json(new { success = false, message = "This bundle has already been broken." });
            }

            try
            {
                // Use a transaction to ensure all items are released before deleting the bundle
                // This prevents cascade delete from accidentally deleting items
                using (var transaction = await _context.Database.BeginTransactionAsync())
                {
                    // The count is taken before the items are detached, for the reply message.
                    var releasedItemCount = bundle.Items.Count;

                    // Log items before releasing for debugging
                    _logger.LogInformation("Breaking bundle {BundleId} - '{BundleName}' with {ItemCount} items", bundleId, bundle.Name, bundle.Items.Count);
                    
                    // Release all items from the bundle first
                    foreach (var item in bundle.Items)
                    {
                        _logger.LogInformation("Before breaking - Item: {ItemName}, ItemId: {ItemId}, TemplateId: {TemplateId}, Template: {Template}", item.Name, item.Id, item.TemplateId, item.Template?.Name ?? "NULL");
                        // Clearing BundleId before the bundle is removed keeps items from being
                        // deleted along with it; the items then count as loose inventory.
                        item.BundleId = null;
                        _logger.LogInformation("After breaking - Item: {ItemName}, ItemId: {ItemId}, BundleId: {BundleId}, TemplateId: {TemplateId}", item.Name, item.Id, item.BundleId, item.TemplateId);
                    }
                    
                    // Now remove/delete the bundle (items already released, so no cascade delete will affect them)
                    _context.Bundles.Remove(bundle);
                    
                    // The item updates and the bundle removal go out in one save; the commit then
                    // makes both permanent. An exception before the commit leaves the transaction
                    // uncommitted, and it is disposed when the using block exits.
                    await _context.SaveChangesAsync();
                    await transaction.CommitAsync();

                    return Json(new { success = true, message = $"Bundle '{bundle.Name}' has been broken. {releasedItemCount} items have been released to inventory." });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error breaking bundle {BundleId}", bundleId);
                // Unlike most actions in this controller, the exception text is logged but not
                // sent to the client.
                return Json(new { success = false, message = "An error occurred while breaking the bundle." });
            }
        }
    }
}
