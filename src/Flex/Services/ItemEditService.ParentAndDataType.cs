/*
 * Moves an item under a new parent, or changes the data type of an item property, after access
 * checks, and records an action history entry before saving through the shared database context.
 * When an item is reparented it takes the new parent's template, and that template's properties
 * are merged into the item. A data type change is refused while the property has dependencies, and
 * it resets the stored value to a default suited to the new type. Both methods change the tracked
 * entities first and commit everything with one SaveChangesAsync call at the end.
 */
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Items;
using Flex.ViewModels.Requests;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Identity;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Flex.Services
{
    public partial class ItemEditService : IItemEditService
    {
        // Method to change the parent of an item
        public async Task<ItemEditResult> ChangeItemParentAsync(
            ChangeItemParentRequest request,
            ApplicationUser actor,
            bool actorIsSystemAdmin,
            CancellationToken ct)
        {
            // Loads the item with its properties, current parent and template properties; if no
            // row matches, the item is null and is passed on as it is.
            var item = await _context.Items
                .Include(item => item.Properties)
                .Include(item => item.ParentItem)
                .Include(pi => pi.Template)
                    .ThenInclude(t => t.Properties)
                .FirstOrDefaultAsync(i => i.Id == request.ItemId, ct);

            // The possibly null item goes to the validation helper, and any result it returns ends
            // the call before anything is modified.
            var validationError = await ValidateChangeParentRequestAsync(request, item, actor, actorIsSystemAdmin, ct);
            if (validationError is not null)
            {
                return validationError;
            }

            // Access is checked only when a new parent id is given; with no id, the query below
            // matches no row, so the parent is null.
            if (request.NewParentItemId.HasValue && !await CanAccessItemAsync(request.NewParentItemId.Value, actor, actorIsSystemAdmin, ct))
            {
                return ItemEditResult.Forbidden();
            }


            var parent = await _context.Items
            .Include(item => item.Template)
                .ThenInclude(template => template.Properties)
            .FirstOrDefaultAsync(item => item.Id == request.NewParentItemId, ct);

            // With no parent, both ids become null; a parent without a template also leaves
            // TemplateId null.
            item.ParentItemId = parent?.Id;
            item.TemplateId = parent?.TemplateId;

            if (parent?.Template is not null)
            {
                foreach (var templateProperty in parent.Template.Properties)
                {
                    // Names match case-insensitively, so "Title" and "title" count as the same
                    // property; a null Properties collection counts as no match.
                    var existing = item.Properties?.Any(p => p.PropertyName.Equals(templateProperty.PropertyName, StringComparison.OrdinalIgnoreCase)) ?? false;

                    if (!existing)
                    {
                        // A missing property is added with the template's data type and default
                        // value.
                        var newProperty = new ItemProperty
                        {
                            PropertyName = templateProperty.PropertyName,
                            DataType = templateProperty.DataType,
                            PropertyValue = templateProperty.PropertyValue,
                            ItemId = item.Id
                        };
                        _context.ItemProperties.Add(newProperty);
                    }
                    else
                    {
                        var current = item.Properties?.FirstOrDefault(p => p.PropertyName.Equals(templateProperty.PropertyName, StringComparison.OrdinalIgnoreCase));
                        if (current is not null)
                        {
                            // An existing property always takes the template's data type, but
                            // keeps its value unless that value is empty or whitespace; for
                            // example, a value of " " with a template default of "N/A" becomes
                            // "N/A".
                            current.DataType = templateProperty.DataType;
                            if (string.IsNullOrWhiteSpace(current.PropertyValue))
                            {
                                current.PropertyValue = templateProperty.PropertyValue;
                            }
                            _context.ItemProperties.Update(current);
                        }
                    }
                }
            }

            // Old and new parent ids are stored as strings, with an empty string standing for no
            // parent.
            await _actionHistoryService.RecordActionAsync(
                item.Id,
                ActionType.ParentItemChange,
                "Item parent changed",
                item.ParentItem?.Id.ToString() ?? string.Empty,
                parent?.Id.ToString() ?? string.Empty
            );


            // This one save commits the new parent, the new template and all property changes
            // together.
            await _context.SaveChangesAsync(ct);

            return ItemEditResult.Ok();
        }

        public async Task<ChangePropertyDataTypeResult> ChangePropertyDataTypeAsync(
            UpdatePropertyDataTypeRequest request,
            ApplicationUser actor,
            bool actorIsSystemAdmin,
            CancellationToken ct)
        {
            var property = await _context.ItemProperties
                .Include(property => property.Item)
                .FirstOrDefaultAsync(property => property.Id == request.PropertyId, ct);

            if (property is null)
            {
                return ChangePropertyDataTypeResult.NotFound();
            }

            // A property with no ItemId skips both the access check and the dependency check.
            if (property.ItemId is not null && !await CanAccessItemAsync(property.ItemId.Value, actor, actorIsSystemAdmin, ct))
            {
                return ChangePropertyDataTypeResult.Forbidden();
            }

            if (property.ItemId.HasValue)
            {
                // Any dependency blocks the change, and the dependencies are returned to the
                // caller.
                var dependencies = await _propertyService.GetPropertyDependenciesAsync(property);
                if (dependencies.Any())
                {
                    return ChangePropertyDataTypeResult.InUse("Property is in use and its type cannot be changed.", dependencies);
                }
            }

            // These are captured before any change so the history entry can show the state before
            // and after.
            var oldType = property.DataType;
            var oldOptions = property.Options;
            var previousValue = property.PropertyValue;
            var replacementValue = property.PropertyValue;

            // Options are cleared for every type other than Dropdown and MultiSelect, even when
            // the type does not change.
            if (request.NewDataType != PropertyDataType.Dropdown
                && request.NewDataType != PropertyDataType.MultiSelect)
            {
                property.Options = null;
            }

            if (property.DataType != request.NewDataType)
            {
                // For example, changing Text to Boolean stores "false", Date, Dropdown and
                // MultiSelect store an empty string, and any other target keeps the current value.
                replacementValue = request.NewDataType switch
                {
                    PropertyDataType.Boolean => "false",
                    PropertyDataType.Date => string.Empty,
                    PropertyDataType.Dropdown or PropertyDataType.MultiSelect => string.Empty,
                    _ => replacementValue
                };

                property.PropertyValue = replacementValue;
            }

            property.DataType = request.NewDataType;
            // A property with no item is recorded against id 0, and the JSON details keep the old
            // and new options.
            await _actionHistoryService.RecordActionAsync(
                property.ItemId ?? 0,
                ActionType.PropertyDataTypeChange,
                $"Changed data type of property '{property.PropertyName}' from {oldType} to {request.NewDataType}",
                previousValue,
                replacementValue,
                JsonSerializer.Serialize(new
                {
                    PropertyId = property.Id,
                    PropertyName = property.PropertyName,
                    OldType = oldType.ToString(),
                    NewType = request.NewDataType.ToString(),
                    OldOptions = oldOptions,
                    NewOptions = property.Options
                })
            );

            await _context.SaveChangesAsync(ct);

            return ChangePropertyDataTypeResult.Ok();
        }
    }
}
