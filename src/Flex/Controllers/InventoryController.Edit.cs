/*
 * Serves the item edit screen and the edit-related endpoints of the inventory controller, and
 * repairs the parent-item hierarchy. ExecuteEditActionAsync loads one item, scoped to the
 * signed-in user's organization, and hands the built view model to either a full view or a partial
 * view. Property, calculation and restore requests are passed to the edit and bulk-action
 * services, and their results are mapped to HTTP status codes, JSON or TempData messages.
 * FixCircularReferences and several private helpers walk category and item trees through
 * ParentCategoryId or ParentItemId. All of them share the _context DbContext, so changes to
 * tracked items are written only when SaveChangesAsync runs on that context.
 */
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using Flex.ViewModels.Items;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers
{
    public partial class InventoryController : Controller
    {
        /// <summary>
        /// Helper method to build a dictionary of template properties for an item
        /// </summary>
        private Dictionary<string, ItemTemplateProperty> GetTemplateProperties(Item item)
        {
            // The comparer makes lookups ignore case, so a caller asking for "weight" finds a
            // property stored as "Weight".
            var templateProps = new Dictionary<string, ItemTemplateProperty>(StringComparer.OrdinalIgnoreCase);
            
            // When the item has no template, an empty dictionary comes back and no query is run;
            // the same happens if the template id matches no row.
            if (item.TemplateId.HasValue)
            {
                var template = _context.ItemTemplates
                    .Include(t => t.Properties)
                    .FirstOrDefault(t => t.Id == item.TemplateId.Value);
                    
                if (template?.Properties != null)
                {
                    foreach (var prop in template.Properties)
                    {
                        // The indexer is used instead of Add, so two properties whose names differ
                        // only in case do not throw; the one enumerated last replaces the earlier
                        // one.
                        templateProps[prop.PropertyName] = prop;
                    }
                }
            }
            
            return templateProps;
        }
        
        /// <summary>
        /// Builds a hierarchical category list with indentation for display
        /// </summary>
        private List<CategorySelectionViewModel> BuildHierarchicalCategoryList(
            List<ItemCategory> allCategories, 
            HashSet<int> selectedIds)
        {
            var result = new List<CategorySelectionViewModel>();
            // ToDictionary throws ArgumentException if two categories share an Id, so the input
            // list must have unique Ids.
            var categoryDict = allCategories.ToDictionary(c => c.Id);

            // Each category is emitted before its children, which are sorted by Name, so the flat
            // list reads as a depth-first outline of the tree.
            void AddCategoryWithChildren(ItemCategory category, int depth)
            {
                // Four spaces per level, so a category at depth 2 is shown as eight spaces
                // followed by "- Name".
                var indent = new string(' ', depth * 4);
                result.Add(new CategorySelectionViewModel
                {
                    Id = category.Id,
                    Name = $"{indent}- {category.Name}",
                    IsSelected = selectedIds.Contains(category.Id),
                    OrganizationId = category.OrganizationId
                });

                // Find and add children
                var children = allCategories
                    .Where(c => c.ParentCategoryId == category.Id)
                    .OrderBy(c => c.Name)
                    .ToList();

                // The children are found by scanning the whole list again at every node, so the
                // cost grows with the number of categories times the number of nodes visited.
                foreach (var child in children)
                {
                    AddCategoryWithChildren(child, depth + 1);
                }
            }

            // Add top-level categories first
            var topLevel = allCategories
                .Where(c => c.ParentCategoryId == null)
                .OrderBy(c => c.Name)
                .ToList();

            // Only categories with a null parent start a branch, so a category whose parent chain
            // never reaches a root is left out of the result.
            foreach (var category in topLevel)
            {
                AddCategoryWithChildren(category, 0);
            }

            return result;
        }
        
        /// <summary>
        /// Gets all descendant IDs for a parent item (recursively)
        /// </summary>
        private async Task<HashSet<int>> GetAllDescendantIds(int parentId, int organizationId)
        {
            var allDescendants = new HashSet<int>();
            // The search is breadth-first over ParentItemId, with one database query for each node
            // taken from the queue.
            var toProcess = new Queue<int>();
            toProcess.Enqueue(parentId);
            
            while (toProcess.Count > 0)
            {
                var currentId = toProcess.Dequeue();
                var children = await _context.Items
                    .Where(i => i.ParentItemId == currentId && i.OrganizationId == organizationId)
                    .Select(i => i.Id)
                    .ToListAsync();
                
                foreach (var childId in children)
                {
                    // HashSet.Add returns false for an Id already collected, so a cycle in the
                    // parent links does not re-queue items and the loop ends.
                    if (allDescendants.Add(childId))
                    {
                        toProcess.Enqueue(childId);
                    }
                }
            }
            
            // The result leaves out parentId itself unless a cycle leads back to it, and it
            // includes soft-deleted descendants because IsDeleted is not filtered.
            return allDescendants;
        }
        
        /// <summary>
        /// Executes the common flow for edit actions: retrieving the item and building the view model
        /// </summary>
        private async Task<IActionResult> ExecuteEditActionAsync(int id, Func<EditItemViewModel, IActionResult> viewAction)
        {
            // Fetch user first to optimize item query with filter
            var user = await _userManager.GetUserAsync(User);
            var userOrganizationId = user?.OrganizationId;

            // Defense in depth: filter by organization in query to prevent cross-tenant access
            // even if user lookup returns null
            var item = await _context.Items
                .Include(i => i.Location)
                .Include(i => i.Categories)
                .Include(i => i.ParentItem)
                .Include(i => i.Template)
                .Include(i => i.Properties)
                .ThenInclude(p => p.Calculations) // Include Calculations for CalculationDefinition parsing
                .FirstOrDefaultAsync(i => i.Id == id && i.OrganizationId == userOrganizationId);
                
            // An item in another organization is filtered out by the query and gets the same
            // NotFound as a missing id, so the response does not show that it exists.
            if (item == null)
            {
                return NotFound();
            }

            // Verify user and organization (belt and suspenders - query already filtered)
            if (user == null)
            {
                return RedirectToAction("Login", "Account");
            }

            if (user.OrganizationId != item.OrganizationId)
            {
                return Forbid();
            }
            
            // The callback decides only how the model is rendered; loading and the access checks
            // stay the same for every caller.
            var viewModel = await LoadStandardEditViewModelAsync(user, item);
            // LoadStandardEditViewModelAsync never returns null as written, but the NotFound branch keeps
            // the caller tolerant of that.
            return viewModel != null ? viewAction(viewModel) : NotFound();
        }

        [HttpGet]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> Edit(int id)
        {
            // Renders the full edit page, while GetRefreshedEditView renders only the content
            // partial from the same model for in-page refreshes.
            return await ExecuteEditActionAsync(id, viewModel => View("Views/Inventory/Edit/Edit.cshtml", viewModel));
        }

        [HttpGet]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> GetRefreshedEditView(int id)
        {
            return await ExecuteEditActionAsync(id, viewModel => PartialView("Views/Inventory/Edit/_EditItemContent.cshtml", viewModel));
        }
        
        [HttpDelete]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> DeleteProperty(int propertyId)
        {
            var user = await _userManager.GetUserAsync(User);
            // An unresolved user gets Forbid here, not the login redirect used by the edit views.
            if (user == null) return Forbid();

            // Whether the user has the SystemAdmin role is passed as a flag, and the request's
            // abort token lets the service stop if the client disconnects.
            var result = await _itemEditService.DeletePropertyAsync(
                propertyId,
                user,
                User.IsInRole("SystemAdmin"),
                HttpContext.RequestAborted);

            // Any status not listed, including success, falls to the default arm and returns Ok
            // with the ids of properties that can now be deleted.
            return result.Status switch
            {
                PropertyEditStatus.NotFound => NotFound(new { success = false, error = result.Error }),
                PropertyEditStatus.Forbidden => Forbid(),
                PropertyEditStatus.Conflict => Conflict(new { success = false, error = result.Error }),
                PropertyEditStatus.ServerError => StatusCode(500, new { success = false, error = result.Error }),
                _ => Ok(new
                {
                    success = true,
                    nowDeletablePropertyIds = result.NowDeletablePropertyIds
                })
            };
        }
        
        /// <summary>
        /// Returns true if making parentId the parent of itemId would create a cycle, by walking up
        /// the ancestors of parentId. For example, with itemId 5, parentId 8, item 8's parent 3 and
        /// item 3's parent 5, the walk visits 8 and then 3, reaches 5 (already seen) and returns
        /// true.
        /// </summary>
        private async Task<bool> CheckForCircularReference(int itemId, int parentId)
        {
            // Track the set of items we've seen along the current path
            var seen = new HashSet<int> { itemId };
            var currentId = parentId;
            
            // An id of 0 or less marks the end of the chain; this is reached when an ancestor has
            // a null parent or the id matches no row.
            while (currentId > 0)
            {
                if (seen.Contains(currentId))
                {
                    return true; // Cycle detected
                }
                seen.Add(currentId);
                
                var parent = await _context.Items
                    .Where(i => i.Id == currentId)
                    .Select(i => i.ParentItemId)
                    .FirstOrDefaultAsync();
                
                // A missing row and a null ParentItemId both give null here, which becomes 0 and
                // stops the walk.
                currentId = parent ?? 0;
            }
            
            return false;
        }
        
        // POST: /Inventory/FixCircularReferences
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> FixCircularReferences()
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Forbid();
            }

            var organizationId = user.OrganizationId;
            int fixedCount = 0;
            var errors = new List<string>();
            
            try
            {
                // Find all deleted items
                var deletedItems = await _context.Items
                    .Where(i => i.IsDeleted && i.OrganizationId == organizationId)
                    .ToListAsync();
                
                // First pass: each child of a deleted item is moved up one level to the deleted
                // item's own parent, or made top-level if that parent is null.
                foreach (var deletedItem in deletedItems)
                {
                    // Update all children that have this deleted item as their parent
                    var children = await _context.Items
                        .Where(i => i.ParentItemId == deletedItem.Id && i.OrganizationId == organizationId)
                        .ToListAsync();
                    
                    foreach (var child in children)
                    {
                        // Set the child's parent to the deleted item's parent (or null)
                        child.ParentItemId = deletedItem.ParentItemId;
                        fixedCount++;
                    }
                }
                
                // Also scan for items that form cycles
                var allItems = await _context.Items
                    .Where(i => i.OrganizationId == organizationId)
                    .ToListAsync();
                // allItems is loaded on the same context that tracks the children changed in the
                // first pass, so the cycle scan sees their new ParentItemId values rather than the
                // stored ones.
                var circularSets = new List<List<int>>();
                var processedInCycles = new HashSet<int>();
                
                foreach (var item in allItems.Where(i => i.ParentItemId.HasValue))
                {
                    // Items already recorded as members of a cycle are not walked again.
                    if (processedInCycles.Contains(item.Id)) continue;
                    
                    // Detect cycle starting from this item
                    var path = new List<int>();
                    var currentId = item.Id;
                    var visited = new HashSet<int>();
                    
                    // Walks up from the item and records the path. For example, 1→2→3→2 gives the
                    // path [1,2,3]; when 2 is seen again its index is 1, so the cycle is [2,3] and
                    // item 1 is only a tail leading into it.
                    while (currentId > 0)
                    {
                        if (visited.Contains(currentId))
                        {
                            // Found a cycle - add it to our list
                            var cycleStart = path.IndexOf(currentId);
                            if (cycleStart >= 0)
                            {
                                var cycle = path.Skip(cycleStart).ToList();
                                if (cycle.Count > 0)
                                {
                                    circularSets.Add(cycle);
                                    processedInCycles.UnionWith(cycle);
                                }
                            }
                            break;
                        }
                        
                        visited.Add(currentId);
                        path.Add(currentId);
                        
                        // Parents are looked up in memory, so a parent outside the organization or
                        // absent from the list ends the walk through the 0 fallback.
                        var currentItem = allItems.FirstOrDefault(i => i.Id == currentId);
                        currentId = currentItem?.ParentItemId ?? 0;
                    }
                }
                
                // Fix cycles by breaking at deleted or null parents
                foreach (var cycle in circularSets)
                {
                    // Look for a deleted item in the cycle
                    var deletedInCycle = allItems
                        .FirstOrDefault(i => cycle.Contains(i.Id) && i.IsDeleted);
                    
                    // A cycle that contains a deleted item is broken by sending its members that
                    // point at that item on to the item's own parent. If that parent is itself in
                    // the cycle, those members are made top-level instead.
                    if (deletedInCycle != null)
                    {
                        // For example, in the cycle [4,7] where 7 is deleted and 7's parent is 4,
                        // the parent is inside the cycle, so item 4, which points at 7, is made
                        // top-level. If 7's parent were 9, outside the cycle, item 4 would be
                        // pointed at 9.
                        var redirectParentId = deletedInCycle.ParentItemId.HasValue && cycle.Contains(deletedInCycle.ParentItemId.Value)
                            ? null
                            : deletedInCycle.ParentItemId;
                        // Find items pointing to the deleted item and redirect them
                        foreach (var itemId in cycle)
                        {
                            // First cannot throw here, because every cycle id was taken from
                            // allItems.
                            var item = allItems.First(i => i.Id == itemId);
                            if (item.ParentItemId == deletedInCycle.Id)
                            {
                                item.ParentItemId = redirectParentId;
                                fixedCount++;
                            }
                        }
                    }
                    else
                    {
                        // No deleted item - find the non-deleted item with highest ID and break there
                        var candidateForBreaking = cycle
                            .Select(id => allItems.First(i => i.Id == id))
                            .OrderByDescending(i => i.Id)
                            .First();
                        
                        // Clearing one parent link in a cycle is enough to break it; for the cycle
                        // [2,3], item 3 becomes top-level and item 2 stays under it.
                        candidateForBreaking.ParentItemId = null;
                        fixedCount++;
                    }
                }
                
                // One SaveChangesAsync writes the changes from both passes together, so nothing
                // from either pass is written if the method never reaches this line.
                if (fixedCount > 0)
                {
                    await _context.SaveChangesAsync();
                }
            }
            catch (Exception ex)
            {
                // The exception message goes back to the client, and fixedCount still reports the
                // edits counted before the failure, which may not have been saved.
                errors.Add($"Error fixing circular references: {ex.Message}");
            }
            
            return Json(new
            {
                success = errors.Count == 0,
                fixedCount,
                errors
            });
        }
        
        /// <summary>
        /// Works depth-first with one query for each item; deleted children and everything below
        /// them keep their location. The changes are only tracked, so they are written only if
        /// SaveChangesAsync runs later on the same context.
        /// </summary>
        private async Task UpdateChildItemLocations(int parentItemId, int locationId)
        {
            // Get all child items recursively
            var childItems = await _context.Items
                .Where(i => i.ParentItemId == parentItemId && !i.IsDeleted)
                .ToListAsync();

            foreach (var childItem in childItems)
            {
                // Force the child to match the new location, overwriting old location.
                childItem.LocationId = locationId; 
                
                // Recursively update nested children
                await UpdateChildItemLocations(childItem.Id, locationId);
            }
        }
        
        [HttpPost]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> UpdateCalculations([FromBody] UpdateCalculationsRequest request)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                // A missing user is reported as a 200 JSON body with Success false, not as an HTTP
                // error status, so the client must check Success.
                return Json(new CalculationUpdateResponse { Success = false, Error = "User not found" });
            }

            // The service both stores the request and works out the values; those values are
            // passed back to the client unchanged.
            var result = await _itemEditService.UpdateCalculationsAsync(
                request,
                user,
                HttpContext.RequestAborted);

            return Json(new CalculationUpdateResponse
            {
                Success = result.Success,
                CalculatedValues = result.CalculatedValues,
                Error = result.Error
            });
        }

        [HttpPost]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> SaveProperties([FromBody] SavePropertiesRequest request)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Json(new { success = false, error = "User not found" });
            }

            var result = await _itemEditService.SavePropertiesAsync(
                request,
                user,
                HttpContext.RequestAborted);

            // Failures from the service also return status 200, with the service's error text.
            if (!result.Success)
            {
                return Json(new { success = false, error = result.Error });
            }

            return Json(new { success = true });
        }

        [HttpPost]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> SaveProperty([FromBody] SavePropertyRequest request)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Json(new { success = false, error = "User not found" });
            }

            var result = await _itemEditService.SavePropertyAsync(
                request,
                user,
                HttpContext.RequestAborted);

            if (!result.Success)
            {
                return Json(new { success = false, error = result.Error });
            }

            // The saved property's id and value are sent back so the page can show them without
            // reloading.
            return Json(new { success = true, propertyId = result.PropertyId, propertyValue = result.PropertyValue });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> Restore(int id, bool restoreDescendants = false)
        {
            var user = await _userManager.GetUserAsync(User);
            // A missing user gives NotFound here, unlike the Forbid used by DeleteProperty.
            if (user == null) return NotFound();

            var result = await _itemBulkActionService.RestoreItemAsync(
                id,
                restoreDescendants,
                user,
                HttpContext.RequestAborted);

            // NotFound from the service is the only result that skips the redirect.
            if (result.NotFound)
            {
                return NotFound();
            }

            // The success and error messages are checked separately, so both can be shown after
            // the redirect.
            if (result.SuccessMessage != null)
            {
                TempData["SuccessMessage"] = result.SuccessMessage;
            }

            if (result.ErrorMessage != null)
            {
                TempData["ErrorMessage"] = result.ErrorMessage;
            }

            return RedirectToAction("DeletedItems");
        }
    }
}
