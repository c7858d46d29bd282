/*
 * Evaluates arithmetic expressions attached to bundle template properties through
 * ExpressionEngine, in two ways. EvaluateTemplateCalculationsAsync loads a template's items,
 * properties and enabled calculations from the database, evaluates each against a caller-supplied
 * name-to-value map, and returns the results keyed by property name.
 * EvaluateTemplateExpressionAsync evaluates a single expression: it strips quotes from
 * identifiers, writes known numeric values into the text and runs a math-only evaluation, and it
 * falls back to the full engine when that path is skipped or throws. Each evaluation builds a
 * fresh ExpressionEngine and an empty placeholder Item, so calls share nothing beyond the injected
 * context and services.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Flex.Services
{
    public class BundleTemplateCalculationService : IBundleTemplateCalculationService
    {
        private readonly ApplicationDbContext _context;
        private readonly ICalculationService _calculationService;
        private readonly ILogger<BundleTemplateCalculationService> _logger;

        public BundleTemplateCalculationService(
            ApplicationDbContext context,
            ICalculationService calculationService,
            ILogger<BundleTemplateCalculationService> logger)
        {
            _context = context;
            _calculationService = calculationService;
            _logger = logger;
        }

        /// <summary>
        /// Returns a map from property name to the text of that property's result. If one
        /// expression throws, its entry holds "Error: " plus the message and the loop goes on. A
        /// non-positive ID throws ArgumentException, and a missing template gives an empty map.
        /// Every expression sees only the caller's propertyValues, so a result computed earlier in
        /// the loop is not visible to later expressions.
        /// </summary>
        public async Task<Dictionary<string, string>> EvaluateTemplateCalculationsAsync(
            int templateId,
            int itemIndex,
            Dictionary<string, string> propertyValues)
        {
            // Validate input parameters
            if (templateId <= 0)
            {
                _logger.LogWarning("Invalid template ID provided: {TemplateId}", templateId);
                throw new ArgumentException("Template ID must be greater than 0", nameof(templateId));
            }

            // Ensure propertyValues is not null
            if (propertyValues == null)
            {
                _logger.LogWarning("Null property values provided for template {TemplateId}", templateId);
                // With an empty map, expressions get no input values at all.
                propertyValues = new Dictionary<string, string>();
            }

            var calculatedValues = new Dictionary<string, string>();

            _logger.LogInformation("Evaluating calculations for template {TemplateId}, item index {ItemIndex} with {Count} property values",
                templateId, itemIndex, propertyValues.Count);

            try
            {
                // Load all template items and properties with calculations
                // Only load data if we have a real templateId
                if (templateId > 0)
                {
                    // Get the template with all related items and calculations
                    var template = await _context.BundleTemplates
                        .Include(t => t.Items.Where(i => i.BundleTemplateId == templateId))
                            .ThenInclude(i => i.Properties)
                                .ThenInclude(p => p.Calculations)
                        .FirstOrDefaultAsync(t => t.Id == templateId);

                    // An unknown ID yields the empty map rather than an exception. When the
                    // template is found, its Items, their Properties and those properties'
                    // Calculations are already loaded, so the selection below runs in memory.
                    if (template == null)
                    {
                        _logger.LogWarning("Template {TemplateId} not found", templateId);
                        return calculatedValues;
                    }

                    // Get all property calculations for this template
                    var calcSources = template.Items
                        .SelectMany(i => i.Properties ?? Enumerable.Empty<ItemProperty>())
                        .ToList()
                        .Where(p => p != null && p.Calculations != null && p.Calculations.Any(c => c != null && c.IsEnabled))
                        .ToList();

                    // calcSources holds every property, across all items of the template, that has
                    // at least one non-null enabled calculation; a null Properties list counts as
                    // empty.
                    _logger.LogInformation("Found {Count} properties with calculations in template {TemplateId}",
                        calcSources.Count, templateId);

                    if (calcSources.Any())
                    {
                        // Evaluate each calculation
                        foreach (var prop in calcSources)
                        {
                            // Skip null properties
                            if (prop == null || string.IsNullOrEmpty(prop.PropertyName))
                            {
                                _logger.LogWarning("Skipping null or unnamed property in template {TemplateId}", templateId);
                                continue;
                            }

                            // Only the first enabled calculation counts, and later enabled ones on
                            // the same property are ignored. A blank expression skips the
                            // property, which leaves it out of the result.
                            var calc = prop.Calculations?.FirstOrDefault(c => c != null && c.IsEnabled);
                            if (calc == null || string.IsNullOrWhiteSpace(calc.Expression))
                            {
                                _logger.LogWarning("Skipping property {PropertyName} - no valid calculation found", prop.PropertyName);
                                continue; // Skip if no calculation found
                            }

                            try
                            {
                                // Create a minimal Item context for the evaluation
                                var contextItem = new Item
                                {
                                    Id = prop.BundleTemplateItemId ?? 0,
                                    Name = $"Template Item (ID: {prop.BundleTemplateItemId})",
                                    // IMPORTANT: Don't include a circular reference to the parent bundle
                                    Properties = new List<ItemProperty>(),
                                    Components = new List<Item>() // No components to avoid circular references
                                };

                                // Use the ExpressionEngine directly to evaluate the expression
                                var engine = new ExpressionEngine(_calculationService);
                                // The placeholder item carries the template item ID (0 when there
                                // is none) and no properties or components of its own. Results are
                                // keyed by name alone, so when two items have a property of the
                                // same name, the later one in the loop overwrites the earlier.
                                var result = await engine.EvaluateAsync(calc.Expression, contextItem, propertyValues);

                                // Store the calculated result
                                calculatedValues[prop.PropertyName] = result.ToString();

                                _logger.LogInformation("Successfully calculated {PropertyName} = {Result} using expression {Expression}",
                                    prop.PropertyName, result, calc.Expression);
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError(ex, "Error calculating {PropertyName} with expression {Expression}",
                                    prop.PropertyName, calc.Expression);
                                // The error text takes the place of a value so the caller still
                                // gets an entry; the exception is not rethrown.
                                calculatedValues[prop.PropertyName] = $"Error: {ex.Message}";
                            }
                        }
                    }
                }

                return calculatedValues;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error evaluating template calculations for template {TemplateId}", templateId);
                // Only failures outside the per-property try, such as the database load, reach
                // here, and they are logged and rethrown unchanged.
                throw;
            }
        }

        /// <summary>
        /// Returns the result as text. When tempValues is null or empty, or the direct path throws,
        /// the unquoted expression goes to EvaluateAsync with tempValues (or an empty map). A
        /// failure there is wrapped in an InvalidOperationException that names the expression and
        /// property and keeps the inner exception.
        /// </summary>
        public async Task<string> EvaluateTemplateExpressionAsync(
            string expression,
            string propertyName,
            Dictionary<string, string> tempValues)
        {
            if (string.IsNullOrWhiteSpace(expression))
            {
                throw new ArgumentException("Expression cannot be empty", nameof(expression));
            }

            // Preprocess: Remove all quotes from variables if present
            expression = RemoveQuotesFromVariables(expression);
            _logger.LogInformation("Unquoted expression: {Expression}", expression);

            // Attempt to evaluate directly using the math expression handler
            try
            {
                // If we have all variables available, use the direct approach
                if (tempValues != null && tempValues.Count > 0)
                {
                    _logger.LogInformation("Using direct math evaluation with variable lookup");

                    // Pre-process the expression to replace variable names with values
                    string processedExpr = RemoveQuotesFromVariables(expression);
                    _logger.LogInformation("Unquoted expression: {Expression}", processedExpr);

                    // Replace variables with their values
                        string calculatedExpr = SubstituteVariableValues(processedExpr, tempValues);
                        // For example, 'Unit Price' * Qty with values 2.50 and 4 keeps its quotes
                        // through removal, because of the space, and then becomes 2.50 * 4 here.
                        _logger.LogInformation("Calculated expression: {Expression}", calculatedExpr);

                    try
                    {
                        // Use our ExpressionEngine's math-only evaluation
                        var engine = new ExpressionEngine(_calculationService);
                        decimal result = await engine.EvaluateMathExpressionAsync(calculatedExpr);
                        return result.ToString();
                    }
                    catch (Exception expEvalEx)
                    {
                        _logger.LogError(expEvalEx, "Error evaluating calculated expression");
                        // The enclosing catch only logs this, and control falls through to the
                        // fallback, so a direct-path failure never reaches the caller by itself.
                        throw; // Let it be handled by the outer try-catch
                    }
                }
            }
            catch (Exception directEvalEx)
            {
                // The fallback below receives the unquoted expression, not the substituted one.
                _logger.LogWarning(directEvalEx, "Direct evaluation failed, falling back to property-based approach");
            }

            // Fallback: Create an item-like structure to evaluate the expression
            _logger.LogInformation("Using fallback evaluation with ExpressionEngine for expression: {Expression}", expression);

            try
            {
                // Use the standard ExpressionEngine
                var engine = new ExpressionEngine(_calculationService);

                // Create a simple context item
                var contextItem = new Item
                {
                    Id = 0,
                    Name = "Template Evaluation Context",
                    Properties = new List<ItemProperty>(),
                    Components = new List<Item>()
                };

                // Pass an empty dictionary if tempValues is null
                var result = await engine.EvaluateAsync(
                    expression,
                    contextItem,
                    tempValues ?? new Dictionary<string, string>()
                );

                _logger.LogInformation("Fallback evaluation successful: {PropertyName} = {Result}", propertyName, result);
                return result.ToString();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fallback evaluation also failed for expression: {Expression}", expression);
                throw new InvalidOperationException($"Failed to evaluate expression '{expression}' for property '{propertyName}'. " +
                    $"Error: {ex.Message}", ex);
            }
        }

        // Helper method to remove quotes from variable references
        private string RemoveQuotesFromVariables(string expression)
        {
            if (string.IsNullOrEmpty(expression))
                return expression;

            _logger.LogInformation("Input expression for quote removal: {Expression}", expression);

            // First, handle the specific double quote replacement issue
            while (expression.Contains("\"\""))
            {
                // Each pass turns every pair of double quotes into one: four quotes become two,
                // then one. The string gets shorter on every pass, so the loop ends.
                expression = expression.Replace("\"\"", "\"");
            }


            // Next, remove single and double quotes around valid variable names
            var quotedVarRegex = new Regex(@"['""]([a-zA-Z_][a-zA-Z0-9_]*)['""]");

            // Either quote type is accepted on each side independently, so 'Width" matches too.
            // The captured name must be an identifier, so 'Width' * "Height" becomes Width *
            // Height, while 'Unit Price' does not match and keeps its quotes for
            // SubstituteVariableValues.
            var result = quotedVarRegex.Replace(expression, m => {
                string varName = m.Groups[1].Value;
                // Don't remove quotes if variable name contains spaces
                if (varName.Contains(" "))
                    return m.Value;
                return varName;
                    });

                _logger.LogInformation("After quote removal: {Expression}", result);
                return result;
            }

            // Substitute variable values in the expression
            private string SubstituteVariableValues(string expression, Dictionary<string, string> values)
            {
            // Substitution is purely textual and runs in two passes: quoted names containing
            // spaces first, then bare identifiers. A name is replaced only when its value parses
            // as a decimal; otherwise it stays as written.
            if (string.IsNullOrEmpty(expression) || values == null || values.Count == 0)
                return expression;

            _logger.LogInformation("Substituting values in expression: {Expression}", expression);
                foreach (var kvp in values)
            {
                _logger.LogInformation("  Available value: {Key} = {Value}", kvp.Key, kvp.Value);
            }

            // Special handling for properties with spaces inside quotes
            var quotedWithSpacesRegex = new Regex(@"['""]([^'""]+)['""]");
            // Only quoted text that contains a space and is a key in values is replaced, quotes
            // included, by the number.
            expression = quotedWithSpacesRegex.Replace(expression, m => {
                string propName = m.Groups[1].Value;
                if (propName.Contains(" ") && values.TryGetValue(propName, out string value))
                {
                    _logger.LogInformation("Found value for quoted property with spaces: {Name} = {Value}", propName, value);
                    // Parsing and ToString both use the current culture, so the number is read and
                    // written back with the same separators.
                    if (decimal.TryParse(value, out decimal val))
                    {
                        return val.ToString();
                    }
                }
                return m.Value; // Keep as is if not found
            });

            // Replace variables without quotes
            var unquotedVarRegex = new Regex(@"\b([a-zA-Z_][a-zA-Z0-9_]*)\b");
            // The word boundaries and the leading letter or underscore keep numbers, including
            // those written by the first pass, from matching.
            var result = unquotedVarRegex.Replace(expression, m => {
                string varName = m.Groups[1].Value;

                // Skip special terms and functions
                if (varName == "AND" || varName == "OR" ||
                    varName == "SUM" || varName == "AVERAGE" ||
                    varName == "MIN" || varName == "MAX" ||
                    varName == "ROUND" || varName == "ABS" ||
                    varName == "FLOOR" || varName == "CEILING" ||
                    varName == "POWER" || varName == "LOOKUP" ||
                    varName == "Parent" || varName == "Child" || varName == "IF")
                {
                    // These names pass through even when values has a key of the same name. The
                    // check is case-sensitive, so "sum" is not protected.
                    return varName;
                }

                // Look for the variable in our values
                if (values.TryGetValue(varName, out string value))
                {
                    _logger.LogInformation("Found value for unquoted property: {Name} = {Value}", varName, value);
                    if (decimal.TryParse(value, out decimal val))
                    {
                        return val.ToString();
                    }
                }

                return varName; // Keep as is if not found
            });

            _logger.LogInformation("After substitution: {Expression}", result);
            return result;
        }
    }
}
