/*
 * Exposes the caller organization's labor rates read-only, as a filtered paged list and as a
 * single-rate lookup. Both actions start from Scoped, which limits rows to the organization. The
 * list narrows by active state, a text search and a change time before handing the query to Paged
 * with SyncId as the key and ToDto as the projection. The single lookup accepts either the numeric
 * id or the SyncId and returns the mapped rate through WithETag.
 */
using Flex.Api.Csv;
using Flex.ViewModels.Api.V1.Common;
using Flex.ViewModels.Api.V1.LaborRates;
using Flex.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers.Api.V1;

/// <summary>Labor rates, scoped to the caller's organization. Read-only;
/// inactive rates are skipped unless asked for.</summary>
[Route("api/v1/labor-rates")]
[Authorize(Policy = "ViewJobs")]
public sealed class LaborRatesController : ApiV1ControllerBase
{
    private readonly Flex.Data.ApplicationDbContext _db;

    public LaborRatesController(Flex.Data.ApplicationDbContext db) => _db = db;

    [HttpGet]
    [CsvList]
    [ProducesResponseType(typeof(PagedResponse<LaborRateDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    public Task<ActionResult<PagedResponse<LaborRateDto>>> List(
        [FromQuery] string? search,
        [FromQuery] bool includeInactive,
        [FromQuery] DateTime? updatedSince,
        [FromQuery] string? after,
        [FromQuery] int? limit,
        CancellationToken ct)
    {
        var query = Scoped();

        // includeInactive is a plain bool, so leaving it out of the query string binds false and
        // only active rates are listed.
        if (!includeInactive)
            query = query.Where(r => r.IsActive);

        if (!string.IsNullOrWhiteSpace(search))
        {
            // The term and both columns are lowercased, so the match is a case-insensitive
            // substring: " Weld " becomes "weld" and matches a rate named "Night Welding". The
            // null check lets rates without a description still match on their name.
            var term = search.Trim().ToLower();
            query = query.Where(r => r.Name.ToLower().Contains(term)
                                     || (r.Description != null && r.Description.ToLower().Contains(term)));
        }

        if (updatedSince.HasValue)
        {
            // A never-edited row has a null ModifiedDate; fall back to CreatedDate.
            var since = ApiQueryHelpers.AsUtc(updatedSince.Value);
            query = query.Where(r => (r.ModifiedDate ?? r.CreatedDate) >= since);
        }

        return Paged(query, after, limit, r => r.SyncId, ToDto, ct);
    }

    [HttpGet("{id}")]
    [ProducesResponseType(typeof(LaborRateDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status304NotModified)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    public async Task<ActionResult<LaborRateDto>> Get(string id, CancellationToken ct)
    {
        // Scoping first means an id that belongs to another organization gives the same 404 as one
        // that does not exist.
        var scoped = Scoped();

        // The id segment is either the numeric key or the dedicated SyncId.
        if (int.TryParse(id, out var numericId))
            scoped = scoped.Where(r => r.Id == numericId);
        else if (Guid.TryParse(id, out var syncId))
            scoped = scoped.Where(r => r.SyncId == syncId);
        else
            return NotFoundProblem("The requested labor rate does not exist.");

        var rate = await scoped.FirstOrDefaultAsync(ct);
        // A missing row returns the same detail as an unparseable id, so a caller cannot tell the
        // two apart.
        return rate is null
            ? NotFoundProblem("The requested labor rate does not exist.")
            : WithETag(ToDto(rate));
    }

    private IQueryable<LaborRate> Scoped()
    {
        var organizationId = OrganizationId;
        return _db.LaborRates.AsNoTracking().Where(r => r.OrganizationId == organizationId);
    }

    /// <summary>
    /// The positional constructor depends on argument order. RateType is sent as its enum name, and
    /// ModifiedDate stays null for a rate that was never edited.
    /// </summary>
    private static LaborRateDto ToDto(LaborRate r) => new(
        r.Id, r.SyncId, r.Name, r.Description, r.HourlyRate, r.RateType.ToString(),
        r.IsActive, r.CreatedDate, r.ModifiedDate, r.MemberRate);
}
