using Flex.Services.Automations;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Registration extensions for the generic Automations pipeline's action-execution service —
/// the executor that runs a definition's action list.
/// </summary>
public static class FlexAutomationServiceExtensions
{
    /// <summary>
    /// Registers Core's Automations action-execution service — the scoped
    /// <see cref="IAutomationActionExecutor"/>.
    /// </summary>
    public static IServiceCollection AddFlexAutomationServices(this IServiceCollection services)
    {
        // TryAdd leaves any earlier registration of the interface in place. Calling this method
        // twice adds nothing the second time.
        services.TryAddScoped<IAutomationActionExecutor, AutomationActionExecutor>();

        return services;
    }
}
