/*
 * One schedule group member; IsLead marks the group's lead.
 */
namespace Flex.ViewModels.Api.V1.ScheduleGroups;

public sealed class ScheduleGroupMemberDto
{
    public string UserId { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public bool IsLead { get; init; }
}
