using Flex.Models;

namespace Flex.Services;

/// <summary>
/// Applies the completion-notes rule whenever a job changes to Completed:
/// notes must be non-blank before the transition is allowed.
/// </summary>
public static class JobCompletionNotes
{
    /// <summary>
    /// Used when IsCompletion holds and IsSatisfied fails. Moving from Invoiced, Paid or
    /// Outstanding back to Completed is not checked.
    /// </summary>
    public const string RequiredMessage = "Completion notes are required before this job can be marked complete. Describe the work that was done.";

    public const string HelpText = "Technicians must enter completion notes before a job can be marked complete.";

    /// <summary>True when the transition to <paramref name="to"/> is subject to the completion-notes rule.</summary>
    public static bool IsCompletion(JobStatus from, JobStatus to) =>
        to == JobStatus.Completed && from is not (JobStatus.Completed or JobStatus.Invoiced or JobStatus.Paid or JobStatus.Outstanding);

    /// <summary>True when the notes are present (not null, empty, or whitespace only).</summary>
    public static bool IsSatisfied(string? notes) => !string.IsNullOrWhiteSpace(notes);
}
