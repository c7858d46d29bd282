using Flex.Data;
using Flex.Models;
using Flex.Models.ViewModels;
using Flex.ViewModels.Requests;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace Flex.Controllers
{
    public partial class InventoryController : Controller
    {
        [HttpGet]
        public async Task<IActionResult> SearchItems(string search)
        {
            if (string.IsNullOrWhiteSpace(search) || search.Length < 2)
            {
                return Json(new List<object>());
            }

            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Json(new List<object>());
            }

            var searchLower = search.ToLower();
            var items = await _context.Items
                .Where(i => i.OrganizationId == user.OrganizationId &&
                           !i.IsDeleted &&
                           (i.Name.ToLower().Contains(searchLower) ||
                            (i.Description != null && i.Description.ToLower().Contains(searchLower))))
                .Select(i => new
                {
                    id = i.Id,
                    name = i.Name,
                    sku = "",
                    description = i.Description ?? "",
                    cost = 0m,
                    price = 0m,
                    quantity = 1
                })
                .Take(20) // Limit results
                .ToListAsync();

            return Json(items);
        }

        [HttpPost]
        public async Task<IActionResult> UpdateItemCategory([FromBody] UpdateItemCategoryRequest request)
        {
            try
            {
                var user = await _userManager.GetUserAsync(User);
                if (user == null)
                {
                    return Json(new { success = false, message = "User not found" });
                }

                // Get current item with categories
                var item = await _context.Items
                    .Include(i => i.Categories)
                    .Include(i => i.Properties).ThenInclude(p => p.Calculations)
                    .FirstOrDefaultAsync(i => i.Id == request.ItemId && i.OrganizationId == user.OrganizationId);

                if (item == null)
                {
                    return Json(new { success = false, message = "Item not found" });
                }

                // Get current category ID (only first category)
                var oldCategoryId = item.Categories?.FirstOrDefault()?.Id.ToString() ?? "";

                // Analyze impact if not force updating
                if (!request.ForceUpdate)
                {
                    var impact = await _dependencyService.AnalyzeCategoryChangeImpactAsync(request.ItemId, request.NewCategoryId);

                    // If there are conflicts, return them to client for resolution
                    if (impact.HasConflicts)
                    {
                        return Json(new
                        {
                            success = false,
                            hasConflicts = true,
                            impact = impact
                        });
                    }
                }

                // Handle conflict resolution if specified
                if (request.ForceUpdate && !string.IsNullOrEmpty(request.ConflictResolution))
                {
                    await HandlePropertyConflictsAsync(item, request.ConflictResolution);
                }

                // Update Categories (single category)
                item.Categories?.Clear();
                if (request.NewCategoryId.HasValue)
                {
                    var newCategory = await _context.ItemCategories.FirstOrDefaultAsync(c => c.Id == request.NewCategoryId.Value);
                    if (newCategory != null)
                    {
                        item.Categories?.Add(newCategory);
                    }
                }

                // Record change in action history
                await _actionHistoryService.RecordActionAsync(
                    request.ItemId,
                    Models.ActionType.CategoryChanged,
                    $"Changed category from {oldCategoryId} to {request.NewCategoryId}",
                    previousValue: oldCategoryId,
                    newValue: request.NewCategoryId?.ToString() ?? ""
                );

                await _context.SaveChangesAsync();
                return Json(new { success = true });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating item category with impact analysis");
                return Json(new { success = false, message = ex.Message });
            }
        }

        [HttpPost]
        public async Task<IActionResult> UpdateItemParent([FromBody] UpdateItemParentRequest request)
        {
            try
            {
                var user = await _userManager.GetUserAsync(User);
                if (user == null)
                {
                    return Json(new { success = false, message = "User not found" });
                }

                var item = await _context.Items
                    .Include(i => i.Parent)
                    .Include(i => i.Children)
                    .FirstOrDefaultAsync(i => i.Id == request.ItemId && i.OrganizationId == user.OrganizationId);

                if (item == null)
                {
                    return Json(new { success = false, message = "Item not found" });
                }

                // Validate that the new parent doesn't create a circular reference
                if (request.NewParentId.HasValue && request.NewParentId.Value == request.ItemId)
                {
                    return Json(new { success = false, message = "Item cannot be its own parent" });
                }

                if (request.NewParentId.HasValue &&
                    !await _context.Items.AnyAsync(i => i.Id == request.NewParentId.Value && i.OrganizationId == user.OrganizationId))
                {
                    return Json(new { success = false, message = "Parent item not found" });
                }

                // Check for circular reference (if new parent is a descendant of this item)
                if (request.NewParentId.HasValue && await IsDescendantAsync(request.NewParentId.Value, request.ItemId))
                {
                    return Json(new { success = false, message = "Cannot create circular parent-child relationship" });
                }

                var oldParentId = item.ParentId;

                // Analyze impact if not force updating
                if (!request.ForceUpdate)
                {
                    var impact = await _dependencyService.AnalyzeParentChangeImpactAsync(request.ItemId, request.NewParentId);

                    // If there are consequence updates available, return impact analysis for user confirmation
                    if (impact.HasConflicts || impact.TotalImpactedItems > 0)
                    {
                        return Json(new
                        {
                            success = false,
                            requiresUserConfirmation = true,
                            impact = impact
                        });
                    }
                }

                // Update parent
                item.ParentId = request.NewParentId;

                // Record change in action history
                await _actionHistoryService.RecordActionAsync(
                    request.ItemId,
                    Models.ActionType.ParentChanged,
                    $"Changed parent from {oldParentId} to {request.NewParentId}",
                    previousValue: oldParentId?.ToString() ?? "",
                    newValue: request.NewParentId?.ToString() ?? ""
                );

                await _context.SaveChangesAsync();

                // If user confirmed consequence updates, apply them
                if (request.ApplyConsequenceUpdates && request.ConsequenceUpdates != null && request.ConsequenceUpdates.Any())
                {
                    await ApplyConsequenceUpdatesAsync(request.ConsequenceUpdates);
                }

                return Json(new { success = true });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating item parent");
                return Json(new { success = false, message = ex.Message });
            }
        }
    }
}
