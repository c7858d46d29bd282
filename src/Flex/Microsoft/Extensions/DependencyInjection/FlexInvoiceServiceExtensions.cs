using Flex.Services;
using Flex.Services.Payments;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Registration extensions for Core's invoice services — the invoice lifecycle + queries service,
/// the QuickBooks invoice CSV-export service and the invoice payment-ledger service.
/// </summary>
public static class FlexInvoiceServiceExtensions
{
    /// <summary>
    /// Registers every invoice Core service — the invoice lifecycle + queries service
    /// (<see cref="IInvoiceService"/>), the invoice QuickBooks CSV-export service
    /// (<see cref="IQuickBooksExportService"/>), and the invoice payment-ledger
    /// service (<see cref="IInvoiceLedgerService"/>), all scoped.
    /// </summary>
    public static IServiceCollection AddFlexInvoiceServices(this IServiceCollection services)
    {
        // AddScoped appends rather than TryAdd. An invoice binding the host registered earlier is
        // overridden for single resolution, and calling this twice duplicates each entry.
        services.AddScoped<IInvoiceService, InvoiceService>();
        services.AddScoped<IQuickBooksExportService, QuickBooksExportService>();
        // The invoice payment ledger.
        services.AddScoped<IInvoiceLedgerService, InvoiceLedgerService>();

        return services;
    }
}
