/*
 * Data for one user in the user list API: id, display name, email, an active flag, and the ids of
 * the schedule groups linked to the user.
 */
namespace Flex.ViewModels.Api.V1.Users;

/// <summary>One assignable user of GET /api/v1/users.</summary>
public sealed class UserSummaryDto
{
    public string Id { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? Email { get; set; }
    public bool IsActive { get; set; }
    public IReadOnlyList<int> ScheduleGroupIds { get; set; } = Array.Empty<int>();
}
