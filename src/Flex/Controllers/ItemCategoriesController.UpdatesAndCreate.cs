/*
 * Handles category edits for the signed-in user's organization: single-category updates, batched
 * reparenting, linking categories to Template Builders, and the create form. Each action finds the
 * user from the name-identifier claim and limits category lookups to that user's organization, and
 * the edit paths refuse or skip categories that carry a TemplateBuilderId. Reparenting rejects a
 * parent found among the category's descendants, which GetAllDescendantIds works out from an
 * in-memory list of the organization's categories. The batched actions save all changes first and
 * only then call the optional ICategoryPropagationService from request services, so propagation
 * runs after the new state is stored. Create is a form post, and on any failure it shows the form
 * again with a rebuilt parent list.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Flex.Data;
using Flex.Models;
using Flex.Services;

namespace Flex.Controllers;

public partial class ItemCategoriesController : Controller
{
    /// <summary>
    /// JSON endpoint where every failure returns HTTP 200 with success=false and a message rather
    /// than an error status code.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> UpdateCategory([FromBody] UpdateCategoryRequest request)
    {
        var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
        // When no user row matches the claim value, the caller gets the Unauthorized JSON below
        // and nothing is read or changed.
        var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == currentUserId);
        if (user == null)
        {
            return Json(new { success = false, message = "Unauthorized" });
        }

        // The organization filter means an id that belongs to another organization gets the same
        // "not found" answer as an id that does not exist.
        var category = await _context.ItemCategories
            .FirstOrDefaultAsync(c => c.Id == request.Id && c.OrganizationId == user.OrganizationId);

        if (category == null)
        {
            return Json(new { success = false, message = "Category not found" });
        }

        // Don't allow editing categories that were auto-added by Template Builder's AddItemCategory option
        if (category.TemplateBuilderId != null)
        {
            return Json(new { success = false, message = "Cannot edit Template Builder-generated categories directly" });
        }

        // Detect whether the parent changed
        var parentChanged = category.ParentCategoryId != request.ParentCategoryId;

        // Validate parent category if provided
        if (request.ParentCategoryId.HasValue)
        {
            // A null ParentCategoryId skips all parent checks and makes the category a root.
            // Otherwise the parent must exist within the same organization.
            var parentExists = await _context.ItemCategories
                .AnyAsync(c => c.Id == request.ParentCategoryId && c.OrganizationId == user.OrganizationId);

            if (!parentExists)
            {
                return Json(new { success = false, message = "Invalid parent category" });
            }

            // Prevent circular references
            var allCategories = await _context.ItemCategories
                .Where(c => c.OrganizationId == user.OrganizationId)
                .ToListAsync();

            // The organization's categories are loaded once and passed in, so the descendant walk
            // runs in memory. For example, with A parent of B and B parent of C, moving A under C
            // is rejected when C is in the set returned for A.
            var descendantIds = GetAllDescendantIds(category.Id, allCategories);
            if (descendantIds.Contains(request.ParentCategoryId.Value))
            {
                return Json(new { success = false, message = "Cannot set parent to a descendant category" });
            }
        }

        // Name and Description are overwritten unconditionally, so a null Description clears the
        // stored value.
        category.Name = request.Name;
        category.Description = request.Description;
        // parentChanged was taken before this assignment. Computing it afterwards would always
        // give false.
        category.ParentCategoryId = request.ParentCategoryId;
        category.UpdatedAt = DateTime.UtcNow;

        await _context.SaveChangesAsync();

        // hierarchyChanged reports whether the stored parent differs from the requested one, even
        // when only the name or description was edited.
        return Json(new { success = true, hierarchyChanged = parentChanged });
    }

    /// <summary>
    /// Applies a batch of parent changes. Invalid entries are skipped one by one rather than
    /// failing the whole batch, and the response only summarises the counts.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> UpdateHierarchy([FromBody] UpdateHierarchyRequest request)
    {
        var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
        var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == currentUserId);
        if (user == null)
        {
            return Json(new { success = false, message = "Unauthorized" });
        }

        // Edits in the batch change these tracked entities in place, so a later entry's descendant
        // check already sees the parents set by earlier entries in the same request. Ids from
        // other organizations are never in this list, so they are skipped at the lookups below.
        var allCategories = await _context.ItemCategories
            .Where(c => c.OrganizationId == user.OrganizationId)
            .ToListAsync();

        var changedCategoryIds = new List<int>();

        foreach (var change in request.Changes)
        {
            var category = allCategories.FirstOrDefault(c => c.Id == change.CategoryId);
            if (category == null) continue;

            // Prevent editing Template Builder-generated categories
            if (category.TemplateBuilderId != null) continue;

            // Validate parent exists if provided
            if (change.ParentCategoryId.HasValue)
            {
                var parentExists = allCategories.Any(c => c.Id == change.ParentCategoryId);
                if (!parentExists) continue;

                // Prevent circular references
                var descendantIds = GetAllDescendantIds(category.Id, allCategories);
                if (descendantIds.Contains(change.ParentCategoryId.Value)) continue;
            }

            // A null ParentCategoryId moves the category to the root.
            category.ParentCategoryId = change.ParentCategoryId;
            category.UpdatedAt = DateTime.UtcNow;
            // The id is recorded even when the new parent equals the old one, so the count in the
            // message is of accepted entries, not of actual moves.
            changedCategoryIds.Add(category.Id);
        }

        // A single save covers the whole batch, and it happens before propagation.
        await _context.SaveChangesAsync();

        // Propagate to affected templates and items
        var categoryPropagationService = HttpContext.RequestServices.GetService<ICategoryPropagationService>();
        // These stay zero when the service is not registered or no entry was accepted.
        var templatesUpdated = 0;
        var itemsUpdated = 0;

        if (categoryPropagationService != null && changedCategoryIds.Any())
        {
            // Recalculation covers the whole organization, not only the changed categories.
            var result = await categoryPropagationService.RecalculateAllCategoriesForOrganizationAsync(user.OrganizationId);
            templatesUpdated = result.UpdatedTemplateCount;
            itemsUpdated = result.UpdatedItemCount;
        }

        return Json(new
        {
            success = true,
            message = $"Updated {changedCategoryIds.Count} category relationships. Propagated to {templatesUpdated} templates and {itemsUpdated} items."
        });
    }

    /// <summary>
    /// Each change links a category to a Template Builder (Add true) or unlinks it (Add false).
    /// Entries whose category or Template Builder fail the checks are skipped without any error.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> UpdateGlobalCategories([FromBody] UpdateGlobalCategoriesRequest request)
    {
        var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
        var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == currentUserId);
        if (user == null)
            return Json(new { success = false, message = "Unauthorized" });

        // Any exception is logged and turned into a generic failure response. A failure during
        // propagation comes after the save, so the saved links remain even though the response
        // reports a failure.
        try
        {
            var categoryPropagationService = HttpContext.RequestServices.GetService<ICategoryPropagationService>();

            // Track affected Template Builder IDs for propagation
            var affectedTbIds = new HashSet<int>();

            foreach (var change in request.Changes)
            {
                // Verify category belongs to org and is not TemplateBuilder-generated
                var category = await _context.ItemCategories
                    .FirstOrDefaultAsync(c => c.Id == change.CategoryId
                        && c.OrganizationId == user.OrganizationId
                        && c.TemplateBuilderId == null);
                if (category == null) continue;

                // Verify template builder belongs to org and is not deleted
                var tb = await _context.TemplateBuilders
                    .FirstOrDefaultAsync(t => t.Id == change.TemplateBuilderId
                        && t.OrganizationId == user.OrganizationId
                        && !t.IsDeleted);
                if (tb == null) continue;

                // Adding a category also links its ancestors. For example, with C under B under A,
                // adding C to Template Builder 5 creates links for C, B and A unless they exist
                // already. Without the service, only C itself is linked.
                if (change.Add)
                {
                    // When adding a category, also add all ancestors
                    var categoryIdsToAdd = new HashSet<int> { change.CategoryId };
                    if (categoryPropagationService != null)
                    {
                        var ancestors = await categoryPropagationService.GetAncestorCategoryIdsAsync(change.CategoryId);
                        foreach (var ancestorId in ancestors)
                        {
                            categoryIdsToAdd.Add(ancestorId);
                        }
                    }

                    foreach (var catId in categoryIdsToAdd)
                    {
                        // The Local set is checked first, so links added earlier in this same
                        // unsaved batch are found. Otherwise two changes adding sibling categories
                        // with the shared parent A would add the A link twice.
                        var existing = _context.Set<TemplateBuilderGlobalCategory>().Local
                            .FirstOrDefault(gc => gc.CategoryId == catId
                                && gc.TemplateBuilderId == change.TemplateBuilderId)
                            ?? await _context.Set<TemplateBuilderGlobalCategory>()
                            .FirstOrDefaultAsync(gc => gc.CategoryId == catId
                                && gc.TemplateBuilderId == change.TemplateBuilderId);

                        if (existing == null)
                        {
                            _context.Set<TemplateBuilderGlobalCategory>().Add(new TemplateBuilderGlobalCategory
                            {
                                CategoryId = catId,
                                TemplateBuilderId = change.TemplateBuilderId
                            });
                        }
                    }

                    // The Template Builder counts as affected even if every link already existed.
                    affectedTbIds.Add(change.TemplateBuilderId);
                }
                else
                {
                    // Removal deletes only this one link and leaves ancestor links in place. It
                    // queries the database, not Local, so a link added earlier in the same batch
                    // and not yet saved is not found here.
                    var existing = await _context.Set<TemplateBuilderGlobalCategory>()
                        .FirstOrDefaultAsync(gc => gc.CategoryId == change.CategoryId
                            && gc.TemplateBuilderId == change.TemplateBuilderId);

                    if (existing != null)
                    {
                        _context.Set<TemplateBuilderGlobalCategory>().Remove(existing);
                        affectedTbIds.Add(change.TemplateBuilderId);
                    }
                }
            }

            // One save covers every link that was added or removed in the batch.
            await _context.SaveChangesAsync();

            // Propagate categories to all affected ItemTemplates
            if (categoryPropagationService != null)
            {
                // Each affected Template Builder is synced once, because the HashSet collapses
                // repeated ids. The same set gives the count in the message below.
                foreach (var tbId in affectedTbIds)
                {
                    await categoryPropagationService.SyncTemplateBulderCategoriesToItemTemplatesAsync(tbId);
                }
            }

            return Json(new { success = true, message = $"Updated global categories for {affectedTbIds.Count} Template Builder(s)" });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating global categories");
            return Json(new { success = false, message = "Failed to update global categories" });
        }
    }

    // GET: ItemCategories/Create
    public async Task<IActionResult> Create()
    {
        var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
        var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == currentUserId);
        if (user == null)
        {
            return Unauthorized();
        }

        // The parent dropdown lists the organization's non-system categories in order of name.
        var categories = await _context.ItemCategories
            .Where(c => c.OrganizationId == user.OrganizationId && !c.IsSystemCategory)
            .OrderBy(c => c.Name)
            .ToListAsync();

        ViewBag.ParentCategories = new SelectList(categories, "Id", "Name");
        return View();
    }

    // POST: ItemCategories/Create
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create([Bind("Name,Description,ParentCategoryId")] ItemCategory category)
    {
        // Bind limits binding to Name, Description and ParentCategoryId. The organization always
        // comes from the user record, never from the form.
        var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
        var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == currentUserId);
        if (user == null)
        {
            return Unauthorized();
        }

        category.OrganizationId = user.OrganizationId;

        // Validate parent category if provided
        if (category.ParentCategoryId.HasValue)
        {
            // An invalid parent adds a model error instead of returning at once, so it is shown
            // together with any other validation errors when the form is displayed again.
            var parentExists = await _context.ItemCategories
                .AnyAsync(c => c.Id == category.ParentCategoryId && c.OrganizationId == user.OrganizationId);

            if (!parentExists)
            {
                ModelState.AddModelError(nameof(category.ParentCategoryId), "Selected parent category is invalid.");
            }
        }

        // Remove validation for navigation properties
        ModelState.Remove("RowVersion");
        // These properties are not bound from the form. Removing their ModelState entries keeps
        // them from making the model invalid.
        ModelState.Remove("Organization");
        ModelState.Remove("Items");
        ModelState.Remove("ChildCategories");
        ModelState.Remove("Properties");

        if (ModelState.IsValid)
        {
            try
            {
                _logger.LogInformation(
                    "Attempting to create new category: Name={Name}, Description={Description}, OrganizationId={OrgId}, ParentCategoryId={ParentId}, CreatedAt={CreatedAt}", 
                    category.Name,
                    category.Description,
                    category.OrganizationId,
                    category.ParentCategoryId,
                    category.CreatedAt
                );

                // Verify the organization exists
                var org = await _context.Organizations.FindAsync(category.OrganizationId);
                if (org == null)
                {
                    _logger.LogError("Failed to find organization with ID {OrgId}", category.OrganizationId);
                    ModelState.AddModelError("", "Organization not found");
                    // The outer catch below adds a second model error carrying this exception's
                    // message.
                    throw new Exception($"Organization with ID {category.OrganizationId} not found");
                }

                _context.ItemCategories.Add(category);
                
                _logger.LogInformation("Added category to context, attempting to save");
                // Save changes within a transaction and log result
                using (var transaction = await _context.Database.BeginTransactionAsync())
                {
                    try
                    {
                        // If saving fails, the transaction is rolled back and the exception is
                        // rethrown to the outer catch, which puts its message on the form.
                        var result = await _context.SaveChangesAsync();
                        await transaction.CommitAsync();
                        _logger.LogInformation("Transaction committed successfully");
                        _logger.LogInformation(
                            "Category created successfully. {Name} (ID: {Id}). SaveChanges returned: {Result}",
                            category.Name, 
                            category.Id,
                            result
                        );
                        
                        TempData["SuccessMessage"] = $"Category '{category.Name}' created successfully.";
                        // On success the browser is redirected to Index, and the TempData message
                        // is kept for that next request.
                        return RedirectToAction(nameof(Index));
                    }
                    catch (Exception innerEx)
                    {
                        await transaction.RollbackAsync();
                        _logger.LogError(innerEx, "Error during transaction save: {ErrorMessage}", innerEx.Message);
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating category {CategoryName}: {ErrorMessage}", category.Name, ex.Message);

                // The raw exception message is shown to the user in the form's summary.
                ModelState.AddModelError("", "Failed to create category: " + ex.Message);
            }
        }
        else
        {
            // Log validation errors
            foreach (var modelError in ModelState)
            {
                // Each validation error is logged under its field key before the form is shown
                // again.
                foreach (var error in modelError.Value.Errors)
                {
                    _logger.LogWarning("ModelState error for {Key}: {Error}", modelError.Key, error.ErrorMessage);
                }
            }
        }

        // If we got this far, something failed, redisplay form
        var categories = await _context.ItemCategories
            .Where(c => c.OrganizationId == user.OrganizationId && !c.IsSystemCategory)
            .OrderBy(c => c.Name)
            .ToListAsync();

        // ViewBag does not carry over between requests, so the list is rebuilt here with the
        // posted parent preselected.
        ViewBag.ParentCategories = new SelectList(categories, "Id", "Name", category.ParentCategoryId);
        return View(category);
    }

    public record UpdateHierarchyRequest(List<HierarchyChange> Changes);
    public record HierarchyChange(int CategoryId, int? ParentCategoryId);
    /// <summary>
    /// Description and ParentCategoryId are nullable. A null parent makes the category a root.
    /// </summary>
    public record UpdateCategoryRequest(int Id, string Name, string? Description, int? ParentCategoryId);
    public record UpdateGlobalCategoriesRequest(List<GlobalCategoryChange> Changes);
    /// <summary>
    /// Add true creates the link together with ancestor links. False removes only this one link.
    /// </summary>
    public record GlobalCategoryChange(int CategoryId, int TemplateBuilderId, bool Add);
    /// <summary>
    /// The two override flags default to false when they are left out.
    /// </summary>
    public record CreateCategoryRequest(
        string Name,
        string? Description,
        int? ParentCategoryId,
        bool HasPropertyOverrides = false,
        bool HasSectionStructureOverrides = false
    );
}
