/*
 * Shapes a job as a calendar event: the outer object has the title, start and end, colors and an
 * optional link. ExtendedProps carries the job details, duration and the assignees along with
 * their group data. Start and End are plain strings, so their format depends on whoever fills
 * them.
 */
namespace Flex.ViewModels.Jobs
{
    /// <summary>
    /// Calendar event shape for job events.
    /// </summary>
    public sealed class CalendarEventDto
    {
        public int Id { get; set; }
        public string Title { get; set; } = "";
        public string Start { get; set; } = "";
        public string End { get; set; } = "";
        public string BackgroundColor { get; set; } = "";
        public string BorderColor { get; set; } = "";

        /// <summary>Optional link for the event.</summary>
        public string? Url { get; set; }

        public string DisplayTime { get; set; } = "";

        /// <summary>
        /// Starts as a new instance, so it is non-null unless it is set to null later.
        /// </summary>
        public CalendarEventPropsDto ExtendedProps { get; set; } = new();
    }

    public sealed class CalendarEventPropsDto
    {
        public string JobNumber { get; set; } = "";
        public string CustomerName { get; set; } = "";
        public string Status { get; set; } = "";
        public string? JobType { get; set; }
        public string Description { get; set; } = "";
        public decimal TotalPrice { get; set; }

        public string ScheduledTime { get; set; } = "";

        public string DurationText { get; set; } = "";

        public int DurationMinutes { get; set; }

        /// <summary>
        /// Each assignee carries its own group id, name, color and order next to the event-level
        /// GroupIds and GroupColor.
        /// </summary>
        public List<CalendarEventAssigneeDto> Assignees { get; set; } = new();

        /// <summary>Pre-joined display string of assignee names.</summary>
        public string AssigneeNames { get; set; } = "";

        public List<int> GroupIds { get; set; } = new();

        public string? GroupColor { get; set; }
    }

    public sealed class CalendarEventAssigneeDto
    {
        public string UserId { get; set; } = "";
        public string Name { get; set; } = "";
        public int? GroupId { get; set; }
        public string? GroupName { get; set; }
        public string? GroupColor { get; set; }
        /// <summary>
        /// Not nullable, so an assignee with no group still has an order of 0.
        /// </summary>
        public int GroupOrder { get; set; }
    }
}
