/*
 * Serves two inventory endpoints scoped to the signed-in user's organization: a capped item search
 * and a category change for one item. Unless the request is forced, the category change asks the
 * dependency service for its impact and returns any conflicts to the client. Otherwise it may
 * apply a conflict resolution, replaces the item's categories, records history and saves. Every
 * outcome, errors included, comes back as JSON rather than an HTTP error status.
 */
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Requests;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace Flex.Controllers
{
    public partial class InventoryController : Controller
    {
        /// <summary>
        /// Returns at most 20 non-deleted items of the caller's organization whose name or
        /// description contains the search text, compared case-insensitively by lowering both
        /// sides.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> SearchItems(string search)
        {
            // "a" returns an empty array, while "Ab" is searched as "ab" and can match "Tablet".
            if (string.IsNullOrWhiteSpace(search) || search.Length < 2)
            {
                return Json(new List<object>());
            }

            var user = await _userManager.GetUserAsync(User);
            // An unresolved user also gets an empty array rather than an error.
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

        /// <summary>
        /// Takes a JSON body. When conflicts are reported, the client can resend with ForceUpdate
        /// set and, optionally, a ConflictResolution.
        /// </summary>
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

                // Both id and organization must match, so an item of another organization is
                // reported as not found.
                if (item == null)
                {
                    return Json(new { success = false, message = "Item not found" });
                }

                // Get current category ID (only first category)
                var oldCategoryId = item.Categories?.FirstOrDefault()?.Id.ToString() ?? "";

                // Analyze impact if not force updating
                if (!request.ForceUpdate)
                {
                    // The analysis receives the requested ids rather than the loaded item. With no
                    // conflicts, the flow falls through to the update.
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
                    // Only forced requests with a non-empty resolution string reach this step.
                    HandlePropertyConflicts(item, request.ConflictResolution);
                }

                // Update Categories (single category)
                item.Categories?.Clear();
                // The categories are cleared first, so a null NewCategoryId leaves the item
                // uncategorised, as does an id that matches no category.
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
                    Models.ActionType.CategoryChange,
                    $"Changed category from {oldCategoryId} to {request.NewCategoryId}",
                    previousValue: oldCategoryId,
                    newValue: request.NewCategoryId?.ToString() ?? ""
                );

                // A single save persists the category replacement together with any other changes
                // made to the tracked item.
                await _context.SaveChangesAsync();
                return Json(new { success = true });
            }
            catch (Exception ex)
            {
                // Any failure, including one in analysis or saving, is logged, and its message is
                // returned as a failed result.
                _logger.LogError(ex, "Error updating item category with impact analysis");
                return Json(new { success = false, message = ex.Message });
            }
        }
    }
}
