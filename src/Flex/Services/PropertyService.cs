using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Flex.Data;
using Flex.Models;

namespace Flex.Services
{
    /// <summary>
    /// Answers questions about a single item property by reading the database context directly, and
    /// asks the category service for the properties each category makes effective.
    /// </summary>
    public class PropertyService : IPropertyService
    {
        private readonly ApplicationDbContext _context;
        private readonly ILogger<PropertyService> _logger;
        private readonly ICategoryService _categoryService;

        public PropertyService(
            ApplicationDbContext context,
            ILogger<PropertyService> logger,
            ICategoryService categoryService)
        {
            _context = context;
            _logger = logger;
            _categoryService = categoryService;
        }

        /// <summary>
        /// Gathers every dependency row tied to the property's calculations. It issues one query
        /// for the calculations and then one more query for each of their property references. It
        /// returns an empty list when the property has no calculations.
        /// </summary>
        public async Task<List<CalculationDependency>> GetPropertyDependenciesAsync(ItemProperty property)
        {
            var dependencies = new List<CalculationDependency>();
            var calculations = await _context.PropertyCalculations
                .Include(c => c.PropertyReferences)
                .ThenInclude(pr => pr.ReferencedProperty)
                .Where(c => c.ItemPropertyId == property.Id)
                .ToListAsync();

            foreach (var calc in calculations)
            {
                foreach (var reference in calc.PropertyReferences)
                {
                    // A row matches when it belongs to this reference and the property's own item
                    // sits on either side of it, as the dependent item or as the referenced item.
                    var deps = await _context.CalculationDependencies
                        .Include(d => d.PropertyReference)
                        .ThenInclude(pr => pr.ReferencedProperty)
                        .Include(d => d.DependentItem)
                        .Include(d => d.ReferencedItem)
                        .Where(d => d.PropertyReferenceId == reference.Id && 
                            (d.DependentItemId == property.ItemId || 
                            d.ReferencedItemId == property.ItemId))
                        .ToListAsync();

                    dependencies.AddRange(deps);
                }
            }

            return dependencies;
        }

        /// <summary>
        /// Matches by property name only. It returns false when ItemId is null, when no item has
        /// that id, or when none of the item's categories yields a property with the same name.
        /// </summary>
        public async Task<bool> IsCategoryPropertyAsync(ItemProperty property)
        {
            if (property.ItemId.HasValue)
            {
                var item = await _context.Items
                    .Include(i => i.Categories)
                    .FirstOrDefaultAsync(i => i.Id == property.ItemId.Value);

                if (item?.Categories != null)
                {
                    foreach (var itemCategory in item.Categories)
                    {
                        // Makes one service call per category and stops at the first category that
                        // has a match.
                        var categoryProperties = await _categoryService.GetEffectivePropertiesAsync(itemCategory.Id);
                        if (categoryProperties.Any(p => p.PropertyName == property.PropertyName))
                            return true;
                    }
                }
            }
            return false;
        }

        public bool IsNumericProperty(ItemProperty property)
        {
            return property.DataType == PropertyDataType.Number;
        }

        public bool IsDropdownProperty(ItemProperty property)
        {
            return property.DataType == PropertyDataType.Dropdown;
        }
    }

    /// <summary>
    /// Holds the tallies and messages of a property sync. Success starts as true, so a result reads
    /// as successful unless something sets it to false, and Details starts as an empty list.
    /// </summary>
    public class PropertySyncResult
    {
        public int UpdatedCount { get; set; }
        public int SkippedCount { get; set; }
        public int AddedCount { get; set; }
        public int RemovedCount { get; set; }
        public bool Success { get; set; } = true;
        public string? ErrorMessage { get; set; }
        public List<string> Details { get; set; } = new();
    }
}
