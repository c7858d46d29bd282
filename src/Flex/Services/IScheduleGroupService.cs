/*
 * Declares the asynchronous write operations on schedule groups: create, update and delete,
 * ordering groups under a parent, and setting or removing members and leads; each takes the acting
 * user and an optional cancellation token.
 */
using Flex.Models;
using Flex.ViewModels.Jobs;

namespace Flex.Services;

/// <summary>
/// Write service for the schedule groups page (Models/ViewModels only; the
/// receiving controller maps results to ActionResults). Subgroups, membership
/// and reordering.
/// </summary>
public interface IScheduleGroupService
{
    Task<ScheduleGroupWriteResult> CreateAsync(ScheduleGroupWriteRequest request, ApplicationUser actor, CancellationToken ct = default);
    Task<ScheduleGroupWriteResult> UpdateAsync(int groupId, ScheduleGroupWriteRequest request, ApplicationUser actor, CancellationToken ct = default);
    /// <summary>
    /// Unlike ReorderSiblingsAsync, which takes the same parent id and ordered id list, this
    /// returns no write result.
    /// </summary>
    Task ReorderAsync(int? parentGroupId, IReadOnlyList<int> ids, ApplicationUser actor, CancellationToken ct = default);
    Task<ScheduleGroupWriteResult> DeleteAsync(int groupId, ApplicationUser actor, CancellationToken ct = default);
    /// <summary>
    /// User ids and lead ids come as two separate sequences; ReplaceMembersAsync takes the same
    /// pair as read-only lists.
    /// </summary>
    Task<ScheduleGroupWriteResult> SetMembersAsync(int groupId, IEnumerable<string> userIds, IEnumerable<string> leadIds, ApplicationUser actor, CancellationToken ct = default);
    Task<ScheduleGroupWriteResult> SetMemberAsync(int groupId, string userId, bool? isLead, ApplicationUser actor, CancellationToken ct = default);
    Task<ScheduleGroupWriteResult> RemoveMemberAsync(int groupId, string userId, ApplicationUser actor, CancellationToken ct = default);
    Task<ScheduleGroupWriteResult> ReorderSiblingsAsync(int? parentGroupId, IReadOnlyList<int> ids, ApplicationUser actor, CancellationToken ct = default);
    Task<ScheduleGroupWriteResult> ReplaceMembersAsync(int groupId, IReadOnlyList<string> userIds, IReadOnlyList<string> leadIds, ApplicationUser actor, CancellationToken ct = default);
}
