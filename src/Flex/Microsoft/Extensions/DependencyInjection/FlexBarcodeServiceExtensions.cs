using Flex.Services.Barcodes;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Registration extensions for Core's shared barcode resolver
/// (<see cref="IBarcodeLookupService"/>).
/// </summary>
public static class FlexBarcodeServiceExtensions
{
    /// <summary>
    /// Registers Core's shared barcode resolver as a scoped service. Idempotent via
    /// <c>TryAdd</c> so a composition root that wires the same service itself
    /// still resolves to the host's own binding.
    /// </summary>
    public static IServiceCollection AddFlexBarcodeServices(this IServiceCollection services)
    {
        // An IBarcodeLookupService registered before this call keeps winning. Repeated calls add
        // no duplicates.
        services.TryAddScoped<IBarcodeLookupService, BarcodeLookupService>();

        return services;
    }
}
