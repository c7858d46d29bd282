using System;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Flex.Models;
using Flex.ViewModels;
using Flex.Services;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq;

namespace Flex.Controllers
{
    public partial class BundleTemplatesController : Controller
    {
        [HttpPost] // the POST of the Instantiate form; the GET (id) is in BundleTemplatesController.DeleteAndInstantiateForm.cs
        public async Task<IActionResult> Instantiate(InstantiateBundleViewModel viewModel)
        {
            _logger.LogInformation("Starting Instantiate POST method with template ID {TemplateId}", viewModel.TemplateId);

            // Process dropdown properties
            await ProcessDropdownPropertySubmission(viewModel);
            
            // Log location ID
            if (viewModel.LocationId == null)
            {
                _logger.LogWarning("Location ID is missing in the submitted form");
                ModelState.AddModelError("LocationId", "Choose the location where the bundle's items will be created");
            }
            else
            {
                _logger.LogInformation("Location ID provided: {LocationId}", viewModel.LocationId);
            }

            if (!ModelState.IsValid)
            {
                _logger.LogWarning("ModelState is invalid. Errors:");
                foreach (var error in ModelState.Where(e => e.Value.Errors.Count > 0))
                {
                    _logger.LogWarning("- {Key}: {Error}", error.Key, string.Join(", ", error.Value.Errors.Select(e => e.ErrorMessage)));
                }
                
                var userOrgId = await GetUserOrganizationId();
                var locations = await _context.Locations
                    .Where(l => l.OrganizationId == userOrgId)
                    .OrderBy(l => l.Name)
                    .Select(l => new SelectListItem
                    {
                        Value = l.Id.ToString(),
                        Text = l.Name
                    })
                    .ToListAsync();
                var hierarchicalLocations = await BuildHierarchicalLocationList(userOrgId);
                viewModel.Locations = hierarchicalLocations;
                
                // Populate ViewBag for location selection modal
                ViewBag.Locations = hierarchicalLocations;
                
                // Populate dropdown options for all dropdown properties
                await PopulateDropdownPropertyOptions(viewModel);
                
                _logger.LogInformation("Returning view with validation errors");
                return View(viewModel);
            }

            _logger.LogInformation("ModelState is valid, proceeding with bundle instantiation");

            // Get the template
            var template = await _context.BundleTemplates
                .Include(t => t.Items)
                    .ThenInclude(i => i.Properties)
                        .ThenInclude(p => p.Calculations)
                .Include(t => t.Items)
                    .ThenInclude(i => i.ParentTemplateItem)
                .FirstOrDefaultAsync(t => t.Id == viewModel.TemplateId);

            if (template == null)
            {
                return NotFound();
            }

            // Verify organization ownership
            var orgId = await GetUserOrganizationId();
            if (template.OrganizationId != orgId)
            {
                return Forbid();
            }

            // Verify location ownership
            if (viewModel.LocationId != null)
            {
                var location = await _context.Locations.FindAsync(viewModel.LocationId);
                if (location == null || location.OrganizationId != orgId)
                {
                    _logger.LogWarning("Invalid location selected: Location {LocationId} not found or belongs to different organization", viewModel.LocationId);
                    ModelState.AddModelError("LocationId", "Invalid location selected");
                    
                    // Return to view with validation errors
                    viewModel.Locations = await _context.Locations
                        .Where(l => l.OrganizationId == orgId)
                        .OrderBy(l => l.Name)
                        .Select(l => new SelectListItem
                        {
                            Value = l.Id.ToString(),
                            Text = l.Name
                        })
                        .ToListAsync();
                    return View(viewModel);
                }
                _logger.LogInformation("Location verified: {LocationId} ({LocationName})", location.Id, location.Name);
            }

            _logger.LogInformation("All validations passed, beginning bundle instantiation");

            try
            {
                // Use transaction to ensure atomicity
                using var transaction = await _context.Database.BeginTransactionAsync();

                // Get current user info (do this once, outside the loop)
                var userId = _userManager.GetUserId(User);
                var userName = _userManager.GetUserName(User);

                // Determine how many bundles to create
                int bundleQuantity = Math.Max(1, viewModel.BundleQuantity);
                
                _logger.LogInformation("Creating {BundleQuantity} bundles from template '{TemplateName}'", 
                    bundleQuantity, template.Name);

                // Create multiple bundles based on bundleQuantity
                for (int bundleIndex = 0; bundleIndex < bundleQuantity; bundleIndex++)
                {
                    // Create the bundle entity
                    var bundle = new Bundle
                    {
                        Name = template.Name,
                        Description = template.Description,
                        BundleTemplateId = template.Id,
                        BundleTemplate = template,
                        LocationId = viewModel.LocationId.Value,
                        Location = await _context.Locations.FindAsync(viewModel.LocationId.Value),
                        OrganizationId = orgId,
                        Organization = await _context.Organizations.FindAsync(orgId),
                        CreatedBy = userName ?? userId,
                        IsActive = true,
                        IsDeleted = false
                    };

                    // Add bundle to database
                    _context.Bundles.Add(bundle);
                    await _context.SaveChangesAsync();

                    _logger.LogInformation("Created bundle entity {BundleNumber} of {BundleQuantity} with ID {BundleId}", 
                        bundleIndex + 1, bundleQuantity, bundle.Id);

                    // Dictionary to track template item ID to created item ID mappings
                    var templateItemToCreatedItemMap = new Dictionary<int, int>();
                    // All created item IDs per template item, in creation order
                    var createdIdsByTemplateItem = new Dictionary<int, List<int>>();

                    // First pass: Create items without parent relationships
                    _logger.LogInformation("Beginning first pass: creating items without parent relationships for bundle {BundleNumber}", bundleIndex + 1);
                    
                    // Create the items from each template item
                    foreach (var templateItemVM in viewModel.Items)
                    {
                        var templateItem = template.Items.FirstOrDefault(i => i.Id == templateItemVM.Id);
                        if (templateItem == null)
                        {
                            _logger.LogWarning("Template item not found for ID: {TemplateItemId}", templateItemVM.Id);
                            continue;
                        }

                        // Determine how many items to create based on quantity
                        int quantity = Math.Max(1, templateItem.Quantity);
                        _logger.LogInformation("Creating {Quantity} items for template item {TemplateItemName} (ID: {TemplateItemId})", 
                            quantity, templateItem.Name, templateItem.Id);

                        // Store the first created item's ID for parent-child mapping
                        int? firstCreatedItemId = null;

                        // Create multiple items if quantity > 1
                        for (int i = 0; i < quantity; i++)
                        {
                            // Create an item from the template
                            var itemName = templateItemVM.Name;
                            _logger.LogInformation("Creating item with name '{Name}'", itemName);
                            var item = new Item
                            {
                                Name = itemName,
                                Description = templateItemVM.Description,
                                LocationId = viewModel.LocationId,
                                OrganizationId = orgId,
                                BundleId = bundle.Id, // Link to the bundle
                                RowVersion = BitConverter.GetBytes(0)
                            };

                            // Log template and categorization data for debugging
                            _logger.LogInformation("Processing item {ItemName}: VM.ItemTemplateId={VMItemTemplateId}, DB.ItemTemplateId={DBItemTemplateId}", 
                                templateItemVM.Name, 
                                templateItemVM.ItemTemplateId?.ToString() ?? "NULL", 
                                templateItem.ItemTemplateId?.ToString() ?? "NULL");
                            
                            // Verify template exists before using it
                            var templateExists = templateItemVM.ItemTemplateId.HasValue && 
                                               await _context.ItemTemplates
                                                   .AnyAsync(t => t.Id == templateItemVM.ItemTemplateId!.Value && 
                                                                 t.OrganizationId == orgId);
                            
                            if (!templateExists)
                            {
                                // Template doesn't exist - clear the ID and continue
                                templateItemVM.ItemTemplateId = null;
                            }
                            
                            // CRITICAL: Always preserve TemplateId if set, even if Item Template is NULL
                            // This ensures bundle items created from templates can be identified in inventory
                            if (templateItemVM.ItemTemplateId.HasValue)
                            {
                                item.TemplateId = templateItemVM.ItemTemplateId; // Item's inventory template for categorization
                                _logger.LogInformation("Setting TemplateId={TemplateId} from bundle item's ItemTemplateId for item {ItemName}", 
                                    templateItemVM.ItemTemplateId, templateItemVM.Name);
                            }
                            else if (templateItem.ItemTemplateId.HasValue)
                            {
                                // Fallback to database value if view model doesn't have it
                                item.TemplateId = templateItem.ItemTemplateId;
                                _logger.LogWarning("View model missing ItemTemplateId for {ItemName}, using database value {ItemTemplateId}", 
                                    templateItemVM.Name, templateItem.ItemTemplateId);
                            }
                            else
                            {
                                _logger.LogError("CRITICAL: No ItemTemplateId found for {ItemName} - this item will NOT appear in inventory!", 
                                    templateItemVM.Name);
                            }
                            
                            // NOTE: We do NOT copy bundle template's CategoryId to item's CategoryId!
                            if (templateItem.CategoryId.HasValue)
                            {
                                _logger.LogInformation("Item will use CategoryId={CategoryId} from template", 
                                    templateItem.CategoryId);
                            }

                            _context.Items.Add(item);
                            await _context.SaveChangesAsync();
                            
                            // Get template ID to use for categories - use field value if available, otherwise fallback to template item
                            var templateIdForCategories = templateItemVM.ItemTemplateId ?? templateItem.ItemTemplateId;
                            
                            // IMPORTANT: Ensure Categories are properly copied from ItemTemplate to Item
                            // This is especially important for grid view to show the correct category badges
                            if (templateIdForCategories.HasValue)
                            {
                                var templateCategories = await _context.ItemTemplates
                                    .Where(t => t.Id == templateIdForCategories.Value)
                                    .SelectMany(t => t.Categories)
                                    .ToListAsync();
                                
                                // Copy each category to the item
                                foreach (var category in templateCategories)
                                {
                                    item.Categories.Add(category);
                                }
                                
                                // Save the item with newly added categories
                                if (templateCategories.Any())
                                {
                                    await _context.SaveChangesAsync();
                                    _logger.LogInformation("Copied {Count} categories from template {TemplateId} to item {ItemId}",
                                        templateCategories.Count, templateIdForCategories.Value, item.Id);
                                }
                            }

                            // Copy properties from template item, but ONLY if the category doesn't have a property with this name
                            var templateProperties = templateItem.Properties?.Select(p => p.PropertyName.ToLowerInvariant()).ToHashSet() ?? new HashSet<string>();
                            _logger.LogInformation("Template item has {Count} properties", templateProperties.Count);
                            
                            // Get categories and apply default properties (will check for existing properties)
                            if (templateItem.CategoryId.HasValue)
                            {
                                var categories = await _context.ItemCategories
                                    .Include(c => c.Properties)
                                    .FirstOrDefaultAsync(c => c.Id == templateItem.CategoryId.Value);

                                if (categories != null)
                                {
                                    _logger.LogInformation("Adding category {CategoryName} (ID={CategoryId}) to item {ItemId}",
                                        categories.Name, categories.Id, item.Id);
                                    
                                    // Log the dropdown properties defined in this category
                                    var dropdownProps = categories.Properties.Where(p => p.DataType == PropertyDataType.Dropdown).ToList();
                                    _logger.LogInformation("Category has {Count} dropdown properties", dropdownProps.Count);
                                    
                                    foreach (var dp in dropdownProps)
                                    {
                                        _logger.LogInformation("Dropdown property: {Name}, Options: {Options}, Required: {Required}", 
                                            dp.PropertyName, dp.Options, dp.IsRequired);
                                    }

                                    // First add the category to establish the parent-child relationship
                                    item.Categories.Add(categories);
                                    await _context.SaveChangesAsync();
                                    
                                    _logger.LogInformation("Successfully added category, now applying property defaults");
                                    
                                    // Then apply property defaults, but don't override existing properties with the same name
                                    await _categoryService.ApplyPropertyDefaultsAsync(item.Id, categories.Id, overrideExisting: false);
                                    
                                    // Refresh item to load properties that may have been added by category defaults
                                    await _context.Entry(item).ReloadAsync();
                                    await _context.Entry(item).Collection(i => i.Properties).LoadAsync();
                                    
                                    _logger.LogInformation("After applying property defaults, item has {Count} properties", item.Properties?.Count ?? 0);
                                }
                                else
                                {
                                    _logger.LogWarning("Category with ID={CategoryId} not found", templateItem.CategoryId.Value);
                                }
                            }

                            if (!createdIdsByTemplateItem.TryGetValue(templateItem.Id, out var trackedIds))
                            {
                                trackedIds = new List<int>();
                                createdIdsByTemplateItem[templateItem.Id] = trackedIds;
                            }
                            trackedIds.Add(item.Id);

                            // Track the first created item's ID for parent-child relationship mapping
                            if (firstCreatedItemId == null)
                            {
                                firstCreatedItemId = item.Id;
                                // Save the mapping between template item ID and created item ID
                                templateItemToCreatedItemMap[templateItem.Id] = item.Id;
                            }
                            
                            // Log the item creation to change log
                            await _changeLogService.LogItemCreatedAsync(item, userId);

                            // Save user-provided properties (values) from the template item
                            // Category defaults are already applied, so if a property exists, its value will be kept
                            if (templateItem.Properties != null)
                            {
                                // Check what properties the item already has (from category defaults)
                                var itemProperties = item.Properties?.Select(p => p.PropertyName.ToLowerInvariant()).ToHashSet() ?? new HashSet<string>();
                                _logger.LogInformation("Item already has {Count} properties after category defaults", itemProperties.Count);
                                
                                foreach (var templateProp in templateItem.Properties)
                                {
                                    var propertyNameLower = templateProp.PropertyName.ToLowerInvariant();
                                    var alreadyExists = itemProperties.Contains(propertyNameLower);
                                    
                                    // ALWAYS use the value from the view model, which the user may have edited in the UI
                                    // Fall back to template value only if view model somehow doesn't have this property
                                    var propertyVM = templateItemVM.Properties.FirstOrDefault(p => 
                                        p.Name.Equals(templateProp.PropertyName, StringComparison.OrdinalIgnoreCase) || 
                                        p.PropertyName.Equals(templateProp.PropertyName, StringComparison.OrdinalIgnoreCase));
                                    
                                    var valueToUse = propertyVM?.Value ?? templateProp.PropertyValue;
                                    
                                    // Look for a property with exactly the same name first
                                    var existingProperty = item.Properties?.FirstOrDefault(p => 
                                        p.PropertyName.Equals(templateProp.PropertyName, StringComparison.Ordinal));
                                    
                                    if (existingProperty != null)
                                    {
                                        _logger.LogInformation("Exact property name match found for {PropertyName}, updating value to: {Value}",
                                            templateProp.PropertyName, valueToUse);
                                        // Update value, keep the existing property (don't let category override bundle template value)
                                        existingProperty.PropertyValue = valueToUse;
                                    }
                                    else
                                    {
                                        // Check for case-insensitive match if exact match not found
                                        var caseInsensitiveMatch = item.Properties?.FirstOrDefault(p =>
                                            p.PropertyName.Equals(templateProp.PropertyName, StringComparison.OrdinalIgnoreCase));
                                        
                                        if (caseInsensitiveMatch != null)
                                        {
                                            _logger.LogInformation("Case-insensitive property name match found for {PropertyName}, updating value to: {Value}",
                                                templateProp.PropertyName, valueToUse);
                                            // Update value using the property's actual name to maintain consistency
                                            caseInsensitiveMatch.PropertyValue = valueToUse;
                                        }
                                        else
                                        {
                                            _logger.LogInformation("Creating new property {PropertyName} with value: {Value} for item {ItemId}",
                                                templateProp.PropertyName, valueToUse, item.Id);
                                            
                                            // Create a new property
                                            var newProperty = new ItemProperty
                                            {
                                                ItemId = item.Id,
                                                PropertyName = templateProp.PropertyName,  // Use exact name from template
                                                PropertyValue = valueToUse ?? string.Empty,
                                                BundleTemplateItemId = null
                                            };
                                            
                                            _context.ItemProperties.Add(newProperty);
                                        }
                                    }

                                    // Save after each property to ensure it's committed
                                    try {
                                        await _context.SaveChangesAsync();
                                    }
                                    catch (Exception ex) {
                                        _logger.LogError(ex, "Error saving property {PropertyName} for item {ItemId}", 
                                            templateProp.PropertyName, item.Id);
                                        
                                        if (ex.InnerException != null) {
                                            _logger.LogError("Inner exception: {InnerMessage}", ex.InnerException.Message);
                                        }
                                        
                                        // Continue with other properties instead of aborting
                                        _logger.LogWarning("Continuing with next property due to error with {PropertyName}", templateProp.PropertyName);
                                    }

                                    // Copy calculations
                                    var firstCalculation = templateProp.Calculations?.FirstOrDefault();
                                    if (firstCalculation != null)
                                    {
                                        try {
                                            // Create a calculation directly on the property using the ItemPropertyId
                                            var itemProp = item.Properties?.FirstOrDefault(p => p.PropertyName.Equals(templateProp.PropertyName, StringComparison.Ordinal));
                                            if (itemProp != null)
                                            {
                                                var calc = new PropertyCalculation
                                                {
                                                    ItemPropertyId = itemProp.Id,
                                                    Name = itemProp.PropertyName,
                                                    Expression = firstCalculation.Expression,
                                                    IsEnabled = true
                                                };
                                                
                                                _context.PropertyCalculations.Add(calc);
                                                await _context.SaveChangesAsync();
                                                
                                                // Mark item as having calculated properties
                                                item.HasCalculatedProperties = true;
                                                
                                                _logger.LogInformation("Added calculation with expression '{Expression}' to property {PropertyName}", 
                                                    firstCalculation.Expression, itemProp.PropertyName);
                                            }
                                            else
                                            {
                                                _logger.LogWarning("Could not find property {PropertyName} to add calculation", templateProp.PropertyName);
                                            }
                                        }
                                        catch (Exception ex) {
                                            _logger.LogError(ex, "Error adding calculation to property {PropertyName}", 
                                                templateProp.PropertyName);
                                            _logger.LogWarning("Continuing with next property due to error adding calculation");
                                        }
                                    }
                                }
                            }
                        } // End of quantity loop
                        
                        // Save all created items
                        await _context.SaveChangesAsync();
                    }

                    // Second pass: establish parent-child relationships
                    // Track the created item IDs of each template item for this bundle only
                    var createdItemsByTemplateItem = new Dictionary<int, List<int>>();
                    
                    // Query the items created for this bundle (to establish parent-child relationships)
                    var allCreatedItems = await _context.Items
                        .Where(i => i.OrganizationId == orgId && i.BundleId == bundle.Id)
                        .OrderBy(i => i.Id)
                        .ToListAsync();
                        
                    // Group created items by template item to handle multiple items with the same template
                    foreach (var templateItemVM in viewModel.Items)
                    {
                        var templateItem = template.Items.FirstOrDefault(i => i.Id == templateItemVM.Id);
                        if (templateItem != null)
                        {
                            int quantity = Math.Max(1, templateItem.Quantity);
                            var instanceIds = new List<int>();
                            
                            // Find all created items for this template item
                            var createdIds = createdIdsByTemplateItem.TryGetValue(templateItem.Id, out var ids) ? ids : new List<int>();
                            var matchingItems = allCreatedItems
                                .Where(i => createdIds.Contains(i.Id))
                                .OrderBy(i => i.Id)
                                .Take(quantity)
                                .ToList();
                                
                            foreach (var createdItem in matchingItems)
                            {
                                instanceIds.Add(createdItem.Id);
                            }
                            
                            createdItemsByTemplateItem[templateItem.Id] = instanceIds;
                            _logger.LogInformation("Found {Count} instances for template item {TemplateItemId} ({Name})",
                                instanceIds.Count, templateItem.Id, templateItem.Name);
                        }
                    }
                    
                    // Process parent-child relationships
                    foreach (var templateItemVM in viewModel.Items)
                    {
                        var templateItem = template.Items.FirstOrDefault(i => i.Id == templateItemVM.Id);
                        if (templateItem == null || !templateItem.ParentTemplateItemId.HasValue)
                        {
                            continue;
                        }

                        // Get the created items for the child template item
                        if (!createdItemsByTemplateItem.TryGetValue(templateItem.Id, out var childIds) || childIds.Count == 0)
                        {
                            _logger.LogWarning("No instances found for child template item {TemplateItemId}", templateItem.Id);
                            continue;
                        }

                        // Get the created items for the parent template item
                        if (!createdItemsByTemplateItem.TryGetValue(templateItem.ParentTemplateItemId.Value, out var parentIds) || parentIds.Count == 0)
                        {
                            _logger.LogWarning("No instances found for parent template item {TemplateItemId}", templateItem.ParentTemplateItemId.Value);
                            continue;
                        }
                        
                        for (int i = 0; i < childIds.Count; i++)
                        {
                            int childId = childIds[i];
                            // Assign children to parents in a round-robin fashion if multiple parents exist
                            int parentId = parentIds[i % parentIds.Count];
                            
                            // Find the child item to update
                            var childItem = await _context.Items.FindAsync(childId);
                            if (childItem != null)
                            {
                                _logger.LogInformation("Setting parent for item {ChildId} ({ChildName}) to {ParentId}",
                                    childItem.Id, childItem.Name, parentId);
                                
                                // Set the parent relationship
                                childItem.ParentItemId = parentId;
                                
                                // Log the relationship change
                                await _changeLogService.LogItemParentChangeAsync(childItem, null, parentId, userId);
                            }
                        }
                    }

                } // End of bundle loop

                // Save all changes
                await _context.SaveChangesAsync();

                // Commit the transaction
                _logger.LogInformation("All bundles and items created successfully, committing transaction");
                
                await transaction.CommitAsync();

                var totalBundles = bundleQuantity;
                var totalItems = bundleQuantity * template.Items.Sum(i => Math.Max(1, i.Quantity));
                
                _logger.LogInformation("Created {TotalBundles} bundles with a total of {TotalItems} items from template '{TemplateName}'", 
                    totalBundles, totalItems, template.Name);
                    
                TempData["SuccessMessage"] = $"Successfully created {totalBundles} bundle(s) with {totalItems} items from template '{template.Name}'";
                return RedirectToAction("Index", "Inventory", new { locationId = viewModel.LocationId });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error instantiating bundle template {TemplateId}: {ErrorMessage}", viewModel.TemplateId, ex.Message);
                
                if (ex.InnerException != null)
                {
                    _logger.LogError("Inner exception: {InnerErrorMessage}", ex.InnerException.Message);
                }
                
                _logger.LogError("Stack trace: {StackTrace}", ex.StackTrace);
                
                ModelState.AddModelError("", $"An error occurred while creating items from the template: {ex.Message}");
                
                var locations = await BuildHierarchicalLocationList(orgId);
                viewModel.Locations = locations;
                
                // Populate ViewBag for location selection modal and dropdown properties
                ViewBag.Locations = locations;
                await PopulateDropdownPropertyOptions(viewModel);
                
                return View(viewModel);
            }
        }
    }
}
