namespace Flex.Services.Automations;

/// <summary>
/// Behaviour switches for the automation layer on a particular deployment. The demo sandbox turns
/// these on (via configuration) so that trigger matching behaves normally in the UI — matching is
/// a pure read — while actual side effects (dispatching queued automations to the action executors,
/// and any external HTTP a side effect or executor would make) are suppressed. In a normal
/// deployment every flag is false and nothing changes.
/// </summary>
public sealed class AutomationSandboxOptions
{
    /// <summary>
    /// When true, runs are still recorded as matched (so the whole trigger → automation flow is
    /// exercisable) but their actions are <see cref="Flex.Models.AutomationRunStatus.Skipped"/> and
    /// no side effect executes.
    /// </summary>
    public bool SuppressExecution { get; init; }
}
