/*
 * Saves one property value on an organization's item, pushes the change through properties whose
 * calculations reference it, and evaluates an item's calculations on request. SavePropertyAsync
 * writes the value inside a transaction and retries on concurrency conflicts. When an existing
 * value changes, it calls RecalculateDependentPropertiesAsync with that same transaction before it
 * commits and logs the change. That recursion and its template counterpart walk
 * CalculationPropertyReferences depth-first. They share a set of the ids on the current chain to
 * break cycles, and they stop at MaxRecalculationDepth. UpdateCalculationsAsync applies submitted
 * values to the tracked properties and returns the evaluated results keyed by property name.
 */
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using Flex.ViewModels.Items;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services
{
    public partial class ItemEditService : IItemEditService
    {
        /// <summary>
        /// Problems come back as a Fail result rather than an exception: a missing item, a blank
        /// name, repeated conflicts, or any other error. The first lookup is scoped to the actor's
        /// organization, so an item that belongs to another organization reads as not found.
        /// </summary>
        public async Task<SavePropertyResult> SavePropertyAsync(SavePropertyRequest request, ApplicationUser actor, CancellationToken ct = default)
        {
            try
            {

                // Get item with properties
                Item? item = await _context.Items
                    .Include(i => i.Properties)
                    .FirstOrDefaultAsync(i => i.Id == request.ItemId && i.OrganizationId == actor.OrganizationId, ct);

                if (item == null)
                {
                    return SavePropertyResult.Fail("Item not found");
                }

                // Validate property name
                if (string.IsNullOrWhiteSpace(request.PropertyName))
                {
                    return SavePropertyResult.Fail("Property name cannot be empty");
                }

                // Retry logic for concurrent updates
                int retryCount = 0;
                // At most three attempts are made. Each attempt opens its own transaction, and the
                // using disposes it at the end of the iteration, whether it committed or rolled
                // back.
                while (retryCount < 3)
                {
                    using var transaction = await _context.Database.BeginTransactionAsync(ct);
                    try
                    {
                        // Get or create property
                        ItemProperty? existingProp = item?.Properties?.FirstOrDefault(p => p.PropertyName == request.PropertyName);
                        // valueChanged stays false for a newly created property, so adding a
                        // property never triggers recalculation of its dependents.
                        bool valueChanged = false;

                        if (existingProp == null)
                        {
                            // Creating new property
                            existingProp = new ItemProperty
                            {
                                ItemId = item?.Id,
                                PropertyName = request.PropertyName,
                                PropertyValue = request.PropertyValue,
                                BundleTemplateItemId = request.IsTemplate ? request.TemplateItemIndex : null
                            };
                            item?.Properties?.Add(existingProp);
                        }
                        else
                        {
                            // Updating existing property
                            valueChanged = existingProp.PropertyValue != request.PropertyValue;
                            existingProp.PropertyValue = request.PropertyValue;
                        }

                        // Save first to persist the value change
                        await _context.SaveChangesAsync(ct);

                        // Recalculate dependent properties (they'll be tracked and saved after)
                        if (valueChanged)
                        {
                            // This runs after the first save, so the new value is already written
                            // within this transaction when dependents are evaluated through the
                            // same context and transaction. The recursion only updates tracked
                            // entities and does not save, so the next SaveChangesAsync writes the
                            // recalculated values.
                            await RecalculateDependentPropertiesAsync(existingProp.Id, transaction);
                            // Save any additional changes from recalculation
                            await _context.SaveChangesAsync(ct);
                        }

                        // The change log is written only after a successful commit, so an attempt
                        // that was rolled back leaves no log entry.
                        await transaction.CommitAsync(ct);

                        // Log the change
                        await _changeLogService.LogItemChangeAsync(
                            item ?? throw new InvalidOperationException("Item not found"),
                            ChangeType.Updated,
                            actor?.Id ?? string.Empty,
                            existingProp.Id > 0 ? request.PropertyName + ": (updated)" : null,
                            request.PropertyName + ": " + request.PropertyValue
                        );

                        // The returned id and value come from the tracked entity, which the save
                        // has already persisted.
                        return SavePropertyResult.Ok(existingProp.Id, existingProp.PropertyValue);
                    }
                    catch (DbUpdateConcurrencyException)
                    {
                        // Roll back this attempt
                        await transaction.RollbackAsync(ct);
                        // The delay grows with the count: 100 ms after the first conflict and 200
                        // ms after the second. A third conflict returns the failure below.
                        retryCount++;

                        if (retryCount >= 3)
                        {
                            return SavePropertyResult.Fail("Unable to save property due to concurrent modifications");
                        }

                        // Wait briefly before retry
                        await Task.Delay(100 * retryCount);

                        // Reload entity to get current state
                        if (item != null)
                        {
                            // Detaching the item makes the next query build a fresh instance from
                            // the database instead of handing back the tracked one with its stale
                            // values.
                            _context.Entry(item).State = EntityState.Detached;
                        }
                        item = await _context.Items
                            .Include(i => i.Properties)
                            .FirstOrDefaultAsync(i => i.Id == request.ItemId, ct);
                    }
                }

                return SavePropertyResult.Fail("Max retry attempts reached");
            }
            catch (Exception ex)
            {
                // Any exception other than a concurrency conflict ends up here, including one
                // raised while recalculating, saving or logging, and its message is passed back to
                // the caller.
                _logger.LogError(ex, "Error saving property {PropertyName} for item {ItemId}",
                    request.PropertyName, request.ItemId);
                return SavePropertyResult.Fail(ex.Message);
            }
        }

        /// <summary>
        /// Evaluates calculations for one item of the actor's organization and returns the results
        /// keyed by property name; a missing item or an unexpected error yields Fail.
        /// </summary>
        public async Task<UpdateCalculationsResult> UpdateCalculationsAsync(UpdateCalculationsRequest request, ApplicationUser actor, CancellationToken ct = default)
        {
            try
            {
                var item = await _context.Items
                    .Include(i => i.Properties!)
                    .ThenInclude(p => p.Calculations)
                    .FirstOrDefaultAsync(i => i.Id == request.ItemId && i.OrganizationId == actor.OrganizationId, ct);

                if (item == null)
                {
                    return UpdateCalculationsResult.Fail("Item not found");
                }

                // Calculate each property value
                var calculatedValues = new Dictionary<string, string>();

                if (item.Properties != null)
                {
                    // First update submitted property values
                    foreach (var property in item.Properties)
                    {
                        // Submitted names that match no property are ignored, and a null
                        // PropertyValues dictionary leaves every value as loaded.
                        if (request.PropertyValues != null && request.PropertyValues.TryGetValue(property.PropertyName, out var newValue))
                        {
                            // This changes only the tracked entity; this method itself does not
                            // call SaveChanges.
                            property.PropertyValue = newValue;
                        }
                    }

                    // Then calculate and store calculated values
                    foreach (var property in item.Properties.Where(p => p.Calculations.Any(c => c.IsEnabled)))
                    {
                        // Only properties with at least one enabled calculation are evaluated, so
                        // properties without one are absent from the returned dictionary.
                        try
                        {
                            // The enabled calculation with the lowest Priority value is the one evaluated.
                            var calculation = property.Calculations.Where(c => c.IsEnabled).OrderBy(c => c.Priority).First();
                            // For example, with enabled priorities 3 and 5 and a disabled priority
                            // 1, the calculation with priority 3 is chosen. It is evaluated with
                            // null for both the context and the transaction arguments.
                            var calculatedValue = await _calculationService.EvaluateCalculationAsync(calculation, null, null);
                            // The key is the property name, so if two properties share a name, the
                            // later one overwrites the earlier entry.
                            calculatedValues[property.PropertyName] = calculatedValue.ToString();
                        }
                        catch (Exception calcEx)
                        {
                            // A failing calculation becomes an "Error: ..." entry, so the other
                            // properties are still evaluated and the call still returns Ok.
                            calculatedValues[property.PropertyName] = "Error: " + calcEx.Message;
                        }
                    }
                }

                return UpdateCalculationsResult.Ok(calculatedValues);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating calculations for item {ItemId}", request.ItemId);
                return UpdateCalculationsResult.Fail(ex.Message);
            }
        }

        /// <summary>
        /// This walks template properties whose calculations reference the changed property,
        /// depth-first. A property id is not revisited within one chain of dependents. Every level
        /// saves its own changes, and the returned list includes cascaded changes.
        /// </summary>
        private async Task<List<RecalculatedTemplateProperty>> RecalculateDependentTemplatePropertiesAsync(
            int changedPropertyId,
            CancellationToken ct,
            HashSet<int>? alreadyProcessed = null,
            int depth = 0)
        {
            // Initialize tracking set for dependency chain
            if (alreadyProcessed == null)
            {
                // A single set is passed down every recursive call of one run, and it holds the
                // ids on the current chain.
                alreadyProcessed = new HashSet<int>();
            }

            // Check for circular dependency
            if (!alreadyProcessed.Add(changedPropertyId))
            {
                // Add returns false when the id is already on the chain. For a cycle A→B→A, the
                // call for A at depth 2 returns empty and the cycle ends.
                return new List<RecalculatedTemplateProperty>();
            }

            // Check depth limit
            if (depth >= MaxRecalculationDepth)
            {
                // At the depth limit this branch stops with no updates and only logs a warning.
                _logger.LogWarning("Template recalculation stopped at depth {Depth} (property {PropertyId})", depth, changedPropertyId);
                return new List<RecalculatedTemplateProperty>();
            }

            var updatedProperties = new List<RecalculatedTemplateProperty>();
            // Loads every reference to the changed template property together with its calculation
            // and that calculation's template property, keeping only rows where both are present.
            var affectedCalcs = await _context.CalculationPropertyReferences
                .Where(r => r.ReferencedTemplatePropertyId == changedPropertyId)
                .Include(r => r.PropertyCalculation)
                .ThenInclude(c => c!.TemplateProperty)
                .Where(r => r.PropertyCalculation != null && r.PropertyCalculation.TemplateProperty != null)
                .ToListAsync(ct);

            foreach (var calcReference in affectedCalcs)
            {
                var calculation = calcReference.PropertyCalculation;
                if (calculation != null && calculation.IsEnabled && calculation.TemplateProperty != null)
                {
                    var dependentProperty = calculation.TemplateProperty;

                    try
                    {
                        string? result = await _calculationService.EvaluateTemplateCalculationAsync(calculation, _context, ct);
                        // A null evaluation result means no update and no cascade for that
                        // dependent.
                        if (result == null)
                        {
                            continue;
                        }
                        string? previousValue = dependentProperty.PropertyValue;

                        // The walk cascades only when the value actually changes, so an unchanged
                        // result ends the walk at that dependent.
                        if (previousValue != result)
                        {
                            dependentProperty.PropertyValue = result;
                            updatedProperties.Add(new RecalculatedTemplateProperty
                            {
                                PropertyId = dependentProperty.Id,
                                PropertyName = dependentProperty.PropertyName,
                                NewValue = result,
                                PreviousValue = previousValue
                            });
                            // Cascade to any further template properties that reference this one
                            var cascaded = await RecalculateDependentTemplatePropertiesAsync(
                                dependentProperty.Id, ct, alreadyProcessed, depth + 1);
                            // Example: A changes, B references A, and C references B. The call for
                            // A updates B, recurses at depth 1, updates C, and returns entries for
                            // both B and C.
                            updatedProperties.AddRange(cascaded);
                        }
                    }
                    catch (Exception calcEx)
                    {
                        _logger.LogWarning(calcEx, "Failed to recalculate template property {PropertyName} (ID: {PropertyId})",
                            dependentProperty.PropertyName, dependentProperty.Id);
                    }
                }
            }

            // Save changes to template properties if any were updated
            if (updatedProperties.Count > 0)
            {
                // The count includes cascaded entries, and deeper levels also save their own
                // changes, so one change can lead to several SaveChangesAsync calls.
                await _context.SaveChangesAsync(ct);
            }

            // Leaving the chain: another branch that reaches this property recalculates it again.
            alreadyProcessed.Remove(changedPropertyId);
            // The returned list holds this level's entries followed by each dependent's cascaded
            // entries, in discovery order.
            return updatedProperties;
        }

        /// <summary>
        /// This is the counterpart for item properties. Unlike the template version, it neither
        /// compares old and new values nor saves. It marks dependents modified for the caller's
        /// SaveChangesAsync and returns anonymous objects holding the Id, PropertyName and result.
        /// </summary>
        private async Task<List<object>> RecalculateDependentPropertiesAsync(int changedPropertyId, Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction? transaction = null, HashSet<int>? alreadyProcessed = null, int depth = 0)
        {
            _logger.LogInformation("[CALC DEBUG] RecalculateDependentPropertiesAsync called for property ID {ChangedPropertyId}", changedPropertyId);

            // Initialize tracking set on first call
            if (alreadyProcessed == null)
            {
                // The set is created on the first call and then shared by every nested call, so
                // cycle detection covers the whole chain.
                alreadyProcessed = new HashSet<int>();
            }

            // Check if this property has already been processed (prevent infinite loops)
            if (alreadyProcessed.Contains(changedPropertyId))
            {
                _logger.LogInformation("[CALC DEBUG] Property {ChangedPropertyId} already processed, skipping to prevent loop", changedPropertyId);
                return new List<object>();
            }

            // Mark this property as processed
            alreadyProcessed.Add(changedPropertyId);

            // Check depth limit to prevent deep recursion
            if (depth >= MaxRecalculationDepth)
            {
                // At the depth limit the branch returns empty, and the id stays in the set because
                // the removal at the end is not reached.
                _logger.LogWarning("Recalculation stopped at depth {Depth} (property {PropertyId})", depth, changedPropertyId);
                return new List<object>();
            }

            var updatedProperties = new List<object>();

            // Find all calculation references that reference this property
            _logger.LogInformation("[CALC DEBUG] Querying CalculationPropertyReferences for ReferencedPropertyId = {ChangedPropertyId}", changedPropertyId);
            // Finds every reference to the changed item property and loads its calculation and
            // that calculation's owning property.
            var affectedCalcs = await _context.CalculationPropertyReferences
                .Where(r => r.ReferencedPropertyId == changedPropertyId)
                .Include(r => r.PropertyCalculation)
                .ThenInclude(c => c!.Property)
                .ToListAsync();

            _logger.LogInformation("[CALC DEBUG] Found {Count} calculation references", affectedCalcs.Count);

            foreach (var calcReference in affectedCalcs)
            {
                var calculation = calcReference.PropertyCalculation;
                _logger.LogInformation("[CALC DEBUG] Processing reference - Calculation: {CalcId}, " +
                    "Enabled: {Enabled}, Property: {PropertyName}",
                    calculation != null ? (object)calculation.Id : "null", calculation?.IsEnabled, calculation?.Property?.PropertyName ?? "null");

                // References whose calculation is missing or disabled, or whose calculation has no
                // owning property, are skipped without evaluation.
                if (calculation == null || !calculation.IsEnabled || calculation.Property == null)
                {
                    _logger.LogInformation("[CALC DEBUG] Skipping reference - calc null or disabled or property null");
                    continue;
                }

                // If anything is referencing itself, skip it to prevent a loop
                if (calculation.Property.Id == changedPropertyId)
                {
                    // A calculation on the changed property itself that references that property
                    // is skipped, so it does not evaluate against its own new value.
                    _logger.LogInformation("[CALC DEBUG] Skipping self-reference for property {PropertyName}", calculation.Property.PropertyName);
                    continue;
                }

                try
                {
                    _logger.LogInformation("[CALC DEBUG] Recalculating property {PropertyName} (ID: {PropertyId}) " +
                        "due to change in property ID {ChangedPropertyId}",
                        calculation.Property.PropertyName, calculation.Property.Id, changedPropertyId);

                    // Evaluation receives the shared context and the caller's transaction, so it
                    // runs against the same unit of work that just saved the change.
                    var result = await _calculationService.EvaluateCalculationAsync(calculation, _context, transaction);

                    _logger.LogInformation("[CALC DEBUG] Calculation evaluated to: {Result}", result);

                    calculation.Property.PropertyValue = result.ToString();
                    // The value is assigned and the entity is marked modified even when the result
                    // equals the old value, so the caller's save writes it either way.
                    _context.ItemProperties.Update(calculation.Property);

                    updatedProperties.Add(new { calculation.Property.Id, calculation.Property.PropertyName, result = result.ToString() });
                    _logger.LogInformation("[CALC DEBUG] Updated {PropertyName} to {Result}, added to updatedProperties list",
                        calculation.Property.PropertyName, result);

                    // Recursively recalculate dependents with the current property
                    _logger.LogInformation("[CALC DEBUG] Checking for nested dependencies of property {PropertyId}", calculation.Property.Id);
                    // The recursion runs for every evaluated dependent, not only changed ones. For
                    // A→B→C, the change to A updates B and then, one level deeper, updates C.
                    var nestedResults = await RecalculateDependentPropertiesAsync(calculation.Property.Id, transaction, alreadyProcessed, depth + 1);
                    _logger.LogInformation("[CALC DEBUG] Nested recursion returned {NestedCount} updates", nestedResults.Count);
                    updatedProperties.AddRange(nestedResults);
                }
                catch (Exception calcEx)
                {
                    // Log error but don't fail the main operation
                    _logger.LogError(calcEx, "[CALC DEBUG ERROR] Error calculating dependent property {PropertyName} (ID: {PropertyId})",
                        calculation.Property.PropertyName, calculation.Property.Id);
                }
            }

            _logger.LogInformation("[CALC DEBUG] RecalculateDependentPropertiesAsync returning {UpdateCount} total updated properties",
                updatedProperties.Count);

            // Leaving the chain: another branch that reaches this property recalculates it again.
            alreadyProcessed.Remove(changedPropertyId);
            // Removing the id as the call returns lets a diamond, A→B→D and A→C→D, recalculate D
            // once for each branch.
            return updatedProperties;
        }
    }
}
