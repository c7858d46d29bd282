/*
 * Serves the organization's locations through a read-only list and a single-item lookup. Both
 * actions start from Scoped, which keeps only the caller's organization's non-deleted rows and
 * loads each location's type so ToSummary can read it. List narrows that query with optional
 * filters and hands it to the base Paged helper with SyncId as the key selector. Get accepts a
 * numeric id or a GUID sync id and returns the summary with an ETag.
 */
using Flex.Api.Csv;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Api.V1.Common;
using Flex.ViewModels.Api.V1.Locations;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers.Api.V1;

/// <summary>The organization's location tree. Read-only in v1.</summary>
[Route("api/v1/locations")]
[Authorize(Policy = "ViewInventory")]
public sealed class LocationsController : ApiV1ControllerBase
{
	private readonly ApplicationDbContext _db;
	public LocationsController(ApplicationDbContext db) { _db = db; }

	[HttpGet, CsvList]
	[ProducesResponseType(typeof(PagedResponse<LocationSummary>), StatusCodes.Status200OK)]
	[ProducesResponseType(typeof(Microsoft.AspNetCore.Mvc.ValidationProblemDetails), StatusCodes.Status400BadRequest)]
	public Task<ActionResult<PagedResponse<LocationSummary>>> List(
		[FromQuery] string? search, [FromQuery] bool includeJobSites = false, [FromQuery] bool includeInactive = false,
		[FromQuery] int? parentLocationId = null,
		[FromQuery] DateTime? updatedSince = null, [FromQuery] string? after = null,
		[FromQuery] int? limit = null, CancellationToken ct = default)
	{
		var q = Scoped();
		if (!includeJobSites) q = q.Where(l => !l.LocationType.IsJobSite);
		if (!includeInactive) q = q.Where(l => l.Status == LocationStatus.Active);
		if (parentLocationId.HasValue)
		{
			var parentId = parentLocationId.Value;
			// A parent id of zero or less selects top-level locations, those with no parent, so
			// parentLocationId=0 lists the roots.
			q = parentId <= 0
				? q.Where(l => l.ParentLocationId == null)
				: q.Where(l => l.ParentLocationId == parentId);
		}
		if (!string.IsNullOrWhiteSpace(search))
		{
			// Both the term and the columns are lowercased, so this is a case-insensitive
			// substring match, and rows with a null address can still match on name.
			var term = search.Trim().ToLower();
			q = q.Where(l => l.Name.ToLower().Contains(term) || (l.Address != null && l.Address.ToLower().Contains(term)));
		}
		if (updatedSince.HasValue)
		{
			var since = ApiQueryHelpers.AsUtc(updatedSince.Value);
			// A row that has never been updated falls back to CreatedAt, so it counts as changed
			// from its creation time.
			q = q.Where(l => (l.UpdatedAt ?? l.CreatedAt) >= since);
		}
		return Paged(q, after, limit, l => l.SyncId, ToSummary, ct);
	}

	[HttpGet("{id}")]
	[ProducesResponseType(typeof(LocationSummary), StatusCodes.Status200OK)]
	[ProducesResponseType(StatusCodes.Status304NotModified)]
	[ProducesResponseType(typeof(Microsoft.AspNetCore.Mvc.ProblemDetails), StatusCodes.Status404NotFound)]
	public async Task<ActionResult<LocationSummary>> Get(string id, CancellationToken ct)
	{
		var q = Scoped();
		// A numeric id is tried first, so "42" matches Id, and a value that is neither number nor
		// GUID gets the same 404 as a missing row.
		if (int.TryParse(id, out var numericId)) q = q.Where(l => l.Id == numericId);
		else if (Guid.TryParse(id, out var syncId)) q = q.Where(l => l.SyncId == syncId);
		else return NotFoundProblem("The requested resource does not exist.");

		var l = await q.FirstOrDefaultAsync(ct);
		if (l is null) return NotFoundProblem("The requested resource does not exist.");
		return WithETag(ToSummary(l));
	}

	private IQueryable<Location> Scoped()
	{
		var org = OrganizationId;
		return _db.Locations.AsNoTracking().Include(l => l.LocationType).Where(l => l.OrganizationId == org && !l.IsDeleted);
	}

	private static LocationSummary ToSummary(Location l) => new(
		l.Id, l.SyncId, l.Name, l.Address, l.ParentLocationId,
		l.LocationType?.Name ?? string.Empty, l.LocationType?.IsJobSite ?? false, l.LocationType?.IsTransportVehicle ?? false,
		l.IsSystemLocation, l.Status.ToString(), l.JobId, l.CreatedAt, l.UpdatedAt);
}
