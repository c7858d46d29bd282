using Microsoft.Extensions.DependencyInjection;
using Flex.Services;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Extension methods for jobs and workflow service registration.
/// </summary>
public static class FlexJobsServiceExtensions
{
    /// <summary>
    /// Adds jobs, workflow, and outbound text services to the service collection.
    /// </summary>
    public static IServiceCollection AddFlexJobsServices(this IServiceCollection services)
    {
        // Plain Add, so calling this twice registers duplicates, and when one of these services is
        // resolved the last registration is the one used.
        services.AddScoped<IJobWorkflowService, JobWorkflowService>();
        services.AddScoped<IJobChecklistService, JobChecklistService>();
        services.AddScoped<IOutboundTextService, OutboundTextService>();
        return services;
    }
}
