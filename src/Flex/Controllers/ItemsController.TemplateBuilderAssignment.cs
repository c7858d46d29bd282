/*
 * Two endpoints cover assigning an item template to a template builder. PreviewAssignment loads
 * both records, scoped to the caller's organization, and walks the submitted mappings. From them
 * it builds a view model listing renames, value changes, new options, pricing designations,
 * category additions, replacements and retained categories, and returns it as JSON. It only reads
 * data. AssignToTemplateBuilder hands the same request type to the item template service and
 * reports its result. Two helpers support this: one reduces a free-text value to a two-decimal
 * number string, and one classifies a template's categories by where they came from.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Items;

namespace Flex.Controllers
{
    public partial class ItemsController : Controller
    {
        /// <summary>
        /// Preview the changes that will be made when assigning an Item Template to a Template Builder.
        /// </summary>
        [HttpPost]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> PreviewAssignment([FromBody] AssignToTemplateBuilderRequest request)
        {
            // With no resolvable signed-in user the call ends with 401 before any query runs; the
            // user's OrganizationId then scopes both lookups below.
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            // Get the Item Template
            var itemTemplate = await _context.ItemTemplates
                .Include(it => it.Properties)
                .Include(it => it.Categories)
                .Include(it => it.Category)
                .FirstOrDefaultAsync(it => it.Id == request.ItemTemplateId 
                    && it.OrganizationId == user.OrganizationId);

            // A missing template, or one belonging to another organization, yields 404 with a JSON
            // body rather than an empty response.
            if (itemTemplate == null)
            {
                return NotFound(new { success = false, message = "Item not found" });
            }

            // Get the Template Builder with all related data
            var templateBuilder = await _context.TemplateBuilders
                .Include(tb => tb.Properties)
                    .ThenInclude(p => p.Options)
                        .ThenInclude(o => o.OptionCategories)
                .Include(tb => tb.GlobalCategories)
                .Include(tb => tb.Category)
                .FirstOrDefaultAsync(tb => tb.Id == request.TemplateBuilderId 
                    && tb.OrganizationId == user.OrganizationId
                    && !tb.IsDeleted);

            // Soft-deleted builders are filtered out by the query, so they also end up here as
            // 404.
            if (templateBuilder == null)
            {
                return NotFound(new { success = false, message = "Template Builder not found" });
            }

            // The inventory count relies only on TemplateId; the template itself was already
            // checked against the caller's organization above.
            var preview = new AssignmentPreviewViewModel
            {
                ItemTemplateId = request.ItemTemplateId,
                ItemName = itemTemplate.Name,
                TemplateBuilderId = request.TemplateBuilderId,
                TemplateBuilderName = templateBuilder.Name,
                WillOverwriteName = request.OverwriteName,
                AffectedInventoryCount = await _context.Items
                    .CountAsync(i => i.TemplateId == request.ItemTemplateId && !i.IsDeleted)
            };

            // Analyze property mappings
            foreach (var mapping in request.Mappings)
            {
                // Mappings whose item property is not on this template are skipped silently and
                // leave no trace in the preview.
                var itemProp = itemTemplate.Properties.FirstOrDefault(p => p.Id == mapping.ItemPropertyId);
                if (itemProp == null) continue;

                // A non-empty DesignateAs takes precedence over any builder property link in the
                // same mapping. Any value other than exactly "Cost" maps to "Unit Price", so
                // "Price" or "Sale" both become "Unit Price".
                if (!string.IsNullOrEmpty(mapping.DesignateAs))
                {
                    // Pricing designation
                    var targetName = mapping.DesignateAs == "Cost" ? "Cost" : "Unit Price";
                    // The converted value is only for display here; for example an original
                    // "$1,299.5" appears as "1299.50".
                    var convertedValue = ConvertToNumericValue(itemProp.PropertyValue);
                    
                    preview.PricingDesignations.Add(new PricingDesignationPreview
                    {
                        OriginalPropertyName = itemProp.PropertyName,
                        OriginalValue = itemProp.PropertyValue ?? "",
                        TargetName = targetName,
                        ConvertedValue = convertedValue
                    });

                    // Track property rename
                    if (!itemProp.PropertyName.Equals(targetName, StringComparison.OrdinalIgnoreCase))
                    {
                        preview.PropertyRenames.Add(new PropertyRenamePreview
                        {
                            OldName = itemProp.PropertyName,
                            NewName = targetName
                        });
                    }
                }
                else if (!mapping.TBPropertyId.HasValue)
                {
                    // Unlinked property
                    preview.UnlinkedProperties.Add(new UnlinkedPropertyPreview
                    {
                        PropertyName = itemProp.PropertyName,
                        Value = itemProp.PropertyValue
                    });
                }
                else
                {
                    // If the referenced builder property does not exist, the mapping contributes
                    // nothing, not even a rename.
                    var tbProp = templateBuilder.Properties.FirstOrDefault(p => p.Id == mapping.TBPropertyId);
                    if (tbProp == null) continue;

                    // Track property rename
                    if (!itemProp.PropertyName.Equals(tbProp.PropertyName, StringComparison.OrdinalIgnoreCase))
                    {
                        preview.PropertyRenames.Add(new PropertyRenamePreview
                        {
                            OldName = itemProp.PropertyName,
                            NewName = tbProp.PropertyName
                        });
                    }

                    // When an option id is given but not found on the property, nothing is
                    // recorded. A mapping with neither an option id nor a new value produces only
                    // the rename check above.
                    if (mapping.TBOptionId.HasValue)
                    {
                        // Existing option
                        var tbOption = tbProp.Options.FirstOrDefault(o => o.Id == mapping.TBOptionId);
                        if (tbOption != null)
                        {
                            // A null item value never equals the option value, so it is reported
                            // as a change from "" to the option.
                            if (!tbOption.Value.Equals(itemProp.PropertyValue, StringComparison.OrdinalIgnoreCase))
                            {
                                preview.ValueChanges.Add(new PropertyValueChangePreview
                                {
                                    PropertyName = tbProp.PropertyName,
                                    OldValue = itemProp.PropertyValue ?? "",
                                    NewValue = tbOption.Value
                                });
                            }

                            // Track category associations from this option
                            foreach (var optCat in tbOption.OptionCategories ?? new List<TemplateBuilderPropertyOptionCategory>())
                            {
                                // Categories are looked up one by one. An option's category may
                                // also come from the global list or the builder category, so
                                // CategoryAdditions can hold repeats until the de-duplication
                                // further down.
                                var cat = await _context.ItemCategories.FindAsync(optCat.CategoryId);
                                if (cat != null)
                                {
                                    preview.CategoryAdditions.Add(new CategoryChangePreview
                                    {
                                        CategoryId = cat.Id,
                                        CategoryName = cat.Name,
                                        Source = $"Option: {tbProp.PropertyName}"
                                    });
                                }
                            }
                        }
                    }
                    else if (!string.IsNullOrEmpty(mapping.NewOptionValue))
                    {
                        // New option will be created
                        preview.NewOptions.Add(new NewOptionPreview
                        {
                            PropertyName = tbProp.PropertyName,
                            OptionValue = mapping.NewOptionValue
                        });
                    }
                }
            }

            // Track TB global categories
            foreach (var globalCat in templateBuilder.GlobalCategories)
            {
                // Global categories of the builder are added whatever mappings were chosen; ids
                // without a matching category row are dropped.
                var cat = await _context.ItemCategories.FindAsync(globalCat.CategoryId);
                if (cat != null)
                {
                    preview.CategoryAdditions.Add(new CategoryChangePreview
                    {
                        CategoryId = cat.Id,
                        CategoryName = cat.Name,
                        Source = "TB Global"
                    });
                }
            }

            // Track TB category assignment
            if (templateBuilder.Category != null)
            {
                // The builder's own category is listed too, so it can appear once more alongside
                // the option and global entries.
                preview.CategoryAdditions.Add(new CategoryChangePreview
                {
                    CategoryId = templateBuilder.Category.Id,
                    CategoryName = templateBuilder.Category.Name,
                    Source = "TB Category"
                });
            }

            // Check for duplicate categories (by name, different ID)
            var existingCatNames = itemTemplate.Categories.Select(c => c.Name.ToLower()).ToHashSet();
            var newCatIds = preview.CategoryAdditions.Select(c => c.CategoryId).ToHashSet();

            foreach (var itemCat in itemTemplate.Categories)
            {
                // This runs on the list before de-duplication, so for an item category "Red" (id
                // 5) and an addition "red" (id 9), the first such addition wins and the preview
                // records 5 replaced by 9.
                var conflictingNew = preview.CategoryAdditions
                    .FirstOrDefault(c => c.CategoryName.Equals(itemCat.Name, StringComparison.OrdinalIgnoreCase) 
                        && c.CategoryId != itemCat.Id);
                
                if (conflictingNew != null)
                {
                    preview.DuplicateCategoryReplacements.Add(new DuplicateCategoryReplacement
                    {
                        CategoryName = itemCat.Name,
                        OldCategoryId = itemCat.Id,
                        NewCategoryId = conflictingNew.CategoryId
                    });
                }
            }

            // Generate new name preview if overwriting
            if (request.OverwriteName)
            {
                var nameParts = new List<string>();
                // Name parts follow the builder's DisplayOrder and skip excluded properties. For
                // example, Color mapped to existing option "Red" and Size mapped to new value
                // "Large" give "Red Large".
                foreach (var tbProp in templateBuilder.Properties.Where(p => !p.ExcludeFromCombinations).OrderBy(p => p.DisplayOrder))
                {
                    // Only the first mapping pointing at a property counts, and properties nobody
                    // mapped add no part.
                    var mapping = request.Mappings.FirstOrDefault(m => m.TBPropertyId == tbProp.Id);
                    if (mapping != null)
                    {
                        if (mapping.TBOptionId.HasValue)
                        {
                            var opt = tbProp.Options.FirstOrDefault(o => o.Id == mapping.TBOptionId);
                            if (opt != null) nameParts.Add(opt.Value);
                        }
                        else if (!string.IsNullOrEmpty(mapping.NewOptionValue))
                        {
                            nameParts.Add(mapping.NewOptionValue);
                        }
                    }
                }
                // With no usable parts the generated name is an empty string.
                preview.NewGeneratedName = string.Join(" ", nameParts);
            }

            // Remove duplicate category additions
            preview.CategoryAdditions = preview.CategoryAdditions
                .GroupBy(c => c.CategoryId)
                .Select(g => g.First())
                .ToList();

            // Track preserved Cost/Unit Price
            var costProp = itemTemplate.Properties.FirstOrDefault(p => p.PropertyName == "Cost");
            // Matching uses the exact names "Cost" and "Unit Price", and the raw value is parsed
            // directly. A value such as "$5" therefore fails to parse and leaves the preserved
            // price unset, unlike the cleaning done by ConvertToNumericValue.
            if (costProp != null && decimal.TryParse(costProp.PropertyValue, out var costVal))
            {
                preview.PreservedCost = costVal;
            }

            var priceProp = itemTemplate.Properties.FirstOrDefault(p => p.PropertyName == "Unit Price");
            if (priceProp != null && decimal.TryParse(priceProp.PropertyValue, out var priceVal))
            {
                preview.PreservedUnitPrice = priceVal;
            }

            // Track RETAINED categories (existing categories NOT in any category lists to be added)
            var categoriesToBeAdded = preview.CategoryAdditions.Select(c => c.CategoryId).ToHashSet();
            // A category counts as retained only if it is neither being added again nor replaced
            // by a same-named category with a different id.
            var replacedOldCategories = preview.DuplicateCategoryReplacements.Select(d => d.OldCategoryId).ToHashSet();
            var processedCategoryIds = new HashSet<int>(); // Track which categories we've added to retained

            // Check all existing item categories
            foreach (var existingCat in itemTemplate.Categories)
            {
                // If this category wasn't found in any add list, it's retained
                if (!categoriesToBeAdded.Contains(existingCat.Id) && 
                    !replacedOldCategories.Contains(existingCat.Id))
                {
                    preview.RetainedCategories.Add(new RetainedCategoryPreview
                    {
                        CategoryId = existingCat.Id,
                        CategoryName = existingCat.Name
                    });
                    // Recording the id here stops the primary Category below from being listed a
                    // second time when it is also in Categories.
                    processedCategoryIds.Add(existingCat.Id);
                }
            }

            // Check if the Category property is retained and not already processed
            if (itemTemplate.CategoryId.HasValue && !processedCategoryIds.Contains(itemTemplate.CategoryId.Value))
            {
                // The primary Category is checked separately because it can be set without
                // appearing in the Categories collection; it gets the same add/replace exclusions.
                if (!categoriesToBeAdded.Contains(itemTemplate.CategoryId.Value) &&
                    !replacedOldCategories.Contains(itemTemplate.CategoryId.Value))
                {
                    if (itemTemplate.Category != null)
                    {
                        preview.RetainedCategories.Add(new RetainedCategoryPreview
                        {
                            CategoryId = itemTemplate.Category.Id,
                            CategoryName = itemTemplate.Category.Name
                        });
                    }
                }
            }

            // Success responses wrap the view model under "preview" next to success = true,
            // matching the shape of the 404 bodies.
            return Json(new { success = true, preview });
        }

        /// <summary>
        /// Assign an existing Item Template to a Template Builder - this updates the Item Template
        /// with the TB's properties, pricing designations, and categories while preserving Cost/Unit Price.
        /// </summary>
        [HttpPost]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> AssignToTemplateBuilder([FromBody] AssignToTemplateBuilderRequest request)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            // All changes are made by the service. Passing RequestAborted lets a client disconnect
            // cancel the work.
            var result = await _itemTemplateService.AssignToTemplateBuilderAsync(
                request, user, HttpContext.RequestAborted);

            // The service result is copied field by field into the JSON body, and this is sent
            // with status 200 even when Success is false.
            return Json(new
            {
                success = result.Success,
                message = result.Message,
                updatedInventoryCount = result.UpdatedInventoryCount,
                newOptionsCreated = result.NewOptionsCreated,
                errors = result.Errors,
                warnings = result.Warnings
            });
        }

        /// <summary>
        /// Always returns a two-decimal string, with "0.00" as the fallback for null, blank or
        /// unparseable input.
        /// </summary>
        private static string ConvertToNumericValue(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "0.00";
            
            // Keeps only digits, dots and minus signs, so "$1,234.5" becomes "1234.5" and then
            // "1234.50". "1.2.3" survives cleaning but fails parsing and gives "0.00".
            var cleaned = new string(value.Where(c => char.IsDigit(c) || c == '.' || c == '-').ToArray());
            if (string.IsNullOrEmpty(cleaned) || cleaned == "." || cleaned == "-")
                return "0.00";
            
            // The parse and the "F2" formatting both use the current culture.
            if (decimal.TryParse(cleaned, out var numValue))
                return numValue.ToString("F2");
            
            return "0.00";
        }
        /// <summary>
        /// Each category of a template is labelled with its source, and the list is ordered by
        /// DisplayOrder and then Name.
        /// </summary>
        private List<CategoryDisplayItem> BuildCategoryDisplayListSimple(ItemTemplate template)
        {
            var categories = new List<CategoryDisplayItem>();

            // Without a Categories collection the single primary Category is the only entry,
            // marked as a builder category when it carries a TemplateBuilderId.
            if (template.Categories == null || !template.Categories.Any())
            {
                if (template.Category != null)
                {
                    categories.Add(new CategoryDisplayItem
                    {
                        Id = template.Category.Id,
                        Name = template.Category.Name,
                        IsTemplateBuilderCategory = template.Category.TemplateBuilderId != null,
                        Source = template.Category.TemplateBuilderId != null
                            ? CategorySource.TBCategory
                            : CategorySource.UserDefined
                    });
                }
                return categories;
            }

            var userSelectedIds = new HashSet<int>();
            // DirectCategoryIds holds a JSON array of ints such as "[3,7]", which marks those
            // categories as chosen directly on the item.
            if (!string.IsNullOrEmpty(template.DirectCategoryIds))
            {
                try
                {
                    // Malformed JSON is swallowed, leaving the set empty so no category is classed
                    // as ItemLevel.
                    var directIds = JsonSerializer.Deserialize<List<int>>(template.DirectCategoryIds);
                    if (directIds != null)
                        userSelectedIds = new HashSet<int>(directIds);
                }
                catch { }
            }

            foreach (var cat in template.Categories)
            {
                CategorySource source;

                // The checks run in order: first the template's own builder, then a direct
                // selection, then any other builder, then a builder-linked template, and otherwise
                // user-defined. A category from the template's own builder is TBCategory even if
                // it also appears in DirectCategoryIds.
                if (cat.TemplateBuilderId == template.TemplateBuilderId && template.TemplateBuilderId != null)
                {
                    source = CategorySource.TBCategory;
                }
                else if (userSelectedIds.Contains(cat.Id))
                {
                    source = CategorySource.ItemLevel;
                }
                else if (cat.TemplateBuilderId != null)
                {
                    // Categories owned by a different builder than the template's are treated as
                    // assigned by a builder.
                    source = CategorySource.TBAssigned;
                }
                else if (template.TemplateBuilderId != null && !userSelectedIds.Contains(cat.Id))
                {
                    // On a builder-linked template, even a category with no builder of its own
                    // counts as builder-assigned unless it was chosen directly.
                    source = CategorySource.TBAssigned;
                }
                else
                {
                    source = CategorySource.UserDefined;
                }

                categories.Add(new CategoryDisplayItem
                {
                    Id = cat.Id,
                    Name = cat.Name,
                    IsTemplateBuilderCategory = cat.TemplateBuilderId != null,
                    Source = source
                });
            }

            // Ties on DisplayOrder are broken alphabetically by Name using the default string
            // comparer.
            return categories.OrderBy(c => c.DisplayOrder).ThenBy(c => c.Name).ToList();
        }
    }
}
