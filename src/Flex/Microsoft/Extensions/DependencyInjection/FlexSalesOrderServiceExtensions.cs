using Flex.Services;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Registration extensions for Core's sales-order services (<see cref="ISalesOrderService"/>
/// and <see cref="ISalesOrderFulfillmentService"/>).
/// </summary>
public static class FlexSalesOrderServiceExtensions
{
    /// <summary>
    /// Registers Core's sales-order services — the create/status surface
    /// (<see cref="ISalesOrderService"/>) plus its fulfillment surface
    /// (<see cref="ISalesOrderFulfillmentService"/>) — as scoped, unless already registered.
    /// </summary>
    public static IServiceCollection AddFlexSalesOrderServices(this IServiceCollection services)
    {
        // A host binding registered first for either interface stays in effect. Repeat calls are
        // no-ops.
        services.TryAddScoped<ISalesOrderService, SalesOrderService>();
        services.TryAddScoped<ISalesOrderFulfillmentService, SalesOrderFulfillmentService>();

        return services;
    }
}
