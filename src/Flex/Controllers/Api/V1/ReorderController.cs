/*
 * Serves the item-scoped reorder endpoints: a low-stock report, a read of one item's per-location
 * reorder points, and an upsert of one of those points. Each action delegates to
 * IReorderPointService and maps what it returns to response DTOs through the two ToDto overloads.
 * The reads are wrapped with WithETag. The write first resolves the acting user, then turns the
 * service outcome into an HTTP status. The reorder-point ToDto is internal so
 * ReorderPointsController can return the same response shape.
 */
using System.Linq;

using Flex.Api;
using Flex.Api.Csv;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Api.V1.Common;
using Flex.ViewModels.Api.V1.Reorder;
using Flex.ViewModels.Items;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Flex.Controllers.Api.V1;

/// <summary>
/// Automated reorder suggestions and per-item reorder points.
/// </summary>
[Route("api/v1/items")]
[Authorize(Policy = "ViewInventory")]
public sealed class ReorderController : ApiV1ControllerBase
{
    /// <summary>
    /// Shared by the GET and PUT not-found paths so both return the same detail text.
    /// </summary>
    private const string ItemNotFoundDetail = "The requested item does not exist.";

    /// <summary>
    /// Injected through the constructor and used by every action.
    /// </summary>
    private readonly IReorderPointService _reorderPoints;

    public ReorderController(IReorderPointService reorderPoints) => _reorderPoints = reorderPoints;

    /// <summary>
    /// Items that are low on stock. <c>vendorId</c> narrows to items whose vendor is that one; <c>0</c>
    /// means items with <em>no</em> vendor. <c>locationId</c> narrows to one location.
    /// </summary>
    [HttpGet("low-stock")]
    [CsvList]
    [ProducesResponseType(typeof(PagedResponse<LowStockItemDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status304NotModified)]
    public async Task<ActionResult<PagedResponse<LowStockItemDto>>> LowStock(
        [FromQuery] int? vendorId,
        [FromQuery] int? locationId,
        CancellationToken ct)
    {
        // The service returns every low-stock line for the organization. The vendor and location
        // filters below run in memory on that result, so they do not reduce what the service
        // loads.
        var lines = await _reorderPoints.GetLowStockAsync(OrganizationId, ct);
        IEnumerable<LowStockLine> filtered = lines;

        // An explicit vendorId=0 filters to "no vendor".
        if (vendorId.HasValue)
        {
            // Example: vendorId=0 keeps only lines whose VendorId is null, vendorId=7 keeps lines
            // with VendorId 7, and an omitted vendorId keeps all lines.
            filtered = vendorId.Value == 0
                ? filtered.Where(l => l.VendorId is null)
                : filtered.Where(l => l.VendorId == vendorId.Value);
        }
        // Filters combine with AND: vendorId=7&locationId=3 keeps only lines that match both.
        if (locationId.HasValue)
        {
            filtered = filtered.Where(l => l.LocationId == locationId.Value);
        }

        // The whole filtered set is returned as one page, so NextCursor is always null. The
        // deferred Where chain is run by ToList here, after both filters have been added.
        return WithETag(new PagedResponse<LowStockItemDto>
        {
            Items = filtered.Select(ToDto).ToList(),
            NextCursor = null,
        });
    }

    /// <summary>The per-location reorder points for one item.</summary>
    [HttpGet("{id:int}/reorder-points")]
    [CsvList]
    [ProducesResponseType(typeof(PagedResponse<ReorderPointDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status304NotModified)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    public async Task<ActionResult<PagedResponse<ReorderPointDto>>> ReorderPoints(int id, CancellationToken ct)
    {
        var points = await _reorderPoints.GetForItemAsync(OrganizationId, id, ct);
        // Null and empty are different results: null means the service found no such item and
        // gives a 404, while an item with no reorder points gives a 200 with an empty Items list.
        return points is null
            ? NotFoundProblem(ItemNotFoundDetail)
            : WithETag(new PagedResponse<ReorderPointDto>
            {
                Items = points.Select(ToDto).ToList(),
                NextCursor = null,
            });
    }

    /// <summary>Creates or updates the reorder point for one item at one location.</summary>
    [HttpPut("{id:int}/reorder-points")]
    [Idempotent]
    [Authorize(Policy = "ManageInventory")]
    [ProducesResponseType(typeof(ReorderPointDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ReorderPointDto), StatusCodes.Status201Created)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status422UnprocessableEntity)]
    public async Task<ActionResult<ReorderPointDto>> SetReorderPoint(
        int id, [FromBody] SetReorderPointApiRequest request, CancellationToken ct)
    {
        // The actor is resolved before any write. If resolution fails, its ready-made result is
        // returned unchanged and the service is never called.
        var (actor, failure) = await ResolveActorAsync();
        if (failure is not null)
        {
            return failure;
        }

        // Fills in defaults for omitted body fields: MinimumStock becomes 0 and IsActive becomes
        // true. ReorderQuantity is passed through as sent.
        var result = await _reorderPoints.SetAsync(id, new SetReorderPointRequest
        {
            LocationId = request.LocationId,
            MinimumStock = request.MinimumStock ?? 0,
            ReorderQuantity = request.ReorderQuantity,
            IsActive = request.IsActive ?? true,
        }, actor!, ct);

        switch (result.Outcome)
        {
            case ReorderPointWriteOutcome.Success:
                // A Success outcome carries the saved point, which is why the null-forgiving
                // operator is used here.
                var dto = ToDto(result.ReorderPoint!);
                // A new point gives 201 with a Location header for the item's reorder-point
                // collection. An update gives 200 with the same body.
                return result.Created
                    ? Created($"/api/v1/items/{id}/reorder-points", dto)
                    : Ok(dto);

            case ReorderPointWriteOutcome.ItemNotFound:
                return NotFoundProblem(ItemNotFoundDetail);

            // An unknown location is reported as a field error on locationId with 422, unlike an
            // unknown item, which gives a 404.
            case ReorderPointWriteOutcome.LocationNotFound:
                return FieldValidationProblem("locationId", result.Message!, StatusCodes.Status422UnprocessableEntity);

            // Any other outcome becomes a 400 field error. When the service names no field, the
            // error is filed under the empty key.
            default:
                return FieldValidationProblem(result.Field ?? string.Empty, result.Message!,
                    StatusCodes.Status400BadRequest);
        }
    }

    /// <summary>
    /// Copies a low-stock line field by field; ItemTemplateId is exposed as ItemId.
    /// </summary>
    private static LowStockItemDto ToDto(LowStockLine l) => new(
        ItemId: l.ItemTemplateId,
        ItemName: l.ItemName,
        Description: l.Description,
        ReorderPointId: l.ReorderPointId,
        LocationId: l.LocationId,
        LocationName: l.LocationName,
        OnHand: l.OnHand,
        MinimumStock: l.MinimumStock,
        ReorderQuantity: l.ReorderQuantity,
        SuggestedOrderQuantity: l.SuggestedOrderQuantity,
        Cost: l.Cost,
        VendorId: l.VendorId,
        VendorName: l.VendorName,
        IsPreferredVendor: l.IsPreferredVendor,
        VendorPartNumber: l.VendorPartNumber);

    /// <summary>The shape every reorder-point response uses.</summary>
    internal static ReorderPointDto ToDto(ReorderPointView p) => new(
        ReorderPointId: p.Id,
        ItemId: p.ItemTemplateId,
        LocationId: p.LocationId,
        LocationName: p.LocationName,
        MinimumStock: p.MinimumStock,
        ReorderQuantity: p.ReorderQuantity,
        IsActive: p.IsActive,
        CreatedAt: DateTime.SpecifyKind(p.CreatedAt, DateTimeKind.Utc),
        UpdatedAt: DateTime.SpecifyKind(p.UpdatedAt, DateTimeKind.Utc));
}
