using Flex.Api;
using Flex.Api.Csv;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Api.V1.Common;
using Flex.ViewModels.Api.V1.Items;
using Flex.ViewModels.Items;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers.Api.V1;

/// <summary>
/// Both policies apply to SetProperty: it needs ViewInventory from this class as well as its own
/// ManageInventory.
/// </summary>
[Route("api/v1/items/{id:int}/units")]
[Authorize(Policy = "ViewInventory")]
public sealed class ItemUnitsController : ApiV1ControllerBase
{
    private const string ItemNotFoundDetail = "The requested item does not exist.";
    private const string UnitNotFoundDetail = "The requested unit does not exist on this item.";
    private readonly Flex.Data.ApplicationDbContext _db;
    private readonly IItemEditService _itemEdit;

    public ItemUnitsController(Flex.Data.ApplicationDbContext db, IItemEditService itemEdit)
    {
        _db = db;
        _itemEdit = itemEdit;
    }

    [HttpGet]
    [CsvList]
    [ProducesResponseType(typeof(PagedResponse<ItemUnitDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    public async Task<ActionResult<PagedResponse<ItemUnitDto>>> List(
        int id,
        [FromQuery] int? locationId,
        [FromQuery] DateTime? updatedSince,
        [FromQuery] string? after,
        [FromQuery] int? limit,
        CancellationToken ct)
    {
        // 404 only for an unknown/absent template — an existing template with no
        // units on this page is a 200 with an empty page.
        if (!await ItemExistsAsync(id, ct))
            return NotFoundProblem(ItemNotFoundDetail);

        // The template check above is kept apart from this query because an empty page alone
        // cannot tell an unknown template from one with no matching units.
        var query = Scoped(id);

        if (locationId.HasValue)
            query = query.Where(i => i.LocationId == locationId.Value);

        if (updatedSince.HasValue)
        {
            // An item that has never been edited has a null UpdatedAt, so the
            // predicate falls back to CreatedAt.
            var since = ApiQueryHelpers.AsUtc(updatedSince.Value);
            query = query.Where(i => (i.UpdatedAt ?? i.CreatedAt) >= since);
        }

        // SyncId is the paging key, so the after cursor follows SyncId rather than the numeric Id.
        return await Paged(query, after, limit, i => i.SyncId, Map, ct);
    }

    [HttpGet("{unitId:int}")]
    [ProducesResponseType(typeof(ItemUnitDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status304NotModified)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    public async Task<ActionResult<ItemUnitDto>> Get(int id, int unitId, CancellationToken ct)
    {
        var dto = await LoadAsync(id, unitId, ct);

        return dto is null
            ? NotFoundProblem(UnitNotFoundDetail)
            : WithETag(dto);
    }

    [HttpPut("{unitId:int}/properties/{name}")]
    [Idempotent]
    [Authorize(Policy = "ManageInventory")]
    [ProducesResponseType(typeof(ItemUnitDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status422UnprocessableEntity)]
    public async Task<ActionResult<ItemUnitDto>> SetProperty(
        int id,
        int unitId,
        string name,
        [FromBody] SetItemUnitPropertyApiRequest request,
        CancellationToken ct)
    {
        // The actor is resolved before any write, and its failure result is returned as it stands.
        var (actor, fail) = await ResolveActorAsync();
        if (fail is not null)
            return fail;

        var outcome = await _itemEdit.SetUnitPropertyValueAsync(
            new SetUnitPropertyValueRequest
            {
                ItemTemplateId = id,
                UnitId = unitId,
                PropertyName = name,
                Value = request.Value
            },
            actor,
            ct);

        switch (outcome.Status)
        {
            case TemplatePropertyWriteStatus.Ok:
                // The response is reloaded through the same scoped query as Get, so both return
                // the same shape. A unit that cannot be read back after a reported update gives a
                // server error, not a 404.
                var updated = await LoadAsync(id, unitId, ct);
                return updated is null ? ServerErrorProblem() : Ok(updated);

            // NotFound covers two cases told apart only by the exact message text. Any other
            // wording falls back to the unit-not-found detail.
            case TemplatePropertyWriteStatus.NotFound:
                return NotFoundProblem(outcome.Message == "Property not found"
                    ? "The unit has no property with this name."
                    : UnitNotFoundDetail);

            // A rejected value is a 422 tied to the field the service names, or to "value" when it
            // names none.
            case TemplatePropertyWriteStatus.Invalid:
                return FieldValidationProblem(outcome.Field ?? "value", outcome.Message ?? "The value is not valid.", StatusCodes.Status422UnprocessableEntity);

            // A disallowed value and a locked property both map to 409, because the request is
            // well formed but the unit's state refuses it.
            case TemplatePropertyWriteStatus.Conflict:
            case TemplatePropertyWriteStatus.ReadOnly:
                return ConflictProblem(outcome.Message ?? "The value cannot be changed.");

            // Any status without its own case becomes a server error rather than a success.
            default:
                return ServerErrorProblem();
        }
    }

    /// <summary>The item template exists, is not deleted or draft, and belongs to
    /// the caller's organization.</summary>
    private Task<bool> ItemExistsAsync(int id, CancellationToken ct)
    {
        // Copied to a local so the query captures the value, not the controller instance.
        var organizationId = OrganizationId;
        return _db.ItemTemplates.AsNoTracking()
            .AnyAsync(t => t.Id == id && t.OrganizationId == organizationId
                           && !t.IsDeleted && !t.IsDraft, ct);
    }

    /// <summary>Loads one unit of the template, or <c>null</c> if the template or
    /// unit is absent or out of scope.</summary>
    private async Task<ItemUnitDto?> LoadAsync(int id, int unitId, CancellationToken ct)
    {
        // Checked first so a unit whose template is deleted, draft or in another organization
        // reads as absent. Scoped only filters the unit's own deletion.
        if (!await ItemExistsAsync(id, ct))
            return null;

        // Scoped also ties the unit to this template, so a unit id taken from a different template
        // is not found.
        var item = await Scoped(id).FirstOrDefaultAsync(i => i.Id == unitId, ct);
        return item is null ? null : Map(item);
    }

    /// <summary>Non-deleted <see cref="Models.Item"/> rows instantiated from the
    /// template in the caller's organization, with location, location type,
    /// properties and their calculations loaded.</summary>
    private IQueryable<Item> Scoped(int id)
    {
        var organizationId = OrganizationId;
        // Map reads Location.LocationType for the status and Calculations for IsCalculated, so
        // these includes must stay in step with Map.
        return _db.Items.AsNoTracking()
            .Include(i => i.Location).ThenInclude(l => l!.LocationType)
            .Include(i => i.Properties)
            .ThenInclude(p => p.Calculations)
            .Where(i => i.TemplateId == id && i.OrganizationId == organizationId && !i.IsDeleted);
    }

    /// <summary>The sync-contract shape: a status derived from the unit's state
    /// (in transit first, then at a job site, then bundled, else available), plus
    /// the unit's property values ordered by name (empty names skipped,
    /// case-insensitive), then id.</summary>
    private static ItemUnitDto Map(Item i) => new()
    {
        Id = i.Id,
        SyncId = i.SyncId,
        Name = i.Name,
        Status = i.IsInTransit ? ItemUnitStatus.InTransit
            : i.Location?.LocationType?.IsJobSite == true ? ItemUnitStatus.AtJobSite
            : i.BundleId != null ? ItemUnitStatus.InBundle
            : ItemUnitStatus.Available,
        LocationId = i.LocationId,
        LocationName = i.Location?.Name,
        CreatedAt = i.CreatedAt,
        UpdatedAt = i.UpdatedAt,
        Properties = (i.Properties ?? [])
            .Where(p => !string.IsNullOrEmpty(p.PropertyName))
            .OrderBy(p => p.PropertyName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.Id)
            .Select(p => new ItemUnitPropertyDto
            {
                Id = p.Id,
                Name = p.PropertyName,
                Value = p.PropertyValue ?? string.Empty,
                DataType = p.DataType,
                IsCalculated = p.Calculations is { Count: > 0 },
                IsCustomized = p.IsOverwritten,
                IsItemLevel = p.IsLocalProperty,
                IsPricing = TemplatePropertyRules.IsPricing(p.PropertyName)
            })
            .ToList()
    };
}
