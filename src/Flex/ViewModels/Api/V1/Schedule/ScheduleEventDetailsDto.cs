/*
 * Display details for one schedule event, mostly preformatted strings such as scheduled time and
 * duration text, plus raw figures for price and minutes.
 */
namespace Flex.ViewModels.Api.V1.Schedule;


public class ScheduleEventDetailsDto
{
    public string JobNumber { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string Status { get; set; } = "";
    public string Description { get; set; } = "";
    public string ScheduledTime { get; set; } = "";
    public string DurationText { get; set; } = "";
    public string? JobType { get; set; }
    public List<ScheduleEventAssigneeDto> Assignees { get; set; } = new();
    /// <summary>
    /// AssigneeNames is a separate string beside the Assignees list, and this class does not join
    /// the names itself.
    /// </summary>
    public string AssigneeNames { get; set; } = "";
    public List<int> GroupIds { get; set; } = new();
    public decimal TotalPrice { get; set; }
    /// <summary>
    /// The minutes number and DurationText are stored apart, and nothing here keeps them in step.
    /// </summary>
    public int DurationMinutes { get; set; }
    public string? GroupColor { get; set; }
}
