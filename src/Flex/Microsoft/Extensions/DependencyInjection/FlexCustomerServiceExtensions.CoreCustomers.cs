using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Flex.Services;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Extension methods for customer service registration.
/// </summary>
public static class FlexCustomerServiceExtensions
{
    /// <summary>
    /// Adds customer management services to the service collection.
    /// </summary>
    public static IServiceCollection AddFlexCustomerServices(this IServiceCollection services)
    {
        // A plain Add registers this service again on every call, and a later registration takes
        // precedence when the service is resolved.
        services.AddScoped<ICustomerService, CustomerService>();
        return services;
    }
}
