/*
 * Serves the caller organization's job-progress tags as a paged, read-only list that can be
 * narrowed to active tags and to tags changed at or after a given time. The query starts untracked
 * and scoped to the organization, each optional filter narrows it in turn, and the result goes to
 * the shared Paged helper with SyncId as its key and Map as the projection.
 */
using Flex.Api.Csv;
using Flex.ViewModels.Api.V1.Common;
using Flex.ViewModels.Api.V1.JobProgressTags;
using Flex.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers.Api.V1;

/// <summary>Job-progress marker reference data. The list carries
/// <see cref="JobProgressTagDto.UpdatedAt"/>, so a cached copy refreshes with
/// <c>?updatedSince=</c> instead of a full re-pull. Reads require the jobs-view
/// capability.</summary>
[Route("api/v1/job-progress-tags")]
public sealed class JobProgressTagsController : ApiV1ControllerBase
{
    private readonly Flex.Data.ApplicationDbContext _db;

    public JobProgressTagsController(Flex.Data.ApplicationDbContext db) => _db = db;

    [HttpGet]
    [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ViewJobs")]
    [CsvList]
    [ProducesResponseType(typeof(PagedResponse<JobProgressTagDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    public Task<ActionResult<PagedResponse<JobProgressTagDto>>> List(
        [FromQuery] bool? activeOnly,
        [FromQuery] string? after,
        [FromQuery] int? limit,
        [FromQuery] DateTime? updatedSince,
        CancellationToken ct)
    {
        var organizationId = OrganizationId;
        var query = _db.JobProgressTags.AsNoTracking()
            .Where(t => t.OrganizationId == organizationId);

        // Only an explicit true filters; a missing or false activeOnly returns active and inactive
        // tags alike.
        if (activeOnly == true)
            query = query.Where(t => t.IsActive);

        if (updatedSince.HasValue)
        {
            var since = ApiQueryHelpers.AsUtc(updatedSince.Value);
            // A tag that was never modified has a null ModifiedDate, so its CreatedDate is
            // compared instead; Map reports UpdatedAt with the same fallback, so the filter and
            // the reported time agree.
            query = query.Where(t => (t.ModifiedDate ?? t.CreatedDate) >= since);
        }

        return Paged(query, after, limit, t => t.SyncId, Map, ct);
    }

    /// <summary>
    /// UpdatedAt uses the same ModifiedDate-or-CreatedDate value as the updatedSince filter, so a
    /// client can pass back the latest UpdatedAt it saw to fetch only later changes.
    /// </summary>
    internal static JobProgressTagDto Map(JobProgressTag t) => new()
    {
        Id = t.Id,
        SyncId = t.SyncId,
        Name = t.Name,
        GroupName = t.GroupName,
        ColorHex = t.ColorHex,
        DisplayOrder = t.DisplayOrder,
        IsActive = t.IsActive,
        AutoApplyOn = t.AutoApplyOn,
        UpdatedAt = t.ModifiedDate ?? t.CreatedDate
    };
}
