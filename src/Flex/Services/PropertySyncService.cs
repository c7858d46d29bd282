/*
 * Keeps property values consistent down a three-level chain: a template builder, the item
 * templates built from it, and the items created from those templates. Values flow down only to
 * rows whose IsOverwritten flag is false. Overwritten rows are counted as skipped and left alone.
 * IsLocalProperty rows are exempt from removal and from being marked overwritten. Each public
 * method loads tracked entities through the shared ApplicationDbContext, edits them, calls
 * SaveChangesAsync once, and reports counts in a PropertySyncResult. The Mark methods set the
 * overwrite flag, and the Reset methods clear it by restoring a value from the level above.
 */
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;

namespace Flex.Services
{
    public class PropertySyncService : IPropertySyncService
    {
        private readonly ApplicationDbContext _context;
        private readonly Microsoft.Extensions.Logging.ILogger<PropertySyncService> _logger;

        public PropertySyncService(
            ApplicationDbContext context,
            Microsoft.Extensions.Logging.ILogger<PropertySyncService> logger)
        {
            _context = context;
            _logger = logger;
        }

        /// <summary>
        /// Cascades a builder-level value change. Each non-overwritten item template property of
        /// the builder that still holds oldValue gets newValue, and the same value is pushed to
        /// that template's non-overwritten item properties. Template properties already changed
        /// away from oldValue are neither updated nor counted. Example: three templates hold 'Red'
        /// and one of them is overwritten; changing to 'Blue' gives UpdatedCount 2 and SkippedCount
        /// 1.
        /// </summary>
        public async Task<PropertySyncResult> SyncPropertyValueFromTemplateBuilderAsync(int templateBuilderId, string propertyName, string oldValue, string newValue)
        {
            var result = new PropertySyncResult();

            // IgnoreQueryFilters lets templates take part even if a configured global query filter
            // would otherwise hide them.
            var itemTemplatesWithPropertyValue = await _context.ItemTemplateProperties
                .IgnoreQueryFilters()
                .Include(p => p.ItemTemplate)
                .Where(p => p.ItemTemplate.TemplateBuilderId == templateBuilderId
                    && p.PropertyName == propertyName
                    && p.PropertyValue == oldValue
                    && !p.IsOverwritten)
                .ToListAsync();

            foreach (var propOwned in itemTemplatesWithPropertyValue)
            {
                propOwned.PropertyValue = newValue;
                result.UpdatedCount++;
                result.Details.Add($"Updated {propOwned.ItemTemplate.Name}: {propertyName} = {newValue}");

                // This call only modifies tracked item properties, which are written by the single
                // SaveChangesAsync below, so template and item changes commit together.
                await SyncPropertyToItemsInternalAsync(propOwned.ItemTemplateId, propertyName, newValue);
            }

            // This count is read from the database, not from the tracked list. Overwritten rows
            // are never modified in the loop, so they still hold oldValue there.
            result.SkippedCount = await _context.ItemTemplateProperties
                .IgnoreQueryFilters()
                .Include(p => p.ItemTemplate)
                .Where(p => p.ItemTemplate.TemplateBuilderId == templateBuilderId
                    && p.PropertyName == propertyName
                    && p.PropertyValue == oldValue
                    && p.IsOverwritten)
                .CountAsync();

            await _context.SaveChangesAsync();

            _logger.LogInformation("Synced property '{Property}' value change ({Old} → {New}) for TB {TBId}: {Updated} updated, {Skipped} skipped",
                propertyName, oldValue, newValue, templateBuilderId, result.UpdatedCount, result.SkippedCount);

            return result;
        }

        /// <summary>
        /// Pushes an item template's value to every item built from it whose property of that name
        /// is not overwritten. It does not check the item's current value, unlike the builder-level
        /// sync, which requires a match on oldValue.
        /// </summary>
        public async Task<PropertySyncResult> SyncPropertyValueFromItemTemplateAsync(int itemTemplateId, string propertyName, string newValue)
        {
            var result = new PropertySyncResult();

            var itemsWithTemplateProperty = await _context.ItemProperties
                .Include(p => p.Item)
                .Where(p => p.Item != null
                    && p.Item.TemplateId == itemTemplateId
                    && p.PropertyName == propertyName
                    && !p.IsOverwritten)
                .ToListAsync();

            foreach (var itemProp in itemsWithTemplateProperty)
            {
                itemProp.PropertyValue = newValue;
                result.UpdatedCount++;
            }

            result.SkippedCount = await _context.ItemProperties
                .Include(p => p.Item)
                .Where(p => p.Item != null
                    && p.Item.TemplateId == itemTemplateId
                    && p.PropertyName == propertyName
                    && p.IsOverwritten)
                .CountAsync();

            await _context.SaveChangesAsync();

            _logger.LogInformation("Synced property '{Property}' from ItemTemplate {TemplateId}: {Updated} items updated",
                propertyName, itemTemplateId, result.UpdatedCount);

            return result;
        }

        /// <summary>
        /// Adds the property to every template of the builder that lacks it, as an inherited,
        /// non-overwritten row holding defaultValue. The existence check is case-insensitive, so
        /// adding 'color' to a template that has 'Color' counts as skipped. Items are not changed
        /// here; SyncAllPropertiesFromItemTemplateAsync is what copies missing template properties
        /// onto an item.
        /// </summary>
        public async Task<PropertySyncResult> AddPropertyToAllItemTemplatesAsync(int templateBuilderId, string propertyName, string defaultValue, PropertyDataType dataType = PropertyDataType.Text)
        {
            var result = new PropertySyncResult();

            var itemTemplates = await _context.ItemTemplates
                .IgnoreQueryFilters()
                .Include(t => t.Properties)
                .Where(t => t.TemplateBuilderId == templateBuilderId)
                .ToListAsync();

            foreach (var itemTemplate in itemTemplates)
            {
                var existing = itemTemplate.Properties
                    .FirstOrDefault(p => p.PropertyName.Equals(propertyName, StringComparison.OrdinalIgnoreCase));

                if (existing == null)
                {
                    _context.ItemTemplateProperties.Add(new ItemTemplateProperty
                    {
                        ItemTemplateId = itemTemplate.Id,
                        PropertyName = propertyName,
                        PropertyValue = defaultValue,
                        DataType = dataType,
                        IsOverwritten = false,
                        IsLocalProperty = false
                    });
                    result.AddedCount++;
                }
                else
                {
                    result.SkippedCount++;
                }
            }

            await _context.SaveChangesAsync();

            _logger.LogInformation("Added property '{Property}' to TB {TBId} ItemTemplates: {Added} added, {Skipped} already existed",
                propertyName, templateBuilderId, result.AddedCount, result.SkippedCount);

            return result;
        }

        /// <summary>
        /// Deletes the named property from the builder's item templates, except local ones, which
        /// are only counted as skipped. The name match here is done by the database query, whereas
        /// adding checks names case-insensitively in memory. Item properties with the same name are
        /// left in place.
        /// </summary>
        public async Task<PropertySyncResult> RemovePropertyFromAllItemTemplatesAsync(int templateBuilderId, string propertyName)
        {
            var result = new PropertySyncResult();

            var propertiesToRemove = await _context.ItemTemplateProperties
                .IgnoreQueryFilters()
                .Include(p => p.ItemTemplate)
                .Where(p => p.ItemTemplate.TemplateBuilderId == templateBuilderId
                    && p.PropertyName == propertyName
                    && !p.IsLocalProperty)
                .ToListAsync();

            result.RemovedCount = propertiesToRemove.Count;

            result.SkippedCount = await _context.ItemTemplateProperties
                .IgnoreQueryFilters()
                .Include(p => p.ItemTemplate)
                .Where(p => p.ItemTemplate.TemplateBuilderId == templateBuilderId
                    && p.PropertyName == propertyName
                    && p.IsLocalProperty)
                .CountAsync();

            _context.ItemTemplateProperties.RemoveRange(propertiesToRemove);
            await _context.SaveChangesAsync();

            _logger.LogInformation("Removed property '{Property}' from TB {TBId} ItemTemplates: {Removed} removed, {Skipped} local properties kept",
                propertyName, templateBuilderId, result.RemovedCount, result.SkippedCount);

            return result;
        }

        /// <summary>
        /// Brings one item in line with its template. Missing properties are copied with value,
        /// data type and options; existing non-overwritten ones take the template value;
        /// overwritten ones are counted as skipped. Item properties the template lacks are left
        /// untouched. Example: the template has A, B and C, and the item has B equal to the
        /// template and C overwritten; this gives AddedCount 1, UpdatedCount 0 and SkippedCount 1.
        /// </summary>
        public async Task<PropertySyncResult> SyncAllPropertiesFromItemTemplateAsync(int itemId)
        {
            var result = new PropertySyncResult();

            var item = await _context.Items
                .Include(i => i.Properties)
                .Include(i => i.Template)
                .ThenInclude(t => t!.Properties)
                .FirstOrDefaultAsync(i => i.Id == itemId);

            // Covers both a missing item and an item with no template. Nothing is saved, and the
            // result reports failure instead of throwing.
            if (item?.Template == null)
            {
                result.Success = false;
                result.ErrorMessage = "Item or ItemTemplate not found";
                return result;
            }

            foreach (var templateProp in item.Template.Properties)
            {
                var existingProp = item.Properties?.FirstOrDefault(p =>
                    p.PropertyName.Equals(templateProp.PropertyName, StringComparison.OrdinalIgnoreCase));

                if (existingProp == null)
                {
                    _context.ItemProperties.Add(new ItemProperty
                    {
                        ItemId = itemId,
                        PropertyName = templateProp.PropertyName,
                        PropertyValue = templateProp.PropertyValue,
                        DataType = templateProp.DataType,
                        Options = templateProp.Options,
                        IsOverwritten = false,
                        IsLocalProperty = false
                    });
                    result.AddedCount++;
                }
                else if (!existingProp.IsOverwritten)
                {
                    // Equal values are not counted, so UpdatedCount reflects real changes only.
                    if (existingProp.PropertyValue != templateProp.PropertyValue)
                    {
                        existingProp.PropertyValue = templateProp.PropertyValue;
                        result.UpdatedCount++;
                    }
                }
                else
                {
                    result.SkippedCount++;
                }
            }

            await _context.SaveChangesAsync();

            _logger.LogInformation("Synced properties to Item {ItemId}: {Added} added, {Updated} updated, {Skipped} overwritten/skipped",
                itemId, result.AddedCount, result.UpdatedCount, result.SkippedCount);

            return result;
        }

        /// <summary>
        /// Local properties are never flagged, so this call does nothing for them or for unknown
        /// ids, and the caller is not told either way.
        /// </summary>
        public async Task MarkItemTemplatePropertyOverwrittenAsync(int propertyId)
        {
            var property = await _context.ItemTemplateProperties.FindAsync(propertyId);
            if (property != null && !property.IsLocalProperty)
            {
                property.IsOverwritten = true;
                await _context.SaveChangesAsync();
                _logger.LogInformation("ItemTemplateProperty {Id} marked as overwritten", propertyId);
            }
        }

        public async Task MarkItemPropertyOverwrittenAsync(int propertyId)
        {
            var property = await _context.ItemProperties.FindAsync(propertyId);
            if (property != null && !property.IsLocalProperty)
            {
                property.IsOverwritten = true;
                await _context.SaveChangesAsync();
                _logger.LogInformation("ItemProperty {Id} marked as overwritten", propertyId);
            }
        }

        /// <summary>
        /// Restores an item template property to its builder's default and clears the overwrite
        /// flag, so later builder syncs reach it again. Returns false when the template, the
        /// builder or a case-insensitively matching builder property is missing. Item properties
        /// under the template are not updated here.
        /// </summary>
        public async Task<bool> ResetItemTemplatePropertyAsync(int propertyId)
        {
            var property = await _context.ItemTemplateProperties
                .Include(p => p.ItemTemplate)
                .ThenInclude(t => t!.TemplateBuilder)
                .ThenInclude(tb => tb!.Properties)
                .ThenInclude(p => p.Options)
                .FirstOrDefaultAsync(p => p.Id == propertyId);

            if (property?.ItemTemplate?.TemplateBuilder == null)
                return false;

            var tbProperty = property.ItemTemplate.TemplateBuilder.Properties
                .FirstOrDefault(p => p.PropertyName.Equals(property.PropertyName, StringComparison.OrdinalIgnoreCase));

            if (tbProperty == null)
                return false;

            // Fallback order is DefaultValue, then the first option in the loaded collection, then
            // an empty string. Example: DefaultValue null with options 'Small' and 'Large' gives
            // 'Small'.
            var defaultValue = tbProperty.DefaultValue
                ?? tbProperty.Options.FirstOrDefault()?.Value
                ?? "";

            property.PropertyValue = defaultValue;
            property.IsOverwritten = false;

            await _context.SaveChangesAsync();

            _logger.LogInformation("ItemTemplateProperty {Id} reset to default value: '{Value}'", propertyId, defaultValue);
            return true;
        }

        /// <summary>
        /// Copies the template's current value back onto the item property and clears
        /// IsOverwritten. Returns false if the item, its template or a same-named template property
        /// cannot be found.
        /// </summary>
        public async Task<bool> ResetItemPropertyAsync(int propertyId)
        {
            var property = await _context.ItemProperties
                .Include(p => p.Item)
                .ThenInclude(i => i!.Template)
                .ThenInclude(t => t!.Properties)
                .FirstOrDefaultAsync(p => p.Id == propertyId);

            if (property?.Item?.Template == null)
                return false;

            var templateProp = property.Item.Template.Properties
                .FirstOrDefault(p => p.PropertyName.Equals(property.PropertyName, StringComparison.OrdinalIgnoreCase));

            if (templateProp == null)
                return false;

            property.PropertyValue = templateProp.PropertyValue;
            property.IsOverwritten = false;

            await _context.SaveChangesAsync();

            _logger.LogInformation("ItemProperty {Id} reset to template value: '{Value}'", propertyId, templateProp.PropertyValue);
            return true;
        }

        /// <summary>
        /// Used by the builder-level sync. It changes tracked entities but does not save, so it
        /// must be followed by SaveChangesAsync on the same context or the changes are lost.
        /// </summary>
        private async Task SyncPropertyToItemsInternalAsync(int itemTemplateId, string propertyName, string newValue)
        {
            var itemProperties = await _context.ItemProperties
                .Include(p => p.Item)
                .Where(p => p.Item != null
                    && p.Item.TemplateId == itemTemplateId
                    && p.PropertyName == propertyName
                    && !p.IsOverwritten)
                .ToListAsync();

            foreach (var itemProp in itemProperties)
            {
                itemProp.PropertyValue = newValue;
            }
        }
    }
}
