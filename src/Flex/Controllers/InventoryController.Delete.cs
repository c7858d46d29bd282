/*
 * Soft-deletes one inventory item of the current user's organization inside a database
 * transaction. It then either passes the item's children to DeleteChildItemsRecursively or
 * detaches them by clearing their parent reference. Before the item is marked deleted, its change
 * logs are scanned, newest first, for markers left by earlier orphaning or restore steps. This
 * finds a parent that is itself deleted, and the link is recorded in an extra change log entry.
 * After commit, the children are queried again only to write diagnostic logs, and the request
 * redirects to ItemStock or Index.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Flex.Services;

namespace Flex.Controllers
{
    public partial class InventoryController : Controller
    {
        /// <summary>
        /// Accepts only POST requests from users who meet the DeleteItems policy. deleteChildren is
        /// the raw form value, and returnToTemplateId only chooses where to redirect.
        /// </summary>
        [HttpPost]
        [Authorize(Policy = "DeleteItems")]
        public async Task<IActionResult> Delete(int id, string deleteChildren, int? returnToTemplateId = null)
        {
            // If the principal does not resolve to a stored user, the result is NotFound, not a
            // challenge.
            var currentUser = await _userManager.GetUserAsync(User);
            if (currentUser == null) return NotFound();
            
            // The check ignores case: "on" (a checkbox's default value) or "true" turns on
            // recursive deletion. Null, empty or any other value, such as "1", detaches the
            // children instead.
            bool shouldDeleteChildren = deleteChildren?.ToLower() == "on" || deleteChildren?.ToLower() == "true";
            
            _logger.LogInformation($"Deleting item {id}, deleteChildren flag: {shouldDeleteChildren}");
            
            // First, get all child item IDs BEFORE we begin the deletion process
            var allInitialChildIds = await _context.Items
                .Where(i => i.ParentItemId == id && !i.IsDeleted && i.OrganizationId == currentUser.OrganizationId)
                .Select(i => new { i.Id, i.Name })
                .ToListAsync();
                
            // This list is used only for this log line, and its query runs before the transaction
            // begins.
            _logger.LogInformation($"Found {allInitialChildIds.Count} child items before deletion: {string.Join(", ", allInitialChildIds.Select(i => $"{i.Name} (ID: {i.Id})"))}");
            
            // Begin a transaction to ensure our deletion is atomic
            using var transaction = await _context.Database.BeginTransactionAsync();
            
            // Any exception in this block reaches the catch below, which rolls back and rethrows.
            try
            {
                var itemToDelete = await _context.Items
                    .FirstOrDefaultAsync(i => i.Id == id && i.OrganizationId == currentUser.OrganizationId);
                
                // The lookup is limited to the user's organization, so an id from another
                // organization is treated as missing. Returning here disposes the transaction
                // without committing it.
                if (itemToDelete == null)
                {
                    return NotFound();
                }
                
                // Check if this item has a ParentItemId that points to a deleted parent
                int? previouslyConnectedParentId = null;
                // These two hold the result of the log scan and stay at null and empty when no
                // deleted parent is found.
                string previouslyConnectedParentName = string.Empty;
                
                // First check change logs for oldValues to find connections to deleted parent
                var logsWithOldValues = await _context.ItemChangeLogs
                    .Where(log => log.ItemId == id && 
                        log.ChangeType == ChangeType.Updated &&
                        ((log.OldValues != null && 
                          (log.OldValues.Contains("ParentOrphanedByRestore:") || log.OldValues.Contains("OrphanedByParentDelete:"))) ||
                         (log.NewValues != null && 
                          (log.NewValues.Contains("Parent relationship removed because parent is still deleted") || 
                           log.NewValues.Contains("Parent relationship preserved to deleted parent")))))
                    .OrderByDescending(log => log.ChangedAt)
                    .ToListAsync();
                
                // Try to extract parent ID from oldValues
                if (logsWithOldValues.Any())
                {
                    // Logs are ordered newest first, so the most recent matching log decides the
                    // parent.
                    foreach (var log in logsWithOldValues)
                    {
                        if (log.OldValues != null)
                        {
                            // Check for ParentOrphanedByRestore or OrphanedByParentDelete
                            foreach (var searchPattern in new[] { "ParentOrphanedByRestore:", "OrphanedByParentDelete:" })
                            {
                                if (log.OldValues.Contains(searchPattern))
                                {
                                    // Example: OldValues "OrphanedByParentDelete:42|x" starts the
                                    // slice just after the colon and ends it at the '|', giving
                                    // "42". With no '|', the rest of the string is taken.
                                    int startIndex = log.OldValues.IndexOf(searchPattern) + searchPattern.Length;
                                    int endIndex = log.OldValues.IndexOf('|', startIndex);
                                    if (endIndex == -1) endIndex = log.OldValues.Length;
                                    
                                    string parentIdStr = log.OldValues.Substring(startIndex, endIndex - startIndex);
                            
                                    // Text that is not a whole number is skipped without any log
                                    // entry.
                                    if (int.TryParse(parentIdStr, out int foundParentId))
                                    {
                                        _logger.LogInformation($"Found parent ID {foundParentId} in log oldValues");
                                        
                                        // Check if this parent exists and is deleted
                                        var foundDeletedParent = await _context.Items
                                            .IgnoreQueryFilters()
                                            .FirstOrDefaultAsync(i => i.Id == foundParentId && i.IsDeleted && i.OrganizationId == currentUser.OrganizationId);
                                        
                                        // A parent counts only if it is marked deleted and belongs
                                        // to the same organization. IgnoreQueryFilters lets the
                                        // query reach rows that a global filter would hide.
                                        if (foundDeletedParent != null)
                                        {
                                            previouslyConnectedParentId = foundDeletedParent.Id;
                                            previouslyConnectedParentName = foundDeletedParent.Name;
                                            _logger.LogInformation($"Found previously connected deleted parent: {previouslyConnectedParentId} ({previouslyConnectedParentName})");
                                            // This break only leaves the pattern loop, so the
                                            // check below is needed to leave the log loop.
                                            break;
                                        }
                                    }
                                }
                            }
                            
                            if (previouslyConnectedParentId.HasValue) break;
                        }
                        
                        // Also check newValues for a parent ID that was set to null
                        if (log.OldParentId.HasValue && log.NewValues != null && 
                            (log.NewValues.Contains("Parent relationship removed because parent is still deleted") ||
                             log.NewValues.Contains("Parent relationship preserved to deleted parent")))
                        {
                            // This is a second source for the parent: the log's OldParentId, used
                            // when NewValues carries one of the two phrases. It is tried even when
                            // OldValues gave no match.
                            int foundParentId = log.OldParentId.Value;
                            _logger.LogInformation($"Found parent ID {foundParentId} from oldParentId in change log");
                            
                            // Check if this parent exists and is deleted
                            var foundDeletedParent = await _context.Items
                                        .IgnoreQueryFilters()
                                .FirstOrDefaultAsync(i => i.Id == foundParentId && i.IsDeleted && i.OrganizationId == currentUser.OrganizationId);
                            
                            if (foundDeletedParent != null)
                            {
                                previouslyConnectedParentId = foundDeletedParent.Id;
                                previouslyConnectedParentName = foundDeletedParent.Name;
                                _logger.LogInformation($"Found previously connected deleted parent: {previouslyConnectedParentId} ({previouslyConnectedParentName})");
                                // Leaves the log loop once a deleted parent is confirmed.
                                break;
                            }
                        }
                    }
                }
                
                // Log the deletion of the item
                await _changeLogService.LogItemChangeAsync(
                    itemToDelete,
                    ChangeType.Deleted,
                    userId: currentUser?.Id ?? string.Empty,
                    oldValues: "Status: Active",
                    newValues: previouslyConnectedParentId.HasValue ? 
                        $"Status: Deleted (preserved relationship to deleted parent: {previouslyConnectedParentId})" : 
                        "Status: Deleted");
                        
                // Log the parent relationship preservation if applicable
                if (previouslyConnectedParentId.HasValue)
                {
                    // Records the item's current ParentItemId together with the deleted parent's
                    // id and name, in pipe-separated form.
                    await _changeLogService.LogItemChangeAsync(
                        itemToDelete,
                        ChangeType.Updated,
                        userId: currentUser?.Id ?? string.Empty,
                        oldValues: $"Parent:{itemToDelete.ParentItemId}|PreviouslyChildOf:{previouslyConnectedParentId}|{previouslyConnectedParentName}",
                        newValues: $"Relationship preserved with deleted parent: {previouslyConnectedParentId}",
                        oldParentId: itemToDelete.ParentItemId,
                        newParentId: null);
                }
                
                // Mark the item as deleted
                itemToDelete.IsDeleted = true;
                // Saves the deleted flag within the open transaction. Nothing is visible to other
                // connections until the commit below.
                await _context.SaveChangesAsync();
                
                // Handle children
                if (shouldDeleteChildren)
                {
                    _logger.LogInformation("Deleting children using direct EF Core approach");
                    // Use our recursive helper method to delete child items
                    try {
                        // currentUser was already checked to be non-null, so the empty-string
                        // fallback never applies here.
                        await DeleteChildItemsRecursively(id, currentUser?.Id ?? string.Empty);
                        _logger.LogInformation("Successfully deleted all child items recursively");
                    }
                    catch (Exception ex) {
                        _logger.LogError(ex, "Error deleting child items");
                        // Rethrowing sends the error to the outer catch, which rolls back the
                        // deletion of the parent item as well.
                        throw;
                    }
                }
                else
                {
                    // Handle child items by removing parent reference
                    var childItems = await _context.Items
                        .Where(i => i.ParentItemId == id && !i.IsDeleted)
                        .ToListAsync();

                    // Each detached child gets an Updated log whose OldValues carries
                    // "OrphanedByParentDelete:{id}". This is the marker the scan above parses, so
                    // deleting that child later can trace it back to this item.
                    foreach (var childItem in childItems)
                    {
                        await _changeLogService.LogItemChangeAsync(
                            childItem,
                            ChangeType.Updated,
                            userId: currentUser?.Id ?? string.Empty,
                            oldValues: $"OrphanedByParentDelete:{itemToDelete.Id}",
                            newValues: "Parent relationship removed due to parent deletion",
                            oldParentId: childItem.ParentItemId,
                            newParentId: null);
                        
                        childItem.ParentItemId = null;
                    }
                    
                    // A single save persists all detached children. With no children it writes
                    // nothing.
                    await _context.SaveChangesAsync();
                }
                
                // Commit all changes
                await transaction.CommitAsync();
                
                // Now do a cleanup check in a separate query to ensure everything is properly deleted
                var remainingChildren = await _context.Items
                    .IgnoreQueryFilters() // Include already deleted items
                    .Where(i => i.ParentItemId == id && i.IsDeleted && i.OrganizationId == currentUser.OrganizationId)
                    .Select(i => new { i.Id, i.Name })
                    .ToListAsync();
                
                // From here on the queries only feed log messages and change no data.
                _logger.LogInformation($"After deletion process, found {remainingChildren.Count} deleted child items: {string.Join(", ", remainingChildren.Select(i => $"{i.Name} (ID: {i.Id})"))}");
                
                // Verify no undeleted children remain
                var remainingUndeletedChildren = await _context.Items
                    .Where(i => i.ParentItemId == id && !i.IsDeleted)
                    .Select(i => new { i.Id, i.Name })
                    .ToListAsync();
                
                // Leftover children produce a warning only, and the user is still told the
                // deletion succeeded.
                if (remainingUndeletedChildren.Any())
                {
                    _logger.LogWarning($"PROBLEM: Found {remainingUndeletedChildren.Count} undeleted children after deletion process: {string.Join(", ", remainingUndeletedChildren.Select(i => $"{i.Name} (ID: {i.Id})"))}");
                }
                
                // TempData keeps the message across the redirect that follows.
                TempData["SuccessMessage"] = "Item deleted successfully.";
                // Redirect back to original template if returnToTemplateId is provided
                return returnToTemplateId.HasValue
                    ? RedirectToAction("ItemStock", new { id = returnToTemplateId })
                    : RedirectToAction(nameof(Index));
            }
            catch (Exception ex)
            {
                // Rolls back the open transaction, which undoes the work saved on it, and then
                // rethrows so the error still reaches the caller.
                await transaction.RollbackAsync();
                _logger.LogError(ex, "Error deleting item and its children");
                throw;
            }
        }
    }
}
