/*
 * Handles the POST of the bundle template edit form: it checks the route id, the caller's
 * organization and the chosen vendor and categories, then saves the template and its item tree
 * inside one database transaction. Items are processed in ordered passes: items missing from the
 * form are deleted, the rest are updated or inserted, parent links are set, and each item's
 * properties and calculations are rebuilt. The passes share a map from each form item's TempId to
 * its database Id, so later passes can find rows created earlier. On success it redirects to the
 * edit page; on a validation failure or an exception it refills the dropdown data and shows the
 * posted form again.
 */
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers {
    public partial class BundleTemplatesController : Controller {
        // POST: BundleTemplates/Edit/5
        [HttpPost, ValidateAntiForgeryToken]
        public async Task<IActionResult> Edit(int id, BundleTemplateViewModel viewModel) {
            _logger.LogInformation("Edit POST method called for template ID {TemplateId}", id);

            // Writes every raw form field to the log before validation, with keys holding
            // ParentTemplateItemId given their own label so the parent links sent by the page
            // stand out.
            _logger.LogInformation("---- FORM DATA START ----");
            foreach (var key in Request.Form.Keys) {
                if (key.Contains("ParentTemplateItemId")) {
                    _logger.LogInformation("PARENT RELATION: {Key} = {Value}", key, Request.Form[key]);
                } else {
                    _logger.LogInformation("Form field: {Key} = {Value}", key, Request.Form[key]);
                }
            }
            _logger.LogInformation("---- FORM DATA END ----");

            // Logs how the model binder turned those fields into items, so any gap between raw
            // keys and bound parent ids shows in the log.
            if (viewModel.Items != null) {
                _logger.LogInformation("---- VIEWMODEL DATA START ----");
                foreach (var item in viewModel.Items) {
                    _logger.LogInformation("Item {ID}/{TempID}: ParentID = {ParentID}",
                        item.Id, item.TempId, item.ParentTemplateItemId);
                }
                _logger.LogInformation("---- VIEWMODEL DATA END ----");
            }

            _logger.LogInformation("View model - Name: {Name}, Item count: {ItemCount}",
                viewModel.Name, viewModel.Items?.Count ?? 0);

            if (viewModel.Items != null) {
                foreach (var item in viewModel.Items) {
                    _logger.LogInformation("Item {Id}: {Name}, Properties count: {PropCount}",
                        item.Id, item.Name, item.Properties?.Count ?? 0);
                    if (item.Properties != null) {
                        foreach (var prop in item.Properties) {
                            _logger.LogInformation("Property: {Name}={Value}, ID: {Id}",
                                prop.Name, prop.Value, prop.Id);
                        }
                    }
                }
            }

            // A route id that differs from the posted Id is answered with NotFound before any
            // database access.
            if (id != viewModel.Id) return NotFound();

            // Loads items, their properties and the properties' calculations with the template, so
            // the removal pass can delete those dependents from the tracked entities.
            var template = await _context.BundleTemplates
                .Include(t => t.Items)
                .ThenInclude(i => i.Properties)
                .ThenInclude(p => p.Calculations)
                .FirstOrDefaultAsync(t => t.Id == id);

            if (template == null) return NotFound();

            int userOrgId = await GetUserOrganizationId();

            // A template owned by another organization is refused with Forbid even when it exists.
            if (template.OrganizationId != userOrgId) return Forbid();

            // A null vendor is allowed; a non-null one must belong to the caller's organization or
            // a field-level error is added.
            if (viewModel.VendorId != null &&
                !await _context.Vendors.AnyAsync(v => v.Id == viewModel.VendorId && v.OrganizationId == userOrgId)) {
                ModelState.AddModelError(nameof(viewModel.VendorId), "The selected vendor is not available.");
            }

            if (viewModel.Items != null) {
                // The organization's category ids are read once and each item is checked against
                // that list in memory.
                var orgCategoryIds = await _context.ItemCategories
                    .Where(c => c.OrganizationId == userOrgId)
                    .Select(c => c.Id)
                    .ToListAsync();

                foreach (var itemVM in viewModel.Items) {
                    if (itemVM.CategoryId != null && !orgCategoryIds.Any(cid => cid == itemVM.CategoryId)) {
                        // The loop stops at the first unknown category, so at most one form-level
                        // error is added however many items are wrong.
                        ModelState.AddModelError("", "The selected category is not available.");
                        break;
                    }
                }
            }

            if (ModelState.IsValid) {
                try {
                    // Every SaveChangesAsync below runs inside this transaction, so the many
                    // per-item saves become visible only at the commit.
                    using var transaction = await _context.Database.BeginTransactionAsync();

                    var user = await _userManager.GetUserAsync(User);
                    // Falls back to "System" when no user can be resolved from the current
                    // principal.
                    var userName = user?.UserName ?? "System";

                    template.Name = viewModel.Name;
                    template.Description = viewModel.Description;
                    template.VendorId = viewModel.VendorId;
                    template.WholesalePrice = viewModel.WholesalePrice;
                    template.VendorPartNumber = viewModel.VendorPartNumber;
                    template.UpdatedBy = userName;

                    // Template fields are saved before any item is touched.
                    await _context.SaveChangesAsync();


                    // Handle existing items that need to be removed
                    var existingItemIds = template.Items.Select(i => i.Id).ToHashSet();
                    // Only items with a positive Id count as existing; new rows are posted with an
                    // Id of zero or less and are left out of this set.
                    var viewModelItemIds = viewModel.Items.Where(i => i.Id > 0).Select(i => i.Id).ToHashSet();

                    // Items in the database whose Id is absent from the form are the ones deleted,
                    // e.g. stored {4, 7, 9} and posted {4, 9, 0} remove only 7.
                    var itemsToRemove = existingItemIds.Except(viewModelItemIds).ToList();

                    foreach (var itemId in itemsToRemove) {
                        var itemToRemove = template.Items.FirstOrDefault(i => i.Id == itemId);
                        if (itemToRemove != null) {
                            // First clear any parent references to this item
                            var childItems = template.Items.Where(i => i.ParentTemplateItemId == itemId);
                            // Children of a removed item have their parent cleared first, so no
                            // remaining item points at a row being deleted.
                            foreach (var child in childItems) {
                                child.ParentTemplateItemId = null;
                            }

                            // Then remove the item's properties
                            if (itemToRemove.Properties != null) {
                                // Iterates over a copy of the collection, so marking entries
                                // deleted cannot change the collection while the loop is reading
                                // it.
                                foreach (var prop in itemToRemove.Properties.ToList()) {
                                    if (prop.Calculations != null) {
                                        foreach (var calc in prop.Calculations.ToList()) {
                                            _context.PropertyCalculations.Remove(calc);
                                        }
                                    }

                                    _context.ItemProperties.Remove(prop);
                                }
                            }

                            // Finally remove the item itself
                            _context.BundleTemplateItems.Remove(itemToRemove);
                            _logger.LogInformation("Removed template item {ItemId}", itemId);
                        }
                    }

                    // One save deletes all removed items together with their properties and
                    // calculations.
                    await _context.SaveChangesAsync();


                    // First pass - update existing items and create new ones, but don't set parent relationships yet
                    var tempItemMap = new Dictionary<int, int>(); // Maps temporary IDs to actual database IDs

                    // First pass: fields of existing items are updated and new items inserted,
                    // while parent links wait for the second pass because a parent may not yet
                    // have a database Id.
                    foreach (var itemVM in viewModel.Items) {
                        if (itemVM.Id > 0) {
                            var item = template.Items.FirstOrDefault(i => i.Id == itemVM.Id);
                            if (item != null) {
                                item.Name = itemVM.Name;
                                item.Description = itemVM.Description;
                                item.Quantity = itemVM.Quantity;
                                item.CategoryId = itemVM.CategoryId;
                                item.ItemTemplateId = itemVM.ItemTemplateId;
                                
                                // Each update is saved at once, one round trip per item.
                                await _context.SaveChangesAsync();
                                // Existing items are also mapped by TempId, so the second and
                                // third passes resolve every item the same way; a posted Id that
                                // is not in this template is left unmapped and later logged as not
                                // found.
                                tempItemMap[itemVM.TempId] = item.Id;
                                _logger.LogInformation("Updated template item {ItemId}", item.Id);
                            }
                        } else {
                            // A new item starts without a parent; the link is set later once every
                            // item has an Id.
                            var newItem = new BundleTemplateItem {
                                BundleTemplateId = template.Id,
                                Name = itemVM.Name,
                                Description = itemVM.Description,
                                Quantity = itemVM.Quantity,
                                CategoryId = itemVM.CategoryId,
                                ItemTemplateId = itemVM.ItemTemplateId,
                                ParentTemplateItemId = null 
                            };

                            _context.BundleTemplateItems.Add(newItem);
                            // Saving right after Add lets the database assign newItem.Id, which
                            // the map needs.
                            await _context.SaveChangesAsync();
                            
                            tempItemMap[itemVM.TempId] = newItem.Id;
                            _logger.LogInformation("Created new template item {ItemId} with name {Name}", newItem.Id, newItem.Name);
                        }
                    }

                    // Second pass - update parent relationships
                    foreach (var itemVM in viewModel.Items) {
                        int actualItemId;
                        int? actualParentId = null;
                        
                        // Falls back to the posted Id when the TempId is unmapped; a TempId that
                        // occurs twice maps to the last item written for it.
                        actualItemId = tempItemMap.ContainsKey(itemVM.TempId) ? tempItemMap[itemVM.TempId] : itemVM.Id;
                        
                        _logger.LogInformation("Processing item: ID = {ItemId}, TempId = {TempId}, ParentId = {ParentId}", 
                            itemVM.Id, itemVM.TempId, itemVM.ParentTemplateItemId);
                        
                        // A missing ParentTemplateItemId leaves actualParentId null, which later
                        // clears any parent the item had.
                        if (itemVM.ParentTemplateItemId.HasValue) {
                            int parentTempId = itemVM.ParentTemplateItemId.Value;
                            
                            _logger.LogInformation("Processing parent relationship: Item {ItemId}/{TempId} with parent temp ID {ParentTempId}", 
                                itemVM.Id, itemVM.TempId, parentTempId);
                            
                            // A positive parent value is taken directly as a database Id; it is
                            // checked against this template further down.
                            if (parentTempId > 0) {
                                actualParentId = parentTempId;
                                _logger.LogInformation("Using existing item ID {ParentId} as parent", actualParentId);
                            }
                            else if (tempItemMap.ContainsKey(parentTempId)) {
                                // Zero or negative values are looked up first as TempIds of items
                                // handled in the first pass.
                                actualParentId = tempItemMap[parentTempId];
                              
                                _logger.LogInformation("Mapped parent temp ID {ParentTempId} to actual ID {ParentId}", 
                                    parentTempId, actualParentId);
                            }
                            else if (parentTempId < 0) {
                                // Failing that, a negative value is read as a 1-based position in
                                // the posted list, e.g. -3 gives index 2, the third item.
                                int arrayIndex = Math.Abs(parentTempId) - 1;
                                
                                // An out-of-range position leaves the parent unresolved.
                                if (arrayIndex >= 0 && arrayIndex < viewModel.Items.Count) {
                                    var referencedItem = viewModel.Items[arrayIndex];
                                    
                                    // The item at that position is used by its stored Id if it has
                                    // one, otherwise through its TempId mapping.
                                    if (referencedItem.Id > 0) {
                                        actualParentId = referencedItem.Id;
                                        _logger.LogInformation("Mapped parent temp ID {ParentTempId} to actual ID {ParentId} using index", 
                                            parentTempId, actualParentId);
                                    }
                                    else if (tempItemMap.ContainsKey(referencedItem.TempId)) {
                                        actualParentId = tempItemMap[referencedItem.TempId];
                                        _logger.LogInformation("Mapped parent temp ID {ParentTempId} to actual ID {ParentId} using index and temp ID", 
                                            parentTempId, actualParentId);
                                    }
                                }
                            }
                            
                            // An unresolved parent stays null, so the item is saved without a
                            // parent; all mappings are logged to help trace the value.
                            if (!actualParentId.HasValue) {
                                _logger.LogWarning("Couldn't find mapping for parent temp ID {ParentTempId}, dumping all mappings:", parentTempId);
                                foreach (var mapping in tempItemMap) {
                                    _logger.LogInformation("  TempId {TempId} -> ActualId {ActualId}", 
                                        mapping.Key, mapping.Value);
                                }
                            }
                        }
                        
                        // The item is looked up within this template only, so a posted Id from
                        // another template finds nothing.
                        var item = await _context.BundleTemplateItems
                            .FirstOrDefaultAsync(i => i.Id == actualItemId && i.BundleTemplateId == template.Id);
                            
                        if (actualParentId.HasValue) {
                            // A parent outside this template is dropped and the item becomes
                            // top-level instead of linking across templates.
                            var parentExists = await _context.BundleTemplateItems
                                .AnyAsync(p => p.Id == actualParentId.Value && p.BundleTemplateId == template.Id);

                            if (!parentExists) {
                                _logger.LogWarning(
                                    "Parent {ParentId} does not belong to template {TemplateId} - ignoring", actualParentId,
                                    template.Id);
                                actualParentId = null;
                            }
                        }

                        if (item != null) {
                            // Comparing the int to the nullable int is true when the parent is
                            // null, so clearing a parent still goes through this branch.
                            if (actualItemId != actualParentId) {
                                bool circularReference = false;

                                if (actualParentId.HasValue) {
                                    // Finds the tracked entity, which already holds links set
                                    // earlier in this loop, and refuses only a direct two-item
                                    // cycle where the proposed parent's own parent is this item.
                                    var parentItem = await _context.BundleTemplateItems.FindAsync(actualParentId.Value);
                                    if (parentItem != null && parentItem.ParentTemplateItemId == actualItemId) {
                                        circularReference = true;
                                        _logger.LogWarning("Cannot set parent: would create circular reference between {ItemId} and {ParentId}", 
                                            actualItemId, actualParentId);
                                    }
                                }

                                if (!circularReference) {
                                    _logger.LogInformation(
                                        "Setting item {ItemId} parent from {OldParentId} to {NewParentId}", actualItemId,
                                        item.ParentTemplateItemId, actualParentId);

                                    item.ParentTemplateItemId = actualParentId;
                                    // Each accepted link is saved immediately, so the cycle check
                                    // for later items sees it.
                                    await _context.SaveChangesAsync();
                                }
                            }
                            else {
                                _logger.LogWarning("Attempted to set item {ItemId} as its own parent - ignoring", actualItemId);
                            }
                        }
                        else {
                            _logger.LogWarning("Could not find item with ID {ItemId} to update parent", actualItemId);
                        }
                    }

                    // Final save of the second pass, covering anything still pending in the
                    // context.
                    await _context.SaveChangesAsync();

                    // Third pass: each item's stored properties and calculations are deleted and
                    // rebuilt from the form, so property Ids change on every save and posted
                    // property Ids are not used.
                    foreach (var itemVM in viewModel.Items) {
                        var actualItemId = tempItemMap.ContainsKey(itemVM.TempId) ? tempItemMap[itemVM.TempId] : itemVM.Id;

                        // Reloads the item with properties and calculations, including items
                        // inserted in the first pass, which were created without loading them.
                        var item = await _context.BundleTemplateItems
                            .Include(i => i.Properties)
                            .ThenInclude(p => p.Calculations)
                            .FirstOrDefaultAsync(i => i.Id == actualItemId && i.BundleTemplateId == template.Id);

                        if (item != null) {
                            _logger.LogInformation("Processing properties for item {ItemId}", item.Id);

                            if (item.Properties != null) {
                                foreach (var prop in item.Properties.ToList()) {
                                    if (prop.Calculations != null) {
                                        foreach (var calc in prop.Calculations.ToList()) {
                                            _context.PropertyCalculations.Remove(calc);
                                        }
                                    }

                                    _context.ItemProperties.Remove(prop);
                                    _logger.LogInformation("Removed existing property {PropertyId} from item {ItemId}", prop.Id,
                                        item.Id);
                                }
                            }

                            // Deletions are saved before any property is added back.
                            await _context.SaveChangesAsync();

                            if (itemVM.Properties != null && itemVM.Properties.Any()) {
                                _logger.LogInformation("Adding {Count} object-style properties to item {ItemId}",
                                    itemVM.Properties.Count, item.Id);

                                foreach (var propVm in itemVM.Properties) {
                                    // Properties with a blank name are skipped and therefore lost,
                                    // since the old rows are already deleted.
                                    if (string.IsNullOrWhiteSpace(propVm.Name))
                                        continue;

                                    var newProp = new ItemProperty {
                                        BundleTemplateItemId = item.Id,
                                        ItemId = null,
                                        PropertyName = propVm.Name,
                                        PropertyValue = propVm.Value
                                    };

                                    _context.ItemProperties.Add(newProp);
                                    // Saved at once so newProp.Id exists for the calculation's
                                    // foreign key.
                                    await _context.SaveChangesAsync();

                                    // A calculation is created only for a non-empty expression; it
                                    // takes the property's name and starts enabled.
                                    if (!string.IsNullOrEmpty(propVm.CalculationExpression)) {
                                        var calc = new PropertyCalculation {
                                            ItemPropertyId = newProp.Id,
                                            Name = newProp.PropertyName,
                                            Expression = propVm.CalculationExpression,
                                            IsEnabled = true
                                        };
                                        _context.PropertyCalculations.Add(calc);
                                        await _context.SaveChangesAsync();
                                    }

                                    _logger.LogInformation("Added object property {Name}={Value} to item {ItemId}",
                                        newProp.PropertyName, newProp.PropertyValue, item.Id);
                                }
                            }
                            else {
                                // An item posted without properties keeps none, because its old
                                // properties were deleted above.
                                _logger.LogWarning("No properties found for item {ItemId} in either format", item.Id);
                            }
                        }
                    }

                    // Commits all passes together; if this line is not reached, the transaction is
                    // disposed without a commit and rolled back.
                    await transaction.CommitAsync();

                    TempData["SuccessMessage"] = "Bundle template updated successfully.";
                    // Redirects to the GET edit action, so a page refresh does not post the form
                    // again.
                    return RedirectToAction(nameof(Edit), new { id });

                } catch (Exception ex) {
                    // Any error in the passes lands here, and the method falls through to
                    // redisplay the posted form.
                    _logger.LogError(ex, "Error updating bundle template {TemplateId}", id);
                    // The exception message is shown as a form-level error next to the user's
                    // unsaved input.
                    ModelState.AddModelError("", $"An error occurred while updating the template: {ex.Message}");
                }
            }
            else {
                // Validation failures skip the whole save and are only logged before the form is
                // shown again.
                foreach (var modelError in ModelState.Values.SelectMany(v => v.Errors)) {
                    _logger.LogWarning("Model validation error: {Error}", modelError.ErrorMessage);
                }
            }
            
            // Reached only when the save did not complete; the template's current items supply the
            // parent choices.
            var items = await _context.BundleTemplateItems
                .Where(i => i.BundleTemplateId == id)
                .ToListAsync();
            
            // Dropdowns are keyed by each posted item's Id, so posted items sharing an Id, such as
            // unsaved ones with zero, end up with one entry, the last written.
            ViewBag.ParentDropdowns = new Dictionary<int, List<SelectListItem>>();
            
            if (viewModel.Items != null)
            foreach (var itemVM in viewModel.Items) {
                // Each list starts with an empty value, which binds as no parent.
                var parentOptions = new List<SelectListItem> {
                    new SelectListItem { Value = "", Text = "-- None --" }
                };
                
                foreach (var dbItem in items) {
                    // An item is left out of its own parent list; the selected entry is the one
                    // matching the posted parent value.
                    if (dbItem.Id != itemVM.Id) {
                        parentOptions.Add(new SelectListItem {
                            Value = dbItem.Id.ToString(),
                            Text = dbItem.Name,
                            Selected = itemVM.ParentTemplateItemId == dbItem.Id
                        });
                    }
                }
                
                ViewBag.ParentDropdowns[itemVM.Id] = parentOptions;
            }
            
            // Organization id used to scope the category and vendor lists below.
            userOrgId = await GetUserOrganizationId();
            
            // Categories are read without tracking and sorted by name; no category is preselected
            // here.
            var categories = await _context.ItemCategories
                .AsNoTracking()
                .Where(c => c.OrganizationId == userOrgId)
                .Select(c => new { c.Id, c.Name })
                .OrderBy(c => c.Name)
                .ToListAsync();
                
            ViewBag.Categories = new SelectList(categories, "Id", "Name");
            
            // Only active vendors of the organization are offered, sorted by name.
            var vendors = await _context.Vendors
                .Where(v => v.OrganizationId == userOrgId && v.IsActive)
                .OrderBy(v => v.Name)
                .Select(v => new { v.Id, v.Name })
                .ToListAsync();
                
            // Preselects the vendor from the posted form.
            ViewBag.Vendors = new SelectList(vendors, "Id", "Name", viewModel.VendorId);
            
            // Returns the posted view model rather than the stored template, so the user's edits
            // remain on the page.
            return View(viewModel);
        }
    }
}
