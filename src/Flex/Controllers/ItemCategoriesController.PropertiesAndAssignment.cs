/*
 * Manages a category's properties and applies categories to items, always inside the signed-in
 * user's organization. Each action first finds the user from the NameIdentifier claim and returns
 * Unauthorized if no such user exists. It then loads the category or item filtered by that user's
 * OrganizationId, so an id from another organization gives NotFound. Adding and editing a property
 * normalize DefaultValue by the required flag and the data type, and they mark overrides by
 * checking the parent's properties from _categoryService. GET actions build view models, and the
 * matching POST actions hand the work to _categoryService.ApplyCategoryToItemAsync.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using System.Security.Claims;
using Flex.Services;

namespace Flex.Controllers
{
    [Authorize(Policy = "ManageInventory")]
    public partial class ItemCategoriesController : Controller
    {
        /// <summary>
        /// Adds a property to a category of the user's organization and returns to
        /// ManageProperties. The name check compares names exactly with string equality, so "Color"
        /// and "color" can both exist in one category.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> AddProperty(int categoryId, CategoryProperty property)
        {
            var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == currentUserId);
            
            if (user == null)
                return Unauthorized();

            // The Include loads the category's own properties so the duplicate-name check below
            // can run in memory on this single query.
            var category = await _context.ItemCategories
                .Include(c => c.Properties)
                .FirstOrDefaultAsync(c => c.Id == categoryId && c.OrganizationId == user.OrganizationId);

            if (category == null)
                return NotFound();

            // Verificar se já existe uma propriedade com o mesmo nome na categoria
            if (category.Properties.Any(p => p.PropertyName == property.PropertyName))
            {
                ModelState.AddModelError("PropertyName", "A property with this name already exists in this category.");
                // A duplicate name ends the request here and nothing is saved.
                return RedirectToAction("ManageProperties", new { id = categoryId });
            }

            // Configurar propriedades padrão
            property.CategoryId = categoryId;
            
            // Configurar valor padrão com base no tipo de dados
            if (!property.IsRequired)
            {
                // Se a propriedade não for obrigatória, deixar o valor padrão vazio
                if (string.IsNullOrWhiteSpace(property.DefaultValue))
                {
                    // These branches are exclusive and the order matters: a non-required property,
                    // even a Boolean, only has a blank default turned into an empty string, e.g. "
                    // " becomes "". A non-required Boolean keeps a typed "TRUE" unchanged.
                    property.DefaultValue = string.Empty;
                }
                // Remover a validação de DefaultValue para propriedades não obrigatórias
                ModelState.Remove("DefaultValue");
            }
            else if (property.DataType == PropertyDataType.Boolean)
            {
                // A required Boolean always stores "true" or "false". A blank value becomes
                // "false". Otherwise only a case-insensitive "true" gives "true", so "yes" or "1"
                // become "false".
                if (string.IsNullOrWhiteSpace(property.DefaultValue))
                {
                    property.DefaultValue = "false";
                }
                else
                {
                    // Converter para "true" ou "false" baseado no valor do campo
                    property.DefaultValue = property.DefaultValue.ToLower() == "true" ? "true" : "false";
                }
            }
            else if (property.DataType == PropertyDataType.ObjectGroup || property.DataType == PropertyDataType.MultiObjectGroup)
            {
                // Required object-group types only have blank defaults emptied. Required
                // properties of any other data type keep their posted DefaultValue as it is.
                if (string.IsNullOrWhiteSpace(property.DefaultValue))
                {
                    property.DefaultValue = string.Empty;
                }
                // Remover a validação de DefaultValue para propriedades do tipo Object e MultiObject
                ModelState.Remove("DefaultValue");
            }
            
            // Verificar se esta propriedade sobrescreve uma propriedade da categoria pai
            if (category.ParentCategoryId.HasValue)
            {
                // A parent category means the new property's name is compared with the parent's
                // properties from the service. A match, e.g. a parent "Weight" and a new "Weight",
                // sets the override flag. Without a match, the posted flag is kept.
                var parentProperties = await _categoryService.GetEffectivePropertiesAsync(category.ParentCategoryId.Value);
                if (parentProperties.Any(p => p.PropertyName == property.PropertyName))
                {
                    property.OverridesParentProperty = true;
                }
            }

            // CategoryId was set from the route argument above, so a CategoryId in the posted body
            // is replaced before the insert.
            _context.CategoryProperties.Add(property);
            await _context.SaveChangesAsync();

            return RedirectToAction("ManageProperties", new { id = categoryId });
        }

        /// <summary>
        /// Updates an existing property. The lookup needs both the property id and categoryId, so a
        /// property of another category gives NotFound even if the category itself belongs to the
        /// user.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> EditProperty(int categoryId, CategoryProperty property)
        {
            var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == currentUserId);
            
            if (user == null)
                return Unauthorized();

            var category = await _context.ItemCategories.FirstOrDefaultAsync(c => 
                c.Id == categoryId && c.OrganizationId == user.OrganizationId);

            if (category == null)
                return NotFound();

            var existingProperty = await _context.CategoryProperties.FirstOrDefaultAsync(p => 
                p.Id == property.Id && p.CategoryId == categoryId);

            if (existingProperty == null)
                return NotFound();

            // Verificar se o nome da propriedade foi alterado e se já existe outra propriedade com o mesmo nome
            if (existingProperty.PropertyName != property.PropertyName)
            {
                // This database check runs only when the name changed. It leaves out the property
                // itself, so saving without a rename never counts as a duplicate.
                var duplicateProperty = await _context.CategoryProperties.AnyAsync(p => 
                    p.CategoryId == categoryId && p.PropertyName == property.PropertyName && p.Id != property.Id);
                
                if (duplicateProperty)
                {
                    // TempData carries the message across the redirect to ManageProperties.
                    TempData["ErrorMessage"] = "A property with this name already exists in this category.";
                    return RedirectToAction("ManageProperties", new { id = categoryId });
                }
            }

            // Configurar valor padrão com base no tipo de dados
            if (!property.IsRequired)
            {
                // Se a propriedade não for obrigatória, deixar o valor padrão vazio
                if (string.IsNullOrWhiteSpace(property.DefaultValue))
                {
                    property.DefaultValue = string.Empty;
                }
                // Remover a validação de DefaultValue para propriedades não obrigatórias
                ModelState.Remove("DefaultValue");
            }
            else if (property.DataType == PropertyDataType.Boolean)
            {
                if (string.IsNullOrWhiteSpace(property.DefaultValue))
                {
                    property.DefaultValue = "false";
                }
                else
                {
                    // Converter para "true" ou "false" baseado no valor do campo
                    property.DefaultValue = property.DefaultValue.ToLower() == "true" ? "true" : "false";
                }
            }
            else if (property.DataType == PropertyDataType.ObjectGroup || property.DataType == PropertyDataType.MultiObjectGroup)
            {
                if (string.IsNullOrWhiteSpace(property.DefaultValue))
                {
                    property.DefaultValue = string.Empty;
                }
                // Remover a validação de DefaultValue para propriedades do tipo Object e MultiObject
                ModelState.Remove("DefaultValue");
            }

            // Posted values are copied onto the tracked entity, so SaveChangesAsync below writes
            // only these fields. CategoryId is not copied, so a property never moves to another
            // category here.
            existingProperty.PropertyName = property.PropertyName;
            existingProperty.DefaultValue = property.DefaultValue;
            existingProperty.DataType = property.DataType;
            existingProperty.IsRequired = property.IsRequired;
            existingProperty.DisplayOrder = property.DisplayOrder;
            existingProperty.Options = property.Options;
            // The posted flag is copied first. The parent check below runs only when that flag is
            // false and can only set it to true, never clear it.
            existingProperty.OverridesParentProperty = property.OverridesParentProperty;
            
            // Verificar novamente se esta propriedade sobrescreve uma propriedade da categoria pai
            if (category.ParentCategoryId.HasValue && !existingProperty.OverridesParentProperty)
            {
                var parentProperties = await _categoryService.GetEffectivePropertiesAsync(category.ParentCategoryId.Value);
                if (parentProperties.Any(p => p.PropertyName == property.PropertyName))
                {
                    // For example, renaming a property to match a parent property "Size" turns the
                    // flag on even if the form sent false.
                    existingProperty.OverridesParentProperty = true;
                }
            }

            // Saves the changes tracked on existingProperty. The posted property object was never
            // attached.
            await _context.SaveChangesAsync();

            TempData["SuccessMessage"] = "Property updated successfully";
            return RedirectToAction("ManageProperties", new { id = categoryId });
        }

        /// <summary>
        /// Deletes one property. The lookup goes through the Category navigation, so the property
        /// id, the categoryId and the organization must all match.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> DeleteProperty(int id, int categoryId)
        {
            var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == currentUserId);
            
            if (user == null)
                return Unauthorized();

            var property = await _context.CategoryProperties
                .Include(p => p.Category)
                .FirstOrDefaultAsync(p => p.Id == id && p.CategoryId == categoryId && p.Category.OrganizationId == user.OrganizationId);

            if (property == null)
                return NotFound();

            _context.CategoryProperties.Remove(property);
            await _context.SaveChangesAsync();

            return RedirectToAction("ManageProperties", new { id = categoryId });
        }

        /// <summary>
        /// Shows the items that can still receive this category: non-deleted items of the user's
        /// organization that don't have it yet. They are sorted by name and start unselected.
        /// </summary>
        public async Task<IActionResult> AssignToItems(int id)
        {
            var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == currentUserId);
            
            if (user == null)
                return Unauthorized();

            var category = await _context.ItemCategories.FirstOrDefaultAsync(c => 
                c.Id == id && c.OrganizationId == user.OrganizationId);

            if (category == null)
                return NotFound();

            var items = await _context.Items
                .Where(i => i.OrganizationId == user.OrganizationId && 
                          !i.IsDeleted && 
                          !i.Categories.Any(c => c.Id == id))
                .OrderBy(i => i.Name)
                .ToListAsync();

            var model = new AssignCategoryViewModel
            {
                CategoryId = id,
                CategoryName = category.Name,
                Items = items.Select(i => new ItemCategoryAssignmentViewModel
                {
                    ItemId = i.Id,
                    ItemName = i.Name,
                    IsSelected = false
                }).ToList()
            };

            return View(model);
        }

        /// <summary>
        /// Applies the category to each ticked item. The ticked ids are checked again in the
        /// database, so only existing, non-deleted items of the organization are used. If 5 are
        /// ticked and one was deleted in the meantime, 4 are applied and the message says 4.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> AssignToItems(AssignCategoryViewModel model)
        {
            var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == currentUserId);
            
            if (user == null)
                return Unauthorized();

            var category = await _context.ItemCategories.FirstOrDefaultAsync(c => 
                c.Id == model.CategoryId && c.OrganizationId == user.OrganizationId);

            if (category == null)
                return NotFound();

            var requestedItemIds = model.Items
                .Where(i => i.IsSelected)
                .Select(i => i.ItemId)
                .ToList();

            var selectedItemIds = await _context.Items
                .Where(i => requestedItemIds.Contains(i.Id) &&
                          i.OrganizationId == user.OrganizationId &&
                          !i.IsDeleted)
                .Select(i => i.Id)
                .ToListAsync();

            // Each service call is awaited before the next one starts, one call per item, and the
            // OverrideExistingProperties choice is passed to every call.
            foreach (var itemId in selectedItemIds)
            {
                await _categoryService.ApplyCategoryToItemAsync(itemId, model.CategoryId, model.OverrideExistingProperties);
            }

            TempData["SuccessMessage"] = $"Category '{category.Name}' assigned to {selectedItemIds.Count} items successfully.";
            return RedirectToAction("Details", new { id = model.CategoryId });
        }

        /// <summary>
        /// Shows the confirmation page for applying one category to one item. Both must belong to
        /// the organization, and the item must not be deleted.
        /// </summary>
        public async Task<IActionResult> ApplyCategory(int id, int itemId)
        {
            var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == currentUserId);
            
            if (user == null)
                return Unauthorized();

            var category = await _context.ItemCategories.FirstOrDefaultAsync(c => 
                c.Id == id && c.OrganizationId == user.OrganizationId);

            if (category == null)
                return NotFound();
            
            var item = await _context.Items.FirstOrDefaultAsync(i => 
                i.Id == itemId && i.OrganizationId == user.OrganizationId && !i.IsDeleted);

            if (item == null)
                return NotFound();
            
            // The property list for the view comes from the service for this category id.
            var properties = await _categoryService.GetEffectivePropertiesAsync(id);

            var model = new ApplyCategoryViewModel
            {
                CategoryId = id,
                CategoryName = category.Name,
                ItemId = itemId,
                ItemName = item.Name,
                Properties = properties
            };

            return View(model);
        }

        /// <summary>
        /// Applies the posted category to the posted item after two existence checks. Either one
        /// failing gives NotFound.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> ApplyCategory(ApplyCategoryViewModel model)
        {
            var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == currentUserId);
            
            if (user == null)
                return Unauthorized();

            var categoryInOrg = await _context.ItemCategories.AnyAsync(c => 
                c.Id == model.CategoryId && c.OrganizationId == user.OrganizationId);

            var itemInOrg = await _context.Items.AnyAsync(i => 
                i.Id == model.ItemId && i.OrganizationId == user.OrganizationId && !i.IsDeleted);

            if (!categoryInOrg || !itemInOrg)
                return NotFound();

            await _categoryService.ApplyCategoryToItemAsync(model.ItemId, model.CategoryId, model.OverrideExistingProperties);

            // The category and item names in this message come from the posted model, not from the
            // database.
            TempData["SuccessMessage"] = $"Category '{model.CategoryName}' applied to item '{model.ItemName}' successfully.";
            // On success, control goes to the item's page in InventoryController rather than back
            // to this controller.
            return RedirectToAction("Details", "Inventory", new { id = model.ItemId });
        }

        /// <summary>
        /// Collects the ids of all categories below categoryId, leaving out categoryId itself, in
        /// depth-first order with parents before children.
        /// </summary>
        private async Task<List<int>> GetDescendantsAsync(int categoryId)
        {
            var descendants = new List<int>();
            await AddDescendantsAsync(categoryId, descendants);
            return descendants;
        }

        /// <summary>
        /// Runs one query for each visited category. For example, if A has children B and C and B
        /// has child D, starting at A appends B, then D, then C, giving [B, D, C].
        /// </summary>
        private async Task AddDescendantsAsync(int categoryId, List<int> descendants)
        {
            var childIds = await _context.ItemCategories
                .Where(c => c.ParentCategoryId == categoryId)
                .Select(c => c.Id)
                .ToListAsync();

            foreach (var childId in childIds)
            {
                descendants.Add(childId);
                await AddDescendantsAsync(childId, descendants);
            }
        }

        /// <summary>
        /// Checks only that the id exists. It does not filter by organization.
        /// </summary>
        private async Task<bool> CategoryExistsAsync(int id)
        {
            return await _context.ItemCategories.AnyAsync(e => e.Id == id);
        }

        /// <summary>
        /// Returns a category's properties as JSON. Despite the plural name, categoryIds must be
        /// one positive integer: "3,4", "abc", "0" and "-2" all give BadRequest.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetCategoryProperties(string categoryIds)
        {
            var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == currentUserId);
            
            if (user == null)
                return Unauthorized();

            if (string.IsNullOrEmpty(categoryIds))
            {
                return BadRequest("No category ID provided.");
            }

            // Parse single category ID from string
            if (!int.TryParse(categoryIds, out int categoryId) || categoryId <= 0)
            {
                return BadRequest("Invalid category ID provided.");
            }

            // Verify category exists and belongs to user's organization
            var category = await _context.ItemCategories
                .FirstOrDefaultAsync(c => c.Id == categoryId && c.OrganizationId == user.OrganizationId);

            if (category == null)
            {
                // A category that is missing or belongs to another organization gives BadRequest
                // here, not NotFound as in the other actions.
                return BadRequest("Category not found.");
            }

            var allProperties = new List<object>();

            // Get properties for the category
            var properties = await _categoryService.GetEffectivePropertiesAsync(categoryId);

            foreach (var property in properties)
            {
                // Each entry uses the names shown. dataType is the enum member's name, and
                // categoryName is the requested category's name for every property returned by the
                // service.
                allProperties.Add(new
                {
                    propertyName = property.PropertyName,
                    defaultValue = property.DefaultValue,
                    dataType = property.DataType.ToString(),
                    categoryName = category.Name,
                    isRequired = property.IsRequired
                });
            }

            // The result has the form {"properties": [...]}, and a category whose service result
            // is empty gives an empty array.
            return Json(new { properties = allProperties });
        }
    }
}
