/*
 * Manages global variables scoped to one organization, stored through the EF Core context, and
 * keeps the calculations that use them current. Every read filters by organization id, and the
 * lookup by name ignores case. An update saves the edited fields first. When the value changed, it
 * then finds enabled calculations whose expression text contains the prefix plus the variable
 * name, evaluates each one and writes the result to an item or template property value, and saves
 * again. A delete is refused while the same text search finds any referencing item or template
 * calculation.
 */
using Flex.Models;
using Flex.Data;
using Flex.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services
{
    public class GlobalVariableService : IGlobalVariableService
    {
        private readonly ApplicationDbContext _context;
        private readonly ICalculationService _calculationService;
        private readonly ILogger<GlobalVariableService> _logger;
        /// <summary>
        /// Marks a variable reference inside expression text; it is joined with the variable name
        /// to form the substring searched for in calculation expressions.
        /// </summary>
        public const string GlobalVariablePrefix = "$";

        public GlobalVariableService(
            ApplicationDbContext context,
            ICalculationService calculationService,
            ILogger<GlobalVariableService> logger)
        {
            _context = context;
            _calculationService = calculationService;
            _logger = logger;
        }

        /// <summary>
        /// Returns only this organization's variables, sorted by name; the result is an empty list
        /// when there are none.
        /// </summary>
        public async Task<List<GlobalVariable>> GetAllAsync(int organizationId)
        {
            return await _context.GlobalVariables
                .Where(gv => gv.OrganizationId == organizationId)
                .OrderBy(gv => gv.Name)
                .ToListAsync();
        }

        /// <summary>
        /// Both id and organization must match, so an id that belongs to another organization
        /// yields null, just as an unknown id does.
        /// </summary>
        public async Task<GlobalVariable?> GetByIdAsync(int id, int organizationId)
        {
            return await _context.GlobalVariables
                .FirstOrDefaultAsync(gv => gv.Id == id && gv.OrganizationId == organizationId);
        }

        /// <summary>
        /// Both sides are lowercased, so "Rate" and "RATE" match; if several names differ only by
        /// case, the first row found is returned.
        /// </summary>
        public async Task<GlobalVariable?> GetByNameAsync(string name, int organizationId)
        {
            return await _context.GlobalVariables
                .FirstOrDefaultAsync(gv => gv.Name.ToLower() == name.ToLower() && gv.OrganizationId == organizationId);
        }

        public async Task<GlobalVariable> CreateAsync(GlobalVariable variable)
        {
            // The creation time is stamped in UTC here and the row is saved at once; no check for
            // a duplicate name is made.
            variable.CreatedAt = DateTime.UtcNow;
            _context.GlobalVariables.Add(variable);
            await _context.SaveChangesAsync();
            return variable;
        }

        public async Task<GlobalVariable> UpdateAsync(GlobalVariable variable)
        {
            // The lookup also matches the incoming OrganizationId, so a variable from another
            // organization is treated as missing and causes the throw below.
            var existing = await _context.GlobalVariables
                .FirstOrDefaultAsync(gv => gv.Id == variable.Id && gv.OrganizationId == variable.OrganizationId);

            if (existing == null)
            {
                throw new InvalidOperationException($"Global variable with ID {variable.Id} not found.");
            }

            // The previous value is kept before it is overwritten so the change test after saving
            // can compare against it.
            var oldValue = existing.Value;
            existing.Name = variable.Name;
            existing.Description = variable.Description;
            existing.Value = variable.Value;
            existing.UpdatedAt = DateTime.UtcNow;

            // The variable is saved before any recalculation, so its new name and value stay
            // stored even though recalculation runs afterwards; changing only the name or
            // description triggers no recalculation.
            await _context.SaveChangesAsync();

            // If the value changed, recalculate properties that depend on this variable
            if (oldValue != variable.Value)
            {
                await RecalculateDependentPropertiesAsync(existing.Id, existing.OrganizationId);
            }

            return existing;
        }

        public async Task<(bool Success, string? ErrorMessage)> DeleteAsync(int id, int organizationId)
        {
            var variable = await GetByIdAsync(id, organizationId);

            if (variable == null)
                return (false, "Global variable not found.");

            // The usage count is a text match on expressions, so any calculation whose expression
            // contains the pattern blocks the delete, even a disabled one.
            var usageCount = await GetUsageCountAsync(id, organizationId);
            if (usageCount > 0)
                return (false, $"Cannot delete global variable '{variable.Name}' because it is used in {usageCount} calculation(s).");

            _context.GlobalVariables.Remove(variable);
            await _context.SaveChangesAsync();
            return (true, null);
        }

        public async Task<bool> IsInUseAsync(int id, int organizationId)
        {
            return await GetUsageCountAsync(id, organizationId) > 0;
        }

        public async Task<int> GetUsageCountAsync(int id, int organizationId)
        {
            // An unknown variable counts as zero uses, which also makes IsInUseAsync return false
            // for it.
            var variable = await GetByIdAsync(id, organizationId);
            if (variable == null)
                return 0;

            // For a variable named Rate the pattern is "$Rate"; because Contains is a substring
            // test, an expression containing "$RateMax" is counted as well.
            var searchPattern = GlobalVariablePrefix + variable.Name;

            // Check ItemProperty calculations
            var itemCalcCount = await _context.PropertyCalculations
                .Include(c => c.Property)
                .Where(c => c.Property != null &&
                           c.Property.Item != null &&
                           c.Property.Item.OrganizationId == organizationId &&
                           c.Expression != null &&
                           c.Expression.Contains(searchPattern))
                .CountAsync();

            // Check ItemTemplateProperty calculations
            var templateCalcCount = await _context.PropertyCalculations
                .Include(c => c.TemplateProperty)
                .Where(c => c.TemplateProperty != null &&
                           c.TemplateProperty.ItemTemplate != null &&
                           c.TemplateProperty.ItemTemplate.OrganizationId == organizationId &&
                           c.Expression != null &&
                           c.Expression.Contains(searchPattern))
                .CountAsync();

            // Counts calculations rather than occurrences, so an expression that uses the variable
            // three times adds one.
            return itemCalcCount + templateCalcCount;
        }

        /// <summary>
        /// Recalculates all item and template properties that use calculations referencing the specified global variable.
        /// </summary>
        public async Task RecalculateDependentPropertiesAsync(int globalVariableId, int organizationId)
        {
            var variable = await GetByIdAsync(globalVariableId, organizationId);
            if (variable == null)
                return;

            // This uses the same substring pattern as the usage count, but only calculations with
            // IsEnabled set are recalculated here.
            var searchPattern = GlobalVariablePrefix + variable.Name;

            // Recalculate item properties
            var itemCalculations = await _context.PropertyCalculations
                .Include(c => c.Property)
                    .ThenInclude(p => p!.Item)
                .Include(c => c.PropertyReferences)
                    .ThenInclude(r => r.ReferencedProperty)
                .Where(c => c.Property != null &&
                           c.Property.Item != null &&
                           c.Property.Item.OrganizationId == organizationId &&
                           c.IsEnabled &&
                           c.Expression != null &&
                           c.Expression.Contains(searchPattern))
                .ToListAsync();

            foreach (var calculation in itemCalculations)
            {
                // Each calculation is evaluated inside its own try, so a failure only logs a
                // warning and leaves that property's old value, and the remaining calculations
                // still run.
                try
                {
                    if (calculation.Property != null)
                    {
                        // The calculation is passed with its property, item and referenced
                        // properties eager-loaded by the query above.
                        var valueExpression = await _calculationService.BuildValueExpressionAsync(calculation);
                        // A new engine is created for each calculation, so no engine state carries
                        // over between evaluations.
                        var engine = new ExpressionEngine(_calculationService);
                        var calculatedValue = await engine.EvaluateMathExpressionAsync(valueExpression);
                        // The number is stored as text on the tracked property; it reaches the
                        // database only through the single save at the end.
                        calculation.Property.PropertyValue = calculatedValue.ToString();
                        _logger.LogDebug("Recalculated item property {PropertyName} with expression '{Expression}' = {Result}",
                            calculation.Property.PropertyName, valueExpression, calculatedValue);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to recalculate property {PropertyId} after global variable update",
                        calculation.ItemPropertyId);
                }
            }

            // Recalculate template properties
            var templateCalculations = await _context.PropertyCalculations
                .Include(c => c.TemplateProperty)
                    .ThenInclude(p => p!.ItemTemplate)
                .Include(c => c.PropertyReferences)
                    .ThenInclude(r => r.ReferencedTemplateProperty)
                .Where(c => c.TemplateProperty != null &&
                           c.TemplateProperty.ItemTemplate != null &&
                           c.TemplateProperty.ItemTemplate.OrganizationId == organizationId &&
                           c.IsEnabled &&
                           c.Expression != null &&
                           c.Expression.Contains(searchPattern))
                .ToListAsync();

            foreach (var calculation in templateCalculations)
            {
                try
                {
                    // Template calculations follow the same steps as item calculations but write
                    // to the template property instead.
                    if (calculation.TemplateProperty != null)
                    {
                        var valueExpression = await _calculationService.BuildValueExpressionAsync(calculation);
                        var engine = new ExpressionEngine(_calculationService);
                        var calculatedValue = await engine.EvaluateMathExpressionAsync(valueExpression);
                        calculation.TemplateProperty.PropertyValue = calculatedValue.ToString();
                        _logger.LogDebug("Recalculated template property {PropertyName} with expression '{Expression}' = {Result}",
                            calculation.TemplateProperty.PropertyName, valueExpression, calculatedValue);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to recalculate template property {PropertyId} after global variable update",
                        calculation.ItemTemplatePropertyId);
                }
            }

            // This one save writes every property value changed in both loops; nothing is
            // persisted if an exception escapes before this point.
            await _context.SaveChangesAsync();
            
            // The logged counts are the calculations found, including any that failed and kept
            // their old value.
            _logger.LogInformation(
                "Recalculated {ItemCount} item properties and {TemplateCount} template properties after global variable '{Name}' was updated",
                itemCalculations.Count, templateCalculations.Count, variable.Name);
        }
    }
}
