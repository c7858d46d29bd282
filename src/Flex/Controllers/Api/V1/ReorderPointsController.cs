/*
 * Lists an organization's reorder points with cursor paging and optional filters, and deletes one
 * by id. The list builds a query through the service and hands it to Paged, which pages on SyncId
 * and maps each ItemStockThreshold through ToDto. The delete checks the actor, asks the service to
 * delete the point, and returns the deleted point. Both paths end in ReorderController.ToDto, so
 * responses match the item-scoped endpoints.
 */
using Flex.Api;
using Flex.Api.Csv;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Api.V1.Common;
using Flex.ViewModels.Api.V1.Reorder;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Flex.Controllers.Api.V1;

/// <summary>
/// Organization-wide reorder points — the list + delete half; the item-scoped GET/PUT live on <see cref="ReorderController"/>.
/// </summary>
[Route("api/v1/reorder-points")]
[Authorize(Policy = "ViewInventory")]
public sealed class ReorderPointsController : ApiV1ControllerBase
{
    private readonly IReorderPointService _reorderPoints;

    public ReorderPointsController(IReorderPointService reorderPoints) => _reorderPoints = reorderPoints;

    /// <summary>
    /// Cursor-paged list: after and limit are handled by Paged, and the remaining query values
    /// narrow the set.
    /// </summary>
    [HttpGet]
    [CsvList]
    [ProducesResponseType(typeof(PagedResponse<ReorderPointDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status304NotModified)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    public Task<ActionResult<PagedResponse<ReorderPointDto>>> List(
        [FromQuery] string? after,
        [FromQuery] int? limit,
        [FromQuery] int? itemId,
        [FromQuery] int? locationId,
        [FromQuery] bool? isActive,
        [FromQuery] DateTime? updatedSince,
        CancellationToken ct)
    {
        // A null filter is passed through as null. updatedSince is first normalized with
        // ApiQueryHelpers.AsUtc so the service compares in UTC.
        var query = _reorderPoints.Query(
            OrganizationId, itemId, locationId, isActive,
            updatedSince.HasValue ? ApiQueryHelpers.AsUtc(updatedSince.Value) : null);
        // SyncId is the paging key, so pages follow SyncId order. The query is executed inside
        // Paged, not here.
        return this.Paged(query, after, limit, t => t.SyncId, ToDto, ct);
    }

    /// <summary>Deletes one reorder point of this organization.</summary>
    [HttpDelete("{id:int}")]
    [Idempotent]
    [Authorize(Policy = "ManageInventory")]
    [ProducesResponseType(typeof(ReorderPointDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    public async Task<ActionResult<ReorderPointDto>> Delete(int id, CancellationToken ct)
    {
        // The actor itself is discarded. Only a failed resolution matters here, and it stops the
        // request before anything is deleted.
        var (_, failure) = await ResolveActorAsync();
        if (failure is not null)
        {
            return failure;
        }

        var deleted = await _reorderPoints.DeleteAsync(OrganizationId, id, ct);
        // Null means no point with this id exists in the organization. Otherwise the deleted point
        // is returned as it was just before removal.
        return deleted is null
            ? NotFoundProblem("No reorder point with this id exists in your organization.")
            : Ok(ReorderController.ToDto(deleted));
    }

    /// <summary>
    /// When the Location navigation is not loaded, the location name becomes null instead of
    /// throwing.
    /// </summary>
    private static ReorderPointDto ToDto(ItemStockThreshold t) =>
        ReorderController.ToDto(
            ReorderPointService.ToView(t, t.Location?.Name));
}
