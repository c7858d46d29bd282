using Flex.Models;

namespace Flex.ViewModels.Jobs;

/// <summary>Write payload for add / edit of a job type.</summary>
public sealed class JobTypeWriteRequest
{
    public string? Name { get; set; }
    public string? Description { get; set; }
}

/// <summary>
/// Outcome of creating, editing, or deactivating a job type. On failure, <see cref="ErrorField"/>
/// names the offending field for inline re-render, and <see cref="Message"/> is the sentence the
/// caller surfaces. <see cref="JobsUpdated"/> carries the count of jobs the write changed.
/// </summary>
public sealed class JobTypeWriteResult
{
    public JobTypeWriteOutcome Outcome { get; init; }
    public string? Message { get; init; }
    public string? ErrorField { get; init; }
    public OrganizationJobType? JobType { get; init; }
    public int JobsUpdated { get; init; }

    /// <summary>
    /// Only Outcome decides success. Ok also accepts a Message, so a message alone does not signal
    /// failure.
    /// </summary>
    public bool Succeeded => Outcome == JobTypeWriteOutcome.Success;

    public static JobTypeWriteResult Ok(OrganizationJobType type, string? message = null, int jobsUpdated = 0) =>
        new() { Outcome = JobTypeWriteOutcome.Success, JobType = type, Message = message, JobsUpdated = jobsUpdated };

    /// <summary>
    /// Fail never sets JobsUpdated, so it is 0 on every failure. The type is optional and stays
    /// null unless passed.
    /// </summary>
    public static JobTypeWriteResult Fail(JobTypeWriteOutcome outcome, string message, string? field = null, OrganizationJobType? type = null) =>
        new() { Outcome = outcome, Message = message, ErrorField = field, JobType = type };
}

/// <summary>
/// One row for the Job Types catalog page.
/// </summary>
public sealed record JobTypeListRow(int Id, string Name, string? Description, int DisplayOrder, bool IsActive, int JobCount);
