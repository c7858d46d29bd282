using Flex.Models;

namespace Flex.ViewModels.Jobs;

public enum StandaloneTransferOutcome
{
    Created,
    Refused,
}

/// <summary>
/// What writing a standalone transfer gives back. Created carries the transfer; Refused carries
/// the reasons in <see cref="Errors"/>, keyed by request field.
/// </summary>
public sealed record CreateStandaloneTransferResult(StandaloneTransferOutcome Outcome, LocationTransferLog? Transfer)
{
    public IReadOnlyList<KeyValuePair<string, string>> Errors { get; init; } = Array.Empty<KeyValuePair<string, string>>();

    /// <summary>The transfer's value reached the approval threshold; it waits in Pending.</summary>
    public bool ApprovalRequested { get; init; }

    /// <summary>The approval row is written but its emails are left to the caller.</summary>
    public bool ApprovalNotificationDeferred { get; init; }

    /// <summary>The write ran in a transaction of its own, which is committed.</summary>
    public bool CommittedOwnTransaction { get; init; }
}
