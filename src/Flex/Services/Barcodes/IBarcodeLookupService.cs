/*
 * Declares async lookups that resolve a code within one organization, with optional options, and
 * report whether that organization has a catalog.
 */
using Flex.ViewModels.Items;

namespace Flex.Services.Barcodes;

public interface IBarcodeLookupService
{
    Task<BarcodeLookupResult> ResolveAsync(string code, int organizationId,
        BarcodeLookupOptions? options = null, CancellationToken cancellationToken = default);

    Task<bool> HasCatalogAsync(int organizationId, CancellationToken cancellationToken = default);
}
