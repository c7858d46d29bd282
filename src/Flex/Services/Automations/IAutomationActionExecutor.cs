using Flex.Models;

namespace Flex.Services.Automations;

/// <summary>
/// Runs the action list of an automation rule for one run. See <see cref="AutomationActionExecutor"/>.
/// </summary>
public interface IAutomationActionExecutor
{
    Task<AutomationExecutionResult> ExecuteAsync(AutomationRule rule, AutomationRun run, ApplicationUser actor, CancellationToken ct = default);
}
