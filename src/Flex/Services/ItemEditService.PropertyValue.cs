using Flex.Models;
using Flex.ViewModels.Items;
using Flex.ViewModels.Requests;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Flex.Services;

public partial class ItemEditService : IItemEditService
{
    /// <summary>Change a single property value. Authorization: Free users = own org only; Org Admin/Catalog Admin = own org; System Admin = any item.
    /// actorIsSystemAdmin: when true, the actor may edit items of any organization.</summary>
    public async Task<ChangePropertyValueResult> ChangePropertyValueAsync(ChangePropertyValueRequest request, ApplicationUser actor, bool actorIsSystemAdmin, CancellationToken ct = default)
    {
        // Every save below runs inside this transaction. The early returns happen before any save,
        // so leaving without commit discards nothing.
        using var transaction = await _context.Database.BeginTransactionAsync(ct);

        // Load property with item for authorization
        var property = await _context.ItemProperties
            .Include(p => p.Item)
            .FirstOrDefaultAsync(p => p.Id == request.PropertyId, ct);

        try
        {
            if (property == null)
                return ChangePropertyValueResult.PropertyNotFound("Property not found");

            // Authorization: System Admin may edit any item; others only their org
            if (property.Item != null && property.Item.OrganizationId != actor.OrganizationId && !actorIsSystemAdmin)
                return ChangePropertyValueResult.Forbidden();

            var previousValue = property.PropertyValue;
            // A null request value is treated as empty text. Null against an empty stored value
            // counts as unchanged, but a stored null against "" counts as a change.
            var newValue = request.NewValue ?? "";
            if (previousValue == newValue)
                return ChangePropertyValueResult.Unchanged();

            // Check if this property has a calculation - if so, delete it since user is manually overriding
            // This applies to ALL property types (Text, Number, Boolean, Enum, and Unit properties) because
            // the user's unit (temperature, length, weight) may be different from what the formula assumed
            var calculation = await _context.PropertyCalculations
                .Include(c => c.PropertyReferences)
                .FirstOrDefaultAsync(c => c.ItemPropertyId == property.Id, ct);

            var deletedReferencedPropertyIds = new List<int>();
            var deletedDependentPropertyIds = new List<int>();

            if (calculation != null)
            {
                _logger.LogInformation($"Property {property.PropertyName} has a calculation. Deleting calculation because user manually entered a value.");

                // Collect referenced property IDs before deletion (for logging)
                if (calculation.PropertyReferences != null && calculation.PropertyReferences.Any())
                {
                    // References with no target id are still removed on deletion but are not
                    // listed in the history details.
                    var refs = calculation.PropertyReferences
                        .Where(r => r.ReferencedPropertyId.HasValue);

                    deletedReferencedPropertyIds = refs
                        .Select(r => r.ReferencedPropertyId.Value)
                        .ToList();

                    _context.CalculationPropertyReferences.RemoveRange(calculation.PropertyReferences);
                }

                // This save must happen before the reference check below. That check queries the
                // database, so references removed only in memory would still be counted as in use.
                _context.PropertyCalculations.Remove(calculation);
                // Save immediately so deletion is committed before we update the property value
                await _context.SaveChangesAsync(ct);

                // Collect formerly referenced properties that are no longer referenced by any calculation (for logging)
                foreach (var affectedPropertyId in deletedReferencedPropertyIds)
                {
                    // Check if they have other references
                    bool hasOtherReferences = await _context.CalculationPropertyReferences
                        .AnyAsync(r => r.ReferencedPropertyId == affectedPropertyId, ct);

                    // This keeps only properties that no remaining calculation references. For
                    // example, if the removed references point to 5 and 7 and 7 is still used
                    // elsewhere, the list is [5].
                    if (!hasOtherReferences)
                        deletedDependentPropertyIds.Add(affectedPropertyId);
                }

                // Record calculation deletion in action history
                if (property.ItemId != null)
                {
                    await _actionHistoryService.RecordActionAsync(
                        property.ItemId.Value,
                        ActionType.CalculationChange,
                        $"Deleted calculation for '{property.PropertyName}' due to manual value entry",
                        calculation.Expression ?? "",
                        "",
                        JsonSerializer.Serialize(new
                        {
                            PropertyName = property.PropertyName,
                            CalculationId = calculation.Id,
                            Reason = "ManualValueEntry",
                            ReferencedPropertyIds = deletedReferencedPropertyIds,
                            DependentPropertyIds = deletedDependentPropertyIds
                        })
                    );
                }
            }

            // A manual value is stored even when it matches what the deleted formula would give.
            // Removing the formula is what makes the value fixed.
            property.PropertyValue = newValue;

            // Save immediately so property value is committed before we enter RecordAction / RecalculateDependentPropertiesAsync (avoids "reading after operation complete" / NpgsqlDataReader being read from wrong context).
            if (!property.IsLocalProperty)
                property.IsOverwritten = true;
            if (property.Item != null)
                property.Item.UpdatedAt = DateTime.UtcNow;
            _context.ItemProperties.Update(property);
            await _context.SaveChangesAsync(ct);

            // Record property value change action
            if (property.ItemId != null)
            {
                await _actionHistoryService.RecordActionAsync(
                    property.ItemId.Value,
                    ActionType.PropertyValueChange,
                    $"Changed property '{property.PropertyName}' value",
                    previousValue ?? "",
                    newValue,
                    JsonSerializer.Serialize(new { PropertyId = property.Id, PropertyName = property.PropertyName, OldValue = previousValue, NewValue = newValue })
                );
            }

            // Recalculate dependent properties and collect changes for action history
            var affectedPropertyIds = await RecalculateDependentPropertiesAsync(property.Id, transaction);
            // Save again so recalculated dependent values are committed before we commit the transaction; then commit.
            await _context.SaveChangesAsync(ct);
            // The commit comes only after the final save, so recalculated dependents become
            // visible together with the new value.
            await transaction.CommitAsync(ct);

            // The second argument reports whether a formula was removed by this edit.
            return ChangePropertyValueResult.Ok(affectedPropertyIds, calculation != null, deletedDependentPropertyIds);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error changing property value for item {ItemId}, property {PropertyId}", property?.ItemId, property?.Id);
            // Rolling back undoes every save made since the transaction began, including the
            // calculation deletion and the new value.
            transaction.Rollback();
            return ChangePropertyValueResult.Failed("An error occurred while updating the property value.");
        }
    }
}
