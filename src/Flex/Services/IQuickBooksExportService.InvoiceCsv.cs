using Flex.ViewModels.Invoices;

namespace Flex.Services;

/// <summary>
/// Exports the organization's invoices to CSV for QuickBooks.
/// </summary>
public interface IQuickBooksExportService
{
    /// <summary>
    /// Builds a CSV tape of the org's invoices (newest-first, every status/date window), one row per invoice line
    /// item, in the chosen format profile's QuickBooks 3-column layout. Organization-scoped automatically through
    /// the ApplicationDbContext tenant filter. Throws an <see cref="ArgumentException"/> listing any flagged items
    /// that are not yet fully linked (one for each catalogued item later).
    /// </summary>
    Task<QuickBooksExportResult> BuildInvoiceCsvAsync(
        int organizationId,
        QuickBooksExportOptions? options = null,
        CancellationToken cancellationToken = default);
}
