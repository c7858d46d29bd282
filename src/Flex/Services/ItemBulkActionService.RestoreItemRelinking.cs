/*
 * Restores a soft-deleted item inside one database transaction and rebuilds its parent and child
 * links from text markers stored in item change logs. The item is first checked against its
 * current parent and then against parent ids read from its own Modified log entries. If a deleted
 * parent is found, the item is detached and a marker is logged, so that restoring that parent
 * later can find this item again. Children are relinked from log entries that name this item's id
 * (kept exact by HasExactIdAfter) and from an OriginalParentItemId column read by raw SQL.
 * Relinking errors are logged and swallowed, all changes are saved together, and any other failure
 * rolls back the transaction.
 */
using Flex.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Flex.ViewModels.Items;
using Flex.Models;

namespace Flex.Services
{
    /// <summary>
    /// Service for handling bulk actions on items.
    /// </summary>
    public partial class ItemBulkActionService : IItemBulkActionService
    {
        /// <summary>
        /// Restores a deleted item, reconnects its parent-child relationships and optionally restores its deleted descendants.
        /// </summary>
        /// <param name="id">The ID of the item to restore.</param>
        /// <param name="actor">The user performing the action.</param>
        /// <param name="restoreDescendants">Whether deleted descendants are restored as well.</param>
        /// <param name="ct">A cancellation token.</param>
        /// <returns>A ViewModel representing the result of the operation.</returns>
        public async Task<Flex.ViewModels.Items.RestoreItemResult> RestoreItemAsync(int id, ApplicationUser actor, bool restoreDescendants, CancellationToken ct)
        {
            // Reads and writes through _context below run under this transaction. It is committed
            // only at the end of the success path, and disposing it uncommitted, as on the
            // NotFound return, rolls it back.
            using var transaction = await _context.Database.BeginTransactionAsync(ct);
            try
            {
                // Find the deleted item to restore - using IgnoreQueryFilters() so deleted items are included
                var item = await _context.Items
                    .IgnoreQueryFilters()
                    .FirstOrDefaultAsync(i => i.Id == id && i.IsDeleted && i.OrganizationId == actor.OrganizationId);

                // A missing id, an item that is not deleted and an item from another organisation
                // all give the same NotFound result.
                if (item == null)
                {
                    return new RestoreItemResult { NotFound = true };
                }

                // Log the restore action
                await _changeLogService.LogItemChangeAsync(
                    item,
                    ChangeType.Restored,
                    actor.Id ?? string.Empty,
                    "Status: Deleted",
                    restoreDescendants ? "Status: Restored with descendants" : "Status: Restored",
                    null,
                    null,
                    null,
                    null);

                // If this item has a parent, check if the parent is still deleted
                bool parentRemainsDeleted = false;
                // parentIsLive and parentRemainsDeleted are never both true, and when neither is
                // set the change-log fallback runs. The two mention-later values and
                // parentOrphaningMessage are filled only together with parentRemainsDeleted.
                bool parentIsLive = false;
                string parentNameToMentionLater = string.Empty;
                int? parentIdToMentionLater = null;
                string parentOrphaningMessage = string.Empty;

                // An item with no parent id skips this block and goes straight to the change-log
                // fallback.
                if (item.ParentItemId.HasValue)
                {
                    // Query filters are ignored so that a soft-deleted parent is found; the
                    // organisation condition makes a parent in another organisation come back as
                    // null.
                    var parentItem = await _context.Items
                        .IgnoreQueryFilters()
                        .FirstOrDefaultAsync(i => i.Id == item.ParentItemId && i.OrganizationId == actor.OrganizationId);

                    // A parent that is not deleted is left attached and the log fallback below is
                    // skipped. A parent in another organisation is left attached and the fallback
                    // is still tried.
                    parentIsLive = parentItem != null && !parentItem.IsDeleted;
                    if (parentItem != null && parentItem.IsDeleted)
                    {
                        parentRemainsDeleted = true;
                        parentIdToMentionLater = parentItem.Id;
                        parentNameToMentionLater = parentItem.Name;
                        // Example: parent 42 named Docs gives ParentOrphanedByRestore:42|Docs.
                        // This becomes the old value of the detach entry written below, and when
                        // parent 42 is restored later its childrenLogs query finds this item by
                        // it.
                        parentOrphaningMessage = $"ParentOrphanedByRestore:{item.ParentItemId}|{parentItem.Name}";
                    }
                }

                // Otherwise, look for a deleted former parent recorded in the change log
                if (!parentRemainsDeleted && !parentIsLive)
                {
                    // Sorted newest first, so the most recent recorded relationship wins: the loop
                    // stops at the first log that yields a parent which is still deleted in this
                    // organisation.
                    var orphanedChildLogs = await _context.ItemChangeLogs
                        .Where(log => log.ItemId == id &&
                                     log.ChangeType == ChangeType.Modified &&
                                     ((log.OldValues != null &&
                                       (log.OldValues.Contains("PreviouslyChildOf:") ||
                                        log.OldValues.Contains("DeletedWithParent:") ||
                                        log.OldValues.Contains("OrphanedByParentDelete:"))) ||
                                      (log.NewValues != null &&
                                       (log.NewValues.Contains("Parent relationship removed because parent is still deleted") ||
                                        log.NewValues.Contains("Parent relationship preserved to deleted parent")))))
                        .OrderByDescending(log => log.ChangedAt)
                        .ToListAsync();

                    if (orphanedChildLogs.Any())
                    {
                        foreach (var childLog in orphanedChildLogs)
                        {
                            if (childLog.OldValues != null)
                            {
                                var oldValues = childLog.OldValues;
                                // ParentOrphanedByRestore: is parsed even though the query does
                                // not select on it. Entries with that old value are the detach
                                // entries this method writes, and they are matched through their
                                // new-value phrase.
                                var patterns = new[] { "PreviouslyChildOf:", "DeletedWithParent:", "OrphanedByParentDelete:", "ParentOrphanedByRestore:" };

                                foreach (var pattern in patterns)
                                {
                                    if (oldValues.Contains(pattern))
                                    {
                                        // Only the first occurrence of the pattern is read. The id
                                        // runs from the end of the pattern to the next '|' or to
                                        // the end of the text. For example,
                                        // PreviouslyChildOf:42|Docs yields 42, while
                                        // PreviouslyChildOf:42 (Docs) fails TryParse and is
                                        // skipped.
                                        int startPos = oldValues.IndexOf(pattern) + pattern.Length;
                                       const char delimiter = '|';
                                        int endPos = oldValues.IndexOf(delimiter, startPos);
                                        if (endPos == -1) endPos = oldValues.Length;

                                        if (int.TryParse(oldValues.Substring(startPos, endPos - startPos), out int extractedParentId))
                                        {
                                            _logger.LogInformation("Found potential parent ID {ParentId} in log oldValues", extractedParentId);
                                            var potentialParentFromMessage = await _context.Items
                                                .IgnoreQueryFilters()
                                                .FirstOrDefaultAsync(i => i.Id == extractedParentId && i.IsDeleted && i.OrganizationId == actor.OrganizationId);

                                            // A parsed id counts only if that item exists, is
                                            // still deleted and belongs to the actor's
                                            // organisation. Otherwise the next pattern is tried,
                                            // and then the OldParentId fallback.
                                            if (potentialParentFromMessage != null)
                                            {
                                                parentRemainsDeleted = true;
                                                parentIdToMentionLater = potentialParentFromMessage.Id;
                                                parentNameToMentionLater = potentialParentFromMessage.Name;
                                                parentOrphaningMessage = $"PreviousParentRelationship:{potentialParentFromMessage.Id}|{potentialParentFromMessage.Name}";
                                                // This break leaves only the pattern loop; the check
                                                // after the loop ends the log loop.
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                            if (parentRemainsDeleted) break;

                            // Fall back to the OldParentId recorded in the change log
                            if (childLog.OldParentId.HasValue && 
                                ((childLog.NewValues?.Contains("Parent relationship removed because parent is still deleted") ?? false) ||
                                 (childLog.NewValues?.Contains("Parent relationship preserved to deleted parent") ?? false)))
                            {
                                // OldParentId is used only on entries whose new value carries one
                                // of the two detach phrases, that is, entries recording that this
                                // item was cut loose from a deleted parent.
                                var parentIdFromLog = childLog.OldParentId.Value;
                                _logger.LogInformation("Found parent ID {ParentId} from oldParentId in change log", parentIdFromLog);
                                var potentialParentFromField = await _context.Items
                                    .IgnoreQueryFilters()
                                    .FirstOrDefaultAsync(i => i.Id == parentIdFromLog && i.IsDeleted && i.OrganizationId == actor.OrganizationId);
                                
                                if (potentialParentFromField != null)
                                {
                                    parentRemainsDeleted = true;
                                    parentIdToMentionLater = potentialParentFromField.Id;
                                    parentNameToMentionLater = potentialParentFromField.Name;
                                    parentOrphaningMessage = $"PreviousParentRelationship:{potentialParentFromField.Id}|{potentialParentFromField.Name}";
                                    break;
                                }
                            }
                        }
                    }
                }

                // The detach entry is written before ParentItemId is cleared, so the
                // item.ParentItemId passed to it is still the parent found above (null when the
                // parent came from a log). Its new value, Parent relationship preserved to deleted
                // parent: {id}, is the exact text the preservedRelationshipChildLogs query looks
                // for when that parent is restored.
                if (parentRemainsDeleted && parentIdToMentionLater.HasValue)
                {
                    // Log that the item was restored while its parent is still deleted
                    await _changeLogService.LogItemChangeAsync(
                        item,
                        ChangeType.Modified,
                        actor.Id ?? string.Empty,
                        parentOrphaningMessage ?? $"PreviouslyChildOf:{parentIdToMentionLater}|{parentNameToMentionLater}",
                        $"Parent relationship preserved to deleted parent: {parentIdToMentionLater}",
                        null,
                        null,
                        item.ParentItemId,
                        null);

                    // Detach the item from its deleted parent so it remains independent but visible
                    item.ParentItemId = null;
                }
                
                // Restore the item
                item.IsDeleted = false;

                // Failures anywhere in child relinking are logged by the matching catch and
                // swallowed, so the item itself is still restored and saved.
                try
                {
                    // Get logs of children that were orphaned from this item
                    var childrenLogs = await _context.ItemChangeLogs
                        .Where(log => log.ChangeType == ChangeType.Modified &&
                                     log.OldValues != null &&
                                     (log.OldValues.Contains($"OrphanedByParentDelete:{id}") ||
                                      log.OldValues.Contains($"ParentOrphanedByRestore:{id}") ||
                                      log.OldValues.Contains($"PreviouslyChildOf:{id}") ||
                                      log.OldValues.Contains($"DeletedWithParent:{id}")) &&
                                     log.NewParentId == null)
                        .ToListAsync();
                    // The database Contains test is a substring match, so for id 4 it also returns
                    // logs naming 42 or 415. HasExactIdAfter keeps only entries where the id is
                    // not followed by another digit. The server query also drops entries that
                    // recorded a new parent id.
                    childrenLogs = childrenLogs
                        .Where(log => HasExactIdAfter(log.OldValues, $"OrphanedByParentDelete:{id}") ||
                                      HasExactIdAfter(log.OldValues, $"ParentOrphanedByRestore:{id}") ||
                                      HasExactIdAfter(log.OldValues, $"PreviouslyChildOf:{id}") ||
                                      HasExactIdAfter(log.OldValues, $"DeletedWithParent:{id}"))
                        .ToList();

                    _logger.LogInformation("Found {Count} orphaned child logs for parent ID {ParentId}", childrenLogs.Count, id);

                    // Also find logs where children were previously restored, keeping their parent relationship
                    var preservedRelationshipChildLogs = await _context.ItemChangeLogs
                        .Where(log => log.ChangeType == ChangeType.Modified &&
                                     log.NewValues != null &&
                                     log.NewValues.Contains($"Parent relationship preserved to deleted parent: {id}"))
                        .ToListAsync();
                    // The same exact-id filter is applied to the phrase written at the detach step
                    // when this item's children were restored while it was still deleted.
                    preservedRelationshipChildLogs = preservedRelationshipChildLogs
                        .Where(log => HasExactIdAfter(log.NewValues, $"Parent relationship preserved to deleted parent: {id}"))
                        .ToList();

                    _logger.LogInformation("Found {Count} logs for previously restored children with preserved parent relationship to {ParentId}", 
                        preservedRelationshipChildLogs.Count, id);

                    // Combine the lists (ensuring no duplicates by ItemId)
                    var allChildrenLogs = new List<ItemChangeLog>();
                    allChildrenLogs.AddRange(childrenLogs);
                    allChildrenLogs.AddRange(preservedRelationshipChildLogs);

                    // Grouping by ItemId keeps one entry per child, the one with the latest
                    // ChangedAt, so a child named by several markers is relinked and logged once.
                    if (allChildrenLogs.Any())
                    {
                        // Remove duplicates by ItemId, keeping most recent log for each ItemId
                        var distinctChildrenLogs = allChildrenLogs
                            .GroupBy(log => log.ItemId)
                            .Select(group => group.OrderByDescending(log => log.ChangedAt).First())
                            .ToList();

                        foreach (var log in distinctChildrenLogs)
                        {
                            // Neither log query filters by organisation; this lookup does, and it
                            // ignores query filters so deleted children are found. A child from
                            // another organisation, or one that no longer exists, is skipped.
                            var deletedChildItem = await _context.Items
                                .IgnoreQueryFilters()
                                .FirstOrDefaultAsync(i => i.Id == log.ItemId && i.OrganizationId == actor.OrganizationId);

                            // Four outcomes follow. A deleted child is skipped unless
                            // restoreDescendants is set; an active child already under this item
                            // is left alone; an active child whose current parent is returned by
                            // the filtered Items query stays where it is; every other child is
                            // moved under this item.
                            if (deletedChildItem != null)
                            {
                                _logger.LogInformation("Found related child item {ChildId} ({Name}) - IsDeleted: {IsDeleted}, CurrentParent: {ParentId}", 
                                    deletedChildItem.Id, deletedChildItem.Name, deletedChildItem.IsDeleted, deletedChildItem.ParentItemId);

                                // Skip restoring deleted items unless specifically requested for descendants
                                if (deletedChildItem.IsDeleted && !restoreDescendants)
                                {
                                    _logger.LogInformation("Skipping deleted child {ChildId} as restoreDescendants is false", deletedChildItem.Id);
                                    continue;
                                }

                                // Skip if this child item has already been reconnected to this parent 
                                if (!deletedChildItem.IsDeleted && deletedChildItem.ParentItemId == item.Id)
                                {
                                    _logger.LogInformation("Skipping active child {ChildId} as it's already connected to this parent", 
                                        deletedChildItem.Id);
                                    continue;
                                }

                                // An active child since moved under another active parent stays there
                                if (!deletedChildItem.IsDeleted && deletedChildItem.ParentItemId.HasValue &&
                                    await _context.Items.AnyAsync(i => i.Id == deletedChildItem.ParentItemId, ct))
                                {
                                    // AnyAsync uses _context.Items without IgnoreQueryFilters, so
                                    // whatever global filter Items carries decides whether the
                                    // current parent counts.
                                    continue;
                                }

                                // Store current parent information for logging
                                var oldParentId = deletedChildItem.ParentItemId;
                                var oldParentName = "None";
                                // The old parent's name is looked up only for the log text: a null
                                // lookup gives Unknown, and no parent gives None.
                                if (oldParentId.HasValue)
                                {
                                    var oldParent = await _context.Items.FindAsync(new object[] { oldParentId });
                                    oldParentName = oldParent?.Name ?? "Unknown";
                                }

                                // First update the child's parent reference
                                deletedChildItem.ParentItemId = item.Id;
                                
                                // Restore the child item if it was deleted and we're restoring descendants
                                if (deletedChildItem.IsDeleted && restoreDescendants)
                                {
                                    // Reached only when restoreDescendants is true, because
                                    // deleted children are skipped otherwise. The Restored entry
                                    // is written before the Modified relink entry below.
                                    deletedChildItem.IsDeleted = false;

                                    // Log the restoration of the child
                                    await _changeLogService.LogItemChangeAsync(
                                        deletedChildItem,
                                        ChangeType.Restored,
                                        actor.Id ?? string.Empty,
                                        "Status: Deleted",
                                        "Status: Restored with parent",
                                        null,
                                        null,
                                        null,
                                        null);
                                        
                                    _logger.LogInformation("Restored deleted child item {ChildId} ({Name})", 
                                        deletedChildItem.Id, deletedChildItem.Name);
                                }
                                
                                // Log the reconnection with before and after parent info
                                await _changeLogService.LogItemChangeAsync(
                                    deletedChildItem,
                                    ChangeType.Modified,
                                    actor.Id ?? string.Empty,
                                    $"Parent: {oldParentName} {(oldParentId.HasValue ? $"(ID: {oldParentId})" : "(None)")}",
                                    $"Parent: {item.Name} (ID: {item.Id}) (Relationship restored)",
                                    null,
                                    null,
                                    oldParentId,
                                    item.Id);

                                // Example of the relink entry's text: a child with no parent moved
                                // under Docs with id 7 gets old value Parent: None (None) and new
                                // value Parent: Docs (ID: 7) (Relationship restored), with
                                // oldParentId and item.Id passed as the parent ids.
                                _logger.LogInformation("Reconnected child item {ChildId} ({Name}) to parent {ParentId} ({ParentName})", 
                                    deletedChildItem.Id, deletedChildItem.Name, item.Id, item.Name);
                            }
                            else
                            {
                                _logger.LogInformation("Skipping reconnection for child ID {ChildId} - child item not found", log.ItemId);
                            }
                        }
                    }

                    // Find orphaned items whose OriginalParentItemId was this item and reconnect them
                    try
                    {
                        // SqlQuery with an interpolated string sends item.Id as a parameter. The
                        // column is aliased Value because EF Core reads a scalar query's result
                        // from a column of that name. This raw SQL bypasses query filters and has
                        // no organisation or IsDeleted condition.
                        var childrenToReconnectFromDb = await _context.Database.SqlQuery<int>(
                            $"SELECT \"Id\" AS \"Value\" FROM \"Items\" WHERE \"ParentItemId\" IS NULL AND \"OriginalParentItemId\" = {item.Id}"
                        ).ToListAsync();

                        if (childrenToReconnectFromDb.Any())
                        {
                            foreach (var childId in childrenToReconnectFromDb)
                            {
                                // Find returns a tracked entity, so the change below is saved with
                                // everything else; an id that loads nothing is skipped.
                                var childItem = await _context.Items.FindAsync(new object[] { childId }); // Use Find for primary key lookup

                                if (childItem != null)
                                {
                                    // Unlike the log-based pass, this pass has no skip rules:
                                    // every returned child whose entity loads is placed under this
                                    // item and logged.
                                    childItem.ParentItemId = item.Id;

                                    // Log the reconnection
                                    await _changeLogService.LogItemChangeAsync(
                                        childItem,
                                        ChangeType.Modified,
                                        actor.Id ?? string.Empty,
                                        "Parent: None (Orphaned)",
                                        $"Parent: {item.Name} (Restored from DB property)",
                                        null,
                                        null,
                                        null,
                                        item.Id);
                                    
                                    // Clear the OriginalParentItemId on the child to prevent future issues
                                    try {
                                        // OriginalParentItemId is cleared through reflection by
                                        // property name. If the runtime type has no such property,
                                        // nothing happens, and a failure is logged as a warning
                                        // without stopping the loop. Once saved as null, the
                                        // column no longer matches the query above on a later
                                        // restore.
                                        var originalParentProp = childItem.GetType().GetProperty("OriginalParentItemId");
                                        if (originalParentProp != null) {
                                            originalParentProp.SetValue(childItem, null);
                                        }
                                    } catch (Exception ex) {
                                         _logger.LogWarning(ex, "Unable to clear OriginalParentItemId using reflection");
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure in the raw-SQL pass is logged and swallowed, leaving the
                        // log-based relinks made above in the tracker.
                        _logger.LogError(ex, "Error restoring parent-child relationships using SQL");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error restoring parent-child relationships");
                }

                // Save all changes
                await _context.SaveChangesAsync(ct);

                // Determine success message
                var resultVM = new RestoreItemResult();
                
                // RestoreDescendantsRecursively runs before the commit below. The count is taken
                // after the save and before that call. It covers only direct children that are
                // still deleted in this organisation; children already restored during relinking
                // are live again and are not counted.
                if (restoreDescendants)
                {
                    _logger.LogInformation("Restoring descendants for item {ItemId} ({ItemName})", item.Id, item.Name);
                    
                    // Get immediate descendants (direct children)
                    var descendantCount = await _context.Items
                        .IgnoreQueryFilters()
                        .Where(i => i.ParentItemId == item.Id && i.IsDeleted && i.OrganizationId == actor.OrganizationId)
                        .CountAsync();
                    
                    _logger.LogInformation("Found {Count} deleted descendants to restore", descendantCount);
                    
                    // Recursively restore all descendants
                    await RestoreDescendantsRecursively(item.Id, actor.Id ?? string.Empty, actor.OrganizationId, ct);
                    
                    // Example: a count of 3 gives "along with 3 descendant items", 1 gives "1
                    // descendant item", and 0 gives the no-deleted-descendants message.
                    if (descendantCount > 0)
                    {
                        resultVM.SuccessMessage = $"Successfully restored item '{item.Name}' along with {descendantCount} descendant item{(descendantCount == 1 ? "" : "s")}";
                    }
                    else
                    {
                        resultVM.SuccessMessage = $"Successfully restored item '{item.Name}' (no deleted descendants found)";
                    }
                }
                else
                {
                    resultVM.SuccessMessage = $"Successfully restored item '{item.Name}'";
                }

                // The commit comes after the save and the descendant pass, so a failure in either
                // reaches the catch below instead.
                await transaction.CommitAsync(ct);
                return resultVM;
            }
            catch (Exception ex)
            {
                // Any exception not swallowed above, including one from SaveChangesAsync, the
                // recursive restore or a cancelled ct, rolls back the transaction. It is returned
                // as an ErrorMessage rather than rethrown.
                await transaction.RollbackAsync(ct);
                _logger.LogError(ex, "Error restoring item {ItemId}", id);
                return new RestoreItemResult { ErrorMessage = $"Error restoring item: {ex.Message}" };
            }
        }

        /// <summary>
        /// Reports whether text contains prefix followed by a non-digit or by the end of the text,
        /// checking each ordinal occurrence in turn. Example with prefix PreviouslyChildOf:4: the
        /// text PreviouslyChildOf:42|A fails because 2 follows, while PreviouslyChildOf:4|B, or a
        /// text ending in PreviouslyChildOf:4, passes. Null text gives false.
        /// </summary>
        private static bool HasExactIdAfter(string? text, string prefix)
        {
            if (text == null) return false;
            int pos = text.IndexOf(prefix, StringComparison.Ordinal);
            while (pos >= 0)
            {
                int end = pos + prefix.Length;
                // Any one matching occurrence is enough, so a text naming both :42 and :4| still
                // returns true.
                if (end == text.Length || !char.IsDigit(text[end])) return true;
                // The search resumes after the rejected occurrence to look for a later one; no
                // further occurrence ends the loop and returns false.
                pos = text.IndexOf(prefix, end, StringComparison.Ordinal);
            }
            return false;
        }
    }
}
