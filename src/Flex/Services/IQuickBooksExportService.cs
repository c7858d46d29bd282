using Flex.ViewModels.Invoices;

namespace Flex.Services;

/// <summary>
/// QuickBooks Online CSV export for imported invoices. Built, not stored.
/// </summary>
public interface IQuickBooksExportService
{
    /// <summary>Builds the per-organization CSV export payload (not persisted).</summary>
    Task<QuickBooksExportResult> BuildInvoiceCsvAsync(int organizationId, QuickBooksExportOptions? options = null, CancellationToken cancellationToken = default);
}
