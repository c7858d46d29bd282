/*
 * Serves item-category pages and JSON endpoints to users who meet the ManageInventory policy. Each
 * action reads the NameIdentifier claim, loads the matching user, and limits every category query
 * to that user's OrganizationId. If no user matches, it returns Unauthorized. Index splits
 * categories into user-made and template-builder lists for the view. Details and GetDetails add
 * the effective properties from the category service. GetEditData returns the edit form's fields
 * along with the parents a category may move under. None of these actions save changes.
 */
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;

namespace Flex.Controllers
{
    [Authorize(Policy = "ManageInventory")]
    public partial class ItemCategoriesController : Controller
    {
        private readonly ApplicationDbContext _context;
        /// <summary>
        /// Used by Details and GetDetails to get a category's effective properties, which include
        /// properties that come from other categories.
        /// </summary>
        private readonly ICategoryService _categoryService;
        private readonly IDefaultCategoryService _defaultCategoryService;
        private readonly ILogger<ItemCategoriesController> _logger;

        public ItemCategoriesController(
            ApplicationDbContext context,
            ICategoryService categoryService,
            IDefaultCategoryService defaultCategoryService,
            ILogger<ItemCategoriesController> logger)
        {
            _context = context;
            _categoryService = categoryService;
            _defaultCategoryService = defaultCategoryService;
            _logger = logger;
        }

        public async Task<IActionResult> Index()
        {
            var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == currentUserId);
            // A missing user row ends the request here, because every query below filters on this
            // user's OrganizationId.
            if (user == null) return Unauthorized();

            // Load all categories for the organization
            var categories = await _context.ItemCategories
                .Include(c => c.ParentCategory)
                .Include(c => c.TemplateBuilder)
                .Include(c => c.ItemTemplates)
                .Where(c => c.OrganizationId == user.OrganizationId && !c.IsSystemCategory)
                .ToListAsync();

            // Count non-draft item templates per category
            var categoryItemCounts = categories.ToDictionary(
                c => c.Id, 
                c => c.ItemTemplates.Count(it => !it.IsDraft)
            );

            // Load all GlobalCategories with TemplateBuilder info
            var globalCategories = await _context.Set<TemplateBuilderGlobalCategory>()
                .Include(gc => gc.TemplateBuilder)
                .Where(gc => gc.TemplateBuilder.OrganizationId == user.OrganizationId && !gc.TemplateBuilder.IsDeleted)
                .ToListAsync();

            // Groups the link rows by category. For example, if category 7 is global for template
            // builders 3 and 5, it maps to a list of two entries. Categories with no links get no
            // key, which is why the view model falls back to an empty list.
            var globalCategoriesByCategory = globalCategories
                .GroupBy(gc => gc.CategoryId)
                .ToDictionary(
                    g => g.Key, 
                    g => g.Select(gc => new GlobalCategoryTbInfo { TemplateBuilderId = gc.TemplateBuilderId, TemplateBuilderName = gc.TemplateBuilder.Name }).ToList()
                );

            // Split: categories with TemplateBuilderId (TB-only) vs others (user-made)
            var userCategories = categories.Where(c => c.TemplateBuilderId == null);
            // Both filters run over the list already in memory, and each loaded category lands in
            // exactly one of the two sequences. System categories were excluded by the query
            // above.
            var tbCategories = categories.Where(c => c.TemplateBuilderId != null);

            // Only user categories carry the global template-builder links, and only
            // template-builder categories carry the builder's id and name. The count dictionary
            // has a key for every loaded category, so the zero default is only a fallback.
            var viewModel = new ItemCategoriesIndexViewModel
            {
                UserCategories = userCategories.Select(c => new CategoryListItem
                {
                    Id = c.Id,
                    Name = c.Name,
                    Description = c.Description,
                    ParentCategoryId = c.ParentCategoryId,
                    ParentCategoryName = c.ParentCategory?.Name,
                    ItemCount = categoryItemCounts.GetValueOrDefault(c.Id, 0),
                    GlobalForTemplateBuilders = globalCategoriesByCategory.GetValueOrDefault(c.Id, new List<GlobalCategoryTbInfo>())
                }),
                TemplateBuilderCategories = tbCategories.Select(c => new CategoryListItem
                {
                    Id = c.Id,
                    Name = c.Name,
                    Description = c.Description,
                    ParentCategoryId = c.ParentCategoryId,
                    ParentCategoryName = c.ParentCategory?.Name,
                    TemplateBuilderId = c.TemplateBuilderId,
                    TemplateBuilderName = c.TemplateBuilder?.Name,
                    ItemCount = categoryItemCounts.GetValueOrDefault(c.Id, 0)
                })
            };

            return View(viewModel);
        }

        // Show category details
        public async Task<IActionResult> Details(int? id)
        {
            // A missing route id returns NotFound before any database work.
            if (id == null) return NotFound();

            var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == currentUserId);
            if (user == null) return Unauthorized();

            // Because the match uses both Id and OrganizationId, a category belonging to another
            // organization comes back as NotFound rather than Unauthorized.
            var category = await _context.ItemCategories
                .Include(c => c.ParentCategory)
                .Include(c => c.ChildCategories)
                .Include(c => c.Properties)
                .Include(c => c.Items)
                .FirstOrDefaultAsync(c => c.Id == id && c.OrganizationId == user.OrganizationId);

            if (category == null) return NotFound();

            // Get inherited properties
            var inheritedProperties = await _categoryService.GetEffectivePropertiesAsync(category.Id);
            // The effective properties travel to the view through ViewBag, beside the category
            // model.
            ViewBag.EffectiveProperties = inheritedProperties;

            return View(category);
        }

        // AJAX endpoint for item category details
        [HttpGet]
        public async Task<IActionResult> GetDetails(int id)
        {
            var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == currentUserId);
            if (user == null) return Unauthorized();

            var category = await _context.ItemCategories
                .Include(c => c.ParentCategory)
                .Include(c => c.ChildCategories)
                .Include(c => c.Properties)
                .Include(c => c.ItemTemplates)
                .Include(c => c.TemplateBuilder)
                .FirstOrDefaultAsync(c => c.Id == id && c.OrganizationId == user.OrganizationId);

            // As in Details, a category from another organization looks the same to the caller as
            // one that does not exist.
            if (category == null) return NotFound();

            // Get inherited properties
            var inheritedProperties = await _categoryService.GetEffectivePropertiesAsync(category.Id);
            
            // itemCount counts only non-draft templates, the same way Index does. Timestamps are
            // converted to server local time and formatted with a 12-hour clock. A null UpdatedAt
            // stays null. isInherited is true when a property's CategoryId differs from this
            // category's id, meaning it came from another category.
            var result = new
            {
                id = category.Id,
                name = category.Name,
                description = category.Description,
                parentCategoryName = category.ParentCategory?.Name,
                isTemplateBuilderCategory = category.TemplateBuilderId.HasValue,
                templateBuilderName = category.TemplateBuilder?.Name,
                templateBuilderId = category.TemplateBuilderId,
                itemCount = category.ItemTemplates.Count(it => !it.IsDraft),
                childCategoriesCount = category.ChildCategories.Count,
                childCategories = category.ChildCategories.Select(c => new { c.Id, c.Name }).ToList(),
                createdAt = category.CreatedAt.ToLocalTime().ToString("MMM d, yyyy h:mm tt"),
                updatedAt = category.UpdatedAt?.ToLocalTime().ToString("MMM d, yyyy h:mm tt"),
                effectiveProperties = inheritedProperties.Select(p => new
                {
                    name = p.PropertyName,
                    defaultValue = p.DefaultValue,
                    dataType = p.DataType.ToString(),
                    isInherited = p.CategoryId != category.Id
                }).ToList()
            };

            return Json(result);
        }

        // AJAX endpoint for edit modal data
        [HttpGet]
        public async Task<IActionResult> GetEditData(int id)
        {
            var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == currentUserId);
            if (user == null) return Unauthorized();

            var category = await _context.ItemCategories
                .FirstOrDefaultAsync(c => c.Id == id && c.OrganizationId == user.OrganizationId);

            // The category being edited is matched only by id and organization. The system and
            // template-builder filters apply only to the parent candidates below.
            if (category == null) return NotFound();

            // Get available parent categories (exclude current category and its children)
            var allCategories = await _context.ItemCategories
                .Where(c => c.OrganizationId == user.OrganizationId && !c.IsSystemCategory && c.TemplateBuilderId == null)
                .ToListAsync();

            // Removing the category and its whole subtree keeps a category from being moved under
            // itself or its own descendants. For example, if 4 is the parent of 9 and 9 is the
            // parent of 12, editing 4 leaves out 4, 9 and 12.
            var descendantIds = GetAllDescendantIds(id, allCategories);
            var availableParents = allCategories
                .Where(c => c.Id != id && !descendantIds.Contains(c.Id))
                .Select(c => new { c.Id, c.Name })
                .OrderBy(c => c.Name)
                .ToList();

            // The current parentCategoryId is returned so the form can preselect it among the
            // name-sorted candidates.
            var result = new
            {
                id = category.Id,
                name = category.Name,
                description = category.Description,
                parentCategoryId = category.ParentCategoryId,
                availableParents = availableParents
            };

            return Json(result);
        }

        /// <summary>
        /// Walks parent links depth-first through the given list only, so descendants outside that
        /// list are not found. Each level scans the whole list, and there is no visited check, so
        /// the parent links must contain no cycle.
        /// </summary>
        private HashSet<int> GetAllDescendantIds(int categoryId, List<ItemCategory> allCategories)
        {
            var descendants = new HashSet<int>();
            var children = allCategories.Where(c => c.ParentCategoryId == categoryId);
            
            foreach (var child in children)
            {
                descendants.Add(child.Id);
                // Adds each child's own subtree, so that grandchildren and deeper levels are
                // included too.
                foreach (var descendantId in GetAllDescendantIds(child.Id, allCategories))
                {
                    descendants.Add(descendantId);
                }
            }
            
            // Returns an empty set when the category has no children in the list.
            return descendants;
        }
    }
}
