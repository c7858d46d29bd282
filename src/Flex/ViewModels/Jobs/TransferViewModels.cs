using Flex.Models;

namespace Flex.ViewModels.Jobs;

/// <summary>
/// What any transfer write returns. On failure, Outcome + Field + (where useful) TransferId let a caller render the
/// outcome; on success, TransferId points at the persisted row and Message is the success toast text.
/// </summary>
public sealed record TransferWorkflowResult(TransferWorkflowOutcome Outcome, int? TransferId, string? Message)
{
    public string? Field { get; init; }

    /// <summary>
    /// Only Outcome decides success. Ok always carries a TransferId, and a failure may carry one
    /// too.
    /// </summary>
    public bool Succeeded => Outcome == TransferWorkflowOutcome.Success;

    public static TransferWorkflowResult Ok(int transferId, string message) =>
        new(TransferWorkflowOutcome.Success, transferId, message);

    public static TransferWorkflowResult Fail(TransferWorkflowOutcome outcome, string message, int? transferId = null) =>
        new(outcome, transferId, message);

    /// <summary>
    /// Only Invalid sets Field. Fail leaves it null even when given ValidationFailed.
    /// </summary>
    public static TransferWorkflowResult Invalid(string field, string message, int? transferId = null) =>
        new(TransferWorkflowOutcome.ValidationFailed, transferId, message) { Field = field };
}
