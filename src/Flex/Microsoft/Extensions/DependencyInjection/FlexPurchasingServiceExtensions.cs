using Flex.Services;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Registration extensions for the purchasing workspace's services — vendors, purchase orders
/// and purchase-order drafts — registerable by any composition root.
/// </summary>
public static class FlexPurchasingServiceExtensions
{
    /// <summary>
    /// Registers Core's purchasing services — the vendors service
    /// (<see cref="IVendorService"/>), the purchase-order query service
    /// (<see cref="IPurchaseOrderService"/>), and the purchase-order write service
    /// (<see cref="IPurchaseOrderWriteService"/>) — as scoped, unless already registered.
    /// </summary>
    public static IServiceCollection AddFlexPurchasingServices(this IServiceCollection services)
    {
        // Order of these three is irrelevant. Each interface is checked on its own, so a host may
        // override any subset by registering first.
        services.TryAddScoped<IPurchaseOrderService, PurchaseOrderService>();
        services.TryAddScoped<IPurchaseOrderWriteService, PurchaseOrderWriteService>();
        services.TryAddScoped<IVendorService, VendorService>();

        return services;
    }
}
