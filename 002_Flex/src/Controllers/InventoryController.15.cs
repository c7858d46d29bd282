using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using Flex.Core.Modules.Core.Components.Enums;
using Flex.Core.Modules.Core.Components.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using ChangeLogFilterViewModel = Flex.ViewModels.ChangeLogFilterViewModel;
using ChangeLogViewModel = Flex.ViewModels.ChangeLogViewModel;
using Location = Flex.Models.Location;

namespace Flex.Controllers;

[Authorize(Policy = "ViewInventory")]
public partial class InventoryController : Controller
{
    /// <summary>
    /// Gets all child location IDs in the hierarchy (recursive)
    /// </summary>
    private async Task<List<int>> GetChildLocationIdsAsync(int orgId, List<int> locationIds)
    {
        // Get all locations for this organization (only Id and ParentLocationId needed)
        var locations = await _context.Locations
            .Where(l => l.OrganizationId == orgId)
            .Select(l => new { l.Id, l.ParentLocationId })
            .ToListAsync();

        // Build parent-to-children mapping for faster lookup, filtering out null ParentLocationId
        var parentToChildren = locations
            .Where(l => l.ParentLocationId.HasValue)
            .GroupBy(l => l.ParentLocationId!.Value)
            .ToDictionary(g => g.Key, g => g.Select(l => l.Id).ToList());

        // Process locations breadth-first
        var allLocationIds = new HashSet<int>(locationIds);
        // Starting ids are seeded into the result set, so they are always returned. An empty input
        // returns an empty list, and duplicate inputs collapse to one entry.
        var queue = new Queue<int>(locationIds);

        while (queue.Count > 0)
        {
            var currentId = queue.Dequeue();
            
            // Find all children of this location using the dictionary
            if (parentToChildren.TryGetValue(currentId, out var childIds))
            {
                foreach (var childId in childIds)
                {
                    // Add returns false for an id already collected, so a loop in the location
                    // data is expanded only once instead of cycling forever.
                    if (allLocationIds.Add(childId))
                    {
                        queue.Enqueue(childId);
                    }
                }
            }
        }

        // The order follows HashSet enumeration, not the breadth-first visit order.
        return allLocationIds.ToList();
    }

    /// <summary>
    /// Finds and fixes circular references in item parent relationships
    /// Breaks cycles by removing parent reference to restore proper hierarchy
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageInventory")]
    public async Task<IActionResult> FixCircularReferences()
    {
        try
        {
            // Every save below runs inside this transaction, so nothing is kept unless the commit
            // is reached. Leaving the block early disposes the transaction without committing.
            using var transaction = await _context.Database.BeginTransactionAsync();
            
            // First, fix items where ParentItemId == Id (direct self-reference)
            var selfReferencingItems = await _context.Items
                .Where(i => i.ParentItemId == i.Id)
                .ToListAsync();

            // The count is taken before the loop because the list itself is not changed by nulling
            // parents.
            var fixedSelfReferences = selfReferencingItems.Count;
            
            foreach (var item in selfReferencingItems)
            {
                _logger.LogWarning("Fixing self-reference: Item {ItemId} ({ItemName}) referenced itself as parent",
                    item.Id, item.Name);
                var currentUser = await _userManager.GetUserAsync(User);
                // This is logged before the parent is cleared, so oldValue still holds the item's
                // own id.
                await _changeLogService.LogItemChangeAsync(
                    item,
                    ChangeType.Updated,
                    currentUser?.Id ?? string.Empty,
                    fieldName: $"Self-reference: Item {item.Id} was its own parent",
                    reason: "Fixed circular reference: Removed self-reference",
                    oldValue: item.ParentItemId);
                item.ParentItemId = null;
            }
            // Saved before the cycle scan so the query below no longer sees the cleared
            // self-references.
            await _context.SaveChangesAsync();

            // Now detect and fix longer cycles (A -> B -> C -> A)
            var allItems = await _context.Items
                .Where(i => i.ParentItemId.HasValue)
                .Select(i => new { i.Id, i.Name, i.ParentItemId })
                .ToListAsync();

            var visited = new HashSet<int>();
            var fixedCycles = 0;

            foreach (var item in allItems)
            {
                // Only items found on a cycle are marked visited. Items that merely lead into a
                // cycle are walked again from each start.
                if (visited.Contains(item.Id))
                    continue;

                var path = new List<int>();
                var currentId = (int?)item.Id;
                var inCurrentPath = new HashSet<int>();

                // inCurrentPath stops the walk when an id repeats within this walk. It ends
                // without a repair if the parent chain reaches a root or a missing item.
                while (currentId.HasValue && !inCurrentPath.Contains(currentId.Value))
                {
                    path.Add(currentId.Value);
                    inCurrentPath.Add(currentId.Value);

                    var currentItem = allItems.FirstOrDefault(p => p.Id == currentId.Value);
                    if (currentItem?.ParentItemId == null)
                        break;

                    currentId = currentItem.ParentItemId;

                    // If we find a node already in the current path, we've found a cycle
                    if (currentId.HasValue && path.Contains(currentId.Value))
                    {
                        fixedCycles++;
                        
                        // Example: for the path [5, 7, 9] where 9's parent is 7, cycleStart is 1
                        // and cyclePath is [7, 9].
                        var cycleStart = path.IndexOf(currentId.Value);
                        var cyclePath = path.Skip(cycleStart).ToList();

                        // Mark all nodes in the cycle as visited
                        foreach (var cycleId in cyclePath)
                        {
                            visited.Add(cycleId);
                        }

                        // Break the cycle at the first item (remove its parent reference)
                        var itemToBreak = await _context.Items.FindAsync(currentId.Value);
                        if (itemToBreak != null)
                        {
                            var user = await _userManager.GetUserAsync(User);
                            // The broken item's name is appended again so the text shows the loop
                            // closing, e.g. "B -> C -> B".
                            var cycle = $"Circular reference: {string.Join(" -> ", cyclePath.Select(id => allItems.FirstOrDefault(a => a.Id == id)?.Name ?? id.ToString()))} -> {itemToBreak.Name}";
                            
                            await _changeLogService.LogItemChangeAsync(
                                itemToBreak,
                                ChangeType.Updated,
                                user?.Id ?? string.Empty,
                                fieldName: cycle,
                                reason: "Fixed circular reference: Broke cycle by removing parent reference",
                                oldValue: itemToBreak.ParentItemId);
                            
                            _logger.LogWarning("Breaking cycle for item {ItemId} ({ItemName}), Cycle: {Cycle}",
                                itemToBreak.Id, itemToBreak.Name, cycle);
                            itemToBreak.ParentItemId = null;
                            // This save is part of the open transaction and only becomes permanent
                            // at the commit below.
                            await _context.SaveChangesAsync();
                        }
                        // One cycle is repaired per starting item, then the scan moves to the next
                        // item.
                        break;
                    }
                }
            }

            await transaction.CommitAsync();
            
            // The counts are the number of self-references cleared and the number of cycles
            // detected.
            TempData["SuccessMessage"] = $"Fixed {fixedSelfReferences} self-references and {fixedCycles} parent-child cycles.";
            return RedirectToAction(nameof(Index));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fixing circular references");
            // ex.Message is shown to the user through TempData on the redirect.
            TempData["ErrorMessage"] = $"Error fixing circular references: {ex.Message}";
            return RedirectToAction(nameof(Index));
        }
    }
}
