/*
 * Evaluates arithmetic expressions stored on item and template properties, and edits and checks
 * the {referenceId} placeholders those expressions use to point at other properties. On the item
 * path, EvaluateCalculationAsync opens or joins a transaction, loads the owning property and its
 * references, and asks IDependencyService for hierarchy paths. It then hands off to
 * EvaluateExpressionByIdsAsync, which checks each reference's direction (using
 * CalculationDependencies rows for Parent and Child), substitutes property values and $ global
 * variables, and runs ExpressionEngine. The result is written back as the property's text value.
 * The editing methods add or remove references and splice placeholders into the expression text
 * before saving through the shared ApplicationDbContext, while an in-memory map stops a
 * calculation from being evaluated again while it is still running.
 */
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Requests;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace Flex.Services;

/// <summary>
/// The injected _context serves every query here except where a caller passes its own context to
/// the evaluation methods; ValidatePropertyReferences and its helpers query _context even when
/// evaluation runs on another context.
/// </summary>
public class CalculationService : ICalculationService
{
    private readonly ApplicationDbContext _context;
    private readonly ILogger<CalculationService> _logger;
    private readonly IDependencyService _dependencyService;
    private readonly ILoggerFactory _loggerFactory;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Keyed by "ItemPropertyId:CalculationId"; each key's set only ever holds that same key, so
    /// the set acts as an in-progress flag for one calculation on one property. The map lives as
    /// long as this service instance, so the check only sees evaluations made through the same
    /// instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, HashSet<string>> _evaluationStack = new ConcurrentDictionary<string, HashSet<string>>();

    public CalculationService(
        ApplicationDbContext context,
        ILogger<CalculationService> logger,
        ILoggerFactory loggerFactory,
        IDependencyService dependencyService,
        IServiceProvider serviceProvider)
    {
        _context = context;
        _logger = logger;
        _loggerFactory = loggerFactory;
        _dependencyService = dependencyService;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Hands out typed loggers built by the injected factory, so other types get loggers that share
    /// this service's logging setup.
    /// </summary>
    public ILogger<T> GetLogger<T>()
    {
        return _loggerFactory.CreateLogger<T>();
    }

    /// <summary>
    /// A null Calculations list and an empty one both count as not calculated.
    /// </summary>
    public bool IsCalculatedProperty(ItemTemplateProperty property) =>
        property.Calculations != null && property.Calculations.Any();

    /// <summary>
    /// Enabled calculations sort first (descending on a bool puts true before false), then the
    /// lowest Priority wins. Example: {disabled, Priority 1}, {enabled, 5} and {enabled, 2} give
    /// the enabled one with Priority 2. When none are enabled the lowest-priority disabled one is
    /// still returned; null comes back only when the list is null or empty.
    /// </summary>
    public string? GetCalculationExpression(ItemTemplateProperty property) =>
        property.Calculations?.OrderByDescending(c => c.IsEnabled).ThenBy(c => c.Priority).FirstOrDefault()?.Expression;

    /// <summary>
    /// Loads the item with its properties, parent and components in one query; yields null when no
    /// item has that id.
    /// </summary>
    public async Task<Item> GetItemAsync(int itemId)
    {
        return await this._context.Items
            .Include(i => i.Properties)
            .Include(i => i.ParentItem)
            .Include(i => i.Components)
            .FirstOrDefaultAsync(i => i.Id == itemId);
    }

    /// <summary>
    /// Returns the computed value and stores it as the property's text value. With a caller's
    /// transaction, this method neither commits, rolls back nor disposes it; the caller owns it.
    /// Without one, it opens, commits and cleans up its own. Template calculations return 0 without
    /// any database write. Up to three save attempts are made when SaveChangesAsync reports a
    /// concurrency conflict.
    /// </summary>
    public async Task<decimal> EvaluateCalculationAsync(PropertyCalculation calculation, ApplicationDbContext context = null, IDbContextTransaction transaction = null)
    {
        var localContext = context ?? _context;
        // Captured once before the loop, so it stays false across retries even though transaction
        // is reassigned later; a transaction this method opened on a retry is therefore still
        // committed below.
        bool inPreviousTransaction = transaction != null;
        // Counts concurrency failures, not attempts; after the third failure the exception
        // propagates.
        int retryCount = 0;

        // Retry loop for concurrency conflicts
        while (retryCount < 3)
        {
            // The outer catch below logs every failure from this attempt and rethrows it.
            try
            {
                // On a retry the old transaction opened here has been rolled back and cleared, so
                // this branch opens a new one. When a caller's transaction was passed in, the
                // retry runs inside the caller's transaction.
                if (transaction == null)
                {
                    transaction = await localContext.Database.BeginTransactionAsync();
                }

                // Track evaluation stack to detect circular references
                var cacheKey = $"{calculation.ItemPropertyId}:{calculation.Id}";
                // Example: ItemPropertyId 12 and calculation Id 7 give the key "12:7".
                var stack = _evaluationStack.GetOrAdd(cacheKey, _ => new HashSet<string>());
                // Add returns false only when the key is already present, which happens when the
                // same calculation on the same property re-enters this method before its earlier
                // run has reached the finally block.
                if (!stack.Add(cacheKey))
                {
                    // Thrown before the inner try, so the finally does not run and the key stays
                    // owned by the evaluation already in progress.
                    throw new InvalidOperationException($"Circular reference detected in calculation {calculation.Id}");
                }

                // Everything from here, including the early return and the retry continue, passes
                // through the finally that releases the key.
                try
                {
                    // Check if this is a template calculation (cannot be evaluated)
                    if (calculation.ItemTemplatePropertyId.HasValue)
                    {
                        // Template calculations cannot be evaluated directly - return 0
                        // They are meant to generate actions, not calculate values
                        _logger.LogInformation($"Template calculation {calculation.Id} cannot be evaluated - no item context");
                        // The early return runs the finally block below, so the key is still
                        // removed from the stack. No transaction is committed, and when this
                        // method opened the transaction it is disposed here.
                        if (!inPreviousTransaction)
                        {
                            await transaction.DisposeAsync();
                        }
                        return 0;
                    }

                    // Load property with ItemProperty navigation
                    var property = await localContext.ItemProperties
                        .Include(p => p.Item)
                            .ThenInclude(i => i.ParentItem)
                        .Include(p => p.Item)
                            .ThenInclude(i => i.Components)
                        .Include(p => p.Calculations)
                        .FirstOrDefaultAsync(p => p.Id == calculation.ItemPropertyId);

                    if (property == null)
                    {
                        // Thrown inside the inner try, so the key is released before the outer
                        // catch logs the error; the property is left unchanged.
                        throw new InvalidOperationException($"Property not found for calculation {calculation.Id}");
                    }

                    // Load property references and their properties
                    var propertyReferences = await localContext.CalculationPropertyReferences
                        .Include(r => r.ReferencedProperty)
                            .ThenInclude(p => p.Item)
                        .Include(r => r.ReferencedTemplateProperty)
                        .Where(r => r.PropertyCalculationId == calculation.Id)
                        .ToListAsync();

                    // Build hierarchy paths for non-self references
                    foreach (var reference in propertyReferences)
                    {
                        // Paths are filled in before validation because
                        // HandleSelfReferenceValidation rejects a non-empty path and
                        // HandleChildReferenceValidation requires one; Self references keep
                        // whatever path they were loaded with.
                        if (reference.Direction != PropertyReferenceDirection.Self)
                        {
                            reference.HierarchyPath = await _dependencyService.GetHierarchyPathForPropertyReferenceAsync(reference);
                        }
                    }

                    _logger.LogInformation("Evaluating calculation {CalculationId} with expression: {Expression}",
                        calculation.Id, calculation.Expression);

                    // Evaluate the calculation using GUID-based references
                    var result = await EvaluateExpressionByIdsAsync(calculation.Expression, propertyReferences, property, localContext);

                    // Update property value (original behavior)
                    property.PropertyValue = result.ToString();
                    // decimal.ToString uses the current culture and keeps the value's scale, so
                    // 12.50m is stored as "12.50", or "12,50" under a culture with a comma
                    // separator; GetPropertyValueDictionary parses with the same culture rules
                    // when the value is read back.
                    localContext.ItemProperties.Update(property);

                    // Save changes with original retry logic
                    try
                    {
                        // A DbUpdateConcurrencyException from here goes to the catch below; any
                        // other save error reaches the outer catch unchanged.
                        await localContext.SaveChangesAsync();

                        if (!inPreviousTransaction)
                        {
                            // Commits only a transaction that was opened in this method.
                            await transaction.CommitAsync();
                        }

                        return result;
                    }
                    catch (DbUpdateConcurrencyException concurrencyEx)
                    {
                        // Handle concurrency issues with retry
                        if (!inPreviousTransaction)
                        {
                            // With a caller's transaction nothing is rolled back here; the retry
                            // continues inside that same transaction.
                            await transaction.RollbackAsync();
                            await transaction.DisposeAsync();
                            transaction = null;
                        }
                        retryCount++;
                        // Example: failures on attempts one and two wait 100 ms and 200 ms before
                        // retrying; the third failure rethrows.
                        if (retryCount >= 3) throw;

                        foreach (var entry in concurrencyEx.Entries)
                        {
                            // Reloading refreshes the conflicting tracked entities from the
                            // database. The next attempt's query hands back the same tracked
                            // property instance, so without the reload it would carry stale
                            // original values into the next save.
                            await entry.ReloadAsync();
                        }

                        await Task.Delay(100 * retryCount);
                        // continue still runs the finally, which removes the key, so the next
                        // attempt can add it again without tripping the circular-reference check.
                        continue;
                    }
                }
                finally
                {
                    // Because each set holds only its own key, removing it empties the set and the
                    // entry is then dropped from the map.
                    stack.Remove(cacheKey);
                    if (stack.Count == 0)
                    {
                        _evaluationStack.TryRemove(cacheKey, out _);
                    }
                }
            }
            catch (Exception ex)
            {
                // Also catches the circular-reference and property-not-found exceptions thrown
                // above, logging them before they propagate.
                _logger.LogError(ex, "Error evaluating calculation {CalculationId}", calculation.Id);
                throw;
            }
        }

        throw new InvalidOperationException("Max retry attempts reached");
    }

    /// <summary>
    /// Unparsable, null or empty text becomes 0, so "abc" and null both give 0m while "3.5" gives
    /// 3.5m; the parse follows the current culture. A repeated Id overwrites the earlier entry
    /// instead of throwing.
    /// </summary>
    private Dictionary<int, decimal> GetPropertyValueDictionary(List<ItemProperty> properties)
    {
        var dictionary = new Dictionary<int, decimal>();
        foreach (var property in properties)
        {
            dictionary[property.Id] = decimal.TryParse(property.PropertyValue, out decimal value) ? value : 0m;
        }
        return dictionary;
    }

    /// <summary>
    /// Every reference must resolve to a loaded property and pass its direction's rule; the first
    /// failure throws InvalidOperationException and stops evaluation before any substitution. The
    /// item lookup goes through _context.
    /// </summary>
    private async Task ValidatePropertyReferences(List<CalculationPropertyReference> propertyReferences, List<ItemProperty> referencedItemProperties, ItemProperty calculationProperty)
    {
        // Get the item of the calculation property
        var calculationPropertyItem = await _context.Items
            .FirstOrDefaultAsync(i => i.Id == calculationProperty.ItemId);

        if (calculationPropertyItem == null)
        {
            throw new InvalidOperationException($"Calculation property {calculationProperty?.Id} is not linked to an item");
        }

        // References with no ReferencedPropertyId, such as template references, are left out of
        // the expected set.
        var uniqueReferencedPropertyIds = propertyReferences.Where(pr => pr.ReferencedPropertyId != null).Select(pr => pr.ReferencedPropertyId.Value).Distinct().ToList();

        // Ensure we have all the referenced properties
        if (referencedItemProperties.Count != uniqueReferencedPropertyIds.Count)
        {
            // Reached only when the counts differ. Example: the references ask for properties 4
            // and 9 but only 4 was loaded, so the message lists 9.
            var foundIds = referencedItemProperties.Select(p => p.Id).ToList();
            var missingIds = uniqueReferencedPropertyIds.Except(foundIds).ToList();
            throw new InvalidOperationException($"Could not find properties with IDs: {string.Join(", ", missingIds)}");
        }

        // A reference whose ReferencedPropertyId is null matches no loaded property, so it throws
        // at the check below; only references that point at item properties get through.
        foreach (var propertyReference in propertyReferences)
        {
            var referencedProperty = referencedItemProperties
                .FirstOrDefault(p => p.Id == propertyReference.ReferencedPropertyId);

            if (referencedProperty == null)
            {
                throw new InvalidOperationException($"Referenced property ID {propertyReference.ReferencedPropertyId} not found");
            }

            // Every reference is checked against the calculation property's own item, whichever
            // item the referenced property sits on.
            HandlePropertyReferenceValidation(propertyReference, referencedProperty, calculationPropertyItem, calculationProperty);
        }
    }

    /// <summary>
    /// Dispatches on Direction; a value outside Self, Parent and Child throws.
    /// </summary>
    private void HandlePropertyReferenceValidation(
        CalculationPropertyReference propertyReference,
        ItemProperty referencedProperty,
        Item calculationPropertyItem,
        ItemProperty calculationProperty)
    {
        var direction = propertyReference.Direction;
        var item = calculationPropertyItem;

        if (item == null)
        {
            throw new InvalidOperationException($"Calculation property {calculationProperty?.Id} is not linked to an item");
        }

        switch (direction)
        {
            case PropertyReferenceDirection.Self:
                HandleSelfReferenceValidation(propertyReference, item);
                break;

            case PropertyReferenceDirection.Parent:
                HandleParentReferenceValidation(propertyReference, item);
                break;

            case PropertyReferenceDirection.Child:
                HandleChildReferenceValidation(propertyReference, item);
                break;

            default:
                throw new InvalidOperationException($"Unknown direction '{direction}' for property reference {referencedProperty.Id}");
        }
    }

    private void HandleSelfReferenceValidation(
        CalculationPropertyReference propertyReference,
        Item currentItem)
    {
        // A Self reference must point at a property on the calculation's own item; this reads the
        // ReferencedProperty navigation, which the evaluation path loads.
        if (propertyReference.ReferencedProperty.ItemId != currentItem.Id)
        {
            throw new InvalidOperationException(
                $"Self-referencing property {propertyReference.ReferencedProperty.Id} does not belong to the same item as the calculation property {currentItem?.Id}");
        }

        // For self-references, hierarchy path should be empty/null
        if (propertyReference.HierarchyPath?.Length > 0)
        {
            // A null or empty path passes, since null?.Length > 0 is false.
            throw new InvalidOperationException(
                $"Self-referencing property {propertyReference.ReferencedProperty.Id} should not have a hierarchy path");
        }
    }

    /// <summary>
    /// A Parent reference passes when the calculation's item has a parent, when one
    /// CalculationDependencies row ties together this item, this reference and the referenced
    /// property's item, and when the stored generations of every Parent reference in the
    /// calculation run 1, 2, 3 without gaps. The queries are synchronous and go through _context.
    /// </summary>
    private void HandleParentReferenceValidation(
        CalculationPropertyReference propertyReference,
        Item calculationPropertyItem)
    {
        // Create a copy of the item to avoid modifying the original
        var currentItem = new Item
        {
            Id = calculationPropertyItem.Id,
            ParentItemId = calculationPropertyItem.ParentItemId
        };

        // An item without a parent cannot have Parent references at all.
        if (currentItem.ParentItemId == null)
        {
            throw new InvalidOperationException(
                $"Current item {currentItem.Id} has no parent, cannot reference parent property {propertyReference.ReferencedProperty.Id}");
        }

        // Only existence matters: one row whose DependentItemId, PropertyReferenceId and
        // ReferencedItemId all match.
        var isValidParentReference = _context.CalculationDependencies
            .Include(cd => cd.ReferencedItem)
            .FirstOrDefault(cd =>
                cd.DependentItemId == calculationPropertyItem.Id &&
                cd.PropertyReferenceId == propertyReference.Id &&
                cd.ReferencedItemId == propertyReference.ReferencedProperty.ItemId) != null;

        if (!isValidParentReference)
        {
            throw new InvalidOperationException(
                $"Referenced property {propertyReference.ReferencedProperty.Id} does not belong to a valid ancestor item of item {calculationPropertyItem.Id}");
        }

        // Validate generation continuity
        var parentDependencies = _context.CalculationDependencies
            .Include(cd => cd.PropertyReference)
            .Where(cd =>
                cd.DependentItemId == calculationPropertyItem.Id &&
                cd.PropertyReference.PropertyCalculationId == propertyReference.PropertyCalculationId &&
                cd.PropertyReference.Direction == PropertyReferenceDirection.Parent)
            .OrderBy(cd => cd.Generation)
            .GroupBy(cd => cd.PropertyReferenceId)
            .ToList();

        // Groups cover every Parent reference of this calculation for this item, not only the one
        // being validated, so a gap in any of them throws here, with the message naming the
        // reference being validated.
        foreach (var dependenciesGroup in parentDependencies)
        {
            // Ensure generations are continuous starting from 1
            var generations = dependenciesGroup.OrderBy(cd => cd.Generation).ToList();
            // Generations must equal their 1-based position after sorting. Example: [1, 2, 4]
            // fails at index 2 expecting 3; [2, 3] fails at once expecting 1; a duplicate [1, 1]
            // fails expecting 2.
            for (int i = 0; i < generations.Count(); i++)
            {
                var expectedGeneration = i + 1;
                var actualGeneration = generations.ElementAt(i).Generation;
                if (expectedGeneration != actualGeneration)
                {
                    throw new InvalidOperationException(
                        $"Missing generation {expectedGeneration} for property reference {propertyReference.Id} from item {calculationPropertyItem.Id}");
                }
            }
        }
    }

    /// <summary>
    /// Follows the Parent check with two differences: it demands a hierarchy path instead of a
    /// parent, and it checks the generations of Child references.
    /// </summary>
    private void HandleChildReferenceValidation(
        CalculationPropertyReference propertyReference,
        Item calculationPropertyItem)
    {
        // Create a copy of the item to avoid modifying the original
        var currentItem = new Item
        {
            Id = calculationPropertyItem.Id,
            ParentItemId = calculationPropertyItem.ParentItemId
        };

        // Child references need a non-empty path, the opposite of the Self rule.
        if (propertyReference.HierarchyPath == null || propertyReference.HierarchyPath.Length == 0)
        {
            throw new InvalidOperationException(
                $"Child-referencing property {propertyReference.ReferencedProperty.Id} must have a hierarchy path");
        }

        // Same existence test as for Parent: DependentItemId, PropertyReferenceId and
        // ReferencedItemId must all match one row.
        var isValidChildReference = _context.CalculationDependencies
            .Include(cd => cd.ReferencedItem)
            .FirstOrDefault(cd =>
            cd.DependentItemId == calculationPropertyItem.Id &&
            cd.PropertyReferenceId == propertyReference.Id &&
            cd.ReferencedItemId == propertyReference.ReferencedProperty.ItemId) != null;

        if (!isValidChildReference)
        {
            throw new InvalidOperationException(
                $"Referenced property {propertyReference.ReferencedProperty.Id} does not belong to a valid descendant item of item {calculationPropertyItem.Id}");
        }

        // Validate generation continuity
        var childDependencies = _context.CalculationDependencies
            .Include(cd => cd.PropertyReference)
            .Where(cd =>
                cd.DependentItemId == calculationPropertyItem.Id &&
                cd.PropertyReference.PropertyCalculationId == propertyReference.PropertyCalculationId &&
                cd.PropertyReference.Direction == PropertyReferenceDirection.Child)
            .OrderBy(cd => cd.Generation)
            .GroupBy(cd => cd.PropertyReferenceId)
            .ToList();

        foreach (var dependenciesGroup in childDependencies)
        {
            // Ensure generations are continuous starting from 1
            var generations = dependenciesGroup.OrderBy(cd => cd.Generation).ToList();
            // Same continuity rule as for Parent: the sorted generations must read 1, 2, 3 and so
            // on.
            for (int i = 0; i < generations.Count(); i++)
            {
                var expectedGeneration = i + 1;
                var actualGeneration = generations.ElementAt(i).Generation;
                if (expectedGeneration != actualGeneration)
                {
                    throw new InvalidOperationException(
                        $"Missing generation {expectedGeneration} for property reference {propertyReference.Id} from item {calculationPropertyItem.Id}");
                }
            }
        }
    }

    /// <summary>
    /// Evaluates a template-level calculation: each {referenceId} token takes the current value of
    /// the referenced template property ("0" when it has none), then global variables resolve for
    /// the template's organization.
    /// </summary>
    public async Task<string> EvaluateTemplateCalculationAsync(PropertyCalculation calculation, ApplicationDbContext? context = null, CancellationToken ct = default)
    {
        // Nothing is written back and no transaction is used; the result is only returned as text.
        context ??= _context;
        var references = await context.CalculationPropertyReferences
            .Include(r => r.ReferencedTemplateProperty)
            .Where(r => r.PropertyCalculationId == calculation.Id)
            .ToListAsync(ct);
        // A null expression becomes empty text, so the Replace calls below do not fail on null.
        var expression = calculation.Expression ?? string.Empty;
        foreach (var reference in references)
        {
            // The template property's raw text is spliced in without parsing, so non-numeric text
            // reaches ExpressionEngine as is; a missing navigation or a null value gives "0".
            // Every occurrence of the placeholder is replaced.
            expression = expression.Replace($"{{{reference.Id}}}", reference.ReferencedTemplateProperty?.PropertyValue ?? "0");
        }
        // Reads the organization through the template that owns the calculation's template
        // property; with no matching row FirstOrDefaultAsync yields 0.
        var organizationId = await context.ItemTemplateProperties
            .Where(p => p.Id == calculation.ItemTemplatePropertyId)
            .Select(p => p.ItemTemplate.OrganizationId)
            .FirstOrDefaultAsync(ct);
        expression = await ResolveGlobalVariablesAsync(expression, organizationId);
        var result = await new ExpressionEngine(this).EvaluateMathExpressionAsync(expression);
        // The number is turned back into text using the current culture.
        return result.ToString();
    }

    /// <summary>
    /// Loads the referenced item properties, validates every reference through
    /// ValidatePropertyReferences, builds an Id-to-decimal map, swaps each {referenceId}
    /// placeholder for its value, resolves $ global variables for the owning item's organization
    /// and evaluates the resulting text. It saves nothing; EvaluateCalculationAsync writes the
    /// result.
    /// </summary>
    public async Task<decimal> EvaluateExpressionByIdsAsync(string expressionTemplate, List<CalculationPropertyReference> propertyReferences, ItemProperty property, ApplicationDbContext? context = null)
    {
        context ??= _context;

        // Any error is logged with the template and referenced ids and then rethrown.
        try
        {
            _logger.LogInformation("Evaluating GUID-based expression template: {Template} with {Count} property references",
                expressionTemplate, propertyReferences.Count);

            // Get distinct property IDs
            var uniquePropertyIds = propertyReferences
                .Select(pr => pr.ReferencedPropertyId)
                .Distinct()
                .ToList();

            // Load all referenced properties
            var referencedProperties = await context.ItemProperties
                .Where(p => uniquePropertyIds.Contains(p.Id))
                .ToListAsync();

            // Validate all property references and their hierarchy paths before evaluation
            await ValidatePropertyReferences(propertyReferences, referencedProperties, property);

            // Create value dictionary using property IDs
            var propertyValues = GetPropertyValueDictionary(referencedProperties);

            // Substitute GUIDs with values in the expression template
            var evaluationExpression = expressionTemplate;

            // Handle property references (GUIDs)
            if (evaluationExpression.Contains("{") && evaluationExpression.Contains("}"))
            {
                // Skipped when the text lacks a brace. Example: "{g1} * {g2}", with g1 pointing at
                // a property holding "4" and g2 at one holding "x", becomes "4 * 0", since
                // unparsable text maps to 0.
                foreach (var reference in propertyReferences)
                {
                    var guidPlaceholder = $"{{{reference.Id}}}";
                    // Replace swaps every occurrence, so a reference used twice in the text is
                    // filled in at both places; references absent from the text are left alone.
                    if (evaluationExpression.Contains(guidPlaceholder))
                    {
                        if (reference.ReferencedPropertyId.HasValue &&
                            propertyValues.TryGetValue(reference.ReferencedPropertyId.Value, out var value))
                        {
                            evaluationExpression = evaluationExpression.Replace(guidPlaceholder, value.ToString());
                            _logger.LogDebug("Replaced GUID {Guid} with {Value} (Property ID: {PropId})",
                                guidPlaceholder, value, reference.ReferencedPropertyId);
                        }
                        else
                        {
                            _logger.LogWarning("Could not find value for property ID {PropId} referenced by GUID {Guid}",
                                reference.ReferencedPropertyId, guidPlaceholder);
                            // An unresolved placeholder becomes 0 so the engine still receives a
                            // number.
                            evaluationExpression = evaluationExpression.Replace(guidPlaceholder, "0");
                        }
                    }
                }
            }

            _logger.LogInformation("Final expression after GUID substitution: {Expression}", evaluationExpression);

            // Resolve global variables using only ItemProperty navigation (simplest, most consistent)
            int organizationId = property?.Item?.OrganizationId ?? 0;
            
            // Falls back to a direct query when the Item navigation is not loaded or holds 0 and
            // the property has a positive ItemId; a null ItemId compares as false and skips the
            // query. No matching item yields 0 again.
            if (organizationId == 0 && property?.ItemId > 0)
            {
                // Fallback: Query Item directly if navigation isn't loaded
                organizationId = await context.Items
                    .Where(i => i.Id == property.ItemId)
                    .Select(i => i.OrganizationId)
                    .FirstOrDefaultAsync();
                
                _logger.LogDebug("Queried OrganizationId {OrganizationId} for Item {ItemId}", organizationId, property.ItemId);
            }

            // Runs with organization 0 when none could be found.
            evaluationExpression = await ResolveGlobalVariablesAsync(evaluationExpression, organizationId);

            _logger.LogInformation("Final expression after global variable resolution: {Expression}", evaluationExpression);

            var result = await new ExpressionEngine(this).EvaluateMathExpressionAsync(evaluationExpression);
            _logger.LogInformation("GUID-based expression evaluation result: {Result}", result);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error evaluating GUID-based expression template: {Template} with property IDs: {PropertyIds}",
                expressionTemplate, string.Join(", ", propertyReferences.Select(pr => pr.ReferencedPropertyId)));
            throw;
        }
    }

    /// <summary>
    /// Looks only one level down, at items whose ParentItemId is the given item. Each child
    /// contributes the value of its first property with exactly that name (case-sensitive).
    /// Children without that property or with unparsable text are skipped rather than counted as 0,
    /// so the list can be shorter than the number of children, or empty.
    /// </summary>
    public async Task<IEnumerable<decimal>> ResolveComponentValuesAsync(string propertyName, Item parentItem)
    {
        try
        {
            var components = await _context.Items
                .Include(i => i.Properties)
                .Where(i => i.ParentItemId == parentItem.Id)
                .ToListAsync();

            var values = new List<decimal>();
            foreach (var component in components)
            {
                var property = component.Properties?.FirstOrDefault(p => p.PropertyName == propertyName);
                if (property != null && decimal.TryParse(property.PropertyValue, out decimal value))
                {
                    values.Add(value);
                }
            }

            return values;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error resolving component values for property {PropertyName}", propertyName);
            throw;
        }
    }

    /// <summary>
    /// Returns the Value of the newest row active now for that type, key and organization:
    /// EffectiveDate at or before the current UTC time, and an expiry that is absent or later. When
    /// two rows are active, the one with the later EffectiveDate wins. No active row throws, and
    /// every failure is logged and rethrown.
    /// </summary>
    public async Task<decimal> GetReferenceValueAsync(string type, string key, int organizationId)
    {
        try
        {
            var referenceValue = await _context.ReferenceTables
                .Where(r => r.Type == type &&
                           r.Key == key &&
                           r.OrganizationId == organizationId &&
                           r.EffectiveDate <= DateTime.UtcNow &&
                           (!r.ExpiryDate.HasValue || r.ExpiryDate > DateTime.UtcNow))
                .OrderByDescending(r => r.EffectiveDate)
                .FirstOrDefaultAsync();

            if (referenceValue == null)
            {
                throw new InvalidOperationException($"Reference value not found for {type}/{key}");
            }

            return referenceValue.Value;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting reference value for {Type}/{Key}", type, key);
            throw;
        }
    }

    /// <summary>
    /// Only checks that parentheses balance, not operators, functions or references. Problems come
    /// back as messages instead of exceptions, tokenizer failures included.
    /// </summary>
    public IEnumerable<string> GetExpressionErrors(string expression)
    {
        var errors = new List<string>();

        if (string.IsNullOrWhiteSpace(expression))
        {
            errors.Add("Expression cannot be empty");
            // Empty or whitespace text returns this single message without tokenizing.
            return errors;
        }

        try
        {
            // Tokenize the expression
            var engine = new ExpressionEngine(this);
            var tokens = engine.Tokenize(expression);

            // Check for mismatched parentheses
            var openParens = 0;
            // Trace of the counter: "(1+2))" goes 1, 0, -1, reports the second ')' and stops;
            // "((1)" ends at 1 and reports a missing ')'.
            foreach (var token in tokens)
            {
                if (token.Type == ExpressionEngine.TokenType.OpenParen)
                    openParens++;
                else if (token.Type == ExpressionEngine.TokenType.CloseParen)
                {
                    openParens--;
                    if (openParens < 0)
                    {
                        errors.Add("Unmatched closing parenthesis at position " + token.Position);
                        break;
                    }
                }
            }
            if (openParens > 0)
            {
                errors.Add("Missing closing parenthesis in expression");
            }

            return errors;
        }
        catch (Exception ex)
        {
            errors.Add("Error parsing expression: " + ex.Message);
            return errors;
        }
    }

    /// <summary>
    /// Arguments arrive already evaluated as decimals, and the name is matched case-insensitively.
    /// Unknown names and wrong argument counts throw InvalidOperationException.
    /// </summary>
    public async Task<decimal> EvaluateMathFunctionAsync(string functionName, IEnumerable<decimal> arguments, Item contextItem)
    {
        var args = arguments.ToList();

        switch (functionName.ToUpper())
        {
            case "SUM":
                // SUM of no arguments is 0, unlike AVERAGE, MIN and MAX, which reject an empty
                // list.
                return args.Sum();

            case "AVERAGE":
                if (!args.Any())
                    throw new InvalidOperationException("AVERAGE function requires at least one argument");
                return args.Average();

            case "MIN":
                if (!args.Any())
                    throw new InvalidOperationException("MIN function requires at least one argument");
                return args.Min();

            case "MAX":
                if (!args.Any())
                    throw new InvalidOperationException("MAX function requires at least one argument");
                return args.Max();

            case "ROUND":
                if (args.Count < 1 || args.Count > 2)
                    throw new InvalidOperationException("ROUND function requires one or two arguments");
                // Convert.ToInt32 rounds the digits argument to the nearest integer, and
                // Math.Round on decimal rounds halves to even by default: ROUND(2.5) is 2,
                // ROUND(3.5) is 4, ROUND(1.235, 2) is 1.24. A digit count outside 0 to 28 makes
                // Math.Round throw.
                var decimals = args.Count > 1 ? Convert.ToInt32(args[1]) : 0;
                return Math.Round(args[0], decimals);

            case "ABS":
                if (args.Count != 1)
                    throw new InvalidOperationException("ABS function requires exactly one argument");
                return Math.Abs(args[0]);

            case "FLOOR":
                if (args.Count != 1)
                    throw new InvalidOperationException("FLOOR function requires exactly one argument");
                return Math.Floor(args[0]);

            case "CEILING":
                if (args.Count != 1)
                    throw new InvalidOperationException("CEILING function requires exactly one argument");
                return Math.Ceiling(args[0]);

            case "POWER":
                if (args.Count != 2)
                    throw new InvalidOperationException("POWER function requires exactly two arguments");
                // Computed in double, so results carry double precision; a NaN, infinite or
                // out-of-range result, such as POWER(-8, 0.5), makes the decimal cast throw
                // OverflowException.
                return (decimal)Math.Pow((double)args[0], (double)args[1]);

            case "IF":
                if (args.Count != 3)
                    throw new InvalidOperationException("IF function requires exactly three arguments");
                // Any nonzero condition selects the second argument; both branches were already
                // evaluated before this point.
                return args[0] != 0 ? args[1] : args[2];

            case "LOOKUP":
                if (args.Count != 3)
                    throw new InvalidOperationException("LOOKUP function requires 3 arguments: type, key, organizationId");

                // Type and key are the decimal arguments printed as text, so LOOKUP(3, 10, 1)
                // searches type "3" and key "10"; the organization is rounded to an integer by
                // Convert.ToInt32.
                var type = args[0].ToString();
                var key = args[1].ToString();
                var organizationId = Convert.ToInt32(args[2]);

                return await GetReferenceValueAsync(type, key, organizationId);

            default:
                throw new InvalidOperationException($"Unsupported function: {functionName}");
        }
    }

    /// <summary>
    /// Loads the references with their properties and items, plus the calculation's own property;
    /// yields null when no calculation has that id.
    /// </summary>
    public async Task<PropertyCalculation> GetCalculationWithReferencesAsync(int calculationId)
    {
        return await this._context.PropertyCalculations
            .Include(c => c.PropertyReferences)
                .ThenInclude(r => r.ReferencedProperty)
                .ThenInclude(p => p.Item)
            .Include(c => c.Property) // Add direct property reference for context
            .FirstOrDefaultAsync(c => c.Id == calculationId);
    }

    /// <summary>
    /// Produces a readable form of the stored expression by swapping each {referenceId} for {path}.
    /// References load with AsNoTracking, so the hierarchy paths set below stay in memory and are
    /// never saved.
    /// </summary>
    public async Task<string> BuildDisplayExpressionAsync(PropertyCalculation calculation)
    {
        var expression = calculation.Expression ?? "";

        // Determine if this is a template calculation based on the calculation itself
        bool isTemplateCalculation = calculation.ItemTemplatePropertyId.HasValue;

        var references = new List<CalculationPropertyReference>();

        if (isTemplateCalculation)
        {
            // Template calculation - load template properties
            references = await _context.CalculationPropertyReferences
                .AsNoTracking()
                .Include(r => r.ReferencedTemplateProperty)
                    .ThenInclude(tp => tp.ItemTemplate)
                .Where(r => r.PropertyCalculationId == calculation.Id)
                .ToListAsync();
        }
        else
        {
            // Item calculation - load item properties
            references = await _context.CalculationPropertyReferences
                .AsNoTracking()
                .Include(r => r.ReferencedProperty)
                    .ThenInclude(p => p.Item)
                .Where(r => r.PropertyCalculationId == calculation.Id)
                .ToListAsync();
        }

        // Build hierarchy paths only for item calculations
        if (!isTemplateCalculation)
        {
            foreach (var reference in references)
            {
                if (reference.Direction != PropertyReferenceDirection.Self)
                {
                    // Only item references get fresh paths; template references keep their stored
                    // path.
                    reference.HierarchyPath = await _dependencyService.GetHierarchyPathForPropertyReferenceAsync(reference);
                }
            }
        }

        // Build display expression
        foreach (var reference in references)
        {
            // Handle both item and template properties
            string? propertyName = reference.ReferencedProperty?.PropertyName
                                   ?? reference.ReferencedTemplateProperty?.PropertyName
                                   ?? "Unknown";

            string displayPath;
            if (reference.Direction == PropertyReferenceDirection.Self)
            {
                displayPath = propertyName;
            }
            else
            {
                // The stored path is used unless it is empty or equals the referenced item's own
                // name. Example: path "Root → Frame" and property "Width" give
                // "{Root.Frame.Width}"; a Child path holding just the item name "Door" falls back
                // to "{Door.Width}", and a Parent one to "{Parent.Width}".
                if (!string.IsNullOrEmpty(reference.HierarchyPath) && reference.HierarchyPath != reference.ReferencedProperty?.Item?.Name)
                {
                    // Use the pre-calculated hierarchy path for display
                    displayPath = reference.HierarchyPath.Replace(" → ", ".") + "." + propertyName;
                }
                else
                {
                    // Fallback to simple relationship
                    if (reference.Direction == PropertyReferenceDirection.Parent)
                    {
                        displayPath = $"Parent.{propertyName}";
                    }
                    else if (reference.Direction == PropertyReferenceDirection.Child)
                    {
                        displayPath = $"{reference.ReferencedProperty?.Item?.Name ?? "Unknown"}.{propertyName}";
                    }
                    else
                    {
                        displayPath = propertyName;
                    }
                }
            }
            var displayRef = $"{{{displayPath}}}";
            // Every occurrence of the placeholder is replaced; placeholders with no matching
            // reference stay as they are.
            expression = expression.Replace($"{{{reference.Id}}}", displayRef);
        }

        return expression;
    }

    /// <summary>
    /// Produces the expression with each placeholder swapped for the referenced property's stored
    /// number, so users can see what will be evaluated; it neither validates references nor
    /// evaluates anything.
    /// </summary>
    public async Task<string> BuildValueExpressionAsync(PropertyCalculation calculation)
    {
        var expression = calculation.Expression ?? "";

        // Determine if this is a template calculation based on the calculation itself
        bool isTemplateCalculation = calculation.ItemTemplatePropertyId.HasValue;

        // Load property references with properties
        var references = new List<CalculationPropertyReference>();

        if (isTemplateCalculation)
        {
            // Template calculation - load template properties
            references = await _context.CalculationPropertyReferences
                .AsNoTracking()
                .Include(r => r.ReferencedTemplateProperty)
                .Where(r => r.PropertyCalculationId == calculation.Id)
                .ToListAsync();
        }
        else
        {
            // Item calculation - load item properties
            references = await _context.CalculationPropertyReferences
                .AsNoTracking()
                .Include(r => r.ReferencedProperty)
                .Where(r => r.PropertyCalculationId == calculation.Id)
                .ToListAsync();
        }

        // Replace GUID placeholders with actual property values
        foreach (var reference in references)
        {
            // "0" is kept when the reference has no target id, the row is missing, or its text
            // does not parse.
            var value = "0"; // Default value

            string? propertyValue = null;

            if (isTemplateCalculation)
            {
                // Template property - get value from database directly
                if (reference.ReferencedTemplatePropertyId.HasValue)
                {
                    // One projected query per reference; a projection reads straight from the
                    // database, so unsaved changes tracked in _context are not reflected.
                    propertyValue = await _context.ItemTemplateProperties
                        .AsNoTracking()
                        .Where(p => p.Id == reference.ReferencedTemplatePropertyId.Value)
                        .Select(p => p.PropertyValue)
                        .FirstOrDefaultAsync();
                }
                else
                {
                    _logger.LogWarning($"Template calculation reference {reference.Id} has no ReferencedTemplatePropertyId!");
                }
            }
            else
            {
                // Item property - query directly from database with NO cache
                if (reference.ReferencedPropertyId.HasValue)
                {
                    // ALWAYS query fresh from database with AsNoTracking to bypass EF cache
                    propertyValue = await _context.ItemProperties
                        .AsNoTracking()
                        .Where(p => p.Id == reference.ReferencedPropertyId.Value)
                        .Select(p => p.PropertyValue)
                        .FirstOrDefaultAsync();
                    
                    _logger.LogInformation($"Item reference {reference.Id}: Queried ItemProperty ID {reference.ReferencedPropertyId} directly, got value: {propertyValue ?? "null"}");
                }
                else
                {
                    _logger.LogWarning($"Item calculation reference {reference.Id} has no ReferencedPropertyId!");
                }
            }

            // Parsing and printing normalise the text: "007.50" becomes "7.50", while "abc" leaves
            // the default "0".
            if (decimal.TryParse(propertyValue, out decimal decimalValue))
            {
                value = decimalValue.ToString();
            }

            var guidPlaceholder = $"{{{reference.Id}}}";
            expression = expression.Replace(guidPlaceholder, value);
        }

        // Resolve global variables using the organization of the calculation's owner
        int organizationId = 0;
        
        // The organization comes only from navigations already loaded on the passed calculation;
        // nothing is queried here.
        if (isTemplateCalculation)
        {
            // For template calculations, get OrganizationId from ItemTemplate (if loaded)
            if (calculation.TemplateProperty?.ItemTemplate != null)
            {
                organizationId = calculation.TemplateProperty.ItemTemplate.OrganizationId;
            }
        }
        else
        {
            // For item calculations, get OrganizationId from Property -> Item
            if (calculation.Property?.Item != null)
            {
                organizationId = calculation.Property.Item.OrganizationId;
            }
        }

        // With no loaded owner the organization stays 0 and the $ names are left in the text,
        // unlike EvaluateExpressionByIdsAsync, which queries for the organization.
        if (organizationId > 0)
        {
            expression = await ResolveGlobalVariablesAsync(expression, organizationId);
        }

        return expression;
    }

    /// <summary>
    /// Includes the owning calculation, which RemovePropertyReferenceAsync needs; yields null when
    /// no reference matches.
    /// </summary>
    public async Task<CalculationPropertyReference> GetPropertyReferenceAsync(Guid referenceId)
    {
        return await this._context.CalculationPropertyReferences
            .Include(r => r.PropertyCalculation)
                .ThenInclude(c => c.Property)
            .Include(r => r.ReferencedProperty)
                .ThenInclude(p => p.Item)
            .FirstOrDefaultAsync(r => r.Id == referenceId);
    }

    /// <summary>
    /// Returns false when the reference does not exist, and also when any step throws, after
    /// logging. Dependency rows are removed through IDependencyService first; the reference removal
    /// and the edited expression are then saved together.
    /// </summary>
    public async Task<bool> RemovePropertyReferenceAsync(Guid referenceId)
    {
        try
        {
            var reference = await GetPropertyReferenceAsync(referenceId);
            if (reference == null)
                return false;

            // Read before removal; a missing PropertyCalculation navigation throws here and ends
            // in the false return.
            var previousExpression = reference.PropertyCalculation.Expression;

            // Remove all dependencies related to this property reference
            await _dependencyService.RemoveDependenciesForPropertyReferenceAsync(referenceId);

            this._context.CalculationPropertyReferences.Remove(reference);

            // Update expression to remove the GUID placeholder
            var updatedExpression = previousExpression?.Replace($"{{{reference.Id}}}", "") ?? "";
            // Every occurrence of the placeholder is removed; the surrounding text is left as it
            // was.
            reference.PropertyCalculation.Expression = updatedExpression;

            await this._context.SaveChangesAsync();

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error removing property reference {ReferenceId}", referenceId);
            return false;
        }
    }

    /// <summary>
    /// Creates a reference for the calculation, records its dependencies, splices its placeholder
    /// into the caller's current expression text and saves once. The request's ReferencedPropertyId
    /// is read as a template property id for template calculations and as an item property id
    /// otherwise.
    /// </summary>
    public async Task<CalculationPropertyReference> AddPropertyReferenceAsync(AddPropertyReferenceRequest request)
    {
        var calculation = await GetCalculationWithReferencesAsync(request.CalculationId);

        if (calculation == null)
        {
            throw new InvalidOperationException("Calculation not found");
        }

        // OrderIndex below is the number of references already loaded, so the new one takes the
        // next position: with three existing references it gets 3.
        CalculationPropertyReference newReference;

        // Validate referenced property belongs to correct context
        if (calculation.ItemTemplatePropertyId.HasValue)
        {
            // Template calculation - validate template property
            var templateProperty = await this._context.ItemTemplateProperties
                .Include(p => p.ItemTemplate)
                .FirstOrDefaultAsync(p => p.Id == request.ReferencedPropertyId);

            // Template references are always Self, point at no item property and carry an empty
            // path.
            if (templateProperty == null)
            {
                throw new InvalidOperationException("Referenced template property not found");
            }

            // Create template property reference
            newReference = new CalculationPropertyReference
            {
                Id = Guid.NewGuid(),
                PropertyCalculationId = calculation.Id,
                Direction = PropertyReferenceDirection.Self, // Templates reference siblings
                ReferencedPropertyId = null, // Templates use TemplateProperty references only
                ReferencedTemplatePropertyId = request.ReferencedPropertyId,
                OrderIndex = calculation.PropertyReferences?.Count ?? 0,
                HierarchyPath = string.Empty // No hierarchy for template properties
            };
        }
        else
        {
            // Item calculation - validate item property
            var referencedProperty = await this._context.ItemProperties
                .Include(p => p.Item)
                .FirstOrDefaultAsync(p => p.Id == request.ReferencedPropertyId);

            // Item references take the requested direction; only Parent and Child get a path, and
            // a Self reference leaves it unset.
            if (referencedProperty == null)
            {
                throw new InvalidOperationException("Referenced property not found");
            }

            // Create item property reference
            newReference = new CalculationPropertyReference
            {
                Id = Guid.NewGuid(),
                PropertyCalculationId = calculation.Id,
                Direction = request.Direction,
                ReferencedPropertyId = request.ReferencedPropertyId,
                ReferencedTemplatePropertyId = null, // Clear the other option
                OrderIndex = calculation.PropertyReferences?.Count ?? 0
            };

            // Build hierarchy path based on direction
            if (request.Direction == PropertyReferenceDirection.Parent)
            {
                // The calculation's own property comes from the Include in
                // GetCalculationWithReferencesAsync; both items must be known to build the path
                // between them.
                if (calculation.Property.ItemId == null || referencedProperty.ItemId == null)
                {
                    throw new InvalidOperationException("Cannot build hierarchy path - ItemId is null");
                }
                newReference.HierarchyPath = await _dependencyService.BuildParentHierarchyPathAsync(
                    calculation.Property.ItemId.Value,
                    referencedProperty.ItemId.Value);
            }
            else if (request.Direction == PropertyReferenceDirection.Child)
            {
                if (calculation.Property.ItemId == null || referencedProperty.ItemId == null)
                {
                    throw new InvalidOperationException("Cannot build hierarchy path - ItemId is null");
                }
                newReference.HierarchyPath = await _dependencyService.BuildChildHierarchyPathAsync(
                    calculation.Property.ItemId.Value,
                    referencedProperty.ItemId.Value);
            }
        }

        // Save the reference
        this._context.CalculationPropertyReferences.Add(newReference);

        // Update dependencies for this new property reference
        await _dependencyService.UpdateDependenciesForPropertyReferenceAsync(newReference);

        // Insert GUID placeholder into expression
        var guidPlaceholder = $"{{{newReference.Id}}}";
        // The new text is built from request.CurrentExpression, not from the stored expression, so
        // whatever the caller sends replaces the saved text.
        var newExpression = InsertIntoExpression(
            request.CurrentExpression ?? "",
            guidPlaceholder,
            request.CursorPosition,
            request.SelectionStart,
            request.SelectionEnd,
            request.SelectedText);

        // Update calculation expression
        calculation.Expression = newExpression;
        // One save writes the new reference and the expression together.
        await this._context.SaveChangesAsync();

        return newReference;
    }

    /// <summary>
    /// Reuses an existing reference with the same direction and target, and otherwise adds one
    /// through AddPropertyReferenceAsync. A missing calculation is reported in the result instead
    /// of thrown. When referencedTemplateId is given it decides the target; otherwise
    /// referencedItemPropertyId does.
    /// </summary>
    public async Task<CalculationReferenceResult> AddPropertyReferenceWithDirectionMerge(int calculationId, int referencedItemPropertyId,
        string referencedPropertyName, string? referencedPropertyValue, string? propertyRefId, PropertyReferenceDirection direction,
        int orderIndex, string? hierarchyPath, int? referencedTemplateId, bool usePrevious, bool useInitialCount)
    {
        var calculation = await GetCalculationWithReferencesAsync(calculationId);
        if (calculation == null)
        {
            return new CalculationReferenceResult { Code = "CalculationNotFound", Error = "Calculation not found" };
        }

        // Merge: a second add of the same property in the same direction reuses the stored
        // reference instead of creating a duplicate.
        var existing = calculation.PropertyReferences.FirstOrDefault(r => r.Direction == direction &&
            (referencedTemplateId.HasValue
                ? r.ReferencedTemplatePropertyId == referencedTemplateId
                : r.ReferencedPropertyId == referencedItemPropertyId));
        // A new placeholder is inserted into the stored expression text, while a merge leaves the
        // text untouched; exceptions from AddPropertyReferenceAsync propagate to the caller.
        var reference = existing ?? await AddPropertyReferenceAsync(new AddPropertyReferenceRequest
        {
            CalculationId = calculationId,
            ReferencedPropertyId = referencedTemplateId ?? referencedItemPropertyId,
            Direction = direction,
            CurrentExpression = calculation.Expression ?? string.Empty
        });

        _logger.LogInformation("{Action} reference {ReferenceId} to {PropertyName} ({Alias}) in calculation {CalculationId}",
            existing != null ? "Merged" : "Added", reference.Id, referencedPropertyName, propertyRefId, calculationId);

        // Both loads go through the same tracked _context, so this calculation is the instance
        // AddPropertyReferenceAsync edits, and Expression reflects any inserted placeholder.
        return new CalculationReferenceResult
        {
            Success = true,
            Code = existing != null ? "Merged" : "Added",
            ReferenceId = reference.Id,
            InsertValue = reference.InsertValue,
            DisplayName = propertyRefId ?? referencedPropertyName,
            Expression = calculation.Expression
        };
    }

    /// <summary>
    /// The expression is saved before the dependency updates, so it stays saved even if one of them
    /// fails. References whose placeholders are no longer in the text are not removed here and
    /// still get their dependencies updated.
    /// </summary>
    public async Task SaveCalculationExpressionAsync(int calculationId, string expression)
    {
        var calculation = await this._context.PropertyCalculations
            .FirstOrDefaultAsync(c => c.Id == calculationId);

        if (calculation == null)
        {
            throw new InvalidOperationException("Calculation not found");
        }

        calculation.Expression = expression;
        await this._context.SaveChangesAsync();

        // Update dependencies for all property references in this calculation
        var propertyReferences = await this._context.CalculationPropertyReferences
            .Where(r => r.PropertyCalculationId == calculationId)
            .ToListAsync();

        foreach (var propertyReference in propertyReferences)
        {
            await _dependencyService.UpdateDependenciesForPropertyReferenceAsync(propertyReference);
        }
    }

    /// <summary>
    /// Formats a property by direction: Self gives "Width", Parent "Parent.Width", and Child gives
    /// Child["Door"].Width when the item is loaded and the bare name otherwise.
    /// </summary>
    private string BuildDisplayName(ItemProperty property, PropertyReferenceDirection direction)
    {
        if (direction == PropertyReferenceDirection.Self)
        {
            return property.PropertyName;
        }
        else if (direction == PropertyReferenceDirection.Parent)
        {
            return $"Parent.{property.PropertyName}";
        }
        else if (direction == PropertyReferenceDirection.Child)
        {
            if (property.Item != null)
            {
                return $"Child[\"{property.Item.Name}\"].{property.PropertyName}";
            }
            return property.PropertyName;
        }
        else
        {
            return property.PropertyName;
        }
    }

    /// <summary>
    /// Three cases, tried in order. With selected text and valid bounds the selection is replaced,
    /// so "a+b" with selection 2 to 3 becomes "a+{x}". Otherwise a valid cursor inserts there, 0
    /// meaning the start. Otherwise the value is appended after a space, so "" gives " {x}".
    /// </summary>
    private string InsertIntoExpression(string currentExpression, string insertValue, int? cursorPosition, int? selectionStart, int? selectionEnd, string selectedText)
    {
        // If there's selected text, replace it
        if (!string.IsNullOrEmpty(selectedText) && selectionStart.HasValue && selectionEnd.HasValue)
        {
            // When selection data is present but out of range, the cursor branch is skipped
            // because of the else-if, and the value is appended instead.
            if (selectionStart.Value >= 0 && selectionEnd.Value <= currentExpression.Length && selectionStart.Value <= selectionEnd.Value)
            {
                var beforeSelection = currentExpression.Substring(0, selectionStart.Value);
                var afterSelection = currentExpression.Substring(selectionEnd.Value);
                return beforeSelection + insertValue + afterSelection;
            }
        }
        // If there's a cursor position, insert at that position
        else if (cursorPosition.HasValue && cursorPosition.Value >= 0 && cursorPosition.Value <= currentExpression.Length)
        {
            return currentExpression.Insert(cursorPosition.Value, insertValue);
        }

        // Default: append to the end
        return currentExpression + " " + insertValue;
    }

    /// <summary>
    /// Replaces $Name tokens with the organization's global variable values; names with no value
    /// become 0. The global variable service is resolved from the provider on each call.
    /// </summary>
    private async Task<string> ResolveGlobalVariablesAsync(string expression, int organizationId)
    {
        // Exits early before any regex or service work when no $ is present.
        if (string.IsNullOrWhiteSpace(expression) || !expression.Contains('$'))
        {
            return expression;
        }

        // A name starts with a letter, then letters, digits or underscores, so "$1" and "$_x" are
        // not treated as variables.
        var globalVariablePattern = new Regex(@"\$([A-Za-z][A-Za-z0-9_]*)", RegexOptions.Compiled);
        var matches = globalVariablePattern.Matches(expression);

        if (matches.Count == 0)
        {
            return expression;
        }

        var globalVariableService = _serviceProvider.GetRequiredService<IGlobalVariableService>();
        var globalVariables = await globalVariableService.GetAllAsync(organizationId);
        // Names match case-insensitively; two variables whose names differ only in case make
        // ToDictionary throw ArgumentException.
        var variableDictionary = globalVariables.ToDictionary(v => v.Name, v => v.Value, StringComparer.OrdinalIgnoreCase);

        var substituted = expression;
        // Matches come from the original text, so a name used twice appears twice and the second
        // replace finds nothing left. Example: "$Rate * $RateMax" with Rate = 2 and no RateMax
        // gives "2 * $RateMax", then "2 * 0".
        foreach (Match match in matches)
        {
            var variableName = match.Groups[1].Value;
            var placeholder = match.Value;

            // The evaluator lambda inserts the value literally, so no $-substitution syntax in the
            // replacement text is interpreted.
            if (variableDictionary.TryGetValue(variableName, out var value))
            {
                // The replace only matches whole names, so "$Rate" does not touch "$RateMax".
                substituted = Regex.Replace(substituted, Regex.Escape(placeholder) + @"(?![A-Za-z0-9_])", _ => value.ToString());
                _logger.LogDebug("Replaced global variable {Placeholder} with value {Value}", placeholder, value);
            }
            else
            {
                // The warning records the organization that was searched, and the name is then
                // replaced with 0 so the engine still receives a number.
                _logger.LogWarning("Global variable '{Name}' not found for organization {OrganizationId}", variableName, organizationId);
                substituted = Regex.Replace(substituted, Regex.Escape(placeholder) + @"(?![A-Za-z0-9_])", _ => "0");
            }
        }

        return substituted;
    }
}
