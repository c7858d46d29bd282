/*
 * Lists the job calendar events for the caller's organization in a bounded date window as an MCP
 * tool. The method checks the permission, then the module, then validates the window before it
 * asks the workflow service for events. The optional group and user filters are applied in memory
 * to the returned sequence. Each surviving event is then flattened into the tool's record, and its
 * URL comes from the lambda passed to the service.
 */
using System.ComponentModel;
using Flex.Services;
using Flex.ViewModels.Jobs;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Flex.Mcp.Tools
{
    /// <summary>Schedule tools, gated to API keys granted the <c>ViewJobs</c> permission and the scheduling module.</summary>
    [McpServerToolType]
    public sealed class ScheduleTools
    {
        /// <summary>
        /// The limit is compared against fractional TotalDays, so exactly 92 days passes but
        /// anything longer fails.
        /// </summary>
        public const int MaxRangeDays = 92;

        private readonly IMcpCallerContext _caller;
        private readonly IJobWorkflowService _jobWorkflow;

        public ScheduleTools(IMcpCallerContext caller, IJobWorkflowService jobWorkflow)
        {
            _caller = caller;
            _jobWorkflow = jobWorkflow;
        }

        [McpServerTool(Name = "get_schedule", ReadOnly = true, OpenWorld = false)]
        [Description("List the jobs scheduled to start within a date range as calendar events. Requires ViewJobs and the Scheduling module. Times are organization-local wall clock; a trailing Z is converted to local. The window may span at most 92 days. Optionally filter to one schedule group or one user.")]
        public async Task<IReadOnlyList<McpScheduleEvent>> GetSchedule(
            [Description("Inclusive start of the window (e.g. 2026-09-01T00:00:00).")] DateTime from,
            [Description("Inclusive end of the window, at most 92 days after from (e.g. 2026-09-30T23:59:59).")] DateTime to,
            [Description("Optional: only events assigned to this schedule group id.")] int? scheduleGroupId = null,
            [Description("Optional: only events assigned to this user id.")] string? userId = null,
            CancellationToken ct = default)
        {
            // The permission is checked before the module, so a key lacking both gets the
            // permission denial.
            _caller.RequirePermission("ViewJobs");
            await _caller.RequireModuleAsync("scheduling", ct);

            // Equal bounds are allowed and give a zero-length window.
            if (to < from)
            {
                throw new McpException("'to' must not be before 'from'.");
            }

            // For example, 2026-09-01T00:00 to 2026-12-02T00:00 is exactly 92.0 days and is
            // accepted; one second later gives about 92.00001 and is rejected.
            if ((to - from).TotalDays > MaxRangeDays)
            {
                throw new McpException($"The window may span at most {MaxRangeDays} days.");
            }

            // The service builds each event's URL from this lambda, so job 42 gets
            // /api/v1/jobs/42.
            IEnumerable<CalendarEventDto> events = await _jobWorkflow.GetCalendarEventsAsync(
                _caller.OrganizationId, from, to,
                jobId => $"/api/v1/jobs/{jobId}");

            // The filters are deferred Where clauses, so when both are given an event must match
            // both; they run once, at the ToList below.
            if (scheduleGroupId.HasValue)
            {
                events = events.Where(e => e.ExtendedProps.GroupIds.Contains(scheduleGroupId.Value));
            }

            if (!string.IsNullOrWhiteSpace(userId))
            {
                // The id is trimmed and then compared ordinally, which makes the match
                // case-sensitive.
                var uid = userId.Trim();
                events = events.Where(e => e.ExtendedProps.Assignees.Any(a => string.Equals(a.UserId, uid, StringComparison.Ordinal)));
            }

            return events.Select(ToEvent).ToList();
        }

        private static McpScheduleEvent ToEvent(CalendarEventDto e)
        {
            // Assignees are reduced to names only, and the group ids are copied into a new list.
            return new McpScheduleEvent(
                e.Id,
                e.Title,
                e.Start,
                e.End,
                e.Url,
                e.ExtendedProps.JobNumber,
                e.ExtendedProps.CustomerName,
                e.ExtendedProps.JobType,
                e.ExtendedProps.Status,
                e.ExtendedProps.TotalPrice,
                e.ExtendedProps.DurationMinutes,
                e.ExtendedProps.GroupIds.ToList(),
                e.ExtendedProps.Assignees.Select(a => a.Name).ToList());
        }
    }
}
