/*
 * Repairs property data types on item categories and their items, flattens a set of categories
 * into an indented tree, and creates categories from a JSON request. Each action first resolves
 * the signed-in user from the NameIdentifier claim and limits category lookups to that user's
 * OrganizationId. RefreshPropertyDataTypes changes one category's option-bearing Text properties
 * to Dropdown and saves. It then copies each category property's DataType and Options onto
 * same-named properties of non-deleted items in that category and saves again.
 * FixAllCategoryDataTypes applies the same change across the whole organization but leaves items
 * alone. CreateCategory checks the parent, saves the new row, then walks up the parent chain to
 * report its depth.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using System.Security.Claims;
using System.Text.Json;
using Markdig;

namespace Flex.Controllers;

public partial class ItemCategoriesController : Controller
{
    // Fix dropdown options being stored as Text type instead of Dropdown type
    [HttpGet]
    public async Task<IActionResult> RefreshPropertyDataTypes(int id)
    {
        var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
        var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == currentUserId);
        // If no user row matches the claim value, the action returns 401 before reading any
        // category data.
        if (user == null)
            return Unauthorized();

        // Load the category with its properties
        var category = await _context.ItemCategories
            .Include(c => c.Properties)
            .FirstOrDefaultAsync(c => c.Id == id && c.OrganizationId == user.OrganizationId);

        // Because the query also filters on OrganizationId, an id that belongs to another
        // organization returns 404 and nothing is changed.
        if (category == null)
            return NotFound();

        // First, fix any category properties that have Options but are incorrectly typed as Text
        int categoryPropertiesFixed = 0;
        foreach (var prop in category.Properties)
        {
            // Whitespace-only Options count as empty, so such a property stays Text. Only Text is
            // promoted, so a property with options and any other type is left unchanged.
            if (!string.IsNullOrWhiteSpace(prop.Options) && prop.DataType == PropertyDataType.Text)
            {
                _logger.LogInformation($"Fixing category property {prop.PropertyName} from Text to Dropdown (has options: {prop.Options})");
                prop.DataType = PropertyDataType.Dropdown;
                categoryPropertiesFixed++;
            }
        }

        if (categoryPropertiesFixed > 0)
        {
            await _context.SaveChangesAsync();
            _logger.LogInformation($"Fixed {categoryPropertiesFixed} category properties to use Dropdown type");
        }

        // Load all items in this category with their properties
        var items = await _context.Items
            .Include(i => i.Properties)
            .Include(i => i.Categories)
            .Where(i => !i.IsDeleted && i.Categories.Any(c => c.Id == id))
            .ToListAsync();

        // The item loop reads DataType from the same tracked category properties, so a property
        // just promoted here is copied to items as Dropdown.
        int updatedCount = 0;
        foreach (var item in items)
        {
            foreach (var categoryProperty in category.Properties)
            {
                // Find matching item property
                var itemProperty = item.Properties.FirstOrDefault(p =>
                    p.PropertyName == categoryProperty.PropertyName);

                // Matching uses exact, case-sensitive name equality. Item properties with no
                // category counterpart, and category properties an item lacks, are both skipped.
                if (itemProperty != null)
                {
                    bool changed = false;

                    // Sync data type
                    if (itemProperty.DataType != categoryProperty.DataType)
                    {
                        itemProperty.DataType = categoryProperty.DataType;
                        changed = true;
                    }

                    // Sync options
                    if (itemProperty.Options != categoryProperty.Options)
                    {
                        // Plain string inequality treats null and "" as different, so either one
                        // overwrites the other.
                        itemProperty.Options = categoryProperty.Options;
                        changed = true;
                    }

                    // This counts item properties, not items. A property whose type and options
                    // both differ adds 1; an item with two changed properties adds 2.
                    if (changed)
                        updatedCount++;
                }
            }
        }

        // When only category fixes happened, they were already saved above and this save finds
        // nothing new, but the message still reports both counts.
        if (updatedCount > 0 || categoryPropertiesFixed > 0)
        {
            await _context.SaveChangesAsync();
            TempData["SuccessMessage"] = $"Successfully updated {categoryPropertiesFixed} category properties and {updatedCount} item property data types.";
        }
        else
        {
            TempData["InfoMessage"] = "All properties already have the correct data types.";
        }

        return RedirectToAction(nameof(Details), new { id });
    }

    // One-time: Fix all category properties that are mistyped
    [HttpGet]
    [Authorize(Policy = "ManageInventory")]
    public async Task<IActionResult> FixAllCategoryDataTypes()
    {
        var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
        var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == currentUserId);
        if (user == null)
            return Unauthorized();

        // Load all categories with properties
        var categories = await _context.ItemCategories
            .Include(c => c.Properties)
            .Where(c => c.OrganizationId == user.OrganizationId)
            .ToListAsync();

        // Only category properties are changed here, so items keep their old types until
        // RefreshPropertyDataTypes is run for their category.
        int totalFixed = 0;
        foreach (var category in categories)
        {
            foreach (var prop in category.Properties)
            {
                if (!string.IsNullOrWhiteSpace(prop.Options) && prop.DataType == PropertyDataType.Text)
                {
                    _logger.LogInformation($"Fixing category {category.Name} property {prop.PropertyName} from Text to Dropdown");
                    prop.DataType = PropertyDataType.Dropdown;
                    totalFixed++;
                }
            }
        }

        if (totalFixed > 0)
        {
            await _context.SaveChangesAsync();
            TempData["SuccessMessage"] = $"Successfully fixed {totalFixed} category properties to use correct data types.";
        }
        else
        {
            TempData["InfoMessage"] = "All category properties already have correct data types.";
        }

        return RedirectToAction(nameof(Index));
    }

    /// <summary>
    /// Builds a depth-first, pre-order list with siblings sorted by Name and Level set to depth.
    /// For example, top-level A with child B, B with child C, and top-level D give A(0), B(1),
    /// C(2), D(0). A category whose parent is not in cats never appears, because the walk starts
    /// only from categories with no parent. ToDictionary throws on duplicate Ids. Each visit
    /// rescans cats for children, so the work grows with the square of the count.
    /// </summary>
    internal static List<CategoryListItem> BuildHierarchicalList(IEnumerable<Models.ItemCategory> cats, Func<Models.ItemCategory, CategoryListItem> mapFunc)
    {
        var categoryDict = cats.ToDictionary(c => c.Id);
        var result = new List<CategoryListItem>();

        // Add top-level categories (no parent) first
        var topLevelCategories = cats.Where(c => !c.ParentCategoryId.HasValue)
            .OrderBy(c => c.Name)
            .ToList();

        foreach (var topLevel in topLevelCategories)
        {
            AddCategoryAndChildren(topLevel, 0);
        }

        void AddCategoryAndChildren(Models.ItemCategory cat, int level)
        {
            var item = mapFunc(cat);
            // Overwrites any Level that mapFunc set, so the caller's mapping does not need to
            // compute depth.
            item.Level = level;
            result.Add(item);

            // Add children
            var children = cats.Where(c => c.ParentCategoryId == cat.Id)
                .OrderBy(c => c.Name)
                .ToList();

            foreach (var child in children)
            {
                AddCategoryAndChildren(child, level + 1);
            }
        }

        return result;
    }

    // POST endpoint for creating categories via modal
    [HttpPost]
    public async Task<IActionResult> CreateCategory([FromBody] ItemCategoriesController.CreateCategoryRequest request)
    {
        var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
        var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == currentUserId);
        if (user == null)
        {
            // Failures are returned as JSON with success false and an error text rather than as
            // HTTP error codes, and this includes the unauthorized case.
            return Json(new { success = false, error = "Unauthorized" });
        }

        if (string.IsNullOrWhiteSpace(request.Name))
        {
            return Json(new { success = false, error = "Name is required" });
        }

        if (request.ParentCategoryId.HasValue)
        {
            // The parent must belong to the user's organization and must not be a system category.
            // Otherwise the request is rejected before anything is written.
            var parentExists = await _context.ItemCategories
                .AnyAsync(c => c.Id == request.ParentCategoryId &&
                              c.OrganizationId == user.OrganizationId &&
                              !c.IsSystemCategory);
            if (!parentExists)
            {
                return Json(new { success = false, error = "Invalid parent category" });
            }
        }

        try
        {
            // Name and Description are trimmed. A null Description stays null because of the
            // null-conditional call.
            var newCategory = new ItemCategory
            {
                Name = request.Name.Trim(),
                Description = request.Description?.Trim(),
                ParentCategoryId = request.ParentCategoryId,
                OrganizationId = user.OrganizationId,
                CreatedAt = DateTime.UtcNow
            };

            _context.ItemCategories.Add(newCategory);
            // The row is saved before the response is built, so newCategory.Id holds the
            // database-generated key when it is returned.
            await _context.SaveChangesAsync();

            // descendantCount holds the number of ancestors, which is the new category's depth.
            // With a top-level parent P, the loop counts 1, then P has no parent, so the loop
            // stops and the level is 1. If P's parent G is top-level, the count is 2. A missing
            // ancestor or a zero id ends the walk early.
            int descendantCount = 0;
            if (request.ParentCategoryId.HasValue)
            {
                var currentParentId = request.ParentCategoryId;
                while (currentParentId.HasValue && currentParentId.Value != 0)
                {
                    descendantCount++;
                    // Runs one lookup per ancestor, unless EF already tracks that entity.
                    var parent = await _context.ItemCategories.FindAsync(currentParentId.Value);
                    if (parent == null || !parent.ParentCategoryId.HasValue)
                        break;
                    currentParentId = parent.ParentCategoryId;
                }
            }
            return Json(new
            {
                success = true,
                category = new
                {
                    id = newCategory.Id,
                    name = newCategory.Name,
                    description = newCategory.Description,
                    parentCategoryId = newCategory.ParentCategoryId,
                    level = descendantCount,
                    childrenCount = 0
                }
            });
        }
        catch (Exception ex)
        {
            // Any exception inside the try is logged with details, while the client receives only
            // a generic failure message.
            _logger.LogError(ex, "Error creating category");
            return Json(new { success = false, error = "Failed to create category" });
        }
    }
}
