/*
 * Renames an item property, or resolves a request to a property that already carries the new name.
 * The name is trimmed first, then the property is loaded with its item's template properties,
 * parent template and categories. Access to the requested item is checked next. Depending on
 * CreateNewPropertyIfNeeded and on whether the property was found, the method either returns the
 * id of a same-named property on the item, or checks inheritance and name uniqueness, records the
 * rename in action history and saves.
 */
using System.Text.Json;
using Flex.Models;
using Flex.ViewModels.Items;
using Flex.ViewModels.Requests;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services
{
    public partial class ItemEditService : IItemEditService
    {
       public async Task<UpsertPropertyNameResult> UpsertPropertyNameAsync(
    UpdatePropertyNameRequest request,
    ApplicationUser? actor,
    bool actorIsSystemAdmin,
    CancellationToken ct = default)
{
    // Null becomes empty, so null, empty and blank names are all rejected. The trimmed value is
    // written back to the request, so later lookups use it: " Size " is compared as "Size".
    request.NewName = request.NewName?.Trim() ?? string.Empty;
    if (string.IsNullOrWhiteSpace(request.NewName))
        return UpsertPropertyNameResult.Bad("New property name cannot be empty.");

    // An unknown PropertyId gives null here rather than an error; the null case is handled further
    // down.
    var existing = await _context.ItemProperties
        .Include(property => property.Item)!.ThenInclude(item => item!.Template)!.ThenInclude(template => template!.Properties)
        .Include(property => property.Item)!.ThenInclude(item => item!.ParentItem)!.ThenInclude(parent => parent!.Template)
        .Include(property => property.Item)!.ThenInclude(item => item!.Categories)
        .FirstOrDefaultAsync(property => property.Id == request.PropertyId, ct);

    // Access is checked against request.ItemId, not the loaded property's item. The next check
    // ties the two together when the property exists.
    if (!await CanAccessItemAsync(request.ItemId, actor, actorIsSystemAdmin, ct))
        return UpsertPropertyNameResult.Forbidden();

    if (existing != null && existing.ItemId != request.ItemId)
        return UpsertPropertyNameResult.Bad("Property does not belong to the specified item.");

    var shouldCreateDuplicate =
        await CreateNewPropertyIfNeeded(existing, request, ct);

    // On this path nothing is renamed. A property on the item with the new name is looked up; if
    // found, a PropertyAdd entry with its details is recorded and its id is returned, otherwise Ok
    // with no id.
    if (shouldCreateDuplicate)
    {
        var duplicate = await _context.ItemProperties
            .FirstOrDefaultAsync(p =>
                p.ItemId == request.ItemId &&
                p.PropertyName == request.NewName, ct);

        if (duplicate != null)
        {
            await _actionHistoryService.RecordActionAsync(
                request.ItemId,
                ActionType.PropertyAdd,
                $"Added property '{request.NewName}'",
                previousValue: "",
                newValue: request.NewName,
                additionalData: JsonSerializer.Serialize(new
                {
                    propertyId = duplicate.Id,
                    name = duplicate.PropertyName,
                    value = duplicate.PropertyValue,
                    dataType = duplicate.DataType.ToString(),
                    options = duplicate.Options
                }));

            return UpsertPropertyNameResult.Ok(duplicate.Id);
        }

        return UpsertPropertyNameResult.Ok(null);
    }


    // With no loaded property, the request succeeds only if the item already has a property with
    // the new name.
    if (existing == null)
    {
        var duplicate = await _context.ItemProperties
    .FirstOrDefaultAsync(p =>
        p.ItemId == request.ItemId &&
        p.PropertyName == request.NewName, ct);

if (duplicate != null)
{
    return UpsertPropertyNameResult.Ok(duplicate.Id);
}

        return UpsertPropertyNameResult.Bad("Failed to create or find property.");
    }

    if (!await CanAccessItemAsync(request.ItemId, actor, actorIsSystemAdmin, ct))
        return UpsertPropertyNameResult.Forbidden();

    // Inherited properties are refused with a conflict before any field is changed.
    if (PropertyInheritsFromTemplate(existing) ||
        PropertyInheritsFromCategory(existing))
    {
        return UpsertPropertyNameResult.ConflictWith(
            "Property is inherited and cannot be changed");
    }

    if (PropertyNameExistsOnItem(request.ItemId, request.NewName))
    {
        return UpsertPropertyNameResult.ConflictWith(
            "Property name already exists on this item.");
    }

    // The old name is kept before the overwrite so that the history entry holds both names.
    var oldName = existing.PropertyName;
    existing.PropertyName = request.NewName;

    await _actionHistoryService.RecordActionAsync(
        request.ItemId,
        ActionType.PropertyNameChange,
        $"Changed property name from '{oldName}' to '{request.NewName}'",
        previousValue: oldName,
        newValue: request.NewName,
        additionalData: JsonSerializer.Serialize(new
        {
            propertyId = existing.Id,
            oldName = oldName,
            newName = request.NewName
        }));

    existing.PropertyName = request.NewName;

    // The rename is persisted only here, after every check has passed.
    await _context.SaveChangesAsync(ct);

    return UpsertPropertyNameResult.Ok(null);
}
    }
}
