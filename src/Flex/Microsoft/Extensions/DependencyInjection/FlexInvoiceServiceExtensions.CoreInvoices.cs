using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Flex.Services;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Extension methods for invoice service registration.
/// </summary>
public static class FlexInvoiceServiceExtensions
{
    /// <summary>
    /// Adds invoice and payment services to the service collection.
    /// </summary>
    public static IServiceCollection AddFlexInvoiceServices(this IServiceCollection services)
    {
        // Both services are scoped so they share the request's database context, and each plain
        // Add call appends another registration.
        services.AddScoped<IInvoiceService, InvoiceService>();
        services.AddScoped<IQuickBooksExportService, QuickBooksExportService>();
        return services;
    }
}
