using Flex.Models;

namespace Flex.ViewModels.Users;

/// <summary>Display projection for the admin removal review screen.</summary>
public sealed record AdminRemovalRequestInfo(
    int Id,
    string TargetUserId,
    string? TargetEmail,
    string? TargetName,
    string RequestedByUserId,
    string? RequestedByEmail,
    string? RequestedByName,
    AdminRemovalAction Action,
    string? NewRole,
    string Reason,
    AdminRemovalStatus Status,
    DateTime CreatedUtc,
    DateTime EffectiveUtc,
    DateTime? ResolvedUtc,
    string? ResolvedByEmail,
    string? ResolutionNote)
{
    public bool IsPending => Status == AdminRemovalStatus.Pending;

    /// <summary>
    /// The action as the reviewer will read it, including the new role for a step-down.
    /// </summary>
    public string Description => AdminRemovalRules.Describe(Action, NewRole);

    /// <summary>True when the requester is also the target of the request.</summary>
    public bool IsSelf => string.Equals(TargetUserId, RequestedByUserId, StringComparison.Ordinal);
}

public sealed class AdminRemovalResult
{
    public AdminRemovalOutcome Outcome { get; init; }
    public string? Message { get; init; }
    public string? Field { get; init; }

    /// <summary>The affected request, or null on failure.</summary>
    public AdminRemovalRequestInfo? Request { get; init; }

    public bool Applied { get; init; }

    /// <summary>
    /// Only the Success outcome counts as success. Every other outcome value is a failure.
    /// </summary>
    public bool Succeeded => Outcome == AdminRemovalOutcome.Success;

    /// <summary>
    /// Fail never sets Request or Applied, so a failed result carries a null Request and Applied
    /// false. Read Request only after checking Succeeded.
    /// </summary>
    public static AdminRemovalResult Fail(
        AdminRemovalOutcome outcome,
        string message,
        string? field = null) =>
        new() { Outcome = outcome, Message = message, Field = field };
}

public sealed class AdminRemovalListResult
{
    public AdminRemovalOutcome Outcome { get; init; }
    public string? Message { get; init; }
    public bool Succeeded => Outcome == AdminRemovalOutcome.Success;

    /// <summary>
    /// Defaults to an empty array, so a failed listing still yields a list that can be enumerated
    /// without a null check.
    /// </summary>
    public IReadOnlyList<AdminRemovalRequestInfo> Requests { get; init; } =
        Array.Empty<AdminRemovalRequestInfo>();
}
