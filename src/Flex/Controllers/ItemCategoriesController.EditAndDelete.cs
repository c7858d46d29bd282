/*
 * Edits, soft-deletes and shows properties for item categories, always limited to the organization
 * of the signed-in user. Each action reads the user id from the NameIdentifier claim, loads that
 * user's row to get OrganizationId, and then looks up the category filtered by both id and
 * organization. System categories are turned away with a TempData error and a redirect to Index.
 * Both Edit actions build the parent dropdown from GetDescendantsAsync so that a category's own
 * subtree is never offered. DeleteConfirmed flags the category and its linked rows as deleted and
 * pending sync, and removes the category from the JSON lists on items and templates, all inside
 * one transaction.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using Flex.Services;

namespace Flex.Controllers
{
    public partial class ItemCategoriesController : Controller
    {
        /// <summary>
        /// Shows the edit form. A null id, or a category that belongs to another organization,
        /// gives the same NotFound, so categories from other organizations look like they do not
        /// exist.
        /// </summary>
        public async Task<IActionResult> Edit(int? id)
        {
            if (id == null)
            {
                return NotFound();
            }

            var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
            // The claim alone does not carry OrganizationId, so the user row is loaded. An
            // authenticated claim with no matching row gives 401.
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == currentUserId);
            if (user == null)
            {
                return Unauthorized();
            }

            var category = await _context.ItemCategories
                .FirstOrDefaultAsync(c => c.Id == id && c.OrganizationId == user.OrganizationId);

            if (category == null)
            {
                return NotFound();
            }

            // System categories cannot be edited
            if (category.IsSystemCategory)
            {
                TempData["ErrorMessage"] = "System categories cannot be edited.";
                return RedirectToAction(nameof(Index));
            }

            // Populate ParentCategories dropdown, excluding self and descendants
            var allCategories = await _context.ItemCategories
                .Where(c => c.OrganizationId == user.OrganizationId && c.Id != id && !c.IsSystemCategory)
                .OrderBy(c => c.Name)
                .ToListAsync();

            // Leaving out descendants stops the form from offering a parent that would form a
            // cycle. For example, with A > B > C and A being edited, B and C are removed. Self and
            // system categories were already removed by the query above.
            var descendants = await GetDescendantsAsync(id.Value);
            var validParents = allCategories.Where(c => !descendants.Contains(c.Id)).ToList();

            // The fourth argument preselects the current parent in the dropdown. A null
            // ParentCategoryId leaves nothing selected.
            ViewBag.ParentCategories = new SelectList(validParents, "Id", "Name", category.ParentCategoryId);

            return View(category);
        }

        /// <summary>
        /// Bind limits posted values to Id, Name, Description, ParentCategoryId and RowVersion.
        /// Every other column is copied from the stored row below.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Edit(int id, [Bind("Id,Name,Description,ParentCategoryId,RowVersion")] ItemCategory category)
        {
            // The route id and the posted Id must match. Otherwise the action would check one row
            // and then update another.
            if (id != category.Id)
            {
                return NotFound();
            }

            var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == currentUserId);
            if (user == null)
            {
                return Unauthorized();
            }

            // AsNoTracking keeps this copy out of the change tracker. EF will not track two
            // instances with the same key, and the posted category is attached under that key by
            // Update later.
            var existingCategory = await _context.ItemCategories
                .AsNoTracking()
                .FirstOrDefaultAsync(c => c.Id == id && c.OrganizationId == user.OrganizationId);

            if (existingCategory == null)
            {
                return NotFound();
            }

            // System categories cannot be edited
            if (existingCategory.IsSystemCategory)
            {
                TempData["ErrorMessage"] = "System categories cannot be edited.";
                return RedirectToAction(nameof(Index));
            }

            // Preserve non-editable fields
            category.OrganizationId = existingCategory.OrganizationId;
            // Update marks every property as modified. Any field the form does not post would
            // otherwise be written with its default value, so the stored values are copied over
            // first.
            category.CreatedAt = existingCategory.CreatedAt;
            category.IsSystemCategory = existingCategory.IsSystemCategory;
            category.SyncId = existingCategory.SyncId;
            category.IsDeleted = existingCategory.IsDeleted;
            category.SyncVersion = existingCategory.SyncVersion;
            category.LastSyncedUtc = existingCategory.LastSyncedUtc;
            category.TemplateBuilderId = existingCategory.TemplateBuilderId;
            category.TemplateBuilderSyncId = existingCategory.TemplateBuilderSyncId;
            // Looks up the parent's SyncId. When ParentCategoryId is null, no row matches, the
            // result is a null Guid?, and the sync link is cleared with it.
            category.ParentCategorySyncId = await _context.ItemCategories
                .Where(c => c.Id == category.ParentCategoryId)
                .Select(c => (Guid?)c.SyncId)
                .FirstOrDefaultAsync();

            // Server-side validation
            if (category.ParentCategoryId.HasValue)
            {
                // Verify parent belongs to same organization
                var parentExists = await _context.ItemCategories
                    .AnyAsync(c => c.Id == category.ParentCategoryId.Value &&
                                  c.OrganizationId == user.OrganizationId);

                // Errors are added to ModelState instead of returning right away, so both parent
                // checks can report in the same response.
                if (!parentExists)
                {
                    ModelState.AddModelError("ParentCategoryId", "Selected parent category is invalid.");
                }

                // Prevent circular references (setting descendant as parent)
                var descendants = await GetDescendantsAsync(id);
                // Rejects a chosen parent that lies inside this category's own subtree. The GET
                // dropdown hides such choices, but a posted form can still send any id.
                if (descendants.Contains(category.ParentCategoryId.Value))
                {
                    ModelState.AddModelError("ParentCategoryId",
                        "Cannot set a descendant as the parent (circular reference).");
                }
            }

            if (ModelState.IsValid)
            {
                try
                {
                    // Update attaches the posted instance with all columns marked modified, and
                    // SaveChangesAsync writes them in one statement.
                    _context.Update(category);
                    await _context.SaveChangesAsync();
                }
                catch (DbUpdateConcurrencyException)
                {
                    // On a concurrency failure, a row that no longer exists gives NotFound. Any
                    // other conflict is rethrown to the caller.
                    if (!await CategoryExistsAsync(category.Id))
                    {
                        return NotFound();
                    }
                    throw;
                }

                return RedirectToAction(nameof(Index));
            }

            // Repopulate ParentCategories dropdown, excluding self and descendants
            var allCategories = await _context.ItemCategories
                .Where(c => c.OrganizationId == user.OrganizationId && c.Id != id && !c.IsSystemCategory)
                .OrderBy(c => c.Name)
                .ToListAsync();

            // When validation fails, the dropdown is rebuilt the same way as in GET, so the form
            // shows again with the posted values and the errors.
            var invalidParentIds = await GetDescendantsAsync(id);
            var validParents = allCategories.Where(c => !invalidParentIds.Contains(c.Id)).ToList();

            ViewBag.ParentCategories = new SelectList(validParents, "Id", "Name", category.ParentCategoryId);

            return View(category);
        }

        /// <summary>
        /// ActionName maps this handler to the Delete route for POST requests.
        /// </summary>
        [HttpPost, ActionName("Delete")]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> DeleteConfirmed(int id)
        {
            var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == currentUserId);
            if (user == null)
            {
                return Unauthorized();
            }

            // ChildCategories is eagerly loaded, so the child check below sees the child rows
            // already stored.
            var category = await _context.ItemCategories
                .Include(c => c.ChildCategories)
                .FirstOrDefaultAsync(c => c.Id == id && c.OrganizationId == user.OrganizationId);

            if (category == null)
            {
                return NotFound();
            }

            // System categories cannot be deleted
            if (category.IsSystemCategory)
            {
                TempData["ErrorMessage"] = "System categories cannot be deleted.";
                return RedirectToAction(nameof(Index));
            }

            // Check if category has child categories
            if (category.ChildCategories != null && category.ChildCategories.Any())
            {
                // A category with children is not deleted. The user is sent back to the Delete
                // page with the same id.
                TempData["ErrorMessage"] = "Cannot delete category with child categories. Please move or delete child categories first.";
                return RedirectToAction("Delete", new { id });
            }

            // Use transaction to ensure all deletes are committed together
            var database = _context.Database;
            // All changes below are saved by one SaveChangesAsync inside this transaction. An
            // exception anywhere rolls back the whole batch.
            using (var transaction = await database.BeginTransactionAsync())
            {
                try
                {
                    // Cascade soft delete: Set IsDeleted = true and IsPendingSync = true for:
                    // 1. CategoryProperties (related category properties)
                    category.IsDeleted = true;
                    // Nothing is removed from the database. Rows are only flagged IsDeleted, and
                    // IsPendingSync marks them for the sync process.
                    category.IsPendingSync = true;
                    // The same flagging is applied to each table that links to the category by
                    // CategoryId: properties, item assignments, template assignments and
                    // template-builder option links.
                    var categoryProperties = await _context.CategoryProperties
                        .Where(cp => cp.CategoryId == id)
                        .ToListAsync();
                    foreach (var property in categoryProperties)
                    {
                        property.IsDeleted = true;
                        property.IsPendingSync = true;
                    }
                    
                    // 2. ItemCategoryAssignments
                    var categoryAssignments = await _context.ItemCategoryAssignments
                        .Where(ica => ica.CategoryId == id)
                        .ToListAsync();
                    foreach (var assignment in categoryAssignments)
                    {
                        assignment.IsDeleted = true;
                        assignment.IsPendingSync = true;
                    }
                    
                    // 3. ItemTemplateCategoryAssignments
                    var templateCategoryAssignments = await _context.ItemTemplateCategoryAssignments
                        .Where(itca => itca.CategoryId == id)
                        .ToListAsync();
                    foreach (var assignment in templateCategoryAssignments)
                    {
                        assignment.IsDeleted = true;
                        assignment.IsPendingSync = true;
                    }
                    
                    // 4. TemplateBuilderPropertyOptionCategory
                    var templateBuilderPropertyOptionCategories = await _context.TemplateBuilderPropertyOptionCategories
                        .Where(tbpoc => tbpoc.CategoryId == id)
                        .ToListAsync();
                    foreach (var tbpoc in templateBuilderPropertyOptionCategories)
                    {
                        tbpoc.IsDeleted = true;
                        tbpoc.IsPendingSync = true;
                    }

                    // 5. Clean up categoryId from Items' DirectCategoryIds JSON
                    var categorySyncId = category.SyncId.ToString();
                    // The Contains filter is a substring test on the JSON text, so it only narrows
                    // the candidates. Id 5 also matches "[15]" or "[50]". The exact match is done
                    // after deserializing.
                    var idStr = id.ToString();
                    // IgnoreQueryFilters turns off any global filters. That is why organization
                    // and IsDeleted are tested explicitly here.
                    var items = await _context.Items
                        .IgnoreQueryFilters()
                        .Where(i => i.OrganizationId == user.OrganizationId && !i.IsDeleted
                            && i.DirectCategoryIds != null && i.DirectCategoryIds.Contains(idStr))
                        .ToListAsync();
                    foreach (var item in items)
                    {
                        if (!string.IsNullOrEmpty(item.DirectCategoryIds))
                        {
                            // A stored JSON null deserializes to null, which is replaced by an
                            // empty list. Text that is not valid JSON throws and causes the
                            // rollback below.
                            var ids = System.Text.Json.JsonSerializer.Deserialize<List<int>>(item.DirectCategoryIds) ?? new List<int>();
                            // Remove takes out only the first matching element. It returns false
                            // for the "[15]"-style false matches, which leaves those items
                            // unchanged.
                            if (ids.Remove(id))
                            {
                                // An emptied list is stored as null instead of "[]". For example,
                                // [5] with id 5 becomes null, and [3,5] becomes "[3]".
                                item.DirectCategoryIds = ids.Count > 0 ? System.Text.Json.JsonSerializer.Serialize(ids) : null;
                                item.IsPendingSync = true;
                            }
                        }
                        // The SyncId list is only checked on items that matched the integer-id
                        // filter. Removing a sync id on its own does not set IsPendingSync.
                        if (!string.IsNullOrEmpty(item.DirectCategorySyncIds))
                        {
                            var syncIds = System.Text.Json.JsonSerializer.Deserialize<List<string>>(item.DirectCategorySyncIds) ?? new List<string>();
                            if (syncIds.Remove(categorySyncId))
                            {
                                item.DirectCategorySyncIds = syncIds.Count > 0 ? System.Text.Json.JsonSerializer.Serialize(syncIds) : null;
                            }
                        }
                    }

                    // 6. Clean up categoryId from ItemTemplates' DirectCategoryIds JSON
                    var templates = await _context.ItemTemplates
                        .IgnoreQueryFilters()
                        .Where(it => it.OrganizationId == user.OrganizationId && !it.IsDeleted
                            && it.DirectCategoryIds != null && it.DirectCategoryIds.Contains(idStr))
                        .ToListAsync();
                    // Templates go through the same prefilter, deserialize, remove and
                    // null-on-empty steps as items.
                    foreach (var template in templates)
                    {
                        if (!string.IsNullOrEmpty(template.DirectCategoryIds))
                        {
                            var ids = System.Text.Json.JsonSerializer.Deserialize<List<int>>(template.DirectCategoryIds) ?? new List<int>();
                            if (ids.Remove(id))
                            {
                                template.DirectCategoryIds = ids.Count > 0 ? System.Text.Json.JsonSerializer.Serialize(ids) : null;
                                template.IsPendingSync = true;
                            }
                        }
                        if (!string.IsNullOrEmpty(template.DirectCategorySyncIds))
                        {
                            var syncIds = System.Text.Json.JsonSerializer.Deserialize<List<string>>(template.DirectCategorySyncIds) ?? new List<string>();
                            if (syncIds.Remove(categorySyncId))
                            {
                                template.DirectCategorySyncIds = syncIds.Count > 0 ? System.Text.Json.JsonSerializer.Serialize(syncIds) : null;
                            }
                        }
                    }

                    // One SaveChangesAsync writes every tracked change, and the commit then makes
                    // them all final together.
                    await _context.SaveChangesAsync();
                    await transaction.CommitAsync();
                    TempData["SuccessMessage"] = $"Category '{category.Name}' deleted successfully.";
                    return RedirectToAction(nameof(Index));
                }
                catch (Exception ex)
                {
                    // Any failure in the block rolls back the transaction, logs the category id,
                    // and returns the user to the Delete page with an error message.
                    await transaction.RollbackAsync();
                    _logger.LogError(ex, "Error deleting category {CategoryId}", id);
                    TempData["ErrorMessage"] = "An error occurred while deleting the category. Please try again.";
                    return RedirectToAction("Delete", new { id });
                }
            }
        }

        // GET: /ItemCategories/ManageProperties/5
        public async Task<IActionResult> ManageProperties(int id)
        {
            // Same user and organization checks as the other actions. Properties and
            // ParentCategory are eagerly loaded for the view.
            var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == currentUserId);
            if (user == null)
            {
                return Unauthorized();
            }

            var category = await _context.ItemCategories
                .Include(c => c.Properties)
                .Include(c => c.ParentCategory)
                .FirstOrDefaultAsync(c => c.Id == id && c.OrganizationId == user.OrganizationId);

            if (category == null)
            {
                return NotFound();
            }

            // Get inherited properties for display in the view
            var inheritedProperties = new List<CategoryProperty>();
            if (category.ParentCategoryId.HasValue)
            {
                // Inherited properties come from the parent's effective set, not from this
                // category. A root category gets an empty list.
                inheritedProperties = await _categoryService.GetEffectivePropertiesAsync(category.ParentCategoryId.Value);
            }

            // The category's own properties are sorted by DisplayOrder and kept separate from the
            // inherited ones, so the view can show the two groups apart.
            var viewModel = new CategoryPropertiesViewModel
            {
                Category = category,
                Properties = category.Properties.OrderBy(p => p.DisplayOrder).ToList(),
                InheritedProperties = inheritedProperties
            };

            return View(viewModel);
        }
    }
}
