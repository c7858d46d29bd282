/*
 * Restores a soft-deleted item inside the acting user's organization and rebuilds its parent and
 * child links from the item rows and from earlier change-log entries. One database transaction
 * covers the whole operation. First it decides whether the item keeps its parent, either through
 * its current parent or through parent ids encoded in its older log entries. Then it reattaches
 * children whose logs or OriginalParentItemId column point at this item, and saves. When
 * descendants are requested, it calls RestoreDescendantsRecursively and saves again before
 * committing. Any exception that escapes rolls the transaction back and is returned as an error
 * message.
 */
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Items;
using Flex.ViewModels;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Linq;

namespace Flex.Services
{
    public partial class ItemBulkActionService : IItemBulkActionService
    {
        /// <summary>
        /// Returns one of three results: NotFound when no matching deleted item exists,
        /// SuccessMessage on commit, or ErrorMessage after a rollback. Every item lookup is limited
        /// to actor.OrganizationId, and a null actor.Id is written to the change log as an empty
        /// string.
        /// </summary>
        public async Task<RestoreItemResult> RestoreItemAsync(int id, bool restoreDescendants, ApplicationUser actor, CancellationToken ct = default)
        {
            // Both SaveChangesAsync calls below run inside this transaction. The rollback in the
            // outer catch therefore also undoes changes that were already saved, and the using
            // declaration disposes the transaction on every return path.
            using var transaction = await _context.Database.BeginTransactionAsync(ct);
            try
            {
                // Get the item with a direct query to ensure we have the correct OrganizationId
                var item = await _context.Items
                    .IgnoreQueryFilters()
                    .FirstOrDefaultAsync(i => i.Id == id &&
                                            i.IsDeleted &&
                                            i.OrganizationId == actor.OrganizationId);

                if (item == null)
                {
                    // This result also covers an item that exists but is not deleted, or one that
                    // belongs to another organization, because the query requires IsDeleted and a
                    // matching OrganizationId.
                    return new RestoreItemResult { NotFound = true };
                }

                // Log the restore action with the current parent relationship info
                await _changeLogService.LogItemChangeAsync(
                    item,
                    ChangeType.Deleted,
                    actor.Id ?? string.Empty,
                    $"Status: Deleted",
                    restoreDescendants ? "Status: Restored with descendants" : "Status: Restored"
                );

                // Instead of removing the parent reference, check whether the current parent or the logs
                // show that this item was a child of another item
                bool preservedParentRelationship = false;
                // parentIdSource becomes the OldValues text of the relationship log written below,
                // in the form "Prefix:{parentId}|{parentName}". Later restores parse that text, so
                // the prefix and the '|' separator must keep this shape.
                string parentIdSource = string.Empty;
                int? newParentId = null;
                string newParentName = string.Empty;
                bool currentParentActive = false;
                
                // If we have a current parent and it's deleted, we should preserve that relationship
                if (item.ParentItemId.HasValue)
                {
                    // The lookup ignores query filters so that a deleted parent can still be
                    // found. A parent in another organization comes back null and is handled as if
                    // it did not exist.
                    var currentParent = await _context.Items
                        .IgnoreQueryFilters()
                        .FirstOrDefaultAsync(i => i.Id == item.ParentItemId && 
                                                i.OrganizationId == actor.OrganizationId);
                        
                    // A deleted parent is kept here, and an active one stays attached without the
                    // log search below. If the parent is not found, the log search decides. If that
                    // search finds nothing, ParentItemId is cleared.
                    currentParentActive = currentParent != null && !currentParent.IsDeleted;
                    // Only a parent that is still deleted sets preservedParentRelationship. That
                    // value skips the log search and makes the ParentItemId clearing further down
                    // a no-op.
                    if (currentParent != null && currentParent.IsDeleted)
                    {
                        // Parent is deleted - could be a valid relationship
                        preservedParentRelationship = true;
                        newParentId = currentParent.Id;
                        newParentName = currentParent.Name;
                        // The ParentOrphanedByRestore prefix is one the prefix parser below
                        // accepts. With the "|" suffix, it is also one the orphaned-child query
                        // matches when this parent is restored later, which reattaches this item
                        // at that point.
                        parentIdSource = $"ParentOrphanedByRestore:{item.ParentItemId}|{currentParent.Name}";
                    }
                }
                
                // Check if this item was previously a child and the child was preserved during delete
                // To do this, we need to find the most recent change log entry where this item 
                // was previously a child of another item that has been preserved
                if (!preservedParentRelationship && !currentParentActive)
                {
                    // Returns every matching Updated log for this item, newest first. The loop
                    // below takes the first one that resolves to a parent that is still deleted,
                    // so newer relationships win over older ones.
                    var lastChildRelationship = await _context.ItemChangeLogs
                        .Where(log => log.ItemId == id && 
                                    log.ChangeType == ChangeType.Updated &&
                                    (
                                        // Case 1: Standard format with PreviouslyChildOf
                                        (log.OldValues != null && 
                                        (log.OldValues.Contains("PreviouslyChildOf:") ||
                                         log.OldValues.Contains("DeletedWithParent:") ||
                                         log.OldValues.Contains("OrphanedByParentDelete:"))) ||
                                        // Case 2: We preserved parent relationship during deletion
                                        (log.NewValues != null && 
                                        (log.NewValues.Contains("Parent relationship removed because parent is still deleted") ||
                                         log.NewValues.Contains("Parent relationship preserved to deleted parent")))
                                    ))
                        .OrderByDescending(log => log.ChangedAt)
                        .ToListAsync();

                    // With no matching logs, nothing below runs and the item ends up with
                    // ParentItemId cleared.
                    if (lastChildRelationship.Any())
                    {
                        foreach (var log in lastChildRelationship)
                        {
                            // Case 1: Standard format with parent ID in OldValues
                            if (log.OldValues != null)
                            {
                                var oldValues = log.OldValues;
                                // A log can contain several prefixes. They are tried in this
                                // order, and each one is parsed even if an earlier prefix failed
                                // to parse or pointed at a parent that is no longer deleted.
                                string[] prefixes = { "PreviouslyChildOf:", "DeletedWithParent:", "OrphanedByParentDelete:", "ParentOrphanedByRestore:" };
                                
                                foreach (var prefix in prefixes)
                                {
                                    if (oldValues.Contains(prefix))
                                    {
                                        // For example, OldValues "DeletedWithParent:42|Folder"
                                        // gives parentIdStart just after the colon and parentIdEnd
                                        // at the '|', so the substring is "42". For
                                        // "OrphanedByParentDelete:42" there is no '|', so the
                                        // substring runs to the end of the string. IndexOf matches
                                        // only the first occurrence of the prefix.
                                        int parentIdStart = oldValues.IndexOf(prefix) + prefix.Length;
                                        int parentIdEnd = oldValues.IndexOf('|', parentIdStart);
                                        if (parentIdEnd == -1) parentIdEnd = oldValues.Length;

                                        // Text that is not a number, such as "abc" or an empty id,
                                        // fails TryParse and moves on to the next prefix instead
                                        // of throwing.
                                        if (!int.TryParse(oldValues.Substring(parentIdStart, parentIdEnd - parentIdStart), out int extractedParentId))
                                        {
                                            // Couldn't parse the parent ID with this prefix, try next prefix
                                            continue;
                                        }
                                        
                                        _logger.LogInformation($"Found potential parent ID {extractedParentId} in log oldValues");
                                        
                                        // The parsed id counts only if that item is still deleted
                                        // and in the same organization. An active parent or a
                                        // missing id is ignored, and the search continues.
                                        var parentCheck = await _context.Items
                                            .IgnoreQueryFilters()
                                            .FirstOrDefaultAsync(i => i.Id == extractedParentId && 
                                                                    i.IsDeleted &&
                                                                    i.OrganizationId == actor.OrganizationId);
                                        
                                        if (parentCheck != null)
                                        {
                                            preservedParentRelationship = true;
                                            newParentId = parentCheck.Id;
                                            newParentName = parentCheck.Name;
                                            parentIdSource = $"PreviousParentRelationship:{parentCheck.Id}|{parentCheck.Name}";
                                            
                                            // We found a valid parent - stop checking prefixes
                                            break;
                                        }
                                    }
                                }
                            }

                            // Stop searching the logs once a valid parent was found
                            if (preservedParentRelationship)
                            {
                                // This ends the search over logs. Without it, an older log could
                                // overwrite the parent found in a newer one.
                                break;
                            }
                            
                            // Case 2: Check for item with preserved parent in NewValues, look at OldParentId
                            if (!preservedParentRelationship && log.OldParentId != null && 
                                 ((log.NewValues?.Contains("Parent relationship removed because parent is still deleted") ?? false) || 
                                  (log.NewValues?.Contains("Parent relationship preserved to deleted parent") ?? false)))
                            {
                                // The null-forgiving operator is backed by the OldParentId != null
                                // test in the condition above.
                                int extractedParentId = log.OldParentId!.Value;
                                _logger.LogInformation($"Found parent ID {extractedParentId} from oldParentId in change log");
                                
                                var parentCheck = await _context.Items
                                    .IgnoreQueryFilters()
                                    .FirstOrDefaultAsync(i => i.Id == extractedParentId && 
                                                            i.IsDeleted &&
                                                            i.OrganizationId == actor.OrganizationId);
                                
                                if (parentCheck != null)
                                {
                                    preservedParentRelationship = true;
                                    newParentId = parentCheck.Id;
                                    newParentName = parentCheck.Name;
                                    parentIdSource = $"PreviousParentRelationship:{parentCheck.Id}|{parentCheck.Name}";
                                    
                                    // We found a valid parent - stop searching the logs
                                    break;
                                }
                            }
                        }
                    }
                }
                
                // Log the parent relationship restoration
                if (preservedParentRelationship && newParentId.HasValue)
                {
                    // NewValues ends with "Parent relationship preserved to deleted parent: {id}"
                    // and newParentId is null. Both the orphaned-child query and the
                    // preserved-child query below match this format, so restoring that parent
                    // later reattaches this item.
                    await _changeLogService.LogItemChangeAsync(
                        item,
                        ChangeType.Updated,
                        actor.Id ?? string.Empty,
                        parentIdSource ?? $"PreviouslyChildOf:{newParentId}|{newParentName}",
                        $"Parent relationship preserved to deleted parent: {newParentId}",
                        oldParentId: item.ParentItemId,
                        newParentId: null
                    );
                    
                    // Keep the parent relationship (already checked)
                    // No need to modify - just don't clear the parent reference
                }
                else if (!currentParentActive)
                {
                    // Apply restore only if we didn't find a valid parent
                    item.ParentItemId = null;
                }
                
                // Restore the item's IsDeleted flag
                item.IsDeleted = false;

                // Restore child-parent relationships
                // First, find child items that were orphaned when this parent was deleted
                try
                {
                    // 1. Find child items that were orphaned when this parent was deleted
                    var orphanedChildLogs = await _context.ItemChangeLogs
                        .Where(log => log.ChangeType == ChangeType.Updated &&
                                    log.OldValues != null && 
                                    (log.OldValues.EndsWith($"OrphanedByParentDelete:{id}") ||
                                     log.OldValues.Contains($"OrphanedByParentDelete:{id}|") ||
                                     log.OldValues.Contains($"ParentOrphanedByRestore:{id}|") ||
                                     log.OldValues.Contains($"PreviouslyChildOf:{id}|") ||
                                     log.OldValues.Contains($"DeletedWithParent:{id}|") ||
                                     log.OldValues.EndsWith($"DeletedWithParent:{id}")) &&
                                    log.NewParentId == null)
                        .ToListAsync();

                    // The "|" and EndsWith forms above keep ids from matching as prefixes of each
                    // other. For id 4, "OrphanedByParentDelete:42|X" does not contain
                    // "OrphanedByParentDelete:4|". Logs with a non-null NewParentId were already
                    // reattachments and are excluded.
                    _logger.LogInformation($"Found {orphanedChildLogs.Count} orphaned child logs for parent ID {id}");
                    
                    // 2. Find children that were preserved with their parent relationship intact
                    var parentPreservedChildLogs = await _context.ItemChangeLogs
                        .Where(log => log.ChangeType == ChangeType.Updated &&
                                    log.NewValues != null &&
                                    log.NewValues.EndsWith($"Parent relationship preserved to deleted parent: {id}"))
                        .ToListAsync();
                        
                    // The EndsWith match holds the same way: for id 4, a log ending in ": 42" does
                    // not end with ": 4".
                    _logger.LogInformation($"Found {parentPreservedChildLogs.Count} logs for previously restored children with preserved parent relationship to {id}");
                    
                    // Combine the unique set of child logs to process
                    var allChildLogs = new List<ItemChangeLog>();
                    // The same child can appear in both lists or several times in one list. The
                    // grouping below reduces this to one log per ItemId.
                    allChildLogs.AddRange(orphanedChildLogs);
                    allChildLogs.AddRange(parentPreservedChildLogs);
                    
                    if (allChildLogs.Any())
                    {
                        // Get the most recent log for each child ID
                        var childLogs = allChildLogs
                            .GroupBy(log => log.ItemId)
                            .Select(group => group
                                .OrderByDescending(log => log.ChangedAt)
                                .First())
                            .ToList();
                        
                        // Children are decided in this order. A deleted child is skipped unless
                        // descendants are being restored. An active child already under this item
                        // is left unchanged. An active child under another existing parent stays
                        // there. Every other child is moved under this item.
                        foreach (var log in childLogs)
                        {
                            // 3. Find the actual child item
                            var childItem = await _context.Items
                                .IgnoreQueryFilters()
                                .FirstOrDefaultAsync(i => i.Id == log.ItemId && 
                                                        i.OrganizationId == actor.OrganizationId);
                            
                            if (childItem != null)
                            {
                                _logger.LogInformation($"Found related child item {childItem.Id} ({childItem.Name}) - IsDeleted: {childItem.IsDeleted}, CurrentParent: {childItem.ParentItemId}");
                                
                                // Skip deleted children if we're not restoring descendants
                                if (childItem.IsDeleted && !restoreDescendants)
                                {
                                    _logger.LogInformation($"Skipping deleted child {childItem.Id} as restoreDescendants is false");
                                    // A skipped deleted child can still be reattached and restored
                                    // by a later call with restoreDescendants set, because its
                                    // logs stay in place.
                                    continue;
                                }
                                
                                // Skip if already connected to this parent
                                if (!childItem.IsDeleted && childItem.ParentItemId == id)
                                {
                                    _logger.LogInformation($"Skipping active child {childItem.Id} as it's already connected to this parent");
                                    continue;
                                }

                                // An active child since moved under another active parent stays there
                                if (!childItem.IsDeleted && childItem.ParentItemId.HasValue &&
                                    await _context.Items.AnyAsync(i => i.Id == childItem.ParentItemId, ct))
                                {
                                    // This lookup does not call IgnoreQueryFilters, unlike the
                                    // other queries here, so it checks the parent with the
                                    // context's filters applied.
                                    continue;
                                }
                                
                                // Store previous parent info for logging
                                var previousParentId = childItem.ParentItemId;
                                // Captured before ParentItemId is overwritten. A deleted child, or an
                                // active one whose parent is deleted or missing, is moved to this one,
                                // and the log records where it came from. "Unknown" means the lookup
                                // returned null.
                                var previousParentName = "None";
                                // For example, if ParentItemId is 7 and FindAsync finds item 7
                                // named "Archive", the old-parent text reads "Parent: Archive (ID:
                                // 7)".
                                if (previousParentId.HasValue)
                                {
                                    var prevParent = await _context.Items.FindAsync(previousParentId);
                                    previousParentName = prevParent?.Name ?? "Unknown";
                                }
                                
                                // 4. Reconnect parent-child relationship
                                childItem.ParentItemId = id;
                                
                                // 5. If the child needs to be restored (is deleted) and we're restoring descendants
                                if (childItem.IsDeleted && restoreDescendants)
                                {
                                    // The child is restored in the same step as the reconnection,
                                    // so the recursive pass after the save sees it as active under
                                    // this item.
                                    childItem.IsDeleted = false;
                                    await _changeLogService.LogItemChangeAsync(
                                        childItem,
                                        ChangeType.Deleted,
                                        actor.Id ?? string.Empty,
                                        "Status: Deleted",
                                        "Status: Restored with parent"
                                    );
                                    _logger.LogInformation($"Restored deleted child item {childItem.Id} ({childItem.Name})");
                                }
                                
                                // 6. Log the parent relationship change
                                await _changeLogService.LogItemChangeAsync(
                                    childItem,
                                    ChangeType.Updated,
                                    actor.Id ?? string.Empty,
                                    $"Parent: {previousParentName} {(previousParentId.HasValue ? $"(ID: {previousParentId})" : "(None)")}",
                                    $"Parent: {item.Name} (ID: {id}) (Relationship restored)",
                                    oldParentId: previousParentId,
                                    newParentId: id
                                );
                                
                                _logger.LogInformation($"Reconnected child item {childItem.Id} ({childItem.Name}) to parent {id} ({item.Name})");
                            }
                            else
                            {
                                _logger.LogInformation($"Skipping reconnection for child ID {log.ItemId} - child item not found");
                            }
                        }
                    }
                    
                    // Fallback: check the OriginalParentItemId column directly for children orphaned without logs
                    try
                    {
                        // SqlQuery with a scalar type expects the column to be named Value, which
                        // is why Id is aliased. The interpolated id is sent as a parameter. The
                        // query reads saved rows, not the changes still pending in this context.
                        var potentialChildIds = await _context.Database
                            .SqlQuery<int>($"SELECT \"Id\" AS \"Value\" FROM \"Items\" WHERE \"ParentItemId\" IS NULL AND \"OriginalParentItemId\" = {id}")
                            .ToListAsync();

                        if (potentialChildIds.Any())
                        {
                            foreach (var childId in potentialChildIds)
                            {
                                // FindAsync returns an entity that is already tracked when one
                                // exists, so a child changed in the log pass above gets this
                                // change on top of that earlier one.
                                var child = await _context.Items.FindAsync(childId);
                                if (child == null)
                                {
                                    continue;
                                }

                                child.ParentItemId = item.Id;
                                // Log relationship restoration
                                await _changeLogService.LogItemChangeAsync(
                                    child,
                                    ChangeType.Updated,
                                    actor.Id ?? string.Empty,
                                    $"Parent: None (Orphaned)",
                                    $"Parent: {item.Name} (Restored from DB property)",
                                    oldParentId: null,
                                    newParentId: item.Id
                                );
                                // Clear the Original parent reference
                                try
                                {
                                    // GetProperty returns null when the type has no such property,
                                    // and then the clearing is skipped. Once the value is cleared
                                    // and saved, the child no longer matches this fallback query.
                                    var prop = child.GetType().GetProperty("OriginalParentItemId");
                                    if (prop != null) prop.SetValue(child, null);
                                }
                                catch (Exception ex)
                                {
                                    // A failure here is only logged, so the reattachment and its
                                    // log entry for this child still remain.
                                    _logger.LogWarning(ex, "Unable to clear OriginalParentItemId using reflection");
                                }
                            }
                        }
                    }
                    catch (Exception exOrphan)
                    {
                        // Errors in the SQL fallback are logged and do not stop the restore of the
                        // item itself.
                        _logger.LogError(exOrphan, "Error restoring parent-child relationships using SQL");
                    }
                }
                catch (Exception ex)
                {
                    // Errors in reattaching children are logged and swallowed here instead of
                    // reaching the outer catch, so the item's own restore is still saved and
                    // committed.
                    _logger.LogError(ex, "Error restoring parent-child relationships");
                }

                // This writes the item's restored flag, its parent decision and every child
                // reattachment before descendants are counted and restored.
                await _context.SaveChangesAsync(ct);

                var result = new RestoreItemResult();

                // Restore descendants after restoring the parent item
                if (restoreDescendants)
                {
                    _logger.LogInformation($"Restoring descendants for item {id} ({item.Name})");

                    // The count covers only direct children of this item that are still deleted
                    // after the save. Children restored in the log pass above are already active
                    // and are left out. For example, 3 children with 1 of them already restored
                    // gives a count of 2.
                    var deletedDescendantsCount = await _context.Items
                        .IgnoreQueryFilters()
                        .Where(i => i.ParentItemId == id && 
                                    i.IsDeleted && 
                                    i.OrganizationId == actor.OrganizationId)
                        .CountAsync();

                    _logger.LogInformation($"Found {deletedDescendantsCount} deleted descendants to restore");

                    // The second save writes whatever the recursive restore changed. Both saves
                    // are still uncommitted until CommitAsync runs.
                    await RestoreDescendantsRecursively(id, actor.Id ?? string.Empty, actor.OrganizationId, ct);
                    await _context.SaveChangesAsync(ct);

                    if (deletedDescendantsCount > 0)
                    {
                        // For example, a count of 1 reads "along with 1 descendant item", and a
                        // count of 3 reads "along with 3 descendant items".
                        result.SuccessMessage = $"Successfully restored item '{item.Name}' along with {deletedDescendantsCount} descendant item{(deletedDescendantsCount != 1 ? "s" : "")}";
                    }
                    else
                    {
                        result.SuccessMessage = $"Successfully restored item '{item.Name}' (no deleted descendants found)";
                    }
                }
                else
                {
                    result.SuccessMessage = $"Successfully restored item '{item.Name}'";
                }

                // Committing only after all saves and the message keeps the restore all-or-nothing
                // for any exception that reaches the outer catch.
                await transaction.CommitAsync(ct);
                return result;
            }
            catch (Exception ex)
            {
                // The rollback discards everything saved so far in this call. The caller gets the
                // exception text in ErrorMessage instead of an exception.
                await transaction.RollbackAsync(ct);
                _logger.LogError(ex, $"Error restoring item {id}");
                return new RestoreItemResult { ErrorMessage = $"Error restoring item: {ex.Message}" };
            }
        }
    }
}
