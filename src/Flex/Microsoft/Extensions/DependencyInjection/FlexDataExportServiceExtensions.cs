using Flex.Services;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Registration extensions for the data-export scheduling/download surface
/// — <see cref="IExportScheduleService"/> and <see cref="IExportDownloadLinkService"/>. Registers the
/// backing <see cref="ExportStorageOptions"/> (export folder root).
/// </summary>
public static class FlexDataExportServiceExtensions
{
    /// <summary>
    /// Registers Core's export scheduling & download services — the <see cref="ExportStorageOptions"/>
    /// folder root plus <see cref="IExportScheduleService"/> and
    /// <see cref="IExportDownloadLinkService"/>, both scoped.
    /// </summary>
    /// <param name="storageRoot">The export folder root; when null/blank
    /// falls back to <see cref="ExportStorageOptions.DefaultRootPath"/>.</param>
    public static IServiceCollection AddFlexDataExportServices(this IServiceCollection services, string? storageRoot = null)
    {
        // The options instance is built once, at registration time. Blank or whitespace roots fall
        // back to the default. Under TryAdd the first registration wins, so a later call with a
        // different storageRoot is ignored.
        services.TryAddSingleton(new ExportStorageOptions
        {
            RootPath = string.IsNullOrWhiteSpace(storageRoot) ? ExportStorageOptions.DefaultRootPath() : storageRoot
        });

        // Scoped services may depend on the singleton options, never the other way round.
        services.TryAddScoped<IExportScheduleService, ExportScheduleService>();
        services.TryAddScoped<IExportDownloadLinkService, ExportDownloadLinkService>();

        return services;
    }
}
