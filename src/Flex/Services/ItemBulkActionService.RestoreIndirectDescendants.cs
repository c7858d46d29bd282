using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services
{
    public partial class ItemBulkActionService : IItemBulkActionService
    {
        /// <summary>
        /// Recursively restores all descendants of a parent item, including indirectly deleted descendants.
        /// </summary>
        public async Task RestoreDescendantsRecursively(int parentId, int organizationId, string userId, CancellationToken ct)
        {
            // The message is an interpolated string, so it is built on every call even when
            // Information logging is turned off.
            _logger.LogInformation($"RestoreDescendantsRecursively called for parent ID: {parentId}");

            // First pass: identify directly deleted children
            var directDeletedChildren = await _context.Items
                .IgnoreQueryFilters()
                .Where(i => i.ParentItemId == parentId && i.IsDeleted && i.OrganizationId == organizationId)
                .ToListAsync();

            // Check for orphaned children - former children that were deleted with the parent
            // that now have ParentItemId = null
            var orphanedChildren = await _context.ItemChangeLogs
                .Where(log => log.ChangeType == ChangeType.Moved &&
                       log.OldValues != null &&
                       (log.OldValues == $"OrphanedByParentDelete:{parentId}" ||
                        log.OldValues.StartsWith($"OrphanedByParentDelete:{parentId}|") ||
                        log.OldValues.Contains($"DeletedWithParent:{parentId}|") ||
                        log.OldValues.EndsWith($"DeletedWithParent:{parentId}") ||
                        log.OldValues.Contains($"PreviouslyChildOf:{parentId}|") ||
                        log.OldValues.EndsWith($"PreviouslyChildOf:{parentId}")) &&
                       log.NewParentId == null)
                .Select(log => log.ItemId)
                .Distinct()
                .ToListAsync();
            
            // Track all indirectly deleted descendants that need restoration
            var indirectDescendantIds = new HashSet<int>();
            
            // Queue of items to process (starting with direct children)
            var pendingItemIds = new List<int>();
            // Direct children come first, so the first level of the walk covers both deleted
            // children and log-recorded orphans of parentId.
            directDeletedChildren.ForEach(child => pendingItemIds.Add(child.Id));
            
            // Add orphaned children to the pending list and tracking
            orphanedChildren.ForEach(id => pendingItemIds.Add(id));
                
            // Track items we've already checked to avoid loops
            var processedIds = new HashSet<int>();

            // Process the queue with breadth-first traversal through the entire tree
            while (pendingItemIds.Any())
            {
                // Taking from the front of the list keeps the walk breadth-first. An id can be
                // queued more than once before it is processed, and the processedIds check below
                // then skips the repeats.
                int currentId = pendingItemIds[0];
                pendingItemIds.RemoveAt(0);
                
                // Skip if we've already processed this item
                if (processedIds.Contains(currentId))
                    continue;
                    
                // The id is marked before its children are queried, so a cycle in ParentItemId or
                // in the log markers cannot requeue it.
                processedIds.Add(currentId);
                // Every id reached by the walk lands here, including direct children and log
                // orphans. Those are filtered out again when indirectDescendants is loaded.
                indirectDescendantIds.Add(currentId); // Mark as indirect descendant by default
                
                // Find the deleted children of this item
                var childIds = await _context.Items
                    .IgnoreQueryFilters()
                    .Where(i => i.ParentItemId == currentId && i.IsDeleted && i.OrganizationId == organizationId)
                    .Select(i => i.Id)
                    .ToListAsync();
                    
                // Add any new child IDs to the queue for processing
                foreach (var childId in childIds)
                {
                    // This filter only limits queue growth. The processedIds check at the top of
                    // the loop is what actually prevents processing an item twice.
                    if (!processedIds.Contains(childId))
                    {
                        // Newly found deleted children are added to the end of the queue, which
                        // keeps the order breadth-first.
                        pendingItemIds.Add(childId);
                    }
                }
                
                // Also find orphaned children of this item
                var orphanedChildIds = await _context.ItemChangeLogs
                    .Where(log => log.ChangeType == ChangeType.Moved && 
                           log.OldValues != null &&
                           (log.OldValues == $"OrphanedByParentDelete:{currentId}" ||
                            log.OldValues.StartsWith($"OrphanedByParentDelete:{currentId}|") ||
                            log.OldValues.Contains($"DeletedWithParent:{currentId}|") ||
                            log.OldValues.EndsWith($"DeletedWithParent:{currentId}") ||
                            log.OldValues.Contains($"PreviouslyChildOf:{currentId}|") ||
                            log.OldValues.EndsWith($"PreviouslyChildOf:{currentId}")) &&
                           log.NewParentId == null)
                    .Select(log => log.ItemId)
                    .Distinct()
                    .ToListAsync();
                    
                // Add any orphaned children to the queue for processing
                foreach (var childId in orphanedChildIds)
                {
                    // The same skip rule applies to orphans recorded in the log as to deleted
                    // children.
                    if (!processedIds.Contains(childId))
                    {
                        // Orphans found in the log are walked further, so their own deleted
                        // subtrees are restored too.
                        pendingItemIds.Add(childId);
                    }
                }
            }

            // This count includes direct children and log orphans, and may include ids that are no
            // longer deleted or that belong to another organization.
            _logger.LogInformation($"Found {indirectDescendantIds.Count} total descendants (direct and indirect) for parent {parentId}");

            // Find deleted orphaned children that were disconnected from the parent
            var orphanedDeletedChildren = new List<Item>();
            // orphanedChildren holds only ids from the log, so the entities are loaded here before
            // they can be modified and saved.
            if (orphanedChildren.Any())
            {
                // Orphans found through the log are kept only if the item is still deleted and in
                // this organization. Orphans that are already active are dropped here and are
                // neither reconnected nor restored.
                orphanedDeletedChildren = await _context.Items
                    .IgnoreQueryFilters()
                    .Where(i => orphanedChildren.Contains(i.Id) && 
                           i.IsDeleted && 
                           i.OrganizationId == organizationId)
                    .ToListAsync();
                
                // Items counted here are merged into directDeletedChildren and handled with the
                // direct-child rules.
                _logger.LogInformation($"Found {orphanedDeletedChildren.Count} orphaned deleted children that were disconnected from parent {parentId}");
                
                // Add these to the direct children list for processing
                directDeletedChildren.AddRange(orphanedDeletedChildren);
            }

            // Get the child items we've already identified
            var indirectDescendants = await _context.Items
                .IgnoreQueryFilters()
                .Where(i => indirectDescendantIds.Contains(i.Id) && 
                       !directDeletedChildren.Select(c => c.Id).Contains(i.Id) && 
                       i.IsDeleted && 
                       i.OrganizationId == organizationId)
                .ToListAsync();
                
            // Items already in directDeletedChildren are excluded here, so no item is restored
            // twice.
            _logger.LogInformation($"Found {indirectDescendants.Count} indirect descendants to restore");
            
            // Combine all descendants for processing
            var allDescendants = directDeletedChildren.Concat(indirectDescendants).ToList();
            
            // An item can appear twice in this total if it was both a deleted child and an orphan
            // of parentId.
            _logger.LogInformation($"Found a total of {allDescendants.Count} items to restore");

            // For each direct child, determine original parent from log
            foreach (var child in directDeletedChildren)
            {
                // The newest Moved entry decides reconnection. If a later move was logged after
                // the deletion, the markers in the older entry are ignored.
                var logEntry = await _context.ItemChangeLogs
                    .Where(log => log.ItemId == child.Id && log.ChangeType == ChangeType.Moved)
                    .OrderByDescending(log => log.ChangedAt)
                    .FirstOrDefaultAsync();

                // Check if this was previously a child of our parent (any of our markers)
                if ((logEntry != null && (logEntry.OldValues?.Contains($"DeletedWithParent:{parentId}") == true ||
                                          logEntry.OldValues?.Contains($"OrphanedByParentDelete:{parentId}") == true ||
                                          logEntry.OldValues?.Contains($"PreviouslyChildOf:{parentId}") == true)) ||
                    orphanedDeletedChildren.Any(o => o.Id == child.Id))
                {
                    // Extract the original parent ID from the log entry
                    int? originalParentId = null;
                    if (logEntry?.OldValues?.StartsWith("Parent:") == true)
                    {
                        // Only the text before the first '|' is parsed, so an entry like
                        // "Parent:12|DeletedWithParent:5" yields 12. If that text is not a whole
                        // number, originalParentId stays null and the child falls back to
                        // parentId.
                        if (int.TryParse(logEntry.OldValues.Split('|')[0].Substring("Parent:".Length), out int oldParentId))
                        {
                            originalParentId = oldParentId;
                            // This message is logged only when the parse succeeds. If it fails,
                            // nothing is logged and the fallback applies silently.
                            _logger.LogInformation($"Extracted original parent ID: {originalParentId} from log entry");
                        }
                    }

                    // These items were disconnected from their parent when it was deleted,
                    // so we need to first reconnect them and then restore
                    child.ParentItemId = originalParentId ?? parentId;
                    // This Moved entry is written before the Updated entry for the same child, so
                    // the log reads reconnect first, then restore.
                    await _changeLogService.LogItemChangeAsync(
                        child, 
                        ChangeType.Moved, 
                        userId, 
                        "Parent: None (Orphaned or deleted with parent)",
                        $"Parent relationship restored to ID: {child.ParentItemId}",
                        newParentId: child.ParentItemId);
                        
                    // The parent shown is either the parsed original parent or parentId.
                    _logger.LogInformation($"Reconnected item {child.Id} to parent {child.ParentItemId}");
                }

                // Restore the child
                child.IsDeleted = false;
                // IsDeleted is cleared on the tracked entity only. Nothing is persisted until the
                // single SaveChangesAsync at the end.
                await _changeLogService.LogItemChangeAsync(
                    child, ChangeType.Updated, userId, "Status: Deleted", $"Status: Restored (with parent ID: {parentId})");
                
                // This runs for every direct child, whether or not it was reconnected.
                _logger.LogInformation($"Restored child item {child.Id} ({child.Name})");
            }
            
            // Process indirect descendants (children of children)
            foreach (var descendant in indirectDescendants)
            {
                // Find the original parent for this item
                var logEntry = await _context.ItemChangeLogs
                    .Where(log => log.ItemId == descendant.Id && log.ChangeType == ChangeType.Moved)
                    .OrderByDescending(log => log.ChangedAt)
                    .FirstOrDefaultAsync();
                
                // If this is an orphaned child or was deleted with its parent, reconnect it
                if (logEntry != null && logEntry.OldParentId.HasValue && descendant.ParentItemId == null)
                {
                    // Unlike direct children, indirect descendants take their parent from the
                    // OldParentId column, not by parsing OldValues.
                    int originalParentId = logEntry.OldParentId.Value;
                    
                    // Only reconnect if the parent is being restored as well or is still active
                    bool parentIsBeingRestored = allDescendants.Any(d => d.Id == originalParentId);
                    // This check only sees rows as they are stored in the database. It therefore
                    // does not see IsDeleted changes made earlier in this method, because they are
                    // not saved yet; parentIsBeingRestored covers that case.
                    bool parentIsActive = await _context.Items.AnyAsync(i => i.Id == originalParentId && !i.IsDeleted);
                    
                    // A descendant is reattached only when its recorded parent ends up live after
                    // this pass. Otherwise it is restored but keeps whatever ParentItemId it
                    // currently has, and no Moved entry is written for it.
                    if (parentIsBeingRestored || parentIsActive)
                    {
                        // Reconnect to original parent
                        descendant.ParentItemId = originalParentId;
                        // The reconnect is logged before the status change for each descendant.
                        await _changeLogService.LogItemChangeAsync(
                            descendant, 
                            ChangeType.Moved, 
                            userId, 
                            "Parent: None (Orphaned or deleted with ancestor)",
                            $"Parent relationship restored to original parent ID: {originalParentId}",
                            newParentId: originalParentId);
                            
                        // This message appears only for reattached descendants. Restoration is
                        // logged separately below.
                        _logger.LogInformation($"Reconnected indirect descendant {descendant.Id} to parent {originalParentId}");
                    }
                }
                
                // Restore the descendant
                descendant.IsDeleted = false;
                // The restore entry names the root parentId, not the descendant's own parent.
                await _changeLogService.LogItemChangeAsync(
                    descendant, ChangeType.Updated, userId, "Status: Deleted", 
                    $"Status: Restored (as indirect descendant of {parentId})");
                
                // This message is written for every descendant, whether or not it was reconnected.
                _logger.LogInformation($"Restored indirect descendant {descendant.Id} ({descendant.Name})");
            }

            // All reconnections and restorations are saved in one call. If no deleted items were
            // found, nothing is saved, including anything _changeLogService may have queued on
            // this context.
            if (allDescendants.Any())
            {
                // This is the only place ct is observed. The earlier queries run without the
                // token, so a cancellation takes effect only at save time.
                await _context.SaveChangesAsync(ct);
                // The count comes from the combined list, not from the number of rows the database
                // reports as changed.
                _logger.LogInformation($"Saved restoration status for {allDescendants.Count} items");
            }
        }
    }
}
