/*
 * Lists the organization's undeleted schedule groups for API-key callers with the scheduling
 * module. List builds a no-tracking query that loads each group's parent and its members with
 * their users. It optionally narrows the groups by last-change time and by parent, then hands the
 * query to Paged with SyncId as the key and Map as the projection. Map flattens each group and
 * keeps only undeleted members whose user is active, ordering leads first, then by member display
 * order, then by first name.
 */
using Flex.Data;
using Flex.Filters;
using Flex.Models;
using Flex.ViewModels.Api.V1.Common;
using Flex.ViewModels.Api.V1.ScheduleGroups;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers.Api.V1;

/// <summary>
/// Read-only feed of the org's schedule groups + their members.
/// </summary>
[Route("api/v1/schedule-groups")]
[RequiresModule("scheduling")]
public sealed class ScheduleGroupsController(ApplicationDbContext db) : ApiV1ControllerBase
{
    /// <summary>Cursor-paginated list of live schedule groups for the tenant.</summary>
    [HttpGet]
    [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ViewJobs")]
    [ProducesResponseType(typeof(PagedResponse<ScheduleGroupDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(Microsoft.AspNetCore.Mvc.ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    public Task<ActionResult<PagedResponse<ScheduleGroupDto>>> List(
        [FromQuery] string? after,
        [FromQuery] int? limit,
        [FromQuery] DateTime? updatedSince,
        [FromQuery] int? parentGroupId,
        CancellationToken ct)
    {
        // The organization id is copied into a local, so the query expression captures a plain
        // value rather than the controller property.
        var orgId = OrganizationId;
        // The includes are needed because Map reads ParentGroup.Name and each member's User, and
        // these loads give Map those navigations filled in.
        var query = db.ScheduleGroups.AsNoTracking()
            .Include(g => g.ParentGroup)
            .Include(g => g.Members).ThenInclude(m => m.User)
            .Where(g => g.OrganizationId == orgId && !g.IsDeleted);

        if (updatedSince is { } since)
        {
            var sinceUtc = ApiQueryHelpers.AsUtc(since);
            // A group that was never edited has a null UpdatedAt, so CreatedAt stands in. Such a
            // group matches when its creation time is at or after updatedSince.
            query = query.Where(g => (g.UpdatedAt ?? g.CreatedAt) >= sinceUtc);
        }

        if (parentGroupId is { } parent)
        {
            // A parentGroupId of 0 selects top-level groups, those with no parent. Any other value
            // selects only direct children of that group, not deeper descendants.
            query = parent == 0
                ? query.Where(g => g.ParentGroupId == null)
                : query.Where(g => g.ParentGroupId == parent);
        }

        // The query is passed on unexecuted, together with the after cursor, the limit, SyncId as
        // the key to page by, and Map to turn each group into a DTO.
        return this.Paged<ScheduleGroup, ScheduleGroupDto>(query, after, limit,
            g => g.SyncId, Map, ct);
    }

    /// <summary>Shared projection. Orders members lead-first, then display order, then first name.</summary>
    private static ScheduleGroupDto Map(ScheduleGroup g) => new()
    {
        Id = g.Id,
        SyncId = g.SyncId,
        Name = g.Name,
        Description = g.Description,
        ColorHex = g.ColorHex,
        ParentGroupId = g.ParentGroupId,
        ParentGroupName = g.ParentGroup?.Name,
        DisplayOrder = g.DisplayOrder,
        Members = g.Members
            .Where(m => !m.IsDeleted && m.User is { IsActive: true })
            .OrderByDescending(m => m.IsLead)
            .ThenBy(m => m.DisplayOrder)
            .ThenBy(m => m.User.FirstName)
            .Select(m => new ScheduleGroupMemberDto
            {
                UserId = m.UserId,
                DisplayName = ApiQueryHelpers.DisplayNameOf(m.User),
                IsLead = m.IsLead,
            })
            .ToList(),
        CreatedAt = g.CreatedAt,
        UpdatedAt = g.UpdatedAt,
    };
}
