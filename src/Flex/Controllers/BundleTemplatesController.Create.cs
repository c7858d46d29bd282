/*
 * Creates a bundle template and its tree of items from a posted form, inside one database
 * transaction. The template is saved first so its key can be stamped on each item. Items are then
 * saved one at a time so each gets a database key, and a dictionary maps the form's temporary item
 * IDs to those keys. A second pass links children to parents through that dictionary, a third adds
 * each item's properties and optional calculations, and after the commit a last pass fills in any
 * parent link still empty. When validation or any step fails, the form is shown again with
 * category and vendor lists for the user's organization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Flex.Data;
using Flex.Filters;
using Flex.Models;
using Flex.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore.Storage;

namespace Flex.Controllers
{
    public partial class BundleTemplatesController : Controller
    {
        /// <summary>
        /// Handles the form post only, and the request must carry a valid anti-forgery token and
        /// satisfy the "SuperAdmin" authorization policy. On success it redirects to Index;
        /// otherwise it returns the Create view with the same view model.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "SuperAdmin")]
        public async Task<IActionResult> Create(BundleTemplateViewModel viewModel)
        {
            _logger.LogInformation("Create method called");
            _logger.LogInformation("Model state is valid: {Valid}", ModelState.IsValid);

            // Only a valid model reaches the database. An invalid one skips to logging each
            // validation error and redisplaying the form.
            if (ModelState.IsValid)
            {
                // Any exception in this block is caught below and shown as a model error. If it is
                // thrown before CommitAsync, disposing the uncommitted transaction rolls back the
                // template, items and properties saved so far.
                try
                {
                    // Use a transaction to ensure data consistency
                    using var transaction = await _context.Database.BeginTransactionAsync();

                    var user = await _userManager.GetUserAsync(User);
                    // When no signed-in user is found, the template is recorded as created by
                    // "System".
                    var createdBy = user?.UserName ?? "System";

                    // Create the template
                    var template = new BundleTemplate
                    {
                        Name = viewModel.Name,
                        Description = viewModel.Description,
                        VendorId = viewModel.VendorId,
                        WholesalePrice = viewModel.WholesalePrice,
                        VendorPartNumber = viewModel.VendorPartNumber,
                        OrganizationId = await GetUserOrganizationId(),
                        CreatedBy = createdBy,
                        // Initialize an empty collection of items
                        Items = new List<BundleTemplateItem>()
                    };

                    // Add the template first
                    _context.BundleTemplates.Add(template);
                    // Saving here makes the database assign template.Id, which every item below
                    // needs as its BundleTemplateId.
                    await _context.SaveChangesAsync();

                    _logger.LogInformation("Created template with ID {Id}", template.Id);

                    // First pass - create all items without parent relationships
                    var tempIdMap = new Dictionary<int, int>();

                    // Each item is saved on its own so that item.Id is filled in right away.
                    // Parents are left null because a parent may come later in the list and have
                    // no key yet. If two items share a TempId, the later one overwrites the
                    // earlier entry in the map.
                    foreach (var itemViewModel in viewModel.Items)
                    {
                        // Create item from the view model
                        var item = new BundleTemplateItem
                        {
                            Name = itemViewModel.Name,
                            Description = itemViewModel.Description,
                            BundleTemplateId = template.Id,
                            Quantity = itemViewModel.Quantity,
                            CategoryId = itemViewModel.CategoryId,
                            ItemTemplateId = itemViewModel.ItemTemplateId,
                            ParentTemplateItemId = null
                        };
                        
                        _context.BundleTemplateItems.Add(item);
                        await _context.SaveChangesAsync();
                        
                        // Map the temporary ID to the actual database ID
                        tempIdMap[itemViewModel.TempId] = item.Id;

                        _logger.LogInformation("Created template item {ItemId} with name {Name}",
                            item.Id, item.Name);
                    }

                    // Second pass - set up parent relationships using the mapping
                    foreach (var itemViewModel in viewModel.Items)
                    {
                        // Example: items with TempId -1 and -2, where -2 names -1 as its parent.
                        // The first pass saves them as 40 and 41 and maps -1 to 40 and -2 to 41,
                        // so here item 41 gets parent 40.
                        if (itemViewModel.ParentTemplateItemId.HasValue)
                        {
                            var parentTempId = itemViewModel.ParentTemplateItemId.Value;

                            _logger.LogInformation("Create: Processing parent relation for item {ItemName} (TempId: {TempId}), Parent TempId: {ParentTempId}",
                                itemViewModel.Name, itemViewModel.TempId, parentTempId);

                            // Every item's TempId was put in the map during the first pass, so
                            // this lookup finds a key.
                            var itemId = tempIdMap[itemViewModel.TempId];
                            
                            // A positive parent ID may be a direct database reference
                            if (parentTempId > 0)
                            {
                                // A positive parent value is taken as a real item key and accepted
                                // only if that item belongs to this new template. Zero and
                                // negative values go to the map lookup in the else branch.
                                var itemToUpdate = await _context.BundleTemplateItems.FindAsync(itemId);
                                
                                // Check whether the parent exists in this bundle
                                var isParentInDatabase = await _context.BundleTemplateItems
                                    .AnyAsync(p => p.Id == parentTempId && p.BundleTemplateId == template.Id);
                                
                                // If either check fails, nothing is logged and the item keeps a
                                // null parent until the pass after the commit looks at it again.
                                if (itemToUpdate != null && isParentInDatabase)
                                {
                                    // This is a direct database ID reference - use it
                                    itemToUpdate.ParentTemplateItemId = parentTempId;
                                    _logger.LogInformation("Set direct parent ID {ParentId} for item {ItemId}", parentTempId, itemId);
                                    await _context.SaveChangesAsync();
                                }
                            }
                            else
                            {
                                // If this is a temporary negative ID, map it to the real ID
                                if (tempIdMap.TryGetValue(parentTempId, out var parentId))
                                {
                                    // Update the database record to link to the parent
                                    var itemToUpdate = await _context.BundleTemplateItems.FindAsync(itemId);
                                    // FindAsync returns the item this context already tracks from
                                    // the first pass, so the change below is saved on that same
                                    // entity.
                                    if (itemToUpdate != null)
                                    {
                                        itemToUpdate.ParentTemplateItemId = parentId;
                                        _logger.LogInformation("Updated parent relation for item {ItemId} to parent {ParentId}", itemId, parentId);
                                        await _context.SaveChangesAsync();
                                    }
                                }
                                else
                                {
                                    // An unmapped parent temp ID leaves the item without a parent.
                                    // The whole map is logged so the posted IDs can be compared
                                    // with the keys that were created.
                                    _logger.LogWarning("Could not find mapping for parent temp ID {ParentTempId} - logging all mappings:", parentTempId);
                                    foreach (var mapping in tempIdMap)
                                    {
                                        _logger.LogInformation("  TempId {TempId} -> ActualId {ActualId}", mapping.Key, mapping.Value);
                                    }
                                }
                            }
                        }
                    }

                    // Add properties after items are saved
                    foreach (var itemViewModel in viewModel.Items)
                    {
                        // Properties are added only after all items exist, and each is tied to the
                        // database key the map gives for its item.
                        var itemId = tempIdMap[itemViewModel.TempId];

                        // Process properties
                        if (itemViewModel.Properties != null && itemViewModel.Properties.Any())
                        {
                            _logger.LogInformation("Processing {Count} object-style properties for item {ItemId}",
                                itemViewModel.Properties.Count, itemId);

                            foreach (var propertyModel in itemViewModel.Properties)
                            {
                                // Properties with a blank name are skipped, so their value and any
                                // calculation are dropped.
                                if (string.IsNullOrWhiteSpace(propertyModel.Name))
                                    continue;

                                // The property is tied to the template item through
                                // BundleTemplateItemId, with ItemId left null.
                                var itemProperty = new ItemProperty
                                {
                                    BundleTemplateItemId = itemId,
                                    ItemId = null, // For template items, we use BundleTemplateItemId not ItemId
                                    PropertyName = propertyModel.Name,
                                    PropertyValue = propertyModel.Value
                                };
                                
                                _context.ItemProperties.Add(itemProperty);
                                // Saved at once because the calculation below needs
                                // itemProperty.Id.
                                await _context.SaveChangesAsync();
                                
                                _logger.LogInformation("Added object-style property {PropertyName}={PropertyValue} to item {ItemId}",
                                    itemProperty.PropertyName, itemProperty.PropertyValue, itemId);

                                // Add calculation if available
                                if (!string.IsNullOrEmpty(propertyModel.CalculationExpression))
                                {
                                    // A calculation is added only when an expression was given. It
                                    // takes the property's name and starts enabled.
                                    var calculation = new PropertyCalculation
                                    {
                                        ItemPropertyId = itemProperty.Id,
                                        Name = itemProperty.PropertyName,
                                        Expression = propertyModel.CalculationExpression,
                                        IsEnabled = true
                                    };
                                    _context.PropertyCalculations.Add(calculation);
                                    await _context.SaveChangesAsync();
                                    
                                    _logger.LogInformation("Added calculation for property {PropertyId}", itemProperty.Id);
                                }
                            }
                        }
                        else
                        {
                            _logger.LogWarning("No properties found for item {ItemId}", itemId);
                        }
                    }

                    // The commit makes everything saved so far permanent. The steps after it run
                    // outside the transaction, so a failure there leaves the template in place and
                    // still reaches the catch below.
                    await transaction.CommitAsync();

                    // After committing the transaction, ensure all parent relationships are correctly set
                    // This is to catch any relationships that may have been missed during the creation of items
                    foreach (var itemViewModel in viewModel.Items)
                    {
                        // Re-checks each item that asked for a parent but whose stored parent is
                        // still null, using the same rules as the second pass: a positive value
                        // must be an item of this template, and any other value must be in the
                        // map. Corrections are only set on tracked entities here and are written
                        // by the single SaveChangesAsync after the loop.
                        if (itemViewModel.ParentTemplateItemId.HasValue)
                        {
                            var itemId = tempIdMap[itemViewModel.TempId];
                            var item = await _context.BundleTemplateItems.FindAsync(itemId);
                            
                            if (item != null && !item.ParentTemplateItemId.HasValue)
                            {
                                // Parent ID wasn't set properly - fix it now
                                _logger.LogWarning("Fixing missing parent relationship for item {ItemId}", itemId);
                                
                                // Find the parent using the mapping
                                int? parentId = null;
                                var parentTempId = itemViewModel.ParentTemplateItemId.Value;
                                
                                if (parentTempId > 0)
                                {
                                    var isParentInTemplate = await _context.BundleTemplateItems
                                        .AnyAsync(p => p.Id == parentTempId && p.BundleTemplateId == template.Id);

                                    if (isParentInTemplate)
                                    {
                                        parentId = parentTempId;  // Direct parent ID
                                    }
                                }
                                else if (tempIdMap.TryGetValue(parentTempId, out int mappedParentId))
                                {
                                    parentId = mappedParentId;  // Mapped parent ID
                                }
                                
                                // When neither rule gives a parent, the item stays unlinked and no
                                // further warning is logged.
                                if (parentId.HasValue)
                                {
                                    item.ParentTemplateItemId = parentId;
                                    _logger.LogInformation("Fixed parent relationship for item {ItemId} to parent {ParentId}", itemId, parentId);
                                }
                            }
                        }
                    }
                    
                    // Save the corrections
                    await _context.SaveChangesAsync();

                    // TempData survives the redirect, so Index can show the message on the next
                    // request.
                    TempData["SuccessMessage"] = "Bundle template created successfully.";
                    return RedirectToAction(nameof(Index));
                }
                catch (Exception ex)
                {
                    // ex.Message is shown as a form-level error under the empty key, and then the
                    // code falls through to rebuild the form.
                    _logger.LogError(ex, "Error creating bundle template");
                    ModelState.AddModelError("", $"An error occurred while creating the template: {ex.Message}");
                }
            }
            else
            {
                // Each validation error is logged one by one. The form is then rebuilt below with
                // the errors still in ModelState.
                foreach (var error in ModelState.Values.SelectMany(v => v.Errors))
                {
                    _logger.LogWarning("Model validation error: {Error}", error.ErrorMessage);
                }
            }

            // Populate parent items dropdown (empty for new template)
            PopulateParentItemsDropdown(null, null);

            // If we got this far, something failed, redisplay form
            var orgId = await GetUserOrganizationId();
            // Categories are limited to the user's organization, read without change tracking and
            // sorted by name. The SelectList uses Id as the value and Name as the text.
            ViewBag.Categories = new SelectList(
                await _context.ItemCategories
                    .AsNoTracking()
                    .Where(c => c.OrganizationId == orgId)
                    .Select(c => new { c.Id, c.Name })
                    .OrderBy(c => c.Name)
                    .ToListAsync(),
                "Id", "Name");

            // Vendors are limited to active ones in the user's organization. The fourth argument
            // preselects the vendor already chosen in the posted model.
            ViewBag.Vendors = new SelectList(
                await _context.Vendors
                    .Where(v => v.OrganizationId == orgId && v.IsActive)
                    .OrderBy(v => v.Name)
                    .Select(v => new { v.Id, v.Name })
                    .ToListAsync(),
                "Id", "Name", viewModel.VendorId);

            // Returning the posted view model keeps the user's entries, including the items, on
            // the redisplayed form.
            return View(viewModel);
        }
    }
}
