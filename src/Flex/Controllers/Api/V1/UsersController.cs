/*
 * Lists an organization's users together with the ids of the non-deleted schedule groups each one
 * belongs to, optionally narrowed to one group. It loads the live group ids, then the memberships
 * within those groups, and groups them per user in memory. It then loads the users sorted by name,
 * attaches each user's group ids, and applies the group filter last. The whole list comes back as
 * a single page with an ETag and no cursor.
 */
using System.ComponentModel.DataAnnotations;
using Flex.Api;
using Flex.Data;
using Flex.Filters;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Api.V1.Common;
using Flex.ViewModels.Api.V1.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers.Api.V1;

/// <summary>Read-only access to the organization's user directory. Users are managed in the app itself.</summary>
[Route("api/v1/users")]
[RequiresModule("scheduling")]
public sealed class UsersController : ApiV1ControllerBase
{
    private readonly ApplicationDbContext _db;

    public UsersController(ApplicationDbContext db) => _db = db;

    /// <summary>List the organization's users, optionally narrowed to one schedule group.</summary>
    [HttpGet]
    [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ViewJobs")]
    [ProducesResponseType(typeof(PagedResponse<UserSummaryDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status304NotModified)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    public async Task<ActionResult<PagedResponse<UserSummaryDto>>> List(
        [FromQuery] bool includeInactive = false,
        [FromQuery] int? scheduleGroupId = null,
        CancellationToken ct = default)
    {
        // Every query below is scoped to this organization.
        int org = OrganizationId;

        var groupIds = await _db.ScheduleGroups.AsNoTracking()
            .Where(g => g.OrganizationId == org && !g.IsDeleted)
            .Select(g => g.Id)
            .ToListAsync(ct);
        // A group that is deleted or belongs to another organization is not in groupIds, so it
        // gets the same 404 as an unknown id.
        if (scheduleGroupId is { } groupId && !groupIds.Contains(groupId))
        {
            return NotFoundProblem("The requested schedule group does not exist.");
        }

        // Only memberships in the live groups loaded above count, so deleted groups never appear
        // in a user's ids.
        var memberships = await _db.ScheduleGroupMembers.AsNoTracking()
            .Where(m => m.OrganizationId == org && !m.IsDeleted && groupIds.Contains(m.ScheduleGroupId))
            .Select(m => new { m.UserId, m.ScheduleGroupId })
            .ToListAsync(ct);
        // For example, the memberships (u1,5), (u1,3) and (u1,5) give u1 → [3, 5]: duplicates are
        // dropped and the ids are sorted ascending.
        var groupsByUser = memberships
            .GroupBy(m => m.UserId)
            .ToDictionary(x => x.Key, x => (IReadOnlyList<int>)x.Select(m => m.ScheduleGroupId).Distinct().OrderBy(id => id).ToList());

        var query = _db.Users.AsNoTracking()
            .Where(u => u.OrganizationId == org);
        if (!includeInactive)
        {
            query = query.Where(u => u.IsActive);
        }

        // Id is the final tiebreaker, so users who share a name keep a fixed order.
        var users = await query.OrderBy(u => u.FirstName).ThenBy(u => u.LastName).ThenBy(u => u.Id).ToListAsync(ct);
        // Users with no memberships get an empty id list. The schedule-group filter runs in memory
        // after mapping and drops users who are not in the requested group.
        var dtos = users.Select(u => new UserSummaryDto
        {
            Id = u.Id,
            DisplayName = ApiQueryHelpers.DisplayNameOf(u),
            Email = u.Email,
            IsActive = u.IsActive,
            ScheduleGroupIds = groupsByUser.TryGetValue(u.Id, out var ids) ? ids : Array.Empty<int>(),
        }).Where(u => scheduleGroupId is not { } gid || u.ScheduleGroupIds.Contains(gid)).ToList();

        // NextCursor is always null because every matching user is returned in this one page.
        return WithETag(new PagedResponse<UserSummaryDto> { Items = dtos, NextCursor = null });
    }
}
