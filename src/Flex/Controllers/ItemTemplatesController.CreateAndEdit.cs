/*
 * Serves the create and edit screens for item templates, scoped to the signed-in user's
 * organization. The GET Create action seeds a view model from query values and, when the chosen
 * category belongs to that organization, pre-fills one property row per effective category
 * property. Both POST actions drop property-row validation errors, map the view model into a
 * request and pass it to the item template service with the request's abort token, redirecting to
 * Index on success. On failure they record model errors, reload the organization's non-system
 * categories for the dropdown and show the form again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using Flex.Services;
using Flex.ViewModels.Items;

namespace Flex.Controllers
{
    public partial class ItemTemplatesController : Controller
    {
        /// <summary>
        /// Query values let a link open the form with a category, name or description already
        /// chosen; any of them may be null.
        /// </summary>
        [Authorize(Policy = "ManageTemplates")]
        public async Task<IActionResult> Create(int? categoryId = null, string? name = null, string? description = null)
        {
            // The user's organization decides which categories are listed and whether the given
            // category id may load properties.
            var user = await _userManager.GetUserAsync(User);
            // Only the organization's non-system categories fill the dropdown, sorted by name.
            var categories = await _context.ItemCategories
                .Where(c => c.OrganizationId == user.OrganizationId && !c.IsSystemCategory)
                .OrderBy(c => c.Name)
                .ToListAsync();
            // categoryId becomes the selected value; when it is null no option is preselected.
            ViewBag.Categories = new SelectList(categories, "Id", "Name", categoryId);
            
            // Pre-populate the view model with query parameters
            var viewModel = new ItemTemplateViewModel
            {
                CategoryId = categoryId,
                Name = name,
                Description = description
            };
            
            // An id that is unknown or belongs to another organization skips property loading, so
            // the form shows the query values with no property rows.
            if (categoryId.HasValue && await _context.ItemCategories.AnyAsync(c => c.Id == categoryId.Value && c.OrganizationId == user.OrganizationId))
            {
                // The log line below casts this ViewBag value to Dictionary<string, List<string>>,
                // so the service's result must have that type or the cast throws.
                ViewBag.DropdownProperties = await _categoryService.GetDropdownPropertiesAsync(categoryId.Value);
                _logger.LogInformation("Retrieved {Count} dropdown properties for category {CategoryId}", 
                    ((Dictionary<string, List<string>>)ViewBag.DropdownProperties).Count, 
                    categoryId.Value);
                
                // Get all properties from category hierarchy (including Text and DataLink types)
                var categoryProperties = await _categoryService.GetEffectivePropertiesAsync(categoryId.Value);
                
                _logger.LogInformation("Retrieved {Count} category properties for category {CategoryId}", 
                    categoryProperties.Count, 
                    categoryId.Value);
                
                await _categoryService.GetDropdownPropertiesAsync(categoryId.Value);
                
                // Pre-populate properties from categories
                foreach (var property in categoryProperties)
                {
                    // Only the Dropdown data type counts as a dropdown; rows of every other type
                    // keep DropdownOptions null.
                    var isDropdownProperty = property.DataType == PropertyDataType.Dropdown;
                    var propertyName = property.PropertyName;
                    // A missing default becomes an empty string, so each pre-filled row has a
                    // non-null value.
                    var propertyValue = property.DefaultValue ?? string.Empty;
                    List<string>? options = null;
                    
                    // Options are parsed only for Dropdown properties with a non-empty Options
                    // string. Entries are split on commas, empties dropped and the rest trimmed,
                    // so "Red, Green,,Blue" gives ["Red", "Green", "Blue"].
                    if (isDropdownProperty && !string.IsNullOrEmpty(property.Options))
                    {
                        // Parse options from comma-separated format
                        options = property.Options
                            .Split(',', StringSplitOptions.RemoveEmptyEntries)
                            .Select(o => o.Trim())
                            .ToList();
                        
                        _logger.LogInformation("Added dropdown property {PropertyName} with {Count} options: {Options}", 
                            propertyName, options.Count, property.Options);
                    }
                    
                    // Each row keeps both the raw Options string and the parsed list, and is
                    // flagged IsFromCategory.
                    viewModel.Properties.Add(new ItemPropertyViewModel
                    {
                        PropertyName = propertyName,
                        PropertyValue = propertyValue,
                        IsDropdownProperty = isDropdownProperty,
                        DataType = property.DataType,
                        Options = property.Options,
                        DropdownOptions = options,
                        IsFromCategory = true
                    });
                    
                    _logger.LogInformation("Added property from category: {PropertyName}={Value}, DataType={DataType}", 
                        propertyName, propertyValue, property.DataType);
                }
            }
            
            // The same view serves both outcomes, with or without pre-filled rows.
            return View(viewModel);
        }

        /// <summary>
        /// Handles the submitted create form; the anti-forgery token and the ManageTemplates policy
        /// must both pass before the body runs.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageTemplates")]
        public async Task<IActionResult> Create(ItemTemplateViewModel viewModel)
        {
            // The user is passed to the service, and its organization is used again to reload the
            // category dropdown if the form is shown again.
            var user = await _userManager.GetUserAsync(User);
            
            // Debug logging for form submission
            _logger.LogInformation("Create ItemTemplate called with: Name={Name}, Category={CategoryId}, Properties={PropertyCount}", 
                viewModel.Name, viewModel.CategoryId, viewModel.Properties?.Count ?? 0);
            
            // Clear RowVersion from ModelState as it's optional for CREATE operations
            if (ModelState.ContainsKey("RowVersion"))
            {
                // Removing the RowVersion entry means a missing or malformed RowVersion can't make
                // a new template's form invalid.
                ModelState.Remove("RowVersion");
            }
            
            // Clear any ModelState issues with properties
            var propertiesToRemove = ModelState.Keys.Where(k => k.StartsWith("Properties[")).ToList();
            // Every key starting with "Properties[" is removed, so errors on property rows never
            // block the save.
            foreach (var key in propertiesToRemove)
            {
                ModelState.Remove(key);
            }
            
            // Log ModelState validation
            if (!ModelState.IsValid)
            {
                // Only keys that still have errors after the removals above are logged, one
                // warning per error.
                foreach (var key in ModelState.Keys)
                {
                    var state = ModelState[key];
                    if (state.Errors.Count > 0)
                    {
                        foreach (var error in state.Errors)
                        {
                            _logger.LogWarning("ModelState error - Key: {Key}, Error: {Error}, Exception: {Exception}", 
                                key, error.ErrorMessage, error.Exception?.Message ?? "none");
                        }
                    }
                }
            }
            
            // This is checked again after the logging, and only a valid model reaches the service.
            if (ModelState.IsValid)
            {
                // A null Properties list is replaced by an empty one, so the service always gets a
                // list; each row keeps its Id, name, value, type and raw options.
                var request = new CreateItemTemplateRequest
                {
                    Name = viewModel.Name,
                    Description = viewModel.Description,
                    CategoryId = viewModel.CategoryId,
                    Properties = (viewModel.Properties ?? new List<ItemPropertyViewModel>()).Select(p => new ItemTemplatePropertyInput
                    {
                        Id = p.Id,
                        PropertyName = p.PropertyName,
                        PropertyValue = p.PropertyValue,
                        DataType = p.DataType,
                        Options = p.Options
                    }).ToList()
                };

                CreateItemTemplateResult result;
                try
                {
                    // Passing HttpContext.RequestAborted lets the service stop if the client
                    // disconnects.
                    result = await _itemTemplateService.CreateTemplateAsync(request, user, HttpContext.RequestAborted);
                    TempData["SuccessMessage"] = result.SuccessMessage;
                    // The success message is kept in TempData so it survives the redirect to
                    // Index.
                    return RedirectToAction(nameof(Index));
                }
                catch (DbUpdateException ex)
                {
                    // Database errors are logged with the full exception before the message is
                    // chosen.
                    _logger.LogError(ex, "Database error creating item template: {Message}", ex.Message);
                    if (ex.InnerException != null)
                    {
                        _logger.LogError("Inner Exception: {Message}", ex.InnerException.Message);
                        // The table-missing case is found by text: the inner message must contain
                        // both "Invalid object name" and "ItemTemplates".
                        if (ex.InnerException.Message.Contains("Invalid object name") && ex.InnerException.Message.Contains("ItemTemplates"))
                        {
                            // This TempData message is kept for the next request, while the model
                            // error below shows on the redisplayed form.
                            TempData["ErrorMessage"] = "The ItemTemplates table does not exist. Please run the database migration.";
                            ModelState.AddModelError(string.Empty, "Database schema error: The ItemTemplates table is missing. Please run the migration script.");
                        }
                        else
                        {
                            // Other inner database errors show their own message on the form.
                            ModelState.AddModelError(string.Empty, $"Database error: {ex.InnerException.Message}");
                        }
                    }
                    else
                    {
                        ModelState.AddModelError(string.Empty, $"Database error: {ex.Message}");
                    }
                }
                catch (Exception ex)
                {
                    // Any other failure is logged and its message is shown on the form.
                    _logger.LogError(ex, "Error creating item template: {Message}", ex.Message);
                    if (ex.InnerException != null)
                    {
                        _logger.LogError("Inner Exception: {Message}", ex.InnerException.Message);
                    }
                    ModelState.AddModelError(string.Empty, $"An error occurred while creating the item template: {ex.Message}");
                }

                // request.CategoryId was copied from the view model, so the selected category
                // stays the same when the form is shown again.
                viewModel.CategoryId = request.CategoryId;
            }

            // Repopulate categories for the dropdown
            var categories = await _context.ItemCategories
                .Where(c => c.OrganizationId == user.OrganizationId && !c.IsSystemCategory)
                .OrderBy(c => c.Name)
                .ToListAsync();
            // Whether validation failed or the service threw, the form is shown again with the
            // submitted values and the category list rebuilt.
            ViewBag.Categories = new SelectList(categories, "Id", "Name", viewModel.CategoryId);
            return View(viewModel);
        }

        /// <summary>
        /// Handles the submitted edit form under the same anti-forgery and ManageTemplates checks
        /// as create.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageTemplates")]
        public async Task<IActionResult> Edit(int id, ItemTemplateViewModel viewModel)
        {
            // A route id that differs from the posted Id returns 404 before any lookup.
            if (id != viewModel.Id)
            {
                return NotFound();
            }

            // The user is sent to the service and scopes the category list if the form is shown
            // again.
            var user = await _userManager.GetUserAsync(User);

            // As on create, property rows never block the save; the service skips rows without a name.
            foreach (var key in ModelState.Keys.Where(k => k.StartsWith("Properties[")).ToList()) ModelState.Remove(key);

            // Only errors outside the property rows can stop the update here.
            if (ModelState.IsValid)
            {
                try
                {
                    // Besides the mapped rows, the request carries DeletedPropertyIds, which the
                    // service gets exactly as posted.
                    var result = await _itemTemplateService.EditTemplateAsync(new EditItemTemplateRequest
                        {
                            Id = viewModel.Id,
                            Name = viewModel.Name,
                            Description = viewModel.Description,
                            CategoryId = viewModel.CategoryId,
                            DeletedPropertyIds = viewModel.DeletedPropertyIds,
                            Properties = (viewModel.Properties ?? new List<ItemPropertyViewModel>()).Select(p => new ItemTemplatePropertyInput
                            {
                                Id = p.Id,
                                PropertyName = p.PropertyName,
                                PropertyValue = p.PropertyValue,
                                DataType = p.DataType,
                                Options = p.Options
                            }).ToList()
                        }, user, HttpContext.RequestAborted);

                    // The service reports a missing template through its result's NotFound flag,
                    // not by throwing, and that becomes a 404.
                    if (result.NotFound)
                    {
                        return NotFound();
                    }

                    TempData["SuccessMessage"] = result.SuccessMessage;
                    return RedirectToAction(nameof(Index));
                }
                catch (DbUpdateConcurrencyException)
                {
                    // On a concurrency conflict, a template that no longer exists gives 404;
                    // otherwise the user is asked to reload and retry.
                    if (!ItemTemplateExists(viewModel.Id))
                    {
                        return NotFound();
                    }
                    else
                    {
                        ModelState.AddModelError(string.Empty, "The record was modified by another user. Please reload the page and try again.");
                    }
                }
                catch (Exception ex)
                {
                    // Unlike create, the form shows a generic message here, and the exception text
                    // goes only to the log.
                    _logger.LogError(ex, "Error updating item template");
                    ModelState.AddModelError(string.Empty, "An error occurred while updating the item template.");
                }
            }

            var categories = await _context.ItemCategories
                .Where(c => c.OrganizationId == user.OrganizationId && !c.IsSystemCategory)
                .OrderBy(c => c.Name)
                .ToListAsync();
            // The dropdown is rebuilt the same way as in Create, with the posted category
            // selected.
            ViewBag.Categories = new SelectList(categories, "Id", "Name", viewModel.CategoryId);
            
            // Also add variable properties (including Text and DataLink) to ViewBag when a category is selected
            if (viewModel.CategoryId.HasValue)
            {
                // The same dropdown data that Create puts in DropdownProperties is stored here
                // under the VariableProperties key.
                ViewBag.VariableProperties = await _categoryService.GetDropdownPropertiesAsync(viewModel.CategoryId.Value);
                
                // Get all category properties (including Text and DataLink) from the category hierarchy
                var effectiveProperties = await _categoryService.GetEffectivePropertiesAsync(viewModel.CategoryId.Value);
                // This map is keyed by property name, so a later property with the same name
                // replaces an earlier one; with two rows named "Color", the last one returned is
                // kept.
                var categoryProperties = new Dictionary<string, CategoryProperty>();
                
                foreach (var prop in effectiveProperties)
                {
                    categoryProperties[prop.PropertyName] = prop;
                }
                
                // The view gets the category's properties by name, while the posted rows stay in
                // the view model.
                ViewBag.CategoryProperties = categoryProperties;
            }
            
            // The view is shown only when validation failed or an update error was turned into a
            // model error.
            return View(viewModel);
        }
    }
}
