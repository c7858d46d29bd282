using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Items;
using Flex.ViewModels.Requests;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Flex.Services
{
    /// <summary>
    /// The item-detail page's edit surface for item and template properties: data types, names, options,
    /// deletion and template property values.
    /// </summary>
    public partial class ItemEditService : IItemEditService
    {
        // updpo
        public async Task<UpdatePropertyOptionsResult> UpdatePropertyOptionsAsync(
            UpdatePropertyOptionsRequest request, ApplicationUser actor, bool actorIsSystemAdmin,
            CancellationToken ct = default)
        {
            var property = await _context.ItemProperties.Include(property => property.Item)
                .FirstOrDefaultAsync(property => property.Id == request.PropertyId, ct);

            if (property == null)
                return UpdatePropertyOptionsResult.NotFound();
            if (property.Item != null && property.Item.OrganizationId != actor.OrganizationId && !actorIsSystemAdmin)
                return UpdatePropertyOptionsResult.Forbidden();

            property.Options = request.NewOptions;
            await _context.SaveChangesAsync(ct);
            return UpdatePropertyOptionsResult.Ok();
        }
        // dp
        public async Task<DeletePropertyResult> DeletePropertyAsync(
            int propertyId, ApplicationUser actor, bool actorIsSystemAdmin, CancellationToken ct = default)
        {
            var property = await _context.ItemProperties
                .Include(p => p.Item).ThenInclude(i => i!.Template).ThenInclude(t => t!.Properties)
                .Include(p => p.Item).ThenInclude(i => i!.ParentItem).ThenInclude(pi => pi!.Template).ThenInclude(t => t!.Properties)
                .Include(p => p.Item).ThenInclude(i => i!.Categories)
                .Include(p => p.Calculations)
                .FirstOrDefaultAsync(p => p.Id == propertyId, ct);
            if (property == null) return DeletePropertyResult.Missing("Property not found.");
            if (property.Item != null && property.Item.OrganizationId != actor.OrganizationId && !actorIsSystemAdmin)
                return DeletePropertyResult.Forbidden();

            // Names compare case-insensitively, so "cost" is protected too.
            if (property.PropertyName.Equals("Cost", StringComparison.OrdinalIgnoreCase) ||
                property.PropertyName.Equals("Unit Price", StringComparison.OrdinalIgnoreCase))
                return DeletePropertyResult.ConflictWith("Cost and Unit Price are required properties and cannot be deleted.");

            // Template-sourced properties are owned by the Item Template — they can only be removed
            // by editing the template. Scan the upstream cascade for a matching name.
            var itemTemplate = property.Item?.Template;
            // Two levels are checked, the item's template and its parent's, with an exact name
            // match.
            var parentTemplate = property.Item?.ParentItem?.Template;
            if ((itemTemplate != null || parentTemplate != null)
                && ((itemTemplate != null && itemTemplate.Properties.Any(templateProperties => templateProperties.PropertyName == property.PropertyName))
                    || (parentTemplate != null && parentTemplate.Properties.Any(templateProperties => templateProperties.PropertyName == property.PropertyName))))
                return DeletePropertyResult.Forbidden();

            // A category stored as a "category" property is owned by the item cascade — not deletable here.
            if (property.Item?.Categories?.Any(category => category.Name == property.PropertyName) == true)
                return DeletePropertyResult.Forbidden();

            // If the property is referenced by a calculation, refuse — the operator must repoint those
            // calculations first, otherwise the referencing property would silently break.
            var referencing = await _context.CalculationPropertyReferences
                .Where(r => r.ReferencedPropertyId == propertyId)
                .ToListAsync(ct);
            // Deletion is refused while any calculation references this property. The closure
            // below therefore only has to count references made by this property's own
            // calculations.
            if (referencing.Any())
                return DeletePropertyResult.ConflictWith("Cannot delete property: it is referenced by calculations on other properties.");

            try
            {
                // Compute the "now deletable" closure BEFORE removing this property's calcs/refs so the
                // counting is correct. A referenced property (P) is transitively deletable once nothing
                // besides this property's own calcs reference it.
                var nowDeletablePropertyIds = new List<int>();
                if (property.Calculations != null && property.Calculations.Any())
                {
                    var calculationIds = property.Calculations.Select(c => c.Id).ToList();
                    var referencedPropertyIds = await _context.CalculationPropertyReferences
                        .Where(r => calculationIds.Contains(r.PropertyCalculationId) && r.ReferencedPropertyId != null)
                        .Select(r => r.ReferencedPropertyId!.Value)
                        .Distinct()
                        .ToListAsync(ct);
                    // Example: this property's calculations reference B and D, and D is also
                    // referenced by a calculation on another property. Only B has no other
                    // referencer, so the result is [B].
                    foreach (var depPropertyId in referencedPropertyIds)
                    {
                        bool hasOtherReferencers = await _context.CalculationPropertyReferences
                            .AnyAsync(r => r.ReferencedPropertyId == depPropertyId
                                           && !calculationIds.Contains(r.PropertyCalculationId), ct);
                        if (!hasOtherReferencers)
                            nowDeletablePropertyIds.Add(depPropertyId);
                    }
                }

                // record history
                await _actionHistoryService.RecordActionAsync(
                    property.ItemId.GetValueOrDefault(),
                    ActionType.PropertyDelete,
                    $"Deleted property '{property.PropertyName}'",
                    property.PropertyValue,
                    "",
                    JsonSerializer.Serialize(new
                    {
                        propertyId = property.Id,
                        propertyName = property.PropertyName,
                        propertyValue = property.PropertyValue,
                        type = property.DataType.ToString(),
                        options = property.Options,
                        isDescriptive = true
                    })
                );

                // The property's own calculations are removed in the same save as the property.
                if (property.Calculations != null && property.Calculations.Any())
                {
                    _context.PropertyCalculations.RemoveRange(property.Calculations);
                }

                _context.ItemProperties.Remove(property);
                await _context.SaveChangesAsync(ct);
                return DeletePropertyResult.Ok(nowDeletablePropertyIds);
            }
            catch (Exception ex)
            {
                // Any failure in the history record, removal or save becomes a Failed result
                // rather than an exception.
                _logger.LogError(ex, "Error deleting property {PropertyId} for item {ItemId}", propertyId, property.ItemId);
                return DeletePropertyResult.Failed("Error deleting property.");
            }
        }
        // dlvp — item-level delete. Thin wrapper over the request/result delete — the request passes
        // refuseIfReferenced = true, refusing to delete a value that calculations reference.
        public async Task<DeleteItemLevelPropertyResult> DeleteItemLevelPropertyAsync(
            int propertyId, ApplicationUser actor, CancellationToken ct = default)
        {
            // The request carries no ItemTemplateId, so the lookup is scoped only by organization.
            // Referenced properties are always refused through this overload.
            var result = await DeleteItemLevelPropertyAsync(
                new DeleteItemLevelPropertyRequest { PropertyId = propertyId, RefuseIfReferenced = true }, actor, ct);
            return result.Success
                ? DeleteItemLevelPropertyResult.Ok(result.Propagated)
                : DeleteItemLevelPropertyResult.Fail(result.Message);
        }

        // dlvp (request) — delete an item-level (unit) template property. RefuseIfReferenced guards
        // deletion of a value that calculations reference.
        public async Task<TemplatePropertyWriteResult> DeleteItemLevelPropertyAsync(
            DeleteItemLevelPropertyRequest request, ApplicationUser actor, CancellationToken ct = default)
        {
            var property = await ScopedTemplateProperties(actor, request.ItemTemplateId)
                .FirstOrDefaultAsync(p => p.Id == request.PropertyId, ct);
            if (property == null)
                return TemplatePropertyWriteResult.NotFound("Property not found");
            // Builder properties are owned by the template; only local ones are removed here.
            if (!property.IsLocalProperty)
                return TemplatePropertyWriteResult.Invalid("Only item-level properties can be removed here — builder properties are managed on the Item Template.");

            if (request.RefuseIfReferenced
                && await _context.CalculationPropertyReferences
                    .AnyAsync(r => r.ReferencedTemplatePropertyId == property.Id, ct))
                return TemplatePropertyWriteResult.Conflict("Cannot delete property: it is referenced by calculations on other properties.");

            // Only copies still inheriting from the template are removed; overwritten and local
            // copies on units are kept. Names match case-insensitively, and deleted items are
            // skipped.
            var inventoryCopies = await _context.ItemProperties
                .Where(p => p.Item.TemplateId == property.ItemTemplateId
                    && !p.Item.IsDeleted
                    && p.PropertyName.ToLower() == property.PropertyName.ToLower()
                    && !p.IsOverwritten
                    && !p.IsLocalProperty)
                .ToListAsync(ct);
            _context.ItemProperties.RemoveRange(inventoryCopies);

            _context.ItemTemplateProperties.Remove(property);
            await _context.SaveChangesAsync(ct);

            // Propagated is the number of unit copies removed.
            return new TemplatePropertyWriteResult
            {
                Status = TemplatePropertyWriteStatus.Ok,
                PropertyId = property.Id,
                Propagated = inventoryCopies.Count
            };
        }
        /// <summary>
        /// Results are always limited to the actor's organization, with no system-admin bypass.
        /// With a template id, deleted and draft templates are also excluded; without one,
        /// properties of any template in the organization match.
        /// </summary>
        private IQueryable<ItemTemplateProperty> ScopedTemplateProperties(ApplicationUser actor, int? itemTemplateId)
        {
            var query = _context.ItemTemplateProperties
                .Include(p => p.ItemTemplate)
                .Where(p => p.ItemTemplate.OrganizationId == actor.OrganizationId);
            if (itemTemplateId.HasValue)
            {
                int templateId = itemTemplateId.Value;
                query = query.Where(p => p.ItemTemplateId == templateId && !p.ItemTemplate.IsDeleted && !p.ItemTemplate.IsDraft);
            }
            return query;
        }
        private async Task<int> PropagateTemplatePropertyValueAsync(
            int itemTemplateId, string propertyName, string value, CancellationToken ct, ICollection<int>? changedCopyIds = null)
        {
            // Copies match by name case-insensitively on non-deleted items of the template.
            // Overwritten copies keep their own value.
            var inventoryProps = await _context.ItemProperties
                .Where(p => p.Item.TemplateId == itemTemplateId
                    && !p.Item.IsDeleted
                    && p.PropertyName.ToLower() == propertyName.ToLower()
                    && !p.IsOverwritten)
                .ToListAsync(ct);

            // stamp UpdatedAt ONLY on real value changes so a no-op save can't masquerade as fresh.
            var changedUnitIds = new HashSet<int>();
            foreach (var inventoryProperty in inventoryProps)
            {
                if (inventoryProperty.PropertyValue != value)
                {
                    changedCopyIds?.Add(inventoryProperty.Id);
                    if (inventoryProperty.ItemId != null) changedUnitIds.Add(inventoryProperty.ItemId.Value);
                }
                // The value is assigned even when it is equal. Only the branch above decides what
                // counts as changed and gets stamped.
                inventoryProperty.PropertyValue = value;
            }
            if (changedUnitIds.Count > 0)
            {
                var now = DateTime.UtcNow;
                // Nothing is saved here; the caller's save persists the values and the UpdatedAt
                // stamps together.
                var changedUnits = await _context.Items.Where(i => changedUnitIds.Contains(i.Id)).ToListAsync(ct);
                foreach (var u in changedUnits) u.UpdatedAt = now;
            }
            // This counts every matching copy, not only the changed ones. Example: 5 inheriting
            // copies, 2 of which held a different value, return 5 here, add 2 ids to
            // changedCopyIds and stamp at most 2 items.
            return inventoryProps.Count;
        }
        private async Task<(List<RecalculatedTemplateProperty> TemplateUpdates, int UnitUpdates)> RecalculateAfterTemplateValueWriteAsync(
            IEnumerable<int> changedTemplatePropertyIds,
            IEnumerable<int> changedCopyIds,
            Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction transaction,
            CancellationToken ct)
        {
            var templateUpdates = new List<RecalculatedTemplateProperty>();
            // Template-level dependents are recalculated before unit copies. Nothing is saved
            // until the single save at the end, which the caller's transaction covers.
            foreach (var templatePropertyId in changedTemplatePropertyIds)
            {
                templateUpdates.AddRange(await RecalculateDependentTemplatePropertiesAsync(templatePropertyId, ct));
            }

            int unitUpdates = 0;
            foreach (var copyId in changedCopyIds)
            {
                // Unit recalculation is given the transaction rather than the cancellation token.
                var updated = await RecalculateDependentPropertiesAsync(copyId, transaction);
                unitUpdates += updated.Count;
            }

            await _context.SaveChangesAsync(ct);
            return (templateUpdates, unitUpdates);
        }
        // Validates a proposed template-property value before anything is written, and picks the value to
        // STORE. Calculated properties are read-only in both modes. Strict mode is the guarded path (number
        // validation + pricing read-only); web-parity mode otherwise only guards numeric properties.
        private static TemplatePropertyWriteResult? CheckTemplatePropertyValue(
            ItemTemplateProperty property, string? value, bool strict, string? field, out string toStore)
        {
            // Null becomes an empty string. In strict mode StrictValueError replaces toStore; in
            // web-parity mode the raw value is stored untrimmed.
            toStore = value ?? "";
            // This is checked first, so a calculated property is read-only in both modes, pricing
            // names included.
            if (property.Calculations != null && property.Calculations.Any())
                return TemplatePropertyWriteResult.ReadOnly("This property's value comes from a calculation and can't be set directly.", field);

            if (strict)
            {
                if (TemplatePropertyRules.IsPricing(property.PropertyName))
                    return TemplatePropertyWriteResult.ReadOnly($"\"{property.PropertyName}\" is a pricing property; set it through the item's price and cost fields.", field);

                string? typeError = TemplatePropertyRules.StrictValueError(property.PropertyName, property.DataType, property.Options, value, out toStore);
                if (typeError != null)
                    return TemplatePropertyWriteResult.Invalid(typeError, field);
                // Null means the value is accepted and toStore holds what to write.
                return null;
            }

            // Web parity: differences from strict — NO pricing guard; the value is NOT trimmed;
            // only numeric properties are guarded.
            string? numError = TemplatePropertyRules.WebNumberError(property.PropertyName, property.DataType, value);
            if (numError != null)
                return TemplatePropertyWriteResult.Invalid(numError, field);
            return null;
        }
        // Apply a checked value to a template property + propagate it to still-inheriting
        // unit copies. Does NOT save — the caller owns the transaction/save/recalc, so bulk
        // callers can apply many rows in one pass.
        private async Task<TemplatePropertyWriteResult> ApplyTemplatePropertyValueAsync(
            ItemTemplateProperty property, string value, CancellationToken ct, ICollection<int>? changedCopyIds = null)
        {
            property.PropertyValue = value;
            bool becameOverwritten = false;
            // Only an inherited template property is flagged overwritten, and only on its first
            // write. Local properties never are, so BecameOverwritten is true at most once per
            // property.
            if (!property.IsLocalProperty && !property.IsOverwritten)
            {
                property.IsOverwritten = true;
                becameOverwritten = true;
            }

            // The stored value is propagated, including any normalization strict mode applied to
            // it.
            int propagated = await PropagateTemplatePropertyValueAsync(
                property.ItemTemplateId, property.PropertyName, property.PropertyValue, ct, changedCopyIds);
            return new TemplatePropertyWriteResult
            {
                Status = TemplatePropertyWriteStatus.Ok,
                PropertyId = property.Id,
                Value = property.PropertyValue,
                IsOverwritten = property.IsOverwritten,
                BecameOverwritten = becameOverwritten,
                Propagated = propagated
            };
        }
        // SINGLE save path for a template property value.
        // 1. validate (per mode — see CheckTemplatePropertyValue)
        // 2. apply the value to the template property (+ mark it overwritten when it was inherited)
        // 3. propagate it to every item holding a not-overwritten copy
        // 4. recalculate the dependent calc-properties of each changed copy and persist them
        //    (count -> UnitValuesRecalculated)
        // 5. recalculate every template-level calc property that depends on this property
        public async Task<TemplatePropertyWriteResult> SetTemplatePropertyValueAsync(
            SetTemplatePropertyValueRequest request, ApplicationUser actor, CancellationToken ct = default)
        {
            var property = await ScopedTemplateProperties(actor, request.ItemTemplateId)
                .Include(p => p.Calculations)
                .FirstOrDefaultAsync(p => p.Id == request.PropertyId, ct);
            if (property == null)
                return TemplatePropertyWriteResult.NotFound("Property not found");

            string toStore;
            // Validation runs before the transaction opens, so a rejected value writes nothing. In
            // web-parity mode the error carries no field name.
            var rejected = CheckTemplatePropertyValue(
                property, request.Value, request.Strict, request.Strict ? "value" : null, out toStore);
            if (rejected != null)
                return rejected;

            // One transaction covers the whole write: every dependent unit-level calc of every copy,
            // plus the template-level calculations below.
            await using var transaction = await _context.Database.BeginTransactionAsync(ct);

            var changedCopyIds = new List<int>(); // copies whose stored value actually changed
            var result = await ApplyTemplatePropertyValueAsync(property, toStore, ct, changedCopyIds);

            // Saving here puts the template value and every propagated copy into the database
            // inside the open transaction. Queries issued by the recalculations below then see the
            // new values instead of the old ones.
            await _context.SaveChangesAsync(ct);

            // 4 + 5. Recalculate the unit-level and template-level calculation properties that
            // depend on this property.
            var (updated, unitUpdates) = await RecalculateAfterTemplateValueWriteAsync(
                new[] { property.Id }, changedCopyIds, transaction, ct);

            // Nothing is durable until this commit. If any step above throws, disposing the
            // transaction without a commit rolls back the template write, the propagated copies
            // and every recalculated value.
            await transaction.CommitAsync(ct);

            return new TemplatePropertyWriteResult
            {
                Status = result.Status,
                PropertyId = result.PropertyId,
                Value = result.Value,
                IsOverwritten = result.IsOverwritten,
                BecameOverwritten = result.BecameOverwritten,
                Propagated = result.Propagated,
                UpdatedProperties = updated,
                UnitValuesRecalculated = unitUpdates
            };
        }
    }
}
