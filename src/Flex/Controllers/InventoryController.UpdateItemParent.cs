using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using Flex.ViewModels.Requests;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Flex.Controllers
{
    [Authorize(Policy = "ViewInventory")]
    public partial class InventoryController : Controller
    {
        /// <summary>
        /// Updates the parent of an item with impact analysis
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> UpdateItemParentWithImpact([FromBody] UpdateItemParentRequest request)
        {
            try
            {
                var user = await _userManager.GetUserAsync(User);
                if (user == null)
                    return Json(new { success = false, error = "User not found" });

                // Verify item exists and user has access
                var item = await _context.Items.FirstOrDefaultAsync(i =>
                    i.Id == request.ItemId && i.OrganizationId == user.OrganizationId);

                if (item == null)
                    return Json(new { success = false, error = "Item not found" });

                // Verify new parent exists and user has access (if not moving to root)
                if (request.NewParentId.HasValue)
                {
                    // A null NewParentId moves the item to the root, so no parent access check is
                    // needed.
                    if (!await CanUserAccessItem(request.NewParentId.Value))
                        return Json(new { success = false, error = "Parent item not found" });

                    // Walk up from the new parent; reaching this item means the move would make it
                    // its own ancestor. The walk stops at an id seen before, so a loop higher up
                    // cannot keep it going.
                    var ancestorId = request.NewParentId;
                    var visitedIds = new HashSet<int>();
                    while (ancestorId.HasValue && visitedIds.Add(ancestorId.Value))
                    {
                        var currentId = ancestorId.Value;
                        if (currentId == item.Id)
                            return Json(new { success = false, error = "An item cannot be moved under itself or one of its descendants" });
                        ancestorId = await _context.Items
                            .Where(i => i.Id == currentId)
                            .Select(i => i.ParentItemId)
                            .FirstOrDefaultAsync();
                    }
                }

                // Captured before ParentItemId is overwritten so the history entry can show the
                // previous value; a root item is recorded as an empty string.
                var oldParentId = item.ParentItemId?.ToString() ?? "";

                // If not forcing, check for impact analysis
                if (!request.ForceUpdate)
                {
                    // Runs only when ForceUpdate is false, so a forced move skips the conflict
                    // check entirely and goes straight to logging and saving.
                    var impact = await _dependencyService.AnalyzeParentChangeImpactAsync(request.ItemId, request.NewParentId);

                    if (impact.HasConflicts)
                    {
                        // Returns without saving: the caller gets the impact details and must
                        // resend with ForceUpdate set to go ahead.
                        return Json(new
                        {
                            success = false,
                            hasConflicts = true,
                            impact = impact
                        });
                    }
                }

                // Record the parent change
                await _actionHistoryService.RecordActionAsync(
                    request.ItemId,
                    ActionType.ParentItemChange,
                    $"Changed parent from {oldParentId} to {request.NewParentId}",
                    oldParentId,
                    request.NewParentId?.ToString() ?? "");

                // Update the item
                item.ParentItemId = request.NewParentId;
                // The move is saved before conflicts are resolved and dependencies are rebuilt, so
                // a failure in those later steps leaves the new parent in place.
                await _context.SaveChangesAsync();

                // Handle any calculation conflicts with user resolution
                if (request.ForceUpdate && !string.IsNullOrEmpty(request.ConflictResolution))
                {
                    // Conflict resolution runs only on a forced move that supplies a resolution
                    // choice.
                    await HandleCalculationConflictsAsync(request.ItemId, request.ConflictResolution);
                }

                // Rebuild dependencies
                await _dependencyService.RebuildAllDependenciesAsync(user.OrganizationId);

                return Json(new { success = true });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating item parent with impact analysis");
                // Every failure reaches the client as a JSON body with success false, never as an
                // error status code.
                return Json(new { success = false, error = ex.Message });
            }
        }
    }
}
