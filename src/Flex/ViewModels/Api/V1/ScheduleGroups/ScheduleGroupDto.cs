/*
 * Read-only view of a schedule group whose init-only properties are set once when the object is
 * built, carrying parent details, display order and members.
 */
namespace Flex.ViewModels.Api.V1.ScheduleGroups;
public sealed class ScheduleGroupDto
{
    public int Id { get; init; }
    public Guid SyncId { get; init; }
    public string Name { get; init; } = string.Empty;
    public string? Description { get; init; }
    public string? ColorHex { get; init; }
    public int? ParentGroupId { get; init; }
    public string? ParentGroupName { get; init; }
    public int DisplayOrder { get; init; }
    /// <summary>
    /// An object built without members gets an empty array, not null.
    /// </summary>
    public IReadOnlyList<ScheduleGroupMemberDto> Members { get; init; } = Array.Empty<ScheduleGroupMemberDto>();
    public DateTime CreatedAt { get; init; }
    public DateTime? UpdatedAt { get; init; }
}
