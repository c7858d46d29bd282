using Flex.Services;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Registration extensions for Core's customer services — the customer master-data
/// CRUD service, the tags service, and the lead-source service.
/// </summary>
public static class FlexCustomerServiceExtensions
{
    /// <summary>
    /// Registers every customer service — the customer-master service
    /// (<see cref="ICustomerService"/>), the tags service (<see cref="ITagService"/>), and the
    /// lead-source service (<see cref="ILeadSourceService"/>), all scoped.
    /// </summary>
    public static IServiceCollection AddFlexCustomerServices(this IServiceCollection services)
    {
        // Plain AddScoped always appends. A second call registers duplicates, and a single resolve
        // takes the last registration, shadowing any earlier host binding.
        services.AddScoped<ICustomerService, CustomerService>();
        services.AddScoped<ITagService, TagService>();
        services.AddScoped<ILeadSourceService, LeadSourceService>();

        return services;
    }
}
