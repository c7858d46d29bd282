/*
 * Assigns an item template to a template builder within one database transaction. It loads both
 * records for the organization and rewrites the template's properties from the caller's mappings.
 * It then regenerates the template's name, merges the builder's categories and their ancestors,
 * and pushes the resulting renames, value changes, name and category changes down to every
 * non-deleted inventory item built from that template. The mapping pass builds rename and
 * value-change dictionaries, and the item pass replays them in that order. An exception at any
 * step rolls back every save made so far and returns a failed response.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Items;

namespace Flex.Services;

/// <summary>
/// Service for assigning ItemTemplates to TemplateBuilders.
/// Applies caller-provided property mappings, updates properties/categories,
/// and bulk-updates linked Inventory Items.
/// </summary>
public class ItemToTBAssignmentService : IItemToTBAssignmentService
{
    /// <summary>
    /// Every SaveChangesAsync below runs on this context while the transaction opened on it is
    /// active, including the save inside the mapping loop.
    /// </summary>
    private readonly ApplicationDbContext _context;
    /// <summary>
    /// Used twice: once to expand the builder's categories with their ancestors, and once after the
    /// item save to sync the template's category to its items.
    /// </summary>
    private readonly ICategoryPropagationService _categoryPropagationService;
    private readonly ILogger<ItemToTBAssignmentService> _logger;

    public ItemToTBAssignmentService(
        ApplicationDbContext context,
        ICategoryPropagationService categoryPropagationService,
        ILogger<ItemToTBAssignmentService> logger)
    {
        _context = context;
        _categoryPropagationService = categoryPropagationService;
        _logger = logger;
    }

    /// <summary>
    /// Assigns an ItemTemplate to a TemplateBuilder with the provided property mappings.
    /// </summary>
    public async Task<AssignToTemplateBuilderResponse> AssignItemToTemplateBuilderAsync(
        AssignToTemplateBuilderRequest request,
        int organizationId)
    {
        var response = new AssignToTemplateBuilderResponse();
        var warnings = new List<string>();

        // The early validation returns dispose this transaction without committing, but nothing
        // has been written at that point.
        using var transaction = await _context.Database.BeginTransactionAsync();

        try
        {
            // Step 1: Load the ItemTemplate with properties and categories
            var itemTemplate = await _context.ItemTemplates
                .Include(it => it.Properties)
                .Include(it => it.Categories)
                .Include(it => it.Category)
                .FirstOrDefaultAsync(it => it.Id == request.ItemTemplateId && it.OrganizationId == organizationId);

            // The lookup matches both the id and the organization, so a template from another
            // organization is reported as "Item not found".
            if (itemTemplate == null)
            {
                response.Success = false;
                response.Errors = new List<string> { "Item not found" };
                return response;
            }

            // Check if already assigned
            if (itemTemplate.TemplateBuilderId.HasValue)
            {
                // A template that already has a builder is rejected before any change is made, so
                // reassigning needs some other path.
                response.Success = false;
                response.Errors = new List<string> { "Item is already assigned to a Template Builder" };
                return response;
            }

            // Step 2: Load the TemplateBuilder
            var templateBuilder = await _context.TemplateBuilders
                .Include(tb => tb.Properties)
                    .ThenInclude(p => p.Options)
                        .ThenInclude(o => o.OptionCategories)
                .Include(tb => tb.GlobalCategories)
                .Include(tb => tb.Category)
                .FirstOrDefaultAsync(tb => tb.Id == request.TemplateBuilderId &&
                                          tb.OrganizationId == organizationId &&
                                          !tb.IsDeleted);

            // Soft-deleted builders fail the query and are reported the same way as missing ones.
            if (templateBuilder == null)
            {
                response.Success = false;
                response.Errors = new List<string> { "Template Builder not found" };
                return response;
            }

            // Step 3: Apply caller-provided property mappings
            var newOptionsCreated = 0;
            // Renames are keyed by the template property's old name, and value changes by its
            // final name. The item pass later matches renames case-sensitively and value changes
            // case-insensitively.
            var propertyRenames = new Dictionary<string, string>();
            var propertyValueChanges = new Dictionary<string, string>();
            var unlinkedPropertyIds = new HashSet<int>();

            foreach (var mapping in request.Mappings)
            {
                // A mapping that points to a property not on this template is skipped without any
                // error.
                var itemProp = itemTemplate.Properties.FirstOrDefault(p => p.Id == mapping.ItemPropertyId);
                if (itemProp == null)
                    continue;

                // Any non-empty DesignateAs other than exactly "Cost" (compared case-sensitively)
                // becomes "Unit Price". For example, "cost" designates Unit Price.
                if (!string.IsNullOrEmpty(mapping.DesignateAs))
                {
                    // Step 3a-pre: Designate As - Cost or Unit Price
                    var targetName = mapping.DesignateAs == "Cost" ? "Cost" : "Unit Price";
                    var oldName = itemProp.PropertyName;
                    var numericValue = ConvertToNumericValue(itemProp.PropertyValue);

                    // Remove any TBIP with same target name to avoid duplicates
                    var existingTargetProp = itemTemplate.Properties
                        .FirstOrDefault(p => p.PropertyName.Equals(targetName, StringComparison.OrdinalIgnoreCase) && p.Id != itemProp.Id);
                    // The clash is found case-insensitively. The property is removed from both the
                    // collection and the DbSet so the row is deleted on save, leaving one property
                    // with the target name.
                    if (existingTargetProp != null)
                    {
                        itemTemplate.Properties.Remove(existingTargetProp);
                        _context.ItemTemplateProperties.Remove(existingTargetProp);
                    }

                    // A rename is only recorded when the name really changes, so items see no
                    // no-op rename.
                    if (!oldName.Equals(targetName, StringComparison.OrdinalIgnoreCase))
                    {
                        propertyRenames[oldName] = targetName;
                    }
                    itemProp.PropertyName = targetName;
                    itemProp.PropertyValue = numericValue;
                    itemProp.DataType = PropertyDataType.Number;
                    itemProp.IsOverwritten = true;
                    itemProp.IsLocalProperty = false;
                    // The value is recorded under the target name. Items whose property gets
                    // renamed to that name in the item pass then receive the numeric value.
                    propertyValueChanges[targetName] = numericValue;
                }
                else if (!mapping.TBPropertyId.HasValue)
                {
                    // "Keep as-is" - mark non-pricing props as local
                    if (!TemplatePropertyRules.IsPricing(itemProp.PropertyName))
                    {
                        // Pricing properties never become local here, even when left unlinked.
                        itemProp.IsLocalProperty = true;
                    }
                    unlinkedPropertyIds.Add(itemProp.Id);
                }
                else
                {
                    // Normal link to a TB property
                    var tbProp = templateBuilder.Properties.FirstOrDefault(p => p.Id == mapping.TBPropertyId.Value);
                    // If the builder has no property with the mapped id, the mapping changes
                    // nothing.
                    if (tbProp != null)
                    {
                        // Rename if needed
                        if (!itemProp.PropertyName.Equals(tbProp.PropertyName, StringComparison.OrdinalIgnoreCase))
                        {
                            // The rename is keyed by the old name, so it must be recorded before
                            // the property is renamed on the next line.
                            propertyRenames[itemProp.PropertyName] = tbProp.PropertyName;
                            itemProp.PropertyName = tbProp.PropertyName;
                        }

                        // Handle data type conversion
                        if (itemProp.DataType != tbProp.DataType)
                        {
                            // Only a Number target converts the stored text. Other type changes
                            // keep the value and only switch DataType. A change is recorded only
                            // when the text differs: "12" becomes "12.00" and is recorded, while
                            // "12.00" is left as is.
                            if (tbProp.DataType == PropertyDataType.Number)
                            {
                                var convertedValue = ConvertToNumericValue(itemProp.PropertyValue);
                                if (convertedValue != itemProp.PropertyValue)
                                {
                                    propertyValueChanges[tbProp.PropertyName] = convertedValue;
                                    itemProp.PropertyValue = convertedValue;
                                }
                            }
                            itemProp.DataType = tbProp.DataType;
                        }

                        itemProp.IsLocalProperty = false;
                        itemProp.IsOverwritten = false;

                        // Handle option mapping
                        if (mapping.TBOptionId.HasValue)
                        {
                            var tbOption = tbProp.Options.FirstOrDefault(o => o.Id == mapping.TBOptionId.Value);
                            // The comparison ignores case, so a value of "red" against the option
                            // "Red" is kept as "red" and no change is recorded.
                            if (tbOption != null && !tbOption.Value.Equals(itemProp.PropertyValue, StringComparison.OrdinalIgnoreCase))
                            {
                                propertyValueChanges[tbProp.PropertyName] = tbOption.Value;
                                itemProp.PropertyValue = tbOption.Value;
                            }
                        }
                        else if (!string.IsNullOrEmpty(mapping.NewOptionValue))
                        {
                            // This branch runs only when no option id is given, so an option id
                            // takes precedence over NewOptionValue. The new option is appended
                            // with DisplayOrder equal to the current option count, so three
                            // existing options give it 3.
                            var displayOrder = tbProp.Options.Count;
                            var newOption = new TemplateBuilderPropertyOption
                            {
                                TemplateBuilderPropertyId = tbProp.Id,
                                Value = mapping.NewOptionValue,
                                DisplayOrder = displayOrder,
                                IsHidden = false
                            };
                            _context.TemplateBuilderPropertyOptions.Add(newOption);
                            // The option is saved at once, inside the open transaction, so a later
                            // failure still rolls it back.
                            await _context.SaveChangesAsync();

                            tbProp.Options.Add(newOption);
                            itemProp.PropertyValue = mapping.NewOptionValue;
                            propertyValueChanges[tbProp.PropertyName] = mapping.NewOptionValue;
                            newOptionsCreated++;
                        }
                    }
                }
            }

            // Step 3b: Mark Cost/Unit Price as overwritten
            var costProp = itemTemplate.Properties.FirstOrDefault(p => p.PropertyName == "Cost");
            // These name matches are exact and case-sensitive. They run after all mappings, so
            // Cost and Unit Price properties are flagged whether or not this request designated
            // them.
            if (costProp != null) costProp.IsOverwritten = true;

            var priceProp = itemTemplate.Properties.FirstOrDefault(p => p.PropertyName == "Unit Price");
            if (priceProp != null) priceProp.IsOverwritten = true;

            // Step 4: Update ItemTemplate's TemplateBuilderId
            itemTemplate.TemplateBuilderId = request.TemplateBuilderId;

            // Step 5: Sync category from TemplateBuilder
            itemTemplate.CategoryId = templateBuilder.CategoryId;

            // Step 6: Generate/update name
            if (request.OverwriteName)
            {
                // This reads the template properties after the renames above, so it finds values
                // under the builder's property names.
                var generatedName = GenerateItemName(templateBuilder, itemTemplate);
                itemTemplate.AutoGeneratedName = generatedName;
                // If no builder property has a non-blank matching value, the generated name is
                // empty. The existing Name is then kept and flagged as overwritten.
                if (string.IsNullOrWhiteSpace(generatedName))
                {
                    itemTemplate.IsNameOverwritten = true;
                }
                else
                {
                    itemTemplate.Name = generatedName;
                    itemTemplate.IsNameOverwritten = false;
                }
            }
            else
            {
                // Without OverwriteName, the generated name is still stored for reference, but the
                // current name is kept and flagged as user-set.
                itemTemplate.AutoGeneratedName = GenerateItemName(templateBuilder, itemTemplate);
                itemTemplate.IsNameOverwritten = true;
            }

            // Step 7: Handle categories
            // Collect all category IDs from the Template Builder (its + global + option categories)
            var categoryIdsToAdd = new HashSet<int>();
            // The builder's own category, its global categories and the categories of chosen
            // existing options form the set. Mappings that only create a new option add no option
            // categories.
            if (templateBuilder.CategoryId.HasValue)
            {
                categoryIdsToAdd.Add(templateBuilder.CategoryId.Value);
            }
            foreach (var globalCat in templateBuilder.GlobalCategories)
            {
                categoryIdsToAdd.Add(globalCat.CategoryId);
            }
            foreach (var mapping in request.Mappings.Where(m => m.TBPropertyId.HasValue && m.TBOptionId.HasValue))
            {
                var tbProp = templateBuilder.Properties.FirstOrDefault(p => p.Id == mapping.TBPropertyId);
                var tbOption = tbProp?.Options.FirstOrDefault(o => o.Id == mapping.TBOptionId);
                if (tbOption != null)
                {
                    foreach (var optCat in tbOption.OptionCategories)
                    {
                        categoryIdsToAdd.Add(optCat.CategoryId);
                    }
                }
            }

            // Resolve duplicates: if a category with same name exists on item, replace with TB version
            var itemCategoryNamesLower = itemTemplate.Categories.GroupBy(c => c.Name.ToLower()).ToDictionary(g => g.Key, g => g.First().Id);
            var duplicatesToRemove = new List<int>();
            foreach (var catId in categoryIdsToAdd)
            {
                // There is one FindAsync per category id. Tracked entities are returned without a
                // query.
                var tbCat = await _context.ItemCategories.FindAsync(catId);
                if (tbCat != null)
                {
                    var tbCatNameLower = tbCat.Name.ToLower();
                    if (itemCategoryNamesLower.TryGetValue(tbCatNameLower, out var existingCatId) && existingCatId != catId)
                    {
                        duplicatesToRemove.Add(existingCatId);
                    }
                }
            }

            // Remove flagged original categories
            foreach (var catId in duplicatesToRemove)
            {
                var existingCat = itemTemplate.Categories.FirstOrDefault(c => c.Id == catId);
                if (existingCat != null)
                {
                    itemTemplate.Categories.Remove(existingCat);
                }
            }

            // CategoryId was already set to the builder's category above, so it falls into
            // categoryIdsToAdd and is filtered out below.
            var directCategoryIds = new HashSet<int>(itemTemplate.Categories.Select(c => c.Id));
            if (itemTemplate.CategoryId.HasValue)
                directCategoryIds.Add(itemTemplate.CategoryId.Value);

            // Despite the variable name, these are the template's own categories that the builder
            // does not supply and that were not replaced by a same-named builder category.
            var duplicatesToRemoveFinal = directCategoryIds.Where(id => !categoryIdsToAdd.Contains(id) && !duplicatesToRemove.Contains(id)).ToList();

            // The ids are stored as a JSON array such as [3,7], or null when there are none. Items
            // keep their direct ids as comma-separated text instead (see GetDirectCategoryIds).
            itemTemplate.DirectCategoryIds = duplicatesToRemoveFinal.Any()
                ? System.Text.Json.JsonSerializer.Serialize(duplicatesToRemoveFinal)
                : null;

            // Get full category hierarchy
            var fullCategoryIds = await _categoryPropagationService.GetAncestorCategoryIdsAsync(categoryIdsToAdd.ToList());
            fullCategoryIds.UnionWith(categoryIdsToAdd);

            var categoriesToAdd = await _context.ItemCategories
                .Where(c => fullCategoryIds.Contains(c.Id))
                .ToListAsync();

            foreach (var cat in categoriesToAdd)
            {
                // Categories the template already has are left in place. Only missing ones are
                // attached, so no duplicate link is added.
                if (!itemTemplate.Categories.Any(c => c.Id == cat.Id))
                {
                    itemTemplate.Categories.Add(cat);
                }
            }

            itemTemplate.UpdatedAt = DateTime.UtcNow;
            // The template changes are saved before the items are loaded. Both saves stay
            // uncommitted until the end.
            await _context.SaveChangesAsync();

            // Step 8: Bulk-update linked Inventory Items
            var inventoryItems = await _context.Items
                .Include(i => i.Properties)
                .Include(i => i.Categories)
                .Where(i => i.TemplateId == request.ItemTemplateId && !i.IsDeleted)
                .ToListAsync();

            // Renames are applied before value changes, so a value recorded under a new name finds
            // the property that was just renamed.
            foreach (var item in inventoryItems)
            {
                // Apply property renames
                foreach (var rename in propertyRenames)
                {
                    // The old name is matched exactly and case-sensitively. For a pricing target,
                    // an existing property with that name is deleted first so the item does not
                    // end up with two.
                    var prop = item.Properties.FirstOrDefault(p => p.PropertyName == rename.Key);
                    if (prop != null)
                    {
                        if ((rename.Value == "Cost" || rename.Value == "Unit Price"))
                        {
                            var dupe = item.Properties.FirstOrDefault(p => p.PropertyName == rename.Value && p.Id != prop.Id);
                            if (dupe != null)
                            {
                                item.Properties.Remove(dupe);
                                _context.ItemProperties.Remove(dupe);
                            }
                        }

                        prop.PropertyName = rename.Value;
                    }
                }

                // Sync property values (skip overwritten)
                foreach (var valueChange in propertyValueChanges)
                {
                    var prop = item.Properties.FirstOrDefault(p => string.Equals(p.PropertyName, valueChange.Key, StringComparison.OrdinalIgnoreCase));
                    // Item values marked as overwritten keep their own value. Synced pricing
                    // values become Number and are then flagged overwritten, so later value syncs
                    // skip them.
                    if (prop != null && !prop.IsOverwritten)
                    {
                        prop.PropertyValue = valueChange.Value;

                        // Handle data type changes
                        if (valueChange.Key == "Cost" || valueChange.Key == "Unit Price")
                        {
                            prop.DataType = PropertyDataType.Number;
                            prop.IsOverwritten = true;
                        }
                    }
                }

                // Sync IsLocalProperty for unlinked properties (skip pricing)
                foreach (var itemProp in itemTemplate.Properties.Where(p => p.IsLocalProperty && !TemplatePropertyRules.IsPricing(p.PropertyName)))
                {
                    // This covers every local, non-pricing template property, including ones made
                    // local before this request, matched by exact name.
                    var prop = item.Properties.FirstOrDefault(p => p.PropertyName == itemProp.PropertyName);
                    if (prop != null)
                    {
                        prop.IsLocalProperty = true;
                    }
                }

                // Update item name
                if (request.OverwriteName && !item.IsNameOverwritten)
                {
                    item.Name = itemTemplate.Name;
                    item.AutoGeneratedName = itemTemplate.AutoGeneratedName;
                }
                else if (!request.OverwriteName)
                {
                    item.AutoGeneratedName = itemTemplate.AutoGeneratedName;
                    item.IsNameOverwritten = true;
                }

                // Update categories
                var currentDirectCategoryIds = GetDirectCategoryIds(item);
                var newDirectCategoryIds = new List<int>(currentDirectCategoryIds);
                var directCategoriesChanged = false;

                // Each item category that was replaced at template level is swapped for the
                // same-named category among the builder's categories or their ancestors, matched
                // case-insensitively.
                foreach (var catId in duplicatesToRemove)
                {
                    if (newDirectCategoryIds.Contains(catId))
                    {
                        newDirectCategoryIds.Remove(catId);
                        directCategoriesChanged = true;
                        
                        // Automatically add the same-named category from topmost assignment
                        var oldCat = await _context.ItemCategories.FindAsync(catId);
                        if (oldCat != null)
                        {
                            var newCat = categoriesToAdd.FirstOrDefault(c => c.Name.Equals(oldCat.Name, StringComparison.OrdinalIgnoreCase) && c.Id != catId);
                            if (newCat != null && !newDirectCategoryIds.Contains(newCat.Id))
                            {
                                newDirectCategoryIds.Add(newCat.Id);
                            }
                        }
                    }
                }

                // The text is only rewritten when a replacement happened, so an item's stored
                // format is otherwise left as it was.
                if (directCategoriesChanged)
                {
                    SetDirectCategoryIds(item, newDirectCategoryIds);
                }

                item.UpdatedAt = DateTime.UtcNow;
            }

            // All item changes are saved in one call.
            await _context.SaveChangesAsync();

            // Step 9: Sync category to ItemCategories junction
            await _categoryPropagationService.SyncItemTemplateCategoryToItemsAsync(request.ItemTemplateId);

            await transaction.CommitAsync();

            response.Success = true;
            response.Message = $"Successfully assigned item to {templateBuilder.Name}";
            // The count covers every loaded item, whether or not any of its fields actually
            // changed.
            response.UpdatedInventoryCount = inventoryItems.Count;
            response.NewOptionsCreated = newOptionsCreated;
            response.Warnings = warnings.Count > 0 ? warnings : null;

            _logger.LogInformation(
                "Assigned ItemTemplate {ItemId} to TemplateBuilder {TBId}. Updated {InvCount} inventory items, created {OptCount} new options.",
                request.ItemTemplateId, request.TemplateBuilderId, inventoryItems.Count, newOptionsCreated);
        }
        catch (Exception ex)
        {
            // Rollback undoes the template save, any new options and the item updates. The caller
            // gets the exception message in Errors.
            await transaction.RollbackAsync();
            _logger.LogError(ex, "Error assigning ItemTemplate {ItemId} to TemplateBuilder {TBId}",
                request.ItemTemplateId, request.TemplateBuilderId);

            response.Success = false;
            response.Errors = new List<string> { $"Assignment failed: {ex.Message}" };
        }

        return response;
    }

    /// <summary>
    /// Walks the builder properties not excluded from combinations, in DisplayOrder. It takes the
    /// template value under the same name (matched case-insensitively), skips blanks, and joins the
    /// rest with spaces. For example, Color "Red", Size "" and Material "Oak" give "Red Oak", and
    /// no matches give "".
    /// </summary>
    private string GenerateItemName(TemplateBuilder templateBuilder, ItemTemplate itemTemplate)
    {
        var nameParts = new List<string>();

        foreach (var tbProp in templateBuilder.Properties
            .Where(p => !p.ExcludeFromCombinations)
            .OrderBy(p => p.DisplayOrder))
        {
            var itemProp = itemTemplate.Properties
                .FirstOrDefault(p => p.PropertyName.Equals(tbProp.PropertyName, StringComparison.OrdinalIgnoreCase));

            if (itemProp != null && !string.IsNullOrWhiteSpace(itemProp.PropertyValue))
            {
                nameParts.Add(itemProp.PropertyValue);
            }
        }

        return string.Join(" ", nameParts);
    }

    /// <summary>
    /// Keeps only digits, '.' and '-', then formats the parsed number with two decimals. For
    /// example, "$1,234.5" becomes "1234.5" and then "1234.50". Blank input, "abc", "." and text
    /// that fails to parse, such as "1.2.3" or "5-3", all give "0.00".
    /// </summary>
    private string ConvertToNumericValue(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "0.00";

        var cleaned = new string(value.Where(c => char.IsDigit(c) || c == '.' || c == '-').ToArray());

        if (string.IsNullOrEmpty(cleaned) || cleaned == "." || cleaned == "-")
            return "0.00";

        if (decimal.TryParse(cleaned, out var numValue))
        {
            return numValue.ToString("F2");
        }

        return "0.00";
    }

    /// <summary>
    /// Null or empty text gives an empty list. Entries that are not numbers, along with zero and
    /// negative ids, are dropped.
    /// </summary>
    private List<int> GetDirectCategoryIds(Item item)
    {
        if (string.IsNullOrEmpty(item.DirectCategoryIds))
            return new List<int>();

        return item.DirectCategoryIds.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => int.TryParse(s.Trim(), out var id) ? id : 0)
            .Where(id => id > 0)
            .ToList();
    }

    /// <summary>
    /// Duplicates are removed when writing. An empty list stores null, which clears the field
    /// rather than leaving an empty string.
    /// </summary>
    private void SetDirectCategoryIds(Item item, List<int> categoryIds)
    {
        item.DirectCategoryIds = categoryIds.Any()
            ? string.Join(",", categoryIds.Distinct())
            : null;
    }
}
