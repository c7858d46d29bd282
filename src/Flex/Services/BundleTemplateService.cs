/*
 * Stores calculation expressions on bundle template item properties and computes their current
 * values. SavePropertyCalculationAsync finds a template item by position, then finds or creates
 * the named property and its calculation. It evaluates the expression with values from
 * GetItemPropertyValuesAsync through the injected calculation service, then saves. Template items
 * are addressed by zero-based index in ascending Id order. All methods share one
 * ApplicationDbContext, so entities loaded by one method are tracked and written by another's
 * SaveChangesAsync.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Flex.Services;
using System.Data.SqlTypes;

namespace Flex.Services
{
    public class BundleTemplateService : IBundleTemplateService
    {
        private readonly ApplicationDbContext _context;
        private readonly IBundleTemplateCalculationService _calculationService;
        private readonly ILogger<BundleTemplateService> _logger;

        public BundleTemplateService(
            ApplicationDbContext context,
            IBundleTemplateCalculationService calculationService,
            ILogger<BundleTemplateService> logger)
        {
            _context = context;
            _calculationService = calculationService;
            _logger = logger;
        }

        /// <summary>
        /// Returns false when the template item or the reloaded property cannot be found, and true
        /// after saving; other errors are logged and rethrown. The calculation, the
        /// HasCalculatedProperties flag and the evaluated value are written together by the last
        /// save. If evaluation fails, the previous PropertyValue ("0" for a new property) is kept,
        /// but the expression is still saved.
        /// </summary>
        public async Task<bool> SavePropertyCalculationAsync(
            int templateId,
            int itemIndex,
            string propertyName,
            string expression)
        {
            try
            {
                _logger.LogInformation("Saving calculation for template {TemplateId}, property {PropertyName}",
                    templateId, propertyName);

                // First get the BundleTemplateItem (top-level item)
                var templateItem = await GetTemplateItemByIndexAsync(templateId, itemIndex);
                if (templateItem == null)
                {
                    _logger.LogWarning("Template item not found for template {TemplateId}, index {ItemIndex}",
                        templateId, itemIndex);
                    return false;
                }

                // Find or create the property for this template item
                var property = await _context.ItemProperties
                    .Include(p => p.Calculations)
                    .FirstOrDefaultAsync(p =>
                        p.BundleTemplateItemId == templateItem.Id &&
                        p.PropertyName == propertyName);

                if (property == null)
                {
                    _logger.LogInformation("Creating new property {PropertyName} for template item {ItemId}",
                        propertyName, templateItem.Id);

                    property = new ItemProperty
                    {
                        BundleTemplateItemId = templateItem.Id,
                        ItemId = null,
                        PropertyName = propertyName,
                        PropertyValue = "0",
                        RowVersion = new byte[1]
                    };

                    _context.ItemProperties.Add(property);
                    // Saving here assigns property.Id, which the reload below and the new
                    // calculation's ItemPropertyId depend on.
                    await _context.SaveChangesAsync();
                }

                // Find or create the calculation
                property = await _context.ItemProperties
                    .Include(p => p.BundleTemplateItem)
                    .Include(p => p.Calculations)
                    .FirstOrDefaultAsync(p => p.Id == property.Id);

                if (property == null)
                {
                    _logger.LogError("Property was saved but couldn't be retrieved with full relations");
                    return false;
                }

                // Now handle the calculation
                var calculation = property.Calculations?.FirstOrDefault();
                // The first calculation is reused whatever its IsEnabled value, so an existing
                // disabled calculation gets the new expression but stays disabled; only a newly
                // created one is enabled.
                if (calculation == null)
                {
                    calculation = new PropertyCalculation
                    {
                        ItemPropertyId = property.Id,
                        Name = propertyName,
                        IsEnabled = true
                    };
                }

                calculation.Expression = expression;

                // A new calculation has Id 0 and must be added. An existing one is already
                // tracked, so setting Expression is enough for the save to update it.
                if (calculation.Id == 0)
                {
                    _context.PropertyCalculations.Add(calculation);
                }

                // Mark the template item as having calculated properties
                templateItem.HasCalculatedProperties = true;

                // Evaluate the calculation and update the property value
                try
                {
                    // The values are read from the database for this template item and its parent,
                    // so the expression sees stored values, not the ones pending in this call.
                    var propertyValues = await GetItemPropertyValuesAsync(templateItem.Id);
                    var calculatedValue = await _calculationService.EvaluateTemplateExpressionAsync(
                        expression,
                        propertyName,
                        propertyValues
                    );

                    // Update the property value
                    property.PropertyValue = calculatedValue;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error evaluating calculation for template {TemplateId}, property {PropertyName}, but will still save the calculation",
                        templateId, propertyName);
                    // Continue with save even if evaluation fails
                }

                await _context.SaveChangesAsync();
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving calculation for template {TemplateId}, property {PropertyName}",
                    templateId, propertyName);
                throw;
            }
        }

        /// <summary>
        /// Returns null when the template is missing, has no items, or itemIndex is outside 0 to
        /// count minus one. With item IDs 7, 3 and 12, index 0 gives item 3, index 2 gives item 12,
        /// and index 3 gives null.
        /// </summary>
        public async Task<BundleTemplateItem?> GetTemplateItemByIndexAsync(int templateId, int itemIndex)
        {
            var template = await _context.BundleTemplates
                .Include(t => t.Items)
                .FirstOrDefaultAsync(t => t.Id == templateId);

            if (template?.Items == null || !template.Items.Any())
            {
                return null;
            }

            // Get the item at the specified index (0-based)
            var items = template.Items.OrderBy(i => i.Id).ToList();
            return itemIndex >= 0 && itemIndex < items.Count ? items[itemIndex] : null;
        }

        /// <summary>
        /// Own properties are keyed by name and the parent's by "Parent." plus the name, with null
        /// values stored as "0". For example, own Width 10 and parent Width 20 give Width = 10 and
        /// Parent.Width = 20. An unknown ID gives an empty map, and when two properties share a
        /// name, the later one in the loop wins.
        /// </summary>
        public async Task<Dictionary<string, string>> GetItemPropertyValuesAsync(int templateItemId)
        {
            var templateItem = await _context.BundleTemplateItems
                .Include(i => i.Properties)
                .Include(i => i.ParentTemplateItem)
                    .ThenInclude(p => p.Properties)
                .FirstOrDefaultAsync(i => i.Id == templateItemId);
            if (templateItem == null)
            {
                _logger.LogWarning("Template item {ItemId} not found", templateItemId);
                return new Dictionary<string, string>();
            }

            // Build dictionary of property name -> value
            var propertyValues = new Dictionary<string, string>();

            // First add this item's own properties
            if (templateItem.Properties != null)
            {
                foreach (var prop in templateItem.Properties)
                {
                    propertyValues[prop.PropertyName] = prop.PropertyValue ?? "0";
                }
            }

            // Then add parent properties with "Parent." prefix (if applicable)
            if (templateItem.ParentTemplateItem != null && templateItem.ParentTemplateItem.Properties != null)
            {
                foreach (var prop in templateItem.ParentTemplateItem.Properties)
                {
                    propertyValues["Parent." + prop.PropertyName] = prop.PropertyValue ?? "0";
                }
            }

            _logger.LogInformation("Retrieved {Count} property values for template item {ItemId}",
                propertyValues.Count, templateItemId);

            return propertyValues;
        }
    }
}
