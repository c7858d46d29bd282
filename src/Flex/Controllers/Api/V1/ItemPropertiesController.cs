/*
 * Serves the HTTP endpoints for one item's property values and definitions, where the route id is
 * used as the ItemTemplateId of a row scoped to the caller's organization. Each write endpoint
 * first checks the request's shape and resolves the acting user. It then hands the change to
 * either the item edit service or the template service. FromWriteResultAsync turns the returned
 * status into an HTTP answer. On success, BuildAsync re-reads and returns the whole sorted
 * property list. Delete does not rely on an authorization attribute: it checks permissions in
 * code, because the permission it needs depends on whether the property is item-level or came from
 * the template.
 */
using System.ComponentModel.DataAnnotations;
using Flex.Api;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Api.V1.Items;
using Flex.ViewModels.Items;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers.Api.V1;

/// <summary>
/// The property side of an inventory item: the values of the owning template plus the
/// item-level and overwritten ones, and the commands to change them.
/// </summary>
[Route("api/v1/items/{id:int}/properties")]
public sealed class ItemPropertiesController(ApplicationDbContext db, IItemEditService itemEdit, IItemTemplateService templates) : ApiV1ControllerBase
{
    /// <summary>The item's property values.</summary>
    [HttpGet]
    [Authorize(Policy = "ViewInventory")]
    [ProducesResponseType(typeof(ItemPropertiesResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status304NotModified)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    public async Task<ActionResult<ItemPropertiesResponse>> List(int id, CancellationToken ct)
    {
        // No write happened, so 0 is passed as the propagated count. A null result means no
        // non-deleted, non-draft item with this id exists in the caller's organization.
        ItemPropertiesResponse? response = await BuildAsync(id, 0, ct);
        return response is null ? NotFoundProblem("The requested item does not exist.") : WithETag(response);
    }

    /// <summary>
    /// Sets several property values at once.
    /// </summary>
    [HttpPatch]
    [Idempotent]
    [Authorize(Policy = "ManageInventory")]
    [ProducesResponseType(typeof(ItemPropertiesResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status422UnprocessableEntity)]
    public async Task<ActionResult<ItemPropertiesResponse>> SetValues(int id, [FromBody] SetItemPropertyValuesApiRequest request, CancellationToken ct)
    {
        // A null or empty map is rejected with 400 under the field "values" before any database or
        // user lookup.
        if (request.Values is null || request.Values.Count == 0)
        {
            return FieldValidationProblem("values", "Provide at least one property value.");
        }

        // The batch size is capped; for example, a map with 101 keys is refused as a whole, and
        // none of its values are written.
        if (request.Values.Count > 100)
        {
            return FieldValidationProblem("values", "At most 100 values per request.");
        }

        // Only non-null values are length-checked, so null entries pass through to the service. A
        // single 4001-character value rejects the whole batch.
        if (request.Values.Values.Any(v => v is not null && v.Length > 4000))
        {
            return FieldValidationProblem("values", "Values are at most 4000 characters.");
        }

        (ApplicationUser user, ActionResult? failure) = await ResolveActorAsync();
        // Actor resolution runs after the cheap shape checks. When it fails, its ready-made error
        // result is returned unchanged.
        if (failure is not null)
        {
            return failure;
        }

        // The fieldPrefix "values" lets an Invalid result from the batch point at the failing
        // entry as values[key] in the 422 response.
        Flex.ViewModels.Items.TemplatePropertyWriteResult result = await itemEdit.SetTemplatePropertyValuesAsync(
            new Flex.ViewModels.Items.SetTemplatePropertyValuesRequest { ItemTemplateId = id, Values = request.Values }, user, ct);
        return await FromWriteResultAsync(id, result, fieldPrefix: "values", ct: ct);
    }

    /// <summary>
    /// Sets one property's value by id. Use <see cref="Update"/> to rename a property or change its data type.
    /// </summary>
    [HttpPut("{propertyId:int}/value")]
    [Idempotent]
    [Authorize(Policy = "ManageInventory")]
    [ProducesResponseType(typeof(ItemPropertiesResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status422UnprocessableEntity)]
    public async Task<ActionResult<ItemPropertiesResponse>> SetValue(int id, int propertyId, [FromBody] SetItemPropertyValueApiRequest request, CancellationToken ct)
    {
        (ApplicationUser user, ActionResult? failure) = await ResolveActorAsync();
        if (failure is not null)
        {
            return failure;
        }

        // The route's item id and property id both go into the request, so a property that belongs
        // to another item is left for the service to report. Strict is always true from this
        // endpoint.
        Flex.ViewModels.Items.TemplatePropertyWriteResult result = await itemEdit.SetTemplatePropertyValueAsync(
            new Flex.ViewModels.Items.SetTemplatePropertyValueRequest { PropertyId = propertyId, ItemTemplateId = id, Value = request.Value, Strict = true }, user, ct);
        return await FromWriteResultAsync(id, result, ct: ct);
    }

    /// <summary>
    /// Puts a property back to its inherited value.
    /// </summary>
    [HttpPost("{propertyId:int}/revert")]
    [Idempotent]
    [Authorize(Policy = "ManageInventory")]
    [ProducesResponseType(typeof(ItemPropertiesResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    public async Task<ActionResult<ItemPropertiesResponse>> Revert(int id, int propertyId, CancellationToken ct)
    {
        (ApplicationUser user, ActionResult? failure) = await ResolveActorAsync();
        if (failure is not null)
        {
            return failure;
        }

        // invalidIsConflict makes an Invalid status from the revert answer 409 rather than 422,
        // which matches the responses this action declares.
        Flex.ViewModels.Items.TemplatePropertyWriteResult result = await itemEdit.RevertTemplatePropertyAsync(
            new Flex.ViewModels.Items.RevertTemplatePropertyRequest { PropertyId = propertyId, ItemTemplateId = id }, user, ct);
        return await FromWriteResultAsync(id, result, invalidIsConflict: true, ct: ct);
    }

    /// <summary>
    /// Adds a property that exists on this item only, with an initial value and an optional <c>dataType</c>.
    /// </summary>
    [HttpPost]
    [Idempotent]
    [Authorize(Policy = "ManageInventory")]
    [ProducesResponseType(typeof(ItemPropertiesResponse), StatusCodes.Status201Created)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status422UnprocessableEntity)]
    public async Task<ActionResult<ItemPropertiesResponse>> Create(int id, [FromBody] CreateItemPropertyApiRequest request, CancellationToken ct)
    {
        (ApplicationUser user, ActionResult? failure) = await ResolveActorAsync();
        if (failure is not null)
        {
            return failure;
        }

        // created makes a successful result answer 201, with the location set to the item's
        // properties collection rather than to the new property.
        Flex.ViewModels.Items.TemplatePropertyWriteResult result = await itemEdit.AddItemLevelPropertyAsync(
            new Flex.ViewModels.Items.AddItemLevelPropertyRequest { ItemTemplateId = id, Name = request.Name, Value = request.Value, DataType = request.DataType, Strict = true }, user, ct);
        return await FromWriteResultAsync(id, result, created: true, ct: ct);
    }

    /// <summary>
    /// Changes a property's definition: its name and/or data type and/or options. Use <see cref="SetValue"/> to set the value.
    /// </summary>
    [HttpPatch("{propertyId:int}")]
    [Idempotent]
    [Authorize(Policy = "ManageTemplates")]
    [ProducesResponseType(typeof(ItemPropertiesResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status422UnprocessableEntity)]
    public async Task<ActionResult<ItemPropertiesResponse>> Update(int id, int propertyId, [FromBody] UpdateItemPropertyApiRequest request, CancellationToken ct)
    {
        // Only nulls count as missing, so an empty options list still counts as provided. When all
        // three are absent, the 400 is reported against an empty field name.
        if (request.Name is null && request.DataType is null && request.Options is null)
        {
            return FieldValidationProblem(string.Empty, "Provide at least one of name, dataType or options.");
        }

        (ApplicationUser user, ActionResult? failure) = await ResolveActorAsync();
        if (failure is not null)
        {
            return failure;
        }

        // Definition changes go to the template service rather than the item edit service, which
        // is why this action requires ManageTemplates instead of ManageInventory.
        Flex.ViewModels.Items.TemplatePropertyWriteResult result = await templates.UpdatePropertyDefinitionAsync(
            new Flex.ViewModels.Items.UpdateTemplatePropertyDefinitionRequest
            {
                ItemTemplateId = id,
                PropertyId = propertyId,
                NewName = request.Name,
                NewDataType = request.DataType,
                NewOptions = request.Options
            }, user, ct);
        return await FromWriteResultAsync(id, result, ct: ct);
    }

    /// <summary>
    /// Removes a property. <c>Cost</c> and <c>Unit Price</c> cannot be deleted.
    /// Deleting an item-level property takes the <c>ManageInventory</c> permission; deleting one that came from the Item Template
    /// takes <c>ManageTemplates</c>.
    /// </summary>
    [HttpDelete("{propertyId:int}")]
    [Idempotent]
    [ProducesResponseType(typeof(ItemPropertiesResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    public async Task<ActionResult<ItemPropertiesResponse>> Delete(int id, int propertyId, CancellationToken ct)
    {
        // This coarse gate runs before the database query, so a key holding neither permission
        // gets 403 whether or not the property exists.
        if (!KeyHasPermission("ManageInventory") && !KeyHasPermission("ManageTemplates"))
        {
            return ForbiddenProblem("Deleting a property requires ManageInventory (item-level) or ManageTemplates (template properties).");
        }

        int organizationId = OrganizationId;
        // The lookup matches the property id, the item id, the caller's organization, and a
        // non-deleted, non-draft item together. A property belonging to another item or
        // organization therefore answers 404. Only the name and the item-level flag are read.
        var target = await db.ItemTemplateProperties.AsNoTracking()
            .Where(p => p.Id == propertyId && p.ItemTemplateId == id
                && p.ItemTemplate.OrganizationId == organizationId && !p.ItemTemplate.IsDeleted && !p.ItemTemplate.IsDraft)
            .Select(p => new { p.PropertyName, p.IsLocalProperty })
            .FirstOrDefaultAsync(ct);
        if (target is null)
        {
            return NotFoundProblem("The requested property does not exist.");
        }
        // The pricing rule is checked before the finer permission check, so even a key holding
        // both permissions gets 409 for Cost or Unit Price.
        if (TemplatePropertyRules.IsPricing(target.PropertyName))
        {
            return ConflictProblem("Cost and Unit Price are required properties and cannot be deleted.");
        }

        // The required permission depends on the property's kind. For example, a key holding only
        // ManageInventory that tries to delete a template-sourced property gets 403 here.
        string requiredPolicy = target.IsLocalProperty ? "ManageInventory" : "ManageTemplates";
        if (!KeyHasPermission(requiredPolicy))
        {
            return ForbiddenProblem(target.IsLocalProperty
                ? "Deleting an item-level property requires the ManageInventory permission (the Items page)."
                : "Deleting a property that came from the Item Template requires the ManageTemplates permission (the Item Templates page).");
        }

        (ApplicationUser user, ActionResult? failure) = await ResolveActorAsync();
        if (failure is not null)
        {
            return failure;
        }

        // Item-level properties are deleted through the item edit service with RefuseIfReferenced
        // set. Any Invalid result is mapped to 409.
        if (target.IsLocalProperty)
        {
            Flex.ViewModels.Items.TemplatePropertyWriteResult removed = await itemEdit.DeleteItemLevelPropertyAsync(
                new Flex.ViewModels.Items.DeleteItemLevelPropertyRequest
                {
                    PropertyId = propertyId,
                    ItemTemplateId = id,
                    RefuseIfReferenced = true
                }, user, ct);
            return await FromWriteResultAsync(id, removed, invalidIsConflict: true, ct: ct);
        }

        // Template-sourced properties return a different result type, so FromWriteResultAsync is
        // not used for them. On Ok, the list is rebuilt with a propagated count of 0.
        Flex.ViewModels.Items.DeleteTemplatePropertyResult result = await templates.DeletePropertyAsync(propertyId, id, user, false, ct);
        // Only Ok and Conflict are told apart here; every other status answers 404.
        return result.Status switch
        {
            Flex.ViewModels.Items.PropertyEditStatus.Ok => Ok(await BuildAsync(id, 0, ct)),
            Flex.ViewModels.Items.PropertyEditStatus.Conflict => ConflictProblem(result.Message ?? "The property cannot be deleted."),
            _ => NotFoundProblem("The requested property does not exist.")
        };
    }

    /// <summary>The response for a write result; <paramref name="created"/> answers 201 for a creation.</summary>
    private async Task<ActionResult<ItemPropertiesResponse>> FromWriteResultAsync(
        int id, Flex.ViewModels.Items.TemplatePropertyWriteResult result, bool created = false, string? fieldPrefix = null, bool invalidIsConflict = false,
        CancellationToken ct = default)
    {
        // Maps each write status to one HTTP answer. Only Ok re-reads the database.
        switch (result.Status)
        {
            case Flex.ViewModels.Items.TemplatePropertyWriteStatus.Ok:
                {
                    // The service's Propagated count is passed through into the response
                    // unchanged. A null build here means the item was no longer visible when it
                    // was re-read, which is answered with a server error.
                    ItemPropertiesResponse? response = await BuildAsync(id, result.Propagated, ct);
                    return response is null ? ServerErrorProblem() : created ? Created($"/api/v1/items/{id}/properties", response) : Ok(response);
                }

            case Flex.ViewModels.Items.TemplatePropertyWriteStatus.NotFound:
                // Whether the item or the property is reported missing depends on an exact match
                // of the message text "Item not found". Any other message, including null, is
                // reported as a missing property.
                return NotFoundProblem(result.Message == "Item not found" ? "The requested item does not exist." : "The requested property does not exist.");

            case Flex.ViewModels.Items.TemplatePropertyWriteStatus.ReadOnly:
            // ReadOnly and Conflict share one 409 answer, and the service's message is used when
            // it has one.
            case Flex.ViewModels.Items.TemplatePropertyWriteStatus.Conflict:
                return ConflictProblem(result.Message ?? "The property cannot be changed.");

            // This guarded case must come before the plain Invalid case, because the first
            // matching case wins.
            case Flex.ViewModels.Items.TemplatePropertyWriteStatus.Invalid when invalidIsConflict:
                return ConflictProblem(result.Message ?? "The property cannot be changed.");

            case Flex.ViewModels.Items.TemplatePropertyWriteStatus.Invalid:
                // A failure inside a batch points at the offending entry as prefix[field].
                string? field = fieldPrefix is not null && result.Field is not null && result.Field != fieldPrefix
                    ? $"{fieldPrefix}[{result.Field}]"
                    : result.Field ?? string.Empty;
                // For example, with prefix "values" and Field "Color" the field becomes
                // values[Color]. If Field is "values" itself, it stays "values". With no prefix,
                // or a null Field, the service's field is used as-is, falling back to an empty
                // string.
                return FieldValidationProblem(field, result.Message ?? "The value is not valid.", StatusCodes.Status422UnprocessableEntity);
            default:
                // Any status not listed above answers 404 with the property message.
                return NotFoundProblem("The requested property does not exist.");
        }
    }

    /// <summary>
    /// Returns null only when the item is not visible to the caller's organization; otherwise it
    /// returns every named property, possibly an empty list. The propagated value is only echoed
    /// into the response.
    /// </summary>
    private async Task<ItemPropertiesResponse?> BuildAsync(int id, int propagated, CancellationToken ct)
    {
        int organizationId = OrganizationId;

        // Existence first: "no properties" stays distinct from "no such item".
        bool exists = await db.ItemTemplates.AsNoTracking()
            .AnyAsync(t => t.Id == id && t.OrganizationId == organizationId && !t.IsDeleted && !t.IsDraft, ct);
        if (!exists)
        {
            return null;
        }

        // This query filters only by item id, because the existence check above has already
        // applied the organization and the deleted and draft flags. When there are several
        // calculations, enabled ones sort first (true before false when descending), and then the
        // lowest Priority wins. For example, a disabled calculation with priority 1 loses to an
        // enabled one with priority 5. IsCalculated is true when any calculation exists, enabled
        // or not.
        var rows = await db.ItemTemplateProperties.AsNoTracking()
            .Where(p => p.ItemTemplateId == id)
            .Select(p => new
            {
                p.Id,
                p.PropertyName,
                PropertyValue = p.PropertyValue,
                p.DataType,
                Options = p.Options,
                p.IsLocalProperty,
                p.IsOverwritten,
                Calculation = p.Calculations.OrderByDescending(c => c.IsEnabled).ThenBy(c => c.Priority).Select(c => c.Expression).FirstOrDefault(),
                IsCalculated = p.Calculations.Any()
            })
            .ToListAsync(ct);

        // Rows with a null or empty name are dropped. Names are sorted case-insensitively, with Id
        // as the tiebreaker, so "size" and "Size" always come back in the same order.
        var properties = rows
            .Where(p => !string.IsNullOrEmpty(p.PropertyName))
            .OrderBy(p => p.PropertyName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.Id)
            .Select(p =>
            {
                // A null value becomes an empty string. Options are parsed only for data types
                // that carry options and are otherwise an empty list. The expression is set only
                // when the property has a calculation.
                return new ItemPropertyDto
                {
                    Id = p.Id,
                    Name = p.PropertyName!,
                    Value = p.PropertyValue ?? string.Empty,
                    DataType = p.DataType,
                    Options = TemplatePropertyRules.HasOptions(p.DataType) ? TemplatePropertyRules.ParseOptions(p.Options) : [],
                    IsCalculated = p.IsCalculated,
                    CalculationExpression = p.IsCalculated ? p.Calculation : null,
                    IsItemLevel = p.IsLocalProperty,
                    IsCustomized = p.IsOverwritten,
                    IsPricing = TemplatePropertyRules.IsPricing(p.PropertyName)
                };
            })
            .ToList();

        // The response carries the item id, the sorted properties and the propagated count from
        // the write, or 0 for plain reads.
        return new ItemPropertiesResponse(id, properties, propagated);
    }
}
