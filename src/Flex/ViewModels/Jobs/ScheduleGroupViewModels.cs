using Flex.Models;

namespace Flex.ViewModels.Jobs;

/// <summary>Outcome of a schedule-group create / edit / delete, shaped for a UI.</summary>
public enum ScheduleGroupWriteOutcome
{
    Success,
    ValidationFailed,
    Conflict,
    NotFound,
}

/// <summary>Write payload for create / edit of a schedule group.</summary>
public sealed class ScheduleGroupWriteRequest
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? ColorHex { get; set; }
    public int? ParentGroupId { get; set; }
}

/// <summary>
/// Outcome of creating, editing, or deleting a schedule group. On failure, <see cref="ErrorField"/>
/// names the offending field for inline re-render, and
/// <see cref="Message"/> is the exact sentence the caller surfaces.
/// </summary>
public sealed class ScheduleGroupWriteResult
{
    public ScheduleGroupWriteOutcome Outcome { get; init; }
    public string? Message { get; init; }
    public string? ErrorField { get; init; }
    public ScheduleGroup? Group { get; init; }

    /// <summary>
    /// Only Outcome decides success. Ok may also carry a message.
    /// </summary>
    public bool Succeeded => Outcome == ScheduleGroupWriteOutcome.Success;

    public static ScheduleGroupWriteResult Ok(ScheduleGroup group, string? message = null) =>
        new() { Outcome = ScheduleGroupWriteOutcome.Success, Group = group, Message = message };

    /// <summary>
    /// Unlike the job-type Fail, this never carries the entity, so Group is null on every failure.
    /// </summary>
    public static ScheduleGroupWriteResult Fail(ScheduleGroupWriteOutcome outcome, string message, string? field = null) =>
        new() { Outcome = outcome, Message = message, ErrorField = field };
}
