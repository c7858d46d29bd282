/*
 * Sets one property value on one inventory unit and recalculates what depends on it. The lookups
 * and checks return result statuses before anything is written, and the write and the
 * recalculation share one transaction.
 */
using Flex.Models;
using Flex.ViewModels.Items;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services
{
    public partial class ItemEditService : IItemEditService
    {
        // Sets one named property on one unit (an inventory Item of the template). The value is
        // checked as a strict template value: calculated and pricing properties are read-only, and
        // the value must fit the property's type. The unit's copy is marked overwritten so later
        // template writes leave it alone, and its dependent calculations are recomputed.
        public async Task<TemplatePropertyWriteResult> SetUnitPropertyValueAsync(
            SetUnitPropertyValueRequest request, ApplicationUser actor, CancellationToken ct = default)
        {
            // The unit must belong to the requested template and to the actor's organization, and
            // must not be deleted. Calculations are loaded for the read-only check below.
            var unit = await _context.Items
                .Include(i => i.Properties).ThenInclude(p => p.Calculations)
                .FirstOrDefaultAsync(i => i.Id == request.UnitId && i.TemplateId == request.ItemTemplateId
                    && i.OrganizationId == actor.OrganizationId && !i.IsDeleted, ct);
            if (unit == null)
                return TemplatePropertyWriteResult.NotFound("Unit not found");

            // Names match ignoring case and surrounding spaces, and a null name becomes empty.
            var name = request.PropertyName?.Trim() ?? string.Empty;
            var property = unit.Properties?.FirstOrDefault(p => string.Equals(p.PropertyName, name, StringComparison.OrdinalIgnoreCase));
            if (property == null)
                return TemplatePropertyWriteResult.NotFound("Property not found");

            if (property.Calculations != null && property.Calculations.Any())
                return TemplatePropertyWriteResult.ReadOnly("This property's value comes from a calculation and can't be set directly.", "value");
            if (TemplatePropertyRules.IsPricing(property.PropertyName))
                return TemplatePropertyWriteResult.ReadOnly($"\"{property.PropertyName}\" is a pricing property; set it through the item's price and cost fields.", "value");
            // What gets stored is the converted toStore value, not request.Value as sent.
            string? typeError = TemplatePropertyRules.StrictValueError(property.PropertyName, property.DataType, property.Options, request.Value, out var toStore);
            if (typeError != null)
                return TemplatePropertyWriteResult.Invalid(typeError, "value");

            // Both saves sit inside this transaction, so a failure during recalculation before the
            // commit leaves the value unwritten.
            await using var transaction = await _context.Database.BeginTransactionAsync(ct);
            // This is captured before IsOverwritten is set, so the result can report whether this
            // call was the first override.
            bool becameOverwritten = !property.IsOverwritten;
            property.PropertyValue = toStore;
            property.IsOverwritten = true;
            unit.UpdatedAt = DateTime.UtcNow;
            // The new value is saved before recalculation runs in the same transaction.
            await _context.SaveChangesAsync(ct);

            var recalculated = await RecalculateDependentPropertiesAsync(property.Id, transaction);
            await _context.SaveChangesAsync(ct);
            await transaction.CommitAsync(ct);

            // Value echoes the stored form, which may differ from the submitted text.
            return new TemplatePropertyWriteResult
            {
                Status = TemplatePropertyWriteStatus.Ok,
                PropertyId = property.Id,
                Value = property.PropertyValue,
                IsOverwritten = true,
                BecameOverwritten = becameOverwritten,
                UnitValuesRecalculated = recalculated.Count
            };
        }
    }
}
