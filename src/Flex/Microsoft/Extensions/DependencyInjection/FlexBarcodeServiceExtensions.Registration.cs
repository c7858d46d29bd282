using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Flex.Services.Barcodes;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Extension methods for barcode service registration.
/// </summary>
public static class FlexBarcodeServiceExtensions
{
    /// <summary>
    /// Adds barcode scanning services to the service collection.
    /// </summary>
    public static IServiceCollection AddFlexBarcodeServices(this IServiceCollection services)
    {
        // TryAdd keeps any lookup service the host registered earlier, so the host can replace the
        // default.
        services.TryAddScoped<IBarcodeLookupService, BarcodeLookupService>();
        return services;
    }
}
