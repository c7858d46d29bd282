/*
 * Writes item template property values and item property lists, each public method running its own
 * load, validate, write and recalculate sequence. The batch setter validates every requested value
 * before opening a transaction, then applies each one, collecting the ids of changed copies, saves
 * once and recalculates dependents in one pass before committing. Revert restores a builder
 * default, and the single-value change marks builder-derived properties as overwritten and
 * recalculates only that property's dependents. Adding an item-level property also creates
 * matching item property rows on live items built from the template. Saving item properties
 * upserts rows by name and retries up to three attempts on concurrency conflicts.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Flex.Models;
using Flex.ViewModels.Items;

namespace Flex.Services
{
    public partial class ItemEditService : IItemEditService
    {
        public async Task<TemplatePropertyWriteResult> SetTemplatePropertyValuesAsync(
            SetTemplatePropertyValuesRequest request, ApplicationUser actor, CancellationToken ct = default)
        {
            // The template, its properties and their calculations load in one query limited to the
            // actor's organization, skipping deleted and draft templates, so a template from
            // another organization reports not found.
            var template = await _context.ItemTemplates
                .Include(t => t.Properties)
                    .ThenInclude(p => p.Calculations)
                .FirstOrDefaultAsync(
                    t => t.Id == request.ItemTemplateId
                         && t.OrganizationId == actor.OrganizationId
                         && !t.IsDeleted && !t.IsDraft, ct);
            if (template == null) return TemplatePropertyWriteResult.NotFound("Item not found");
            // A null or empty value set is rejected before any transaction is opened.
            if (request.Values == null || request.Values.Count == 0)
                return TemplatePropertyWriteResult.Invalid("Provide at least one property value.", "values");

            // Validate and resolve everything up front, before any write — one bad
            // name or type fails the whole batch without half-applying it.
            var planned = new List<(ItemTemplateProperty Property, string Value)>();
            foreach (var (name, raw) in request.Values)
            {
                // Names are trimmed and matched case-insensitively, so " width " and "Width"
                // resolve to the same property. A null name becomes the empty string before
                // matching.
                var clean = name?.Trim() ?? string.Empty;
                var property = template.Properties
                    .FirstOrDefault(p => string.Equals(p.PropertyName, clean, StringComparison.OrdinalIgnoreCase));
                if (property == null)
                    return TemplatePropertyWriteResult.Invalid($"This item has no property named \"{clean}\".", clean);
                // Duplicates are detected by resolved property id rather than by raw key, so
                // "Width" and "width" in one request are caught even though they are distinct
                // keys.
                if (planned.Any(p => p.Property.Id == property.Id))
                    return TemplatePropertyWriteResult.Invalid($"\"{property.PropertyName}\" is listed more than once.", clean);
                // In strict mode the out value is what gets stored, and it may differ from the raw
                // input. A non-null result is an error that is returned unchanged.
                var check = CheckTemplatePropertyValue(property, raw, strict: true, field: clean, toStore: out var value);
                if (check != null) return check;
                planned.Add((property, value));
            }

            // The transaction opens only after every entry has passed validation; the using
            // declaration disposes it without commit if anything throws later.
            using var transaction = await _context.Database.BeginTransactionAsync(ct);
            int propagated = 0;

            // Each apply call appends to this shared list, and the list is then handed to the
            // single recalculation pass.
            var changedCopyIds = new List<int>();
            foreach (var (property, value) in planned)
            {
                // Propagation counts are summed across properties. For example, two properties
                // that each reach 3 copies report Propagated = 6.
                propagated += (await ApplyTemplatePropertyValueAsync(property, value, ct, changedCopyIds)).Propagated;
            }

            // One pass recalculates the dependents of every edited property.
            await _context.SaveChangesAsync(ct);
            // The transaction is passed in so that the recalculation work commits or fails
            // together with the value writes.
            var (updated, units) = await RecalculateAfterTemplateValueWriteAsync(
                planned.Select(p => p.Property.Id), changedCopyIds, transaction, ct);

            await transaction.CommitAsync(ct);
            return new TemplatePropertyWriteResult
            {
                Status = TemplatePropertyWriteStatus.Ok,
                Propagated = propagated,
                UpdatedProperties = updated,
                UnitValuesRecalculated = units,
            };
        }

        /// <summary>
        /// Revert a template property to its builder default value. The default is the
        /// builder property's DefaultValue (or, if that's unset, the first visible option).
        /// Discards the local override and propagates the value to linked copies.
        /// </summary>
        public async Task<TemplatePropertyWriteResult> RevertTemplatePropertyAsync(
            RevertTemplatePropertyRequest request, ApplicationUser actor, CancellationToken ct = default)
        {
            // The property must match both the scoped query and the requested id. A miss on either
            // returns not found.
            var property = await ScopedTemplateProperties(actor, request.ItemTemplateId)
                .FirstOrDefaultAsync(p => p.Id == request.PropertyId, ct);
            if (property == null) return TemplatePropertyWriteResult.NotFound("Property not found");
            // Item-level properties have no builder counterpart. A template without a builder id
            // has nothing to look a default up from.
            if (property.IsLocalProperty)
                return TemplatePropertyWriteResult.Invalid("Item-level properties have no builder default to revert to.");
            if (!property.ItemTemplate.TemplateBuilderId.HasValue)
                return TemplatePropertyWriteResult.Invalid("This item is not assigned to an Item Template.");

            // The builder property is matched by name case-insensitively, using ToLower on both
            // sides within the query.
            var def = await _context.TemplateBuilderProperties
                .Include(p => p.Options)
                .FirstOrDefaultAsync(p =>
                    p.TemplateBuilderId == property.ItemTemplate.TemplateBuilderId!.Value &&
                    p.PropertyName.ToLower() == property.PropertyName.ToLower(), ct);
            if (def == null) return TemplatePropertyWriteResult.Invalid("The Item Template no longer has this property.");

            // The fallback order is DefaultValue when it is non-null, then the lowest-DisplayOrder
            // option that is not hidden, then "". For example, with a null default and options
            // Small (order 2), Large (order 1, hidden) and Medium (order 3), the result is Small.
            var defaultValue = def.DefaultValue
                ?? def.Options.Where(o => !o.IsHidden).OrderBy(o => o.DisplayOrder).Select(o => o.Value).FirstOrDefault()
                ?? "";

            using var transaction = await _context.Database.BeginTransactionAsync(ct);

            property.PropertyValue = defaultValue;
            // Clearing the flag marks the value as builder-derived again.
            property.IsOverwritten = false;

            var changedCopyIds = new List<int>();
            var propagated = await PropagateTemplatePropertyValueAsync(
                property.ItemTemplateId, property.PropertyName, defaultValue, ct, changedCopyIds);

            // Pending edits, including the propagated copies, are flushed inside the transaction
            // before recalculation runs.
            await _context.SaveChangesAsync(ct);

            var (updated, units) = await RecalculateAfterTemplateValueWriteAsync(
                new[] { property.Id }, changedCopyIds, transaction, ct);

            await transaction.CommitAsync(ct);

            return new TemplatePropertyWriteResult
            {
                Status = TemplatePropertyWriteStatus.Ok,
                PropertyId = property.Id,
                Value = defaultValue,
                Propagated = propagated,
                UpdatedProperties = updated,
                UnitValuesRecalculated = units,
            };
        }

        /// <summary>
        /// Manual write of a template property's value. Local properties just save.
        /// Builder-derived properties are flagged IsOverwritten; the rest of the
        /// template domain is untouched.
        /// </summary>
        public async Task<TemplatePropertyWriteResult> ChangeTemplatePropertyValueAsync(
            int propertyId, string newValue, ApplicationUser? actor, bool actorIsSystemAdmin, CancellationToken ct = default)
        {
            // The query has no organization filter. The organization check runs after loading and
            // is skipped when actor or its template is null, and system admins pass it regardless.
            var property = await _context.ItemTemplateProperties
                .Include(p => p.ItemTemplate)
                .FirstOrDefaultAsync(p => p.Id == propertyId, ct);
            if (property == null) return TemplatePropertyWriteResult.NotFound("Property not found");
            if (actor != null && property.ItemTemplate != null &&
                property.ItemTemplate.OrganizationId != actor.OrganizationId && !actorIsSystemAdmin)
                return TemplatePropertyWriteResult.Forbidden();

            using var transaction = await _context.Database.BeginTransactionAsync(ct);

            // A null value is stored as an empty string. No type validation happens on this path.
            property.PropertyValue = newValue ?? "";
            // A local property keeps its existing IsOverwritten value.
            if (!property.IsLocalProperty)
                property.IsOverwritten = true;

            await _context.SaveChangesAsync(ct);

            // Only the dependents of this one property are recalculated. Unlike revert and batch
            // set, nothing is propagated to copies.
            var updated = await RecalculateDependentTemplatePropertiesAsync(property.Id, ct);

            await transaction.CommitAsync(ct);

            return new TemplatePropertyWriteResult
            {
                Status = TemplatePropertyWriteStatus.Ok,
                PropertyId = property.Id,
                Value = property.PropertyValue,
                IsOverwritten = property.IsOverwritten,
                UpdatedProperties = updated,
            };
        }

        public async Task<TemplatePropertyWriteResult> AddItemLevelPropertyAsync(
            AddItemLevelPropertyRequest request, ApplicationUser actor, CancellationToken ct = default)
        {
            var name = (request.Name ?? "").Trim();
            var value = request.Value;
            var dataType = request.DataType;
            if (string.IsNullOrEmpty(name))
                return TemplatePropertyWriteResult.Invalid("Property name is required", "name");
            // Cost and Unit Price are reserved names, compared case-insensitively.
            if (name.Equals("Cost", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("Unit Price", StringComparison.OrdinalIgnoreCase))
                return TemplatePropertyWriteResult.Invalid("Cost and Unit Price are managed in the Pricing section", "name");

            // Strict mode caps names at 100 characters and, when StrictValueError returns no
            // error, stores its canonical form of the value. Non-strict mode only checks Number
            // properties, lets blank values through and parses with decimal.TryParse under the
            // current culture.
            if (request.Strict)
            {
                if (name.Length > 100)
                    return TemplatePropertyWriteResult.Invalid(
                        "Property names are at most 100 characters.", "name");
                var bad = TemplatePropertyRules.StrictValueError(name, dataType, options: null, value, out var canonical);
                if (bad != null) return TemplatePropertyWriteResult.Invalid(bad, "value");
                value = canonical;
            }
            else if (dataType == PropertyDataType.Number && !string.IsNullOrWhiteSpace(value) &&
                     !decimal.TryParse(value, out _))
            {
                return TemplatePropertyWriteResult.Invalid($"\"{name}\" is a number property — enter a numeric value.", "value");
            }

            // Only strict requests exclude deleted and draft templates; non-strict ones can add
            // properties to either.
            var itemTemplate = await _context.ItemTemplates
                .Include(it => it.Properties)
                .FirstOrDefaultAsync(it => it.Id == request.ItemTemplateId && it.OrganizationId == actor.OrganizationId
                    && (!request.Strict || (!it.IsDeleted && !it.IsDraft)), ct);
            if (itemTemplate == null) return TemplatePropertyWriteResult.NotFound("Item not found");
            // The clash check is case-insensitive and covers both local and builder-derived
            // properties already on the template.
            if (itemTemplate.Properties.Any(p => p.PropertyName.Equals(name, StringComparison.OrdinalIgnoreCase)))
                return TemplatePropertyWriteResult.Conflict($"This item already has a \"{name}\" property", "name");

            var property = new ItemTemplateProperty
            {
                ItemTemplateId = itemTemplate.Id,
                ItemTemplateSyncId = itemTemplate.SyncId,
                PropertyName = name,
                PropertyValue = value ?? "",
                DataType = dataType,
                IsLocalProperty = true,
                IsOverwritten = false,
                SyncId = Guid.NewGuid(),
            };
            _context.ItemTemplateProperties.Add(property);

            // Items built from this template that are not deleted and lack a property with this
            // name (compared case-insensitively via ToLower) each get a copy. Items that already
            // have one keep it untouched.
            var itemsMissingProp = await _context.Items
                .Where(i => i.TemplateId == itemTemplate.Id
                            && !i.IsDeleted
                            && !i.Properties.Any(p => p.PropertyName.ToLower() == name.ToLower()))
                .ToListAsync(ct);
            foreach (var trackedItem in itemsMissingProp)
            {
                // The item copies are marked non-local even though the template property is local.
                _context.ItemProperties.Add(new ItemProperty
                {
                    ItemId = trackedItem.Id,
                    ItemSyncId = trackedItem.SyncId,
                    PropertyName = name,
                    PropertyValue = value ?? "",
                    DataType = dataType,
                    IsLocalProperty = false,
                    IsOverwritten = false,
                    SyncId = Guid.NewGuid(),
                });
            }

            // A single SaveChanges without an explicit transaction writes the template property
            // and all copies together. The new property's Id is only populated after this call.
            await _context.SaveChangesAsync(ct);

            return new TemplatePropertyWriteResult
            {
                Status = TemplatePropertyWriteStatus.Ok,
                PropertyId = property.Id,
                Value = property.PropertyValue,
                Propagated = itemsMissingProp.Count,
            };
        }

        public async Task<SavePropertiesResult> SavePropertiesAsync(
            SavePropertiesRequest request, ApplicationUser actor, CancellationToken ct = default)
        {
            // The transaction is declared outside the try so that the finally block disposes
            // whichever one is current, including one reopened during a retry.
            IDbContextTransaction? transaction = null;
            try
            {
                transaction = await _context.Database.BeginTransactionAsync(ct);

                var item = await _context.Items.Include(i => i.Properties)
                    .FirstOrDefaultAsync(i => i.Id == request.ItemId
                        && i.OrganizationId == actor.OrganizationId, ct);
                if (item == null) return SavePropertiesResult.Fail($"Item not found");

                if (request.Properties != null)
                {
                    // Blank or whitespace names and repeated names are rejected before any write.
                    if (request.Properties.Keys.Any(string.IsNullOrWhiteSpace))
                        return SavePropertiesResult.Fail("Property names cannot be empty");
                    if (request.Properties.Keys.Count != request.Properties.Keys.Distinct().Count())
                        return SavePropertiesResult.Fail("Duplicate property names are not allowed");
                }

                // There are at most three attempts. Success returns from inside the loop, and the
                // third conflict returns the concurrency failure.
                var retryCount = 0;
                while (retryCount < 3)
                {
                    try
                    {
                        var changedPropertyIds = new List<int>();
                        if (request.Properties?.Any() == true)
                        {
                            foreach (var prop in request.Properties)
                            {
                                // Names match exactly and case-sensitively here, unlike the
                                // template methods. An unmatched name adds a new row, and
                                // BundleTemplateItemId is set from TemplateItemIndex only for
                                // template requests.
                                var existing = item?.Properties?.FirstOrDefault(p => p.PropertyName == prop.Key);
                                if (existing == null)
                                {
                                    var newProp = new ItemProperty
                                    {
                                        ItemId = item?.Id,
                                        PropertyName = prop.Key,
                                        PropertyValue = prop.Value,
                                        BundleTemplateItemId = request.IsTemplate ? request.TemplateItemIndex : null,
                                    };
                                    item?.Properties?.Add(newProp);
                                }
                                else
                                {
                                    // Only existing rows whose value actually changes are queued
                                    // for dependent recalculation. Newly added rows are not
                                    // queued.
                                    if (existing.PropertyValue != prop.Value) changedPropertyIds.Add(existing.Id);
                                    existing.PropertyValue = prop.Value;
                                }
                            }
                        }

                        await _context.SaveChangesAsync(ct);

                        // Each changed property is recalculated in turn inside the current
                        // transaction.
                        foreach (var changedPropId in changedPropertyIds)
                            await RecalculateDependentPropertiesAsync(changedPropId, transaction);

                        await _context.SaveChangesAsync(ct);
                        await transaction.CommitAsync(ct);
                        return SavePropertiesResult.Ok();
                    }
                    catch (DbUpdateConcurrencyException)
                    {
                        // On a conflict the work is rolled back and the method waits 100 ms, then
                        // 200 ms. It then opens a fresh transaction, detaches the stale item and
                        // reloads it by id alone, and the next pass reapplies the request to that
                        // fresh state.
                        await transaction.RollbackAsync(ct);
                        retryCount++;
                        if (retryCount >= 3) return SavePropertiesResult.Fail($"Unable to save properties due to concurrent modifications");
                        await Task.Delay(100 * retryCount);
                        transaction.Dispose();
                        transaction = await _context.Database.BeginTransactionAsync(ct);
                        if (item != null) _context.Entry(item).State = EntityState.Detached;
                        item = await _context.Items.Include(i => i.Properties)
                            .FirstOrDefaultAsync(i => i.Id == request.ItemId, ct);
                    }
                }

                return SavePropertiesResult.Fail("Max retry attempts reached");
            }
            catch (Exception ex)
            {
                // Any other exception, including one thrown during a retry, becomes a failure
                // result carrying its message. Early returns never commit, and the finally block
                // disposes the transaction.
                return SavePropertiesResult.Fail(ex.Message);
            }
            finally
            {
                transaction?.Dispose();
            }
        }
    }
}
