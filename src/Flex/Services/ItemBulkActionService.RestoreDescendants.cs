using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Flex.Services
{
    public partial class ItemBulkActionService : IItemBulkActionService
    {
        /// <summary>
        /// Recursively restores all descendants of a parent item
        /// </summary>
        public async Task RestoreDescendantsRecursively(int parentId, int organizationId, string userId, CancellationToken ct)
        {
            // Restores only items in organizationId and changes them in memory; the one save
            // happens at the end.
            _logger.LogInformation($"RestoreDescendantsRecursively called for parent ID: {parentId}");
            
            // Get direct deleted children
            List<Item> directDeletedChildren = await _context.Items.IgnoreQueryFilters()
                .Where(i => i.ParentItemId == parentId && i.IsDeleted && i.OrganizationId == organizationId)
                .ToListAsync();
            
            // Also get items that might have been disconnected from deleted parents but still need restoration
            List<int> orphanedChildren = await _context.ItemChangeLogs
                .Where(log => log.ChangeType == (int)ChangeType.ParentChanged && 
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
                
            // Track all indirect descendants
            HashSet<int> indirectDescendantIds = new HashSet<int>();
            
            // Ids already visited while walking the hierarchy
            HashSet<int> processedIds = new HashSet<int>();
            
            // Queue of items to process - start with direct children
            List<int> pendingItemIds = new List<int>();
            // The walk starts from the current deleted children plus items whose change logs point
            // at parentId. Log ids are not yet filtered by organization or deleted state; the item
            // queries further down apply both filters.
            directDeletedChildren.ForEach(c => pendingItemIds.Add(c.Id));
            orphanedChildren.ForEach(id => pendingItemIds.Add(id));
            
            // Find ALL descendants recursively, including those that might be only reachable through relationships
            // that were broken when parents were deleted.
            while (pendingItemIds.Any())
            {
                // Taking from the front of the list makes the walk breadth-first.
                int currentId = pendingItemIds[0];
                pendingItemIds.RemoveAt(0);
                
                // Skip if we've already processed this ID
                if (processedIds.Contains(currentId))
                    continue;
                    
                // The visited set keeps each id to one pass even when it is reachable both by
                // parent link and by log. Without it, relationships drawn from logs that form a
                // loop would never let the queue empty.
                processedIds.Add(currentId);
                indirectDescendantIds.Add(currentId);
                
                // Approach 1: Find all children that have this item as their direct parent
                List<int> childrenIds = await _context.Items.IgnoreQueryFilters()
                    .Where(i => i.ParentItemId == currentId && i.IsDeleted && i.OrganizationId == organizationId)
                    .Select(i => i.Id)
                    .ToListAsync();
                    
                // Approach 2: Find items that were in a parent-child relationship with this item in the past
                // This is critical for nested items that had their parent-child relationship severed
                List<int> relatedIdsFromLogs = await _context.ItemChangeLogs
                    .Where(log => log.ChangeType == (int)ChangeType.ParentChanged && 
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
                    
                // Combine both approaches
                foreach (int childId in childrenIds.Concat(relatedIdsFromLogs))
                {
                    // This only keeps the queue smaller. An id can still be queued twice before it
                    // is visited, so the check at dequeue is what makes each id processed once.
                    if (!processedIds.Contains(childId))
                    {
                        pendingItemIds.Add(childId);
                    }
                }
            }
            
            // This count can include ids that later fail the deleted or organization filter.
            _logger.LogInformation($"Found {indirectDescendantIds.Count} total descendants (direct and indirect) for parent {parentId}");
            
            // Additional check to find any items that had this parent but are deleted and not yet connected to the parent
            List<Item> deletedChildrenFromLog = new List<Item>();
            if (orphanedChildren.Any())
            {
                // The organization and deleted checks are repeated here because the log query
                // filters on neither.
                deletedChildrenFromLog = await _context.Items.IgnoreQueryFilters()
                    .Where(i => orphanedChildren.Contains(i.Id) && i.IsDeleted && i.OrganizationId == organizationId)
                    .ToListAsync();
                    
                // These are appended to the direct list so the indirect query below excludes them
                // and each item goes through only one restore loop.
                _logger.LogInformation($"Found {deletedChildrenFromLog.Count} orphaned deleted children that were disconnected from parent {parentId}");
                
                // Add these to our list of children to restore
                directDeletedChildren.AddRange(deletedChildrenFromLog);
            }
            
            // Get all indirect descendants
            var deletedIndirectDescendants = await _context.Items.IgnoreQueryFilters()
                .Where(i => indirectDescendantIds.Contains(i.Id) && 
                            !directDeletedChildren.Select(c => c.Id).Contains(i.Id) && 
                            i.IsDeleted && 
                            i.OrganizationId == organizationId)
                .ToListAsync();
                
            _logger.LogInformation($"Found {deletedIndirectDescendants.Count} indirect descendants to restore");
            
            // Combine all items that need restoration
            var allItemsToRestore = directDeletedChildren.Concat(deletedIndirectDescendants).ToList();
            // The loop over indirect descendants also uses this list, so a parent restored in this
            // pass counts as existing before anything is saved.
            _logger.LogInformation($"Found a total of {allItemsToRestore.Count} items to restore");
            
            // Restore direct children
            foreach (var child in directDeletedChildren)
            {
                // Find the latest parent change for this item
                var latestLog = await _context.ItemChangeLogs
                    .Where(log => log.ItemId == child.Id && log.ChangeType == (int)ChangeType.ParentChanged)
                    .OrderByDescending(log => log.ChangedAt)
                    .FirstOrDefaultAsync();
                
                // Only the newest ParentChanged entry is read; an older entry that names parentId
                // does not count.
                bool hasParentRelationshipInLogs = latestLog != null && (
                    latestLog.OldValues?.Contains($"DeletedWithParent:{parentId}") == true || 
                    latestLog.OldValues?.Contains($"OrphanedByParentDelete:{parentId}") == true ||
                    latestLog.OldValues?.Contains($"PreviouslyChildOf:{parentId}") == true);
                
                // A child found only by its current parent link and with no matching log entry
                // keeps its ParentItemId. It is only undeleted.
                if (deletedChildrenFromLog.Any(c => c.Id == child.Id) || hasParentRelationshipInLogs)
                {
                    // If there's a clear parent relationship in the logs, restore it
                    int? originalParentId = null;
                    // Example: "Parent:42|Status:Active" splits to "Parent:42"; skipping the 7
                    // characters of "Parent:" leaves "42", which parses to 42.
                    if (latestLog != null && latestLog.OldValues?.StartsWith("Parent:") == true)
                    {
                        // Try to extract the original parent ID from the OldValues
                        // Format is "Parent:{parentId}|Status:..." so we need to parse it
                        var parts = latestLog.OldValues.Split('|');
                        // Split always returns at least one part. A value that does not parse,
                        // such as text after "Parent:", leaves originalParentId null.
                        if (parts.Length > 0 && int.TryParse(parts[0].Substring("Parent:".Length), out int parsedParentId))
                        {
                            originalParentId = parsedParentId;
                            _logger.LogInformation($"Extracted original parent ID: {originalParentId} from log entry");
                        }
                    }
                    
                    // With no parsed parent id, the child is reattached to the item being
                    // restored.
                    child.ParentItemId = originalParentId ?? parentId;
                    
                    await _changeLogService.LogItemChangeAsync(
                        child,
                        ChangeType.ParentChanged,
                        userId,
                        "Parent: None (Orphaned or deleted with parent)",
                        $"Parent relationship restored to ID: {child.ParentItemId}",
                        oldParentId: null,
                        newParentId: child.ParentItemId);
                    
                    _logger.LogInformation($"Reconnected item {child.Id} to parent {child.ParentItemId}");
                }
                
                // Mark as not deleted
                child.IsDeleted = false;
                
                await _changeLogService.LogItemChangeAsync(
                    child,
                    ChangeType.StatusChanged,
                    userId,
                    "Status: Deleted",
                    $"Status: Restored (with parent ID: {parentId})");
                    
                _logger.LogInformation($"Restored child item {child.Id} ({child.Name})");
            }
            
            // Restore indirect descendants
            foreach (var descendant in deletedIndirectDescendants)
            {
                // Find the latest parent change for this item
                var latestLog = await _context.ItemChangeLogs
                    .Where(log => log.ItemId == descendant.Id && log.ChangeType == (int)ChangeType.ParentChanged)
                    .OrderByDescending(log => log.ChangedAt)
                    .FirstOrDefaultAsync();
                
                // Indirect descendants take their parent from the OldParentId column, not from the
                // OldValues text. With no log entry, no OldParentId or a parent still attached, the
                // current parent link is left alone.
                if (latestLog != null && latestLog.OldParentId.HasValue && descendant.ParentItemId == null)
                {
                    // Get the actual original parentId from the log entry
                    int originalParentId = latestLog.OldParentId.Value;
                    
                    // Check if the original parent is being restored or exists and is not deleted
                    bool originalParentExists = allItemsToRestore.Any(c => c.Id == originalParentId) | 
                                               await _context.Items.AnyAsync(i => i.Id == originalParentId && !i.IsDeleted);
                    
                    // The single | evaluates both sides, so the database lookup always runs. A
                    // parent in the restore set or an undeleted stored parent is enough.
                    if (originalParentExists)
                    {
                        // If the original parent meets neither condition, the descendant is still
                        // undeleted but keeps its current ParentItemId.
                        descendant.ParentItemId = originalParentId;
                        
                        await _changeLogService.LogItemChangeAsync(
                            descendant,
                            ChangeType.ParentChanged,
                            userId,
                            "Parent: None (Orphaned or deleted with ancestor)",
                            $"Parent relationship restored to original parent ID: {originalParentId}",
                            oldParentId: null,
                            newParentId: originalParentId);
                        
                        _logger.LogInformation($"Reconnected indirect descendant {descendant.Id} to parent {originalParentId}");
                    }
                }
                
                // Mark as not deleted
                descendant.IsDeleted = false;
                
                await _changeLogService.LogItemChangeAsync(
                    descendant,
                    ChangeType.StatusChanged,
                    userId,
                    "Status: Deleted",
                    $"Status: Restored (as indirect descendant of {parentId})");
                    
                _logger.LogInformation($"Restored indirect descendant {descendant.Id} ({descendant.Name})");
            }
            
            // Save all restoration changes
            if (allItemsToRestore.Any())
            {
                // When nothing was found to restore, no save is issued.
                await _context.SaveChangesAsync(ct);
                _logger.LogInformation($"Saved restoration status for {allItemsToRestore.Count} items");
            }
        }
    }
}
