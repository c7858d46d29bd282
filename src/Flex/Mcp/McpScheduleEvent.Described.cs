using System.ComponentModel;
namespace Flex.Mcp;

/// <summary>One scheduled job in a flat calendar-event shape (<c>{id,title,start,end,url,...}</c>),
/// returned to MCP tools. Besides the display fields it carries the status, total price, duration,
/// crew-group ids and assignee names.</summary>
[Description("One Flex scheduled job — date, time window, customer, job type, crew-group ids and " +
    "assignee names, lightweight pricing, and the public-record URL. " +
    "Use GroupIds to filter by crew (e.g. the delivery drivers group), " +
    "AssigneeNames to read who is assigned, " +
    "Url to deep-link Claude's prose reply straight at the matching page.")]
public sealed record McpScheduleEvent(
    [property: Description("Schedule id.")] int Id,
    [property: Description("Display title — jobType – customerName, or the job number when the job carries " +
        "no job type.")] string Title,
    [property: Description("Window start as an ISO-8601 local-time string (no offset). All Flex schedule " +
        "instants are stored in the business time zone.")] string Start,
    [property: Description("Window end as an ISO-8601 local-time string (no offset).")] string End,
    [property: Description("Relative URL to the public Job page.")] string Url,
    [property: Description("Human-readable job number (e.g. \"J-202604-0001\").")] string? JobNumber,
    [property: Description("Customer's denormalised display name for quick reading.")] string? CustomerName,
    [property: Description("Coarse scope of work, e.g. Service, Paint, Fume Hood.")] string? JobType,
    [property: Description("Job status — one of the stripped JobStatus tokens (Job, InProgress, Sold, " +
        "Completed, Closed, Cancelled).")] string Status,
    [property: Description("Total billable price for the job. Present for hover-card parity; the chip reads it.")] decimal TotalPrice,
    [property: Description("The job's estimated duration in minutes. Powers the chip's duration text (the " +
        "chip renders a 1h-30m word, LESS than this window — duration and span are never interchangeable) " +
        "and the hover-card duration row, matching every other calendar, so an MCP tool can build the same " +
        "chip without re-deriving duration or having to fetch the full job.")] int DurationMinutes,
    [property: Description("Group ids targeted by this schedule. The delivery-drivers group is id 6; pass it " +
        "to <c>userGroupIds</c> on <c>get_schedule</c> to filter to delivery jobs.")] System.Collections.Generic.IReadOnlyList<int> GroupIds,
    [property: Description("Usernames of the job's assigned crew members — one name per UserJob row linked " +
        "to the schedule. Empty when the job has no crew assigned yet.")] System.Collections.Generic.IReadOnlyList<string> AssigneeNames);
