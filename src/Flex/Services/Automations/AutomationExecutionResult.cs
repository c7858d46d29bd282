namespace Flex.Services.Automations;

/// <summary>
/// Values start at 1, so an unset default of 0 is not any named outcome.
/// </summary>
public enum AutomationExecutionOutcome
{
    /// <summary>The action ran and completed.</summary>
    Succeeded = 1,
    /// <summary>The action ran but failed (the message says why).</summary>
    Failed = 2,
    /// <summary>The action determined there was nothing to do (e.g. no low-stock rows) — not an error.</summary>
    Skipped = 3,
}

/// <summary>
/// What an <see cref="AutomationActionExecutor"/> returns. The
/// <see cref="Flex.Services.BackgroundJobs.AutomationProcessor"/> records the outcome on the pending
/// run after it executes.
/// </summary>
public sealed record AutomationExecutionResult(AutomationExecutionOutcome Outcome, string Message)
{
    public static AutomationExecutionResult Ok(string message) => new(AutomationExecutionOutcome.Succeeded, message);
    public static AutomationExecutionResult Fail(string message) => new(AutomationExecutionOutcome.Failed, message);
    /// <summary>
    /// Skip means there was nothing to do, not an error, and is kept distinct from Fail.
    /// </summary>
    public static AutomationExecutionResult Skip(string message) => new(AutomationExecutionOutcome.Skipped, message);
}
