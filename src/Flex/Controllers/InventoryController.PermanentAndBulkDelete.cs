/*
 * Permanently removes inventory items and their component trees, soft-deletes selected items in
 * bulk, and prepares the delete confirmation page, scoped to the caller's organization unless the
 * caller is SystemAdmin in PermanentDelete. PermanentDelete works inside one database transaction,
 * saving after each stage. It detaches the item from its template, parent, categories, location,
 * job items and bundle, deletes its property calculations, properties, change logs and transfer
 * rows, and only then removes the item itself. When components exist and deleteChildren is set,
 * PermanentlyDeleteChildrenRecursively walks the component tree depth first so that rows beneath a
 * child are removed before the child. BulkDelete only sets IsDeleted, and the GET Delete action
 * feeds the confirmation view with a descendant count.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Authorization;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using System.Linq;
using Microsoft.AspNetCore.Mvc.Rendering;
using Flex.Services;
using System.Security.Claims;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Collections.Generic;
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Flex.Helpers;

namespace Flex.Controllers
{
    public partial class InventoryController : Controller
    {
        /// <summary>
        /// Returns NotFound when the user or item can't be found or the item lies outside the
        /// caller's organization. Every other outcome, whether success, refusal or exception,
        /// redirects to DeletedItems with a TempData message. IgnoreQueryFilters on the item query
        /// reaches rows that any global query filter would otherwise hide.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> PermanentDelete(int id, bool deleteChildren = false)
        {
            var currentUser = await _userManager.GetUserAsync(User);
            if (currentUser == null)
            {
                return NotFound();
            }

            // The SystemAdmin role lifts the organization restriction in both the query and the
            // check below, so an admin can purge an item belonging to any organization.
            var isSystemAdmin = User.IsInRole("SystemAdmin");
            
            // Load the item with all related entities we need to clean up
            var item = await _context.Items
                .IgnoreQueryFilters()
                .Include(i => i.Properties)
                .Include(i => i.Components)
                .Include(i => i.Categories)
                .FirstOrDefaultAsync(i => i.Id == id && (isSystemAdmin || i.OrganizationId == currentUser.OrganizationId));

            // Load change logs for this item
            var changeLogs = await _context.ItemChangeLogs.IgnoreQueryFilters() // a soft-deleted item's logs are hidden by the filters
                .Where(c => c.ItemId == id)
                .ToListAsync();

            if (item == null)
            {
                return NotFound();
            }

            // An item from another organization answers NotFound, the same as an unknown id, so a
            // non-admin caller can't tell the two cases apart.
            if (item.OrganizationId != currentUser.OrganizationId && !isSystemAdmin)
            {
                return NotFound();
            }

            // Nothing in this method rolls back explicitly; the using declaration disposes the
            // transaction when the method exits, and EF Core rolls back an uncommitted transaction
            // on dispose, so an exception or the early return below discards every stage already
            // saved.
            try
            {
                // Start a transaction for atomicity and proper cleanup order
                using var transaction = await _context.Database.BeginTransactionAsync();

                // If the item has components, handle them according to the deleteChildren flag
                if (item.Components != null && item.Components.Any())
                {
                    // The refusal happens before any save, so the open transaction has nothing to
                    // undo when it is disposed.
                    if (!deleteChildren)
                    {
                        TempData["ErrorMessage"] = "Cannot permanently delete this item because it has child components. Please delete the child components first or use the 'Delete with children' option.";
                        return RedirectToAction(nameof(DeletedItems));
                    }
                    
                    // Delete child components first (in a transaction to ensure all or nothing)
                    _logger.LogInformation($"Deleting {item.Components.Count} child components of item {id}");
                    // ToList takes a snapshot of the components before the recursion starts
                    // nulling each child's ParentItemId and saving. currentUser can't be null
                    // here, having been checked above.
                    await PermanentlyDeleteChildrenRecursively(item.Components.ToList(), currentUser?.Id ?? string.Empty);
                }
                
                // Clear any template reference first
                if (item.TemplateId.HasValue)
                {
                    _logger.LogInformation($"Clearing TemplateId reference for item {id} before permanent deletion");
                    item.TemplateId = null;
                }

                // Clear any parent reference
                if (item.ParentItemId.HasValue)
                {
                    _logger.LogInformation($"Clearing ParentItemId reference for item {id} before permanent deletion");
                    item.ParentItemId = null;
                }
                
                // Clear any category associations
                if (item.Categories != null && item.Categories.Any())
                {
                    _logger.LogInformation($"Clearing {item.Categories.Count} category associations for item {id} before permanent deletion");
                    item.Categories.Clear();
                }

                // Clear any location association
                if (item.LocationId.HasValue)
                {
                    _logger.LogInformation($"Clearing LocationId reference for item {id} before permanent deletion");
                    item.LocationId = null;
                }
                
                // Save changes to clear relationships first
                await _context.SaveChangesAsync();

                // Clear job references
                var jobItemReferences = await _context.JobItems
                    .Where(ji => ji.ActualItemId == id)
                    .ToListAsync();
                
                if (jobItemReferences.Any())
                {
                    foreach (var jobItem in jobItemReferences)
                    {
                        jobItem.ActualItemId = null;
                    }
                    
                    // Job items keep their rows; only their link to this item is nulled, so they
                    // outlive the deletion.
                    await _context.SaveChangesAsync();
                    _logger.LogInformation($"Cleared {jobItemReferences.Count} JobItem references to item {id}");
                }

                // Check for any bundle template references
                if (item.BundleId.HasValue)
                {
                    _logger.LogInformation($"Clearing BundleId reference for item {id} before permanent deletion");
                    item.BundleId = null;
                    await _context.SaveChangesAsync();
                }

                // Handle properties
                if (item.Properties != null && item.Properties.Any())
                {
                    foreach (var property in item.Properties.ToList())
                    {
                        // This runs one query per property: an item with three properties issues
                        // three lookups, then a single save removes all calculations and
                        // properties together.
                        var calculations = await _context.PropertyCalculations
                            .Where(c => c.ItemPropertyId == property.Id)
                            .ToListAsync();
                        
                        if (calculations.Any())
                        {
                            _context.PropertyCalculations.RemoveRange(calculations);
                        }
                        
                        _context.ItemProperties.Remove(property);
                    }
                    
                    await _context.SaveChangesAsync();
                }

                // Delete change logs directly from database
                if (changeLogs.Any())
                {
                    _logger.LogInformation($"Deleting {changeLogs.Count} change logs for item {id}");
                    // These are the logs loaded before the null check, fetched with
                    // IgnoreQueryFilters so logs of an already soft-deleted item are included.
                    _context.ItemChangeLogs.RemoveRange(changeLogs);
                    await _context.SaveChangesAsync();
                }

                // Delete location transfer items
                var transferItems = await _context.LocationTransferItems
                    .Where(t => t.ItemId == id)
                    .ToListAsync();
                    
                if (transferItems.Any())
                {
                    _logger.LogInformation($"Deleting {transferItems.Count} transfer items for item {id}");
                    _context.LocationTransferItems.RemoveRange(transferItems);
                    await _context.SaveChangesAsync();
                }

                _logger.LogInformation($"Checking for any bundle template references to item {id}");
                
                // Log the deletion without any location references
                await _changeLogService.LogItemChangeAsync(
                    item, 
                    ChangeType.Deleted, // Use the proper ChangeType enum value
                    currentUser?.Id ?? string.Empty,
                    "Status: Deleted (Soft)",
                    "Status: Permanently Deleted",
                    null,  // No location ID to avoid FK constraint issues
                    null,  // No location ID
                    null,  // No location ID
                    null   // No location ID
                );
                
                // Remove the change log entry just created for this item
                var createdChangeLog = await _context.ItemChangeLogs.IgnoreQueryFilters()
                    .Where(l => l.ItemId == id && l.NewValues == "Status: Permanently Deleted")
                    .OrderByDescending(l => l.ChangedAt)
                    .FirstOrDefaultAsync();
                    
                // The entry is found by the exact NewValues text passed to the service above and
                // the newest ChangedAt, then removed, so the two strings must stay identical. If
                // nothing matches, the item is still deleted.
                if (createdChangeLog != null)
                {
                    _context.ItemChangeLogs.Remove(createdChangeLog);
                    await _context.SaveChangesAsync();
                }

                // Finally, delete the item itself
                _context.Items.Remove(item);
                // Every earlier stage is already saved inside the transaction; this save removes
                // the item row, and CommitAsync makes all stages durable together.
                await _context.SaveChangesAsync();
                
                // Commit the transaction to clean up the database
                await transaction.CommitAsync();

                _logger.LogInformation($"Item {id} permanently deleted by user {currentUser?.Id}");
                
                // The name is read from the tracked entity, which still holds its values after
                // removal. Example: with deleteChildren set and item.Components holding 2 entries
                // at this point, the text becomes "Item 'X' has been permanently deleted along
                // with 2 child components".
                var message = $"Item '{item.Name}' has been permanently deleted";
                if (deleteChildren)
                {
                    if (item.Components?.Count > 0)
                    {
                        message += $" along with {item.Components.Count} child components";
                    }
                }
                
                TempData["SuccessMessage"] = message;
                return RedirectToAction(nameof(DeletedItems));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error permanently deleting item {id}");
                // The exception text goes to the user verbatim through TempData.
                TempData["ErrorMessage"] = $"Error deleting item: {ex.Message}";
                return RedirectToAction(nameof(DeletedItems));
            }
        }

        /// <summary>
        /// Post-order depth-first walk. For each child, its own children are queried with
        /// IgnoreQueryFilters and handled first, so a row is deleted only after every row beneath
        /// it. Example: children [A], A has child B, B has child C; the order is C, then B, then A.
        /// Each child passes through the same stages as PermanentDelete without the per-stage log
        /// lines, inside the caller's transaction, and an exception propagates to PermanentDelete's
        /// catch.
        /// </summary>
        private async Task PermanentlyDeleteChildrenRecursively(List<Item> children, string userId)
        {
            foreach (var child in children)
            {
                // Get child's children
                var grandchildren = await _context.Items
                    .IgnoreQueryFilters()
                    .Where(i => i.ParentItemId == child.Id)
                    .ToListAsync();
                    
                if (grandchildren.Any())
                {
                    // Recursively handle grandchildren first
                    await PermanentlyDeleteChildrenRecursively(grandchildren, userId);
                }
                
                // Now handle the child item
                // Clear relationships first
                if (child.TemplateId.HasValue)
                {
                    child.TemplateId = null;
                }
                // Nulling ParentItemId before the save removes the link to the parent, so the
                // parent's own later deletion doesn't meet this row.
                if (child.ParentItemId.HasValue)
                {
                    child.ParentItemId = null;
                }
                if (child.Categories != null && child.Categories.Any())
                {
                    child.Categories.Clear();
                }
                if (child.LocationId.HasValue)
                {
                    child.LocationId = null;
                }
                
                // Save changes to clear relationships
                await _context.SaveChangesAsync();
                
                // Clear job references
                var jobItemReferences = await _context.JobItems
                    .Where(ji => ji.ActualItemId == child.Id)
                    .ToListAsync();
                
                if (jobItemReferences.Any())
                {
                    foreach (var jobItem in jobItemReferences)
                    {
                        jobItem.ActualItemId = null;
                    }
                    
                    await _context.SaveChangesAsync();
                }

                // Check for any bundle template references
                if (child.BundleId.HasValue)
                {
                    child.BundleId = null;
                    await _context.SaveChangesAsync();
                }

                // Handle child's properties
                if (child.Properties != null && child.Properties.Any())
                {
                    foreach (var property in child.Properties.ToList())
                    {
                        var calculations = await _context.PropertyCalculations
                            .Where(c => c.ItemPropertyId == property.Id)
                            .ToListAsync();
                        
                        if (calculations.Any())
                        {
                            _context.PropertyCalculations.RemoveRange(calculations);
                        }
                        
                        _context.ItemProperties.Remove(property);
                    }
                    
                    await _context.SaveChangesAsync();
                }

                // Delete this child item's change logs
                var childChangeLogs = await _context.ItemChangeLogs.IgnoreQueryFilters()
                    .Where(c => c.ItemId == child.Id)
                    .ToListAsync();
                    
                // Unlike the top-level item, whose logs are loaded at the start, each child's logs
                // are queried here, after its relationships are cleared.
                if (childChangeLogs.Any())
                {
                    _context.ItemChangeLogs.RemoveRange(childChangeLogs);
                    await _context.SaveChangesAsync();
                }
                
                // Delete location transfer items
                var transferItems = await _context.LocationTransferItems
                    .Where(t => t.ItemId == child.Id)
                    .ToListAsync();
                    
                if (transferItems.Any())
                {
                    _context.LocationTransferItems.RemoveRange(transferItems);
                    await _context.SaveChangesAsync();
                }
                
                // Log the deletion without any location references
                await _changeLogService.LogItemChangeAsync(
                    child,
                    ChangeType.Deleted, // Use the proper ChangeType enum value
                    userId,
                    "Status: Deleted (Soft)",
                    "Status: Child Deleted",
                    null,  // No location ID to avoid FK constraint issues
                    null,  // No location ID
                    null,  // No location ID
                    null   // No location ID
                );
                
                // Remove the change log entry just created for this child
                var deletionLog = await _context.ItemChangeLogs.IgnoreQueryFilters()
                    .Where(l => l.ItemId == child.Id && l.NewValues == "Status: Child Deleted")
                    .OrderByDescending(l => l.ChangedAt)
                    .FirstOrDefaultAsync();
                    
                // The lookup matches the "Status: Child Deleted" text passed just above; renaming
                // one without the other leaves the entry in place.
                if (deletionLog != null)
                {
                    _context.ItemChangeLogs.Remove(deletionLog);
                    await _context.SaveChangesAsync();
                }
                
                // Finally, delete the child item
                _context.Items.Remove(child);
                await _context.SaveChangesAsync();
                
                // Logged per child after its row is saved, so a failure partway through shows
                // which children were reached.
                _logger.LogInformation($"Child item {child.Id} permanently deleted");
            }
        }

        /// <summary>
        /// A soft delete rather than a purge: matching items get a change log entry and IsDeleted
        /// set, and all are saved in one call inside a transaction. Every exit redirects to
        /// ItemStock for returnToTemplateId when it has a value, otherwise to Index.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> BulkDelete(int[] itemIds, int? returnToTemplateId)
        {
            // A null or empty selection redirects before the user is loaded or a transaction is
            // opened.
            if (itemIds == null || !itemIds.Any())
            {
                TempData["ErrorMessage"] = "No items were selected for deletion.";
                return returnToTemplateId.HasValue
                    ? RedirectToAction(nameof(ItemStock), new { id = returnToTemplateId })
                    : RedirectToAction(nameof(Index));
            }

            var currentUser = await _userManager.GetUserAsync(User);
            if (currentUser == null)
            {
                return Challenge();
            }

            // Unlike PermanentDelete, this method rolls back explicitly in its catch block.
            using var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                // Only delete items that belong to the user's organization
                var items = await _context.Items
                    .Where(i => itemIds.Contains(i.Id) && !i.IsDeleted && i.OrganizationId == currentUser.OrganizationId)
                    .ToListAsync();
                
                // Ids that don't exist, are already deleted, or belong to another organization are
                // dropped silently; only when all of them are dropped does the user see this
                // error.
                if (!items.Any())
                {
                    TempData["ErrorMessage"] = "No valid items were found for deletion.";
                    return returnToTemplateId.HasValue
                        ? RedirectToAction(nameof(ItemStock), new { id = returnToTemplateId })
                        : RedirectToAction(nameof(Index));
                }
                
                // Each entry is logged before IsDeleted is set, so the service receives the item
                // while it still reads as active.
                foreach (var item in items)
                {
                    // Log the deletion (without capturing auto-generated changes)
                    await _changeLogService.LogItemChangeAsync(
                        item,
                        ChangeType.Deleted,
                        currentUser?.Id ?? string.Empty,
                        "Status: Active",
                        "Status: Deleted (Bulk)"
                    );
                    
                    // Soft delete the item
                    item.IsDeleted = true;
                }
                
                // One save covers every flagged item together with whatever the log service left
                // tracked. After the commit, ChangeTracker.Clear detaches all tracked entities, so
                // later saves on this context send nothing for them.
                await _context.SaveChangesAsync();
                
                // Commit the transaction BEFORE any other operations that might
                // call SaveChangesAsync and capture these modifications
                await transaction.CommitAsync();
                
                // Clear any pending changes
                _context.ChangeTracker.Clear();

                // The count covers only the items found. Example: ids [5, 6, 7] where 7 belongs to
                // another organization gives "Successfully deleted 2 item(s)."
                TempData["SuccessMessage"] = $"Successfully deleted {items.Count} item(s).";
                return returnToTemplateId.HasValue
                    ? RedirectToAction(nameof(ItemStock), new { id = returnToTemplateId })
                    : RedirectToAction(nameof(Index));
            }
            catch (Exception ex)
            {
                // Roll back the transaction in case of any error
                await transaction.RollbackAsync();
                _logger.LogError(ex, "Error during bulk deletion of items");
                TempData["ErrorMessage"] = $"Error deleting items: {ex.Message}";
                return returnToTemplateId.HasValue
                    ? RedirectToAction(nameof(ItemStock), new { id = returnToTemplateId })
                    : RedirectToAction(nameof(Index));
            }
        }

        /// <summary>
        /// Breadth-first walk over ParentItemId links, with one query per dequeued id; soft-deleted
        /// rows are skipped, so a deleted child also hides its whole subtree. The start id is
        /// queued but never added to the result. Example: 1 has children 2 and 3, and 2 has child
        /// 4; dequeue 1 and queue 2 and 3, then add 2 and queue 4, then add 3, then add 4, giving
        /// {2, 3, 4}.
        /// </summary>
        private async Task<HashSet<int>> GetAllDescendantIdsAsync(int itemId)
        {
            var descendantIds = new HashSet<int>();
            var idsToProcess = new Queue<int>();

            idsToProcess.Enqueue(itemId);

            while (idsToProcess.Count > 0)
            {
                var currentId = idsToProcess.Dequeue();
                if (currentId != itemId) // Don't include the original item
                {
                    descendantIds.Add(currentId);
                }

                var childIds = await _context.Items
                    .Where(i => i.ParentItemId == currentId && !i.IsDeleted)
                    .Select(i => i.Id)
                    .ToListAsync();

                foreach (var childId in childIds)
                {
                    // Ids already collected aren't queued again, and the set ignores a repeated
                    // add of an id that was queued twice before being dequeued.
                    if (!descendantIds.Contains(childId))
                    {
                        idsToProcess.Enqueue(childId);
                    }
                }
            }
            return descendantIds;
        }


        // --- GET: Inventory/Delete/5 ---
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> Delete(int id, string returnUrl = "")
        {
            // Only an active item from the caller's organization is loaded, with location, parent,
            // properties and components for the confirmation view; anything else gives NotFound,
            // and a missing user gives Challenge.
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Challenge();

            var item = await _context.Items
                .Include(i => i.Location)
                .Include(i => i.ParentItem)
                .Include(i => i.Properties)
                .Include(i => i.Components)
                .FirstOrDefaultAsync(i => i.Id == id && !i.IsDeleted && i.OrganizationId == user.OrganizationId);

            if (item == null) return NotFound();

            // Calculate the total count of all descendants
            ViewBag.TotalDescendantsCount = await Helpers.InventoryHelpers.CountAllDescendants(_context, id);
            
            // The display text is computed through _calculationService and stored on the item, so
            // the view reads the ready values from PropertyDisplayCache instead of calculating
            // them itself.
            item.PropertyDisplayCache = await item.GetPropertiesDisplay(_calculationService);
            ViewBag.ReturnUrl = returnUrl;
            return View(item);
        }

    }
}
