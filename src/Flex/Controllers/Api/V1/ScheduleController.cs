/*
 * Serves a read-only calendar feed for API-key callers in organizations with the scheduling
 * module. Get checks the from and to query values in order (both present, to not before from, span
 * no more than MaxRangeDays), then asks the job workflow service for the organization's events in
 * that window. It passes a callback that turns a job id into that job's API path. Each raw event
 * then goes through ToDto, a field-by-field copy that also builds new assignee and group-id lists,
 * and the resulting list is handed to WithETag for the response.
 */
using Flex.Filters;
using Flex.Services;
using Flex.ViewModels.Api.V1.Schedule;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Flex.Controllers.Api.V1;

/// <summary>
/// Read-only calendar feed for apps. Returns <i>every</i> event whose shift window
/// overlaps the requested range — including events that have no job attached.
/// Gated by the <c>scheduling</c> module.
/// </summary>
[Route("api/v1/schedule")]
[RequiresModule("scheduling")]
public sealed class ScheduleController(IJobWorkflowService jobWorkflow) : ApiV1ControllerBase
{
    /// <summary>Maximum window span. Capped at ~3 months so an unintentional
    /// 'get everything' call doesn't return years of data.</summary>
    public const int MaxRangeDays = 92;

    /// <summary>
    /// Returns events overlapping the range [from, to). Required query params.
    /// </summary>
    [HttpGet]
    [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ViewJobs")]
    [ProducesResponseType(typeof(List<ScheduleEventDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status304NotModified)]
    [ProducesResponseType(typeof(Microsoft.AspNetCore.Mvc.ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    public async Task<ActionResult<List<ScheduleEventDto>>> Get(
        [FromQuery] DateTime? from,
        [FromQuery] DateTime? to,
        CancellationToken ct)
    {
        // Each check returns a 400 problem naming one field. From is checked first, so a request
        // missing both values reports only from.
        if (from == null)
            return FieldValidationProblem("from", "The 'from' parameter is required.", StatusCodes.Status400BadRequest);
        if (to == null)
            return FieldValidationProblem("to", "The 'to' parameter is required.", StatusCodes.Status400BadRequest);
        // Both null checks have already passed, so .Value cannot throw here. Equal values pass and
        // give a zero-length window.
        if (to.Value < from.Value)
            return FieldValidationProblem("to", "'to' must not be before 'from'.", StatusCodes.Status400BadRequest);
        // TotalDays is fractional: a span of 92 days and one hour (about 92.04) is rejected, while
        // exactly 92 days passes.
        if ((to.Value - from.Value).TotalDays > MaxRangeDays)
            return FieldValidationProblem("to", $"The window may span at most {MaxRangeDays} days.", StatusCodes.Status400BadRequest);

        // The token is not among the arguments given to GetCalendarEventsAsync, so this is the
        // action's only cancellation check. It stops the work if the request was cancelled during
        // validation.
        ct.ThrowIfCancellationRequested();
        // The range passed is exactly the validated from and to. The lambda builds each event's
        // link, so job 42 becomes /api/v1/jobs/42.
        var raw = await jobWorkflow.GetCalendarEventsAsync(
            OrganizationId,
            from.Value,
            to.Value,
            jobId => $"/api/v1/jobs/{jobId}");

        var dtos = raw.Select(ToDto).ToList();
        // Every earlier return is a 400, so a declared 304 can only come from this call.
        return WithETag(dtos);
    }

    /// <summary>Shared mapping. Keeps the action method readable.</summary>
    internal static ScheduleEventDto ToDto(Flex.ViewModels.Jobs.CalendarEventDto e) => new()
    {
        Id = e.Id,
        Title = e.Title,
        Start = e.Start,
        End = e.End,
        Url = e.Url,
        BackgroundColor = e.BackgroundColor,
        BorderColor = e.BorderColor,
        DisplayTime = e.DisplayTime,
        ExtendedProps = new ScheduleEventDetailsDto
        {
            JobNumber = e.ExtendedProps.JobNumber,
            CustomerName = e.ExtendedProps.CustomerName,
            JobType = e.ExtendedProps.JobType,
            Status = e.ExtendedProps.Status,
            TotalPrice = e.ExtendedProps.TotalPrice,
            Description = e.ExtendedProps.Description,
            ScheduledTime = e.ExtendedProps.ScheduledTime,
            DurationMinutes = e.ExtendedProps.DurationMinutes,
            DurationText = e.ExtendedProps.DurationText,
            Assignees = e.ExtendedProps.Assignees
                .Select(a => new ScheduleEventAssigneeDto
                {
                    UserId = a.UserId,
                    Name = a.Name,
                    GroupId = a.GroupId,
                    GroupName = a.GroupName,
                    GroupColor = a.GroupColor,
                    GroupOrder = a.GroupOrder,
                })
                .ToList(),
            AssigneeNames = e.ExtendedProps.AssigneeNames,
            GroupIds = e.ExtendedProps.GroupIds.ToList(),
            GroupColor = e.ExtendedProps.GroupColor,
        },
    };
}
