using Flex.Services;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Registration extensions for Core's lead-intake service (<see cref="ILeadService"/>).
/// </summary>
public static class FlexLeadServiceExtensions
{
    /// <summary>
    /// Registers Core's lead-intake service — the lead intake + pipeline orchestrator
    /// (<see cref="ILeadService"/>) — as scoped.
    /// </summary>
    public static IServiceCollection AddFlexLeadServices(this IServiceCollection services)
    {
        // Plain AddScoped, so a repeat call appends a duplicate, and a host binding registered
        // earlier is shadowed.
        services.AddScoped<ILeadService, LeadService>();

        return services;
    }
}
