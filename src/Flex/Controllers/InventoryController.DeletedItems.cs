using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Flex.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Mvc;

namespace Flex.Controllers
{
    // Controllers/InventoryController.cs
    [Authorize(Policy = "ViewInventory")]
    public partial class InventoryController : Controller
    {
        public async Task<IActionResult> DeletedItems()
        {
            var user = await _userManager.GetUserAsync(User);
            // A signed-in principal with no matching user record gets NotFound instead of an empty
            // list.
            if (user == null) return NotFound();

            // DIAGNOSTIC: Check how these items relate
            var deletedItems = await _context.Items
            .IgnoreQueryFilters()
            .Include(i => i.Location)
            .ThenInclude(l => l.LocationType)
            .Where(i => i.IsDeleted && i.OrganizationId == user.OrganizationId &&
            (i.Location == null || i.Location.LocationType == null || !i.Location.LocationType.IsJobSite))
            .Include(i => i.Properties)
            .Include(i => i.Components)
            .ToListAsync();

            _logger.LogInformation($"Found {deletedItems.Count} deleted items");

            // Get all parent IDs referenced by these items
            var parentIds = deletedItems.Where(i => i.ParentItemId.HasValue)
            .Select(i => i.ParentItemId.Value)
            .Distinct()
            .ToList();

            // Check if we can find these parent items (even if not marked as deleted)
            var parentItems = await _context.Items
            .IgnoreQueryFilters()
            .Where(i => parentIds.Contains(i.Id) && i.OrganizationId == user.OrganizationId)
            .ToListAsync();

            // Create a lookup dictionary
            var parentLookup = parentItems.ToDictionary(p => p.Id, p => p);

            // Try to link parents if possible
            foreach (var item in deletedItems.Where(i => i.ParentItemId.HasValue))
            {
                if (parentLookup.TryGetValue(item.ParentItemId.Value, out var parentItem))
                {
                    // This sets the navigation only in memory; the parent may be an item that is
                    // not deleted.
                    item.ParentItem = parentItem;
                }
            }

            // Build a lookup dictionary for quicker access - MUST be created before adding to it!
            var itemLookup = deletedItems.ToDictionary(i => i.Id);

            // Get all child items that are marked as deleted and have a parent
            var childItems = await _context.Items
            .IgnoreQueryFilters()
            .Where(i => i.IsDeleted && i.ParentItemId.HasValue &&
            i.OrganizationId == user.OrganizationId)
            .Select(i => new { i.Id, i.ParentItemId })
            .ToListAsync();

            // Attach deleted children to their parents
            foreach (var childRef in childItems)
            {
                // A child is attached only if it is already in the deleted list and its parent was
                // found in parentLookup; other children are skipped.
                if (childRef.ParentItemId.HasValue && itemLookup.TryGetValue(childRef.Id, out var child) &&
                    parentLookup.TryGetValue(childRef.ParentItemId.Value, out var owner))
                {
                    if (owner.Components == null)
                        owner.Components = new List<Item>();

                    // Components may already hold this child from the Include above, so the ID
                    // check prevents listing it twice.
                    if (!owner.Components.Any(c => c.Id == child.Id))
                    {
                        owner.Components.Add(child);
                    }
                }
            }

            // Find child items that have virtual parents
            var virtualChildParents = new List<(int childId, int parentId, string parentName)>();

            foreach (var item in deletedItems)
            {
                // Only items with no stored parent are searched in the change history, and each
                // one costs its own query against ItemChangeLogs.
                if (!item.ParentItemId.HasValue) // This is a child of a deleted parent
                {
                    // Look up the change logs for this item
                    var childLogs = await _context.ItemChangeLogs.IgnoreQueryFilters() // a deleted item's logs are hidden by the filters
                    .Where(log => log.ItemId == item.Id && log.ChangeType == ChangeType.ParentChanged &&
                    (log.OldValues != null && (log.OldValues.Contains("PreviouslyChildOf:") ||
                    log.OldValues.Contains("DeletedWithParent:") ||
                    log.OldValues.Contains("OrphanedByParentDelete:") ||
                    log.OldValues.Contains("ParentOrphanedByRestore:")) ||
                    log.NewValues != null && (log.NewValues.Contains("Parent relationship removed because parent is still deleted") ||
                    log.NewValues.Contains("Parent relationship preserved to deleted parent"))))
                    .OrderByDescending(log => log.ChangedAt)
                    .ToListAsync();

                    if (childLogs.Any())
                    {
                        // Logs come newest first, and the loop stops at the first log whose parent
                        // ID points to a deleted item of the same organization, so the most recent
                        // usable relationship wins.
                        foreach (var log in childLogs)
                        {
                            int? extractedParentId = null;

                            // Extract from OldValues
                            if (log.OldValues != null)
                            {
                                // Check for different formats that might contain parent ID
                                var patterns = new[] {
                            "PreviouslyChildOf:", "DeletedWithParent:",
                            "OrphanedByParentDelete:", "ParentOrphanedByRestore:"
                        };

                                foreach (var pattern in patterns)
                                {
                                    if (log.OldValues.Contains(pattern))
                                    {
                                        // Extract numeric ID that follows this pattern
                                        int startIdx = log.OldValues.IndexOf(pattern) + pattern.Length;
                                        // The ID runs from just after the marker to the next '|'
                                        // or to the end of the string, e.g.
                                        // "PreviouslyChildOf:42|..." gives "42".
                                        int endIdx = log.OldValues.IndexOf('|', startIdx);

                                        // Handle case where pipe doesn't exist (end of string)
                                        if (endIdx == -1) endIdx = log.OldValues.Length;

                                        // If the text after a marker is not a whole integer, the
                                        // next marker in the list is tried instead.
                                        if (int.TryParse(
                                        log.OldValues.Substring(startIdx, endIdx - startIdx),
                                        out int parsedId))
                                        {
                                            extractedParentId = parsedId;
                                            // The marker order in the array decides which ID is
                                            // used when one log holds several markers.
                                            break;
                                        }
                                    }
                                }
                            }

                            // Extract from NewValues if OldValues didn't have it
                            if (!extractedParentId.HasValue && log.NewValues != null)
                            {
                                // New format can store parent ID at the end
                                if (log.NewValues.Contains("Parent relationship preserved to deleted parent") &&
                                log.NewValues.Contains("deleted parent: "))
                                {
                                    // Takes everything after the last colon, e.g. "...deleted
                                    // parent: 17" gives 17, so no colon may follow the ID in this
                                    // text.
                                    int idSearch = log.NewValues.LastIndexOf(':') + 1;
                                    if (int.TryParse(log.NewValues.Substring(idSearch).Trim(), out int newParsedId))
                                    {
                                        extractedParentId = newParsedId;
                                    }
                                }
                            }

                            // Check direct OldParentId property
                            if (!extractedParentId.HasValue && log.OldParentId.HasValue)
                            {
                                // The stored OldParentId is used only when neither text field
                                // yielded an ID.
                                extractedParentId = log.OldParentId.Value;
                            }

                            // Process if we found an ID
                            if (extractedParentId.HasValue)
                            {
                                // Look up if this parent exists and is deleted
                                var parent = await _context.Items
                                .IgnoreQueryFilters()
                                .FirstOrDefaultAsync(i => i.Id == extractedParentId.Value &&
                                i.IsDeleted &&
                                i.OrganizationId == user.OrganizationId);

                                // Create virtual parent relationship
                                if (parent != null)
                                {
                                    _logger.LogInformation($"Found virtual parent-child relationship: {item.Id} ({item.Name}) -> {parent.Id} ({parent.Name})");
                                    virtualChildParents.Add((item.Id, parent.Id, parent.Name));
                                    // Only one parent is recorded per child; a failed lookup moves
                                    // on to the next older log.
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // Add virtual parents to items list if needed
            foreach (var (childId, parentId, parentName) in virtualChildParents)
            {
                // childId always comes from deletedItems, so this indexer finds the entry.
                var childItem = itemLookup[childId];

                // Manually create a parent child relationship for UI display
                // except don't modify the database directly
                if (itemLookup.TryGetValue(parentId, out var existingParent))
                {
                    // Add to child collection if needed
                    if (existingParent.Components == null)
                        existingParent.Components = new List<Item>();

                    // Same guard against duplicates, because the child may already have been
                    // attached in the previous loop.
                    if (!existingParent.Components.Any(c => c.Id == childItem.Id))
                    {
                        existingParent.Components.Add(childItem);
                        _logger.LogInformation($"Added virtual child {childItem.Id} to existing parent {existingParent.Id}");
                    }
                }
                else
                {
                    // Create an artificial parent item for UI display only
                    var virtualParent = new Item
                    {
                        Id = parentId,
                        Name = $"{parentName} (Deleted)",
                        Description = "Previously related parent item (deleted)",
                        IsDeleted = true,
                        Components = new List<Item> { childItem },
                        RowVersion = BitConverter.GetBytes(0)
                    };

                    _logger.LogInformation($"Created virtual parent placeholder: {virtualParent.Id} ({virtualParent.Name})");
                    // Registering the placeholder in itemLookup means a later child with the same
                    // parent ID is added to this placeholder instead of creating a second one.
                    deletedItems.Add(virtualParent);
                    itemLookup[virtualParent.Id] = virtualParent;
                }
            }

            // Add placeholder parent items for ACTIVE items whose parents are deleted
            var childItemsWithDeletedParents = deletedItems
                .Where(item => item.IsDeleted == false &&
                              item.ParentItemId.HasValue &&
                              parentLookup.TryGetValue(item.ParentItemId.Value, out var parent) &&
                              parent.IsDeleted == true)
                .ToList();

            // Add placeholder parents for these items
            foreach (var childItem in childItemsWithDeletedParents)
            {
                // The placeholder reuses the deleted parent's ID, which is what lets the check
                // below merge further children into one entry.
                if (childItem.ParentItemId.HasValue && parentLookup.TryGetValue(childItem.ParentItemId.Value, out var deletedParent))
                {
                    // Create a placeholder parent item (clone of the real one but with special naming)
                    var placeholderParent = new Item
                    {
                        Id = deletedParent.Id,
                        Name = $"{deletedParent.Name} (Active)",
                        Description = "This is an active parent with deleted children",
                        IsDeleted = false, // IMPORTANT: Make this parent appear ACTIVE in the UI
                        ParentItemId = deletedParent.ParentItemId,
                        ParentItem = deletedParent.ParentItem,
                        Components = new List<Item> { childItem },
                        RowVersion = BitConverter.GetBytes(0)
                    };

                    // Add to items list (only if not already present)
                    if (!deletedItems.Any(i => i.Id == placeholderParent.Id))
                    {
                        // Only the first child creates the placeholder; later children with the
                        // same parent ID join the existing entry's Components.
                        deletedItems.Add(placeholderParent);
                    }
                    else
                    {
                        // Update the existing entry to include this child
                        var existingParent = deletedItems.First(i => i.Id == placeholderParent.Id);
                        // Components can be null on entries built outside the Include, so it is
                        // created before adding.
                        if (existingParent.Components == null)
                            existingParent.Components = new List<Item>();

                        if (!existingParent.Components.Any(c => c.Id == childItem.Id))
                        {
                            existingParent.Components.Add(childItem);
                        }
                    }
                }
            }

            // Only dynamically set property display - don't store it in the database
            var itemsToDisplay = deletedItems.Where(i => i.Name?.EndsWith(" (Active)") != true);
            // Entries whose name ends in " (Active)" are skipped, which keeps the placeholders
            // active; any real item whose name ends that way is skipped too.
            foreach (var item in itemsToDisplay)
            {
                // This overwrites the flag only in memory; nothing here calls SaveChanges.
                item.IsDeleted = true; // Ensure the item is marked as deleted for the UI
                // Each item's display is computed one after another with its own await.
                item.PropertyDisplayCache = await item.GetPropertiesDisplay(_calculationService);
            }

            // DoubleCheck - do not remove, logs for testing
            _logger.LogInformation($"Returning {deletedItems.Count} items in DeletedItems view:");
            foreach (var item in deletedItems)
            {
                _logger.LogInformation($"Item ID: {item.Id}, Name: {item.Name}, IsDeleted: {item.IsDeleted}");
            }
            // End Doublecheck

            var args = await _context.Locations
            .Where(l => user != null && l.OrganizationId == user.OrganizationId)
            .Select(l => new { l.Id, l.Name })
            .ToListAsync();

            // The view reads Locations as a list of anonymous objects with only Id and Name.
            ViewBag.Locations = args;
            return View(deletedItems);
        
        }
    }
}
