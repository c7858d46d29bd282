/*
 * Copies, relocates and soft-deletes inventory items for the signed-in user's organization, and
 * also holds a helper that soft-deletes an item's whole child tree. Each action first resolves the
 * current user through the user manager and filters its item and location lookups by that user's
 * organization ID. Copy work goes to the bulk action service. Moves and deletes change tracked
 * entities directly, save through the shared context and record entries through the change log
 * service. Both move endpoints share ResolveQuickMoveDestinationAsync, which supplies a fallback
 * location when none is requested and rejects locations that belong to another organization or are
 * job sites.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using Flex.ViewModels.Items;
using Flex.Services;

namespace Flex.Controllers
{
    public partial class InventoryController : Controller
    {
        /// <summary>
        /// Walks the tree depth-first, so a parent is flagged only after all of its descendants.
        /// For example, with A → B → C, a call on A loads B and recurses into B, which loads C and
        /// recurses into C. C has no children, so nothing is saved at that level. B's call then
        /// flags C and saves, and A's call then flags B and saves. Children are matched only on
        /// ParentItemId and IsDeleted.
        /// </summary>
        private async Task DeleteChildItemsRecursively(int parentId, string userId)
        {
            _logger.LogInformation($"DeleteChildItemsRecursively called for parent ID: {parentId}");

            // Get all direct children of this parent that aren't already deleted
            var directChildren = await _context.Items
                .Where(i => i.ParentItemId == parentId && !i.IsDeleted)
                .ToListAsync();

            // Each child's subtree is processed before the child itself is flagged, so descendants
            // are marked first. Every marked child gets two change log entries: a ParentChanged
            // entry and a StatusChanged entry.
            _logger.LogInformation($"Found {directChildren.Count} direct children to delete");

            // For each child, first recursively process its children
            foreach (var child in directChildren)
            {
                // First, recursively process and delete this child's children
                await DeleteChildItemsRecursively(child.Id, userId);

                // Then mark this child as deleted
                child.IsDeleted = true;

                // Log the deletion cascading
                await _changeLogService.LogItemChangeAsync(
                    child,
                    ChangeType.ParentChanged,
                    userId,
                    $"Parent:{child.ParentItemId}|DeletedWithParent:{parentId}",
                    $"Deletion through parent ID: {parentId}",
                    null,
                    null,
                    child.ParentItemId);

                // Also log the status change for consistency
                await _changeLogService.LogItemChangeAsync(
                    child,
                    ChangeType.StatusChanged,
                    userId,
                    "Status: Active",
                    $"Status: Deleted (parent ID: {parentId})");

                _logger.LogInformation($"Marked child item {child.Id} ({child.Name}) as deleted");
            }

            // Save all changes for this batch of direct children
            if (directChildren.Any())
            {
                // A level with no direct children skips the save entirely. This covers the leaves,
                // so there is one save per level that actually changed.
                await _context.SaveChangesAsync();
                _logger.LogInformation($"Saved deletion status for {directChildren.Count} items");
            }
        }

        /// <summary>
        /// Builds the copy form from an existing item. The original must be non-deleted and belong
        /// to the caller's organization. Otherwise the result is NotFound, or Challenge when no
        /// user is signed in.
        /// </summary>
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> Copy(int id)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Challenge();
            }

            // Get the item to copy with all related data
            var originalItem = await _context.Items
                .Include(i => i.Properties)
                    .ThenInclude(p => p.Calculations)
                .Include(i => i.ParentItem)
                .Include(i => i.Components)
                .Include(i => i.Location)
                .Include(i => i.Barcodes)
                .FirstOrDefaultAsync(i => i.Id == id && !i.IsDeleted && i.OrganizationId == user.OrganizationId);

            // A null here covers unknown IDs, soft-deleted items and items from another
            // organization, and all of them give the same 404.
            if (originalItem == null)
            {
                return NotFound();
            }

            // Get locations - exclude job sites
            ViewBag.Locations = new SelectList(
                _context.Locations
                    .Include(l => l.LocationType)
                    .Where(l => user != null &&
                               l.OrganizationId == user.OrganizationId &&
                               (l.LocationType == null || !l.LocationType.IsJobSite)),
                "Id",
                "Name",
                originalItem.LocationId);

            // Set the template ID
            ViewBag.TemplateId = originalItem.TemplateId;

            // Create the view model
            var model = new CopyItemViewModel
            {
                OriginalItemId = originalItem.Id,
                OriginalItemName = originalItem.Name,
                Name = originalItem.Name,
                Description = originalItem.Description,
                LocationId = originalItem.LocationId,
                HasParent = originalItem.ParentItemId.HasValue,
                HasChildren = originalItem.Components != null && originalItem.Components.Any(),
                OriginalParentId = originalItem.ParentItemId,
            };

            // The form is pre-filled with the original's name, description and location. HasParent
            // comes from ParentItemId, and HasChildren is true only when the loaded Components
            // collection has at least one entry.
            return View(model);
        }

        /// <summary>
        /// Handles the posted copy form. This action answers NotFound, not Challenge, when the user
        /// can't be resolved.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> Copy(CopyItemViewModel viewModel)
        {
            // Get current user with organization ID
            var currentUser = await _userManager.GetUserAsync(User);
            if (currentUser == null)
            {
                return NotFound();
            }

            // Important - validate LocationId belongs to current user's organization
            if (viewModel.LocationId != null && !await _context.Locations.AnyAsync(l => l.Id == viewModel.LocationId && l.OrganizationId == currentUser.OrganizationId))
            {
                // Adding this error makes ModelState invalid, so the service is not called and the
                // form is shown again with the message.
                ModelState.AddModelError("LocationId", "The selected location was not found.");
            }

            if (ModelState.IsValid)
            {
                // The actual copy, including optional child components, their properties and the
                // parent link, runs in the bulk action service. The request abort token is passed
                // through so the work can be cancelled.
                var copyResult = await _itemBulkActionService.CopyAsync(
                    new CopyItemRequest
                    {
                        OriginalItemId = viewModel.OriginalItemId,
                        Name = viewModel.Name,
                        Description = viewModel.Description,
                        LocationId = viewModel.LocationId,
                        CopyChildComponents = viewModel.CopyChildComponents,
                        IncludeChildProperties = viewModel.IncludeChildProperties,
                        CopyParentRelationship = viewModel.CopyParentRelationship
                    },
                    currentUser,
                    HttpContext.RequestAborted);

                // The service's NotFound status becomes a 404 instead of redisplaying the form.
                if (copyResult.Status == ItemBulkActionStatus.NotFound)
                {
                    return NotFound();
                }

                // On success the user is redirected to the ItemStock page of the template the
                // service reports, not to the new item.
                if (copyResult.Status == ItemBulkActionStatus.Ok)
                {
                    TempData["SuccessMessage"] = $"Successfully created copy: {copyResult.ItemName}";
                    return RedirectToAction("ItemStock", new { id = copyResult.TemplateId });
                }

                // Any status other than NotFound or Ok lands here and is shown as a form-level
                // error with the service's message.
                ModelState.AddModelError("", $"Error copying item: {copyResult.ErrorMessage}");
            }

            // If we get here, something went wrong, so redisplay the form
            var user = await _userManager.GetUserAsync(User);
            ViewBag.Locations = new SelectList(
                _context.Locations
                    .Include(l => l.LocationType)
                    .Where(l => user != null &&
                               l.OrganizationId == user.OrganizationId &&
                               (l.LocationType == null || !l.LocationType.IsJobSite)),
                "Id",
                "Name",
                viewModel.LocationId);

            return View(viewModel);
        }


        // AJAX endpoint for copying an item from the inventory list (modal)
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> CopyAjax([FromBody] CopyItemAjaxRequest request)
        {
            // AJAX callers get a JSON failure instead of a challenge or redirect when no user is
            // resolved.
            var currentUser = await _userManager.GetUserAsync(User);
            if (currentUser == null)
            {
                return Json(new { success = false, message = "Unauthorized" });
            }

            var result = await _itemBulkActionService.CopyAjaxAsync(request, currentUser, HttpContext.RequestAborted);

            if (!result.Success)
            {
                return Json(new { success = false, message = result.Message });
            }

            // Each copied item is projected to a camelCase object with a flattened categories
            // array. Only these fields reach the client.
            return Json(new
            {
                success = true,
                message = result.Message,
                copiedItems = result.CopiedItems.Select(ci => new
                {
                    itemId = ci.ItemId,
                    name = ci.Name,
                    locationId = ci.LocationId,
                    locationName = ci.LocationName,
                    categories = ci.Categories.Select(c => new { id = c.Id, name = c.Name, isTemplateBuilderCategory = c.IsTemplateBuilderCategory }),
                    price = ci.Price
                })
            });
        }

        // AJAX endpoint for quickly moving an item to a new location
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> QuickMoveAjax([FromBody] QuickMoveRequest request)
        {
            // Moves one item. All outcomes, including errors, come back as JSON with a success
            // flag.
            var currentUser = await _userManager.GetUserAsync(User);
            if (currentUser == null)
            {
                return Json(new { success = false, message = "Unauthorized" });
            }

            try
            {
                // Location is included so the old location's name can appear in the response
                // message.
                var item = await _context.Items
                    .Include(i => i.Location)
                    .FirstOrDefaultAsync(i => i.Id == request.ItemId && !i.IsDeleted && i.OrganizationId == currentUser.OrganizationId);

                if (item == null)
                {
                    return Json(new { success = false, message = "Item not found." });
                }

                // The destination is resolved only after the item is confirmed to exist in the
                // caller's organization.
                var (targetLocationId, newLocationName, destinationError) =
                    await ResolveQuickMoveDestinationAsync(request.LocationId, currentUser.OrganizationId);

                if (destinationError != null)
                {
                    return Json(new { success = false, message = destinationError });
                }

                var oldLocationId = item.LocationId;
                // An item with no location loaded is reported as "No Location" in the message.
                var oldLocationName = item.Location?.Name ?? "No Location";

                // Check if item is already at the target location
                if (oldLocationId == targetLocationId)
                {
                    // Nothing is saved or logged in this case. The alreadyThere flag lets the
                    // client tell this apart from a real failure. This also applies when no
                    // location was requested and the item already sits in the fallback location.
                    return Json(new { success = false, alreadyThere = true, message = $"'{item.Name}' is already in '{oldLocationName}'. Nothing moved." });
                }

                // Update item's location
                item.LocationId = targetLocationId;
                // UpdatedAt is set in UTC.
                item.UpdatedAt = DateTime.UtcNow;

                // The move is saved before the change log call, so the log entry is written only
                // after the new location is stored.
                await _context.SaveChangesAsync();

                // Log the change
                await _changeLogService.LogItemChangeAsync(
                    item,
                    ChangeType.LocationChanged,
                    currentUser.Id,
                    null,
                    null,
                    oldLocationId,
                    targetLocationId);

                // Both old and new location IDs are returned, so the client has what it needs to
                // reverse the move.
                return Json(new
                {
                    success = true,
                    message = $"Moved '{item.Name}' from '{oldLocationName}' to '{newLocationName}'.",
                    itemId = item.Id,
                    oldLocationId = oldLocationId,
                    newLocationId = targetLocationId,
                    newLocationName = newLocationName
                });
            }
            catch (Exception ex)
            {
                // The exception is logged with the item ID, and its message is passed back to the
                // client in the JSON body.
                _logger.LogError(ex, "Error moving item {ItemId}", request.ItemId);
                return Json(new { success = false, message = "Error moving item: " + ex.Message });
            }
        }

        // AJAX endpoint for bulk quick-move of multiple items to a single new location
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> BulkQuickMoveAjax([FromBody] BulkQuickMoveRequest request)
        {
            // Moves many items to one destination. There is a single save for all moved items, and
            // the per-item outcome is reported back.
            var currentUser = await _userManager.GetUserAsync(User);
            if (currentUser == null)
            {
                return Json(new { success = false, message = "Unauthorized" });
            }

            // A null or empty ID list is rejected before any database work.
            if (request.ItemIds == null || !request.ItemIds.Any())
            {
                return Json(new { success = false, message = "No items selected." });
            }

            try
            {
                // The destination is resolved once and applies to every selected item.
                var (targetLocationId, newLocationName, destinationError) =
                    await ResolveQuickMoveDestinationAsync(request.LocationId, currentUser.OrganizationId);

                if (destinationError != null)
                {
                    return Json(new { success = false, message = destinationError });
                }

                // Contains becomes an ID-list filter in the query. IDs that are unknown, deleted
                // or from another organization simply drop out, with no per-ID error.
                var items = await _context.Items
                    .Include(i => i.Location)
                    .Where(i => request.ItemIds.Contains(i.Id) && !i.IsDeleted && i.OrganizationId == currentUser.OrganizationId)
                    .ToListAsync();

                // This is reached only when none of the requested IDs matched a live item in the
                // organization.
                if (!items.Any())
                {
                    return Json(new { success = false, message = "No valid items found." });
                }

                // Track which items were actually moved (for undo) and which were already at target
                var movedItems = new List<object>();
                var alreadyThereCount = 0;

                // Items already at the target are counted and skipped, so they get neither a log
                // entry nor a place in movedItems.
                foreach (var item in items)
                {
                    var oldLocationId = item.LocationId;
                    if (oldLocationId == targetLocationId)
                    {
                        alreadyThereCount++;
                        continue;
                    }
                    item.LocationId = targetLocationId;
                    item.UpdatedAt = DateTime.UtcNow;

                    // Unlike the single move, the change log call here runs before
                    // SaveChangesAsync, once for each moved item.
                    await _changeLogService.LogItemChangeAsync(
                        item,
                        ChangeType.LocationChanged,
                        currentUser.Id,
                        null,
                        null,
                        oldLocationId,
                        targetLocationId);

                    // Only real moves are recorded here, with their previous location, so the
                    // client can undo exactly those.
                    movedItems.Add(new
                    {
                        itemId = item.Id,
                        oldLocationId = oldLocationId,
                        newLocationId = targetLocationId
                    });
                }

                // When every item was already at the target, nothing is saved. For example, with 3
                // items the message reads "All 3 items are already in 'X'", while a single item
                // uses the singular wording.
                if (movedItems.Count == 0)
                {
                    return Json(new
                    {
                        success = false,
                        alreadyAtTargetCount = alreadyThereCount,
                        message = alreadyThereCount == 1
                            ? $"That item is already in '{newLocationName}'. Nothing moved."
                            : $"All {alreadyThereCount} items are already in '{newLocationName}'. Nothing moved."
                    });
                }

                // One save persists the location changes for all moved items together.
                await _context.SaveChangesAsync();

                // For example, 2 moved and 1 already there gives "2 items moved to 'X', 1 already
                // there." A single move drops the plural "s".
                var summary = $"{movedItems.Count} item{(movedItems.Count != 1 ? "s" : "")} moved to '{newLocationName}'";
                if (alreadyThereCount > 0)
                {
                    summary += $", {alreadyThereCount} already there";
                }
                summary += ".";

                return Json(new
                {
                    success = true,
                    message = summary,
                    movedItems = movedItems,
                    alreadyAtTargetCount = alreadyThereCount,
                    newLocationId = targetLocationId,
                    newLocationName = newLocationName
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error bulk moving items");
                return Json(new { success = false, message = "Error moving items: " + ex.Message });
            }
        }

        /// <summary>
        /// Resolves the target location for a quick/bulk move. When no location is
        /// specified, falls back to the org's "No Location" fallback. When one IS
        /// specified, validates it belongs to the caller's org and isn't a job site.
        /// Returns the resolved location id, its display name, and any validation error.
        /// </summary>
        private async Task<(int targetLocationId, string newLocationName, string? error)> ResolveQuickMoveDestinationAsync(int? requestedLocationId, int organizationId)
        {
            // The fallback comes from the default location service, which gets or creates it for
            // the organization. The job-site check below does not run for it.
            if (!requestedLocationId.HasValue)
            {
                var fallback = await _defaultLocationService.GetOrCreateNoLocationAsync(organizationId);
                return (fallback.Id, fallback.Name, null);
            }

            var targetLocation = await _context.Locations
                .Include(l => l.LocationType)
                .FirstOrDefaultAsync(l => l.Id == requestedLocationId.Value && l.OrganizationId == organizationId);

            if (targetLocation == null)
            {
                // Failure tuples carry 0 and an empty name. Both callers check the error before
                // using the other values.
                return (0, string.Empty, "Destination location not found.");
            }

            // A location with no LocationType counts as allowed, because only an explicit true
            // blocks the move.
            if (targetLocation.LocationType?.IsJobSite == true)
            {
                return (0, string.Empty, "Cannot move items to job site locations using quick move.");
            }

            return (targetLocation.Id, targetLocation.Name, null);
        }

        // AJAX endpoint for deleting an item from the inventory list
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> DeleteAjax([FromBody] DeleteItemRequest request)
        {
            // Soft-deletes a single item and reports the outcome as JSON.
            var currentUser = await _userManager.GetUserAsync(User);
            if (currentUser == null)
            {
                return Json(new { success = false, message = "Unauthorized" });
            }

            try
            {
                // The same organization and non-deleted filter applies, so deleting an already
                // deleted item returns "Item not found."
                var item = await _context.Items
                    .FirstOrDefaultAsync(i => i.Id == request.ItemId && !i.IsDeleted && i.OrganizationId == currentUser.OrganizationId);

                if (item == null)
                {
                    return Json(new { success = false, message = "Item not found." });
                }

                // Only this row is flagged. This action doesn't call DeleteChildItemsRecursively,
                // so any child items keep their current state.
                item.IsDeleted = true;
                item.UpdatedAt = DateTime.UtcNow;

                await _context.SaveChangesAsync();

                // The Deleted entry is logged only after the save succeeds.
                await _changeLogService.LogItemChangeAsync(
                    item,
                    ChangeType.Deleted,
                    currentUser.Id);

                // The name is read from the entity already in memory, so it is still available
                // after the soft delete.
                return Json(new
                {
                    success = true,
                    message = $"'{item.Name}' has been deleted.",
                    itemId = item.Id
                });
            }
            catch (Exception ex)
            {
                // Failures are logged with the item ID, and the exception message is returned to
                // the caller.
                _logger.LogError(ex, "Error deleting item {ItemId}", request.ItemId);
                return Json(new { success = false, message = "Error deleting item: " + ex.Message });
            }
        }
    }
}
