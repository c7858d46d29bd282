/*
 * Serves the read-only get_schedule tool. It checks ViewJobs and the Scheduling module, validates
 * the date window, and fetches the organization's calendar events from the job workflow service.
 * It then narrows them in memory by schedule group and/or user, and flattens each into an
 * McpScheduleEvent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Flex.Services;
using Flex.ViewModels.Jobs;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Flex.Mcp.Tools;

/// <summary>
/// The dispatch calendar's view of scheduled jobs, read-only. Tool permissions (ViewJobs + the
/// Scheduling module) are the MCP gate, and optional filters narrow the events by schedule group
/// or user.
/// </summary>
[McpServerToolType]
public sealed class ScheduleTools(
    IMcpCallerContext caller,
    IJobWorkflowService jobWorkflow)
{
    /// <summary>
    /// The window limit in days, compared with fractional TotalDays. From Sep 1 00:00 to Dec 2
    /// 00:00 is exactly 92 and passes; one second later is refused.
    /// </summary>
    public const int MaxRangeDays = 92;

    [McpServerTool(Name = "get_schedule", ReadOnly = true, OpenWorld = false)]
    [Description("List the jobs scheduled to start within a date range as calendar events. Requires ViewJobs and the Scheduling module. Times are organization-local wall clock; a trailing Z is converted to local. The window may span at most 92 days. Optionally filter to one schedule group or one user.")]
    public async Task<IReadOnlyList<McpScheduleEvent>> GetSchedule(
        [Description("Inclusive start of the window (e.g. 2026-09-01T00:00:00).")]
        DateTime from,
        [Description("Inclusive end of the window, at most 92 days after from (e.g. 2026-09-30T23:59:59).")]
        DateTime to,
        [Description("Optional: only events assigned to this schedule group id.")]
        int? scheduleGroupId = null,
        [Description("Optional: only events assigned to this user id.")]
        string userId = null,
        CancellationToken ct = default)
    {
        caller.RequirePermission("ViewJobs");
        await caller.RequireModuleAsync("scheduling", ct);

        // Equal from and to pass, giving a zero-length window.
        if (to < from)
        {
            throw new McpException("'to' must not be before 'from'.");
        }

        if ((to - from).TotalDays > MaxRangeDays)
        {
            throw new McpException($"The window may span at most {MaxRangeDays} days.");
        }

        // Each event gets a job link of the form /api/v1/jobs/{id}. The service returns the whole
        // window, and the filters below act only on that in-memory result.
        IEnumerable<CalendarEventDto> events = await jobWorkflow.GetCalendarEventsAsync(
            caller.OrganizationId, from, to,
            jobId => $"/api/v1/jobs/{jobId}");

        if (scheduleGroupId.HasValue)
        {
            // An event matches when any of its group ids equals the requested one, so an event in
            // several groups appears under each.
            events = events.Where(e => e.ExtendedProps.GroupIds.Contains(scheduleGroupId.Value));
        }

        if (!string.IsNullOrWhiteSpace(userId))
        {
            // A blank or whitespace-only userId means no user filter. Otherwise it is trimmed and
            // compared ordinally, so case must match exactly.
            var uid = userId.Trim();
            events = events.Where(e =>
                e.ExtendedProps.Assignees.Any(a => string.Equals(a.UserId, uid, StringComparison.Ordinal)));
        }

        return events.Select(ToEvent).ToList();
    }

    /// <summary>
    /// Assignees are reduced to their names only, and group ids are copied into a new list.
    /// </summary>
    private static McpScheduleEvent ToEvent(CalendarEventDto e) =>
        new(e.Id,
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
