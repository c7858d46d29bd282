using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Flex.Dispatch.Interfaces;

namespace Flex.Mcp;

/// <summary>
/// A single member of a schedule group.
/// </summary>
public sealed record McpScheduleGroupMember(
    string UserId,
    string DisplayName,
    bool IsLead);

/// <summary>
/// A schedule group, exposed to AI callers via the group/member tools.
/// </summary>
[AiDescription(
    Purpose = "A schedule group (crew) topped to AI callers. Groups organize team members horizontally on the schedule. From McpScheduleGroup you get Id (pass as scheduleGroupId on every schedule item creation tool), Name, ColorHex, ParentGroupId/ParentGroupName (null for top-level groups, set for sub-groups that belong to a parent crew), and Members (a list of { UserId, DisplayName, IsLead } — pass these UserId values to schedule_service_call's memberUserIds, or block-assign several techs onto a single schedule item).",
    KeyFields = "Id (int — pass as scheduleGroupId), Name, ColorHex, ParentGroupId (int?), ParentGroupName (string?), DisplayOrder, Members (list of McpScheduleGroupMember)",
    Example = "list_schedule_groups() → [{ id: 1, name: 'Crew 1', colorHex: '#2196F3', parentGroupId: null, parentGroupName: null, displayOrder: 1, members: [{ userId: 'abc', displayName: 'Alex Rivera', isLead: true }] }]"
)]
public sealed record McpScheduleGroup(
    int Id,
    string Name,
    string? Description,
    string ColorHex,
    int? ParentGroupId,
    string? ParentGroupName,
    int DisplayOrder,
    IReadOnlyList<McpScheduleGroupMember> Members,
    DateTime CreatedAt,
    DateTime? UpdatedAt);
