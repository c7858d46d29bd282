/*
 * Describes the calendar entries of the schedule endpoint. Each event keeps its extra details in
 * the nested ExtendedProps object, and each assignee row carries its user's schedule group.
 */
namespace Flex.ViewModels.Api.V1.Schedule;

/// <summary>One calendar event of GET /api/v1/schedule.</summary>
public class ScheduleEventDto
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    /// <summary>
    /// Start and End are strings, not DateTime, so their format is whatever the code filling them
    /// writes.
    /// </summary>
    public string Start { get; set; } = "";
    public string End { get; set; } = "";
    public string? Url { get; set; }
    public string BackgroundColor { get; set; } = "";
    public string BorderColor { get; set; } = "";
    public string DisplayTime { get; set; } = "";
    /// <summary>
    /// Initialized to a new object, so it is never null when left unset.
    /// </summary>
    public ScheduleEventDetailsDto ExtendedProps { get; set; } = new();
}

public class ScheduleEventAssigneeDto
{
    public string UserId { get; set; } = "";
    public string Name { get; set; } = "";
    public int? GroupId { get; set; }
    public string? GroupName { get; set; }
    public string? GroupColor { get; set; }
    public int GroupOrder { get; set; }
}
