using Flex.Mcp;
using Flex.Mcp.Resources;
using Flex.Mcp.Tools;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Microsoft.Extensions.DependencyInjection;

public static class FlexMcpServiceCollectionExtensions
{
    /// <summary>
    /// Registers the caller-context service and the tool types in <see cref="Flex.Mcp.Tools"/> /
    /// <see cref="Flex.Mcp.Resources"/> so they can be resolved from DI.
    /// </summary>
    public static IServiceCollection AddFlexMcp(this IServiceCollection services)
    {
        // TryAdd leaves any earlier registration in place, so a host can substitute its own caller
        // context or tool type before calling this. Scoped lifetime gives each request its own
        // memoized actor.
        services.TryAddScoped<IMcpCallerContext, HttpMcpCallerContext>();
        services.TryAddScoped<JobTools>();
        services.TryAddScoped<CustomerTools>();
        services.TryAddScoped<ScheduleTools>();
        services.TryAddScoped<ItemTools>();
        services.TryAddScoped<InvoiceTools>();
        services.TryAddScoped<CapabilityTools>();
        services.TryAddScoped<FlexResources>();
        return services;
    }
}
