using Flex.Models;

namespace Flex.Services;

/// <summary>
/// The per-organization data export service.
///
/// Extracted verbatim from `AdminBackupController` (Flex.API), where it was a method on the
/// /admin/backup/org/{orgId} route handler. The service owns the count queries and the
/// archive write.
///
/// Returns no HTTP status — the caller owns the auth gates (localhost / admin /
/// org membership) and maps the typed result to a status the client expects.
/// </summary>
public interface IOrganizationExportService
{
    /// <summary>
    /// Write an organization's data as a zip archive to <paramref name="output"/> and
    /// return a summary of what was written.
    /// </summary>
    Task<OrganizationExportSummary> WriteZipAsync(int organizationId, Stream output, CancellationToken ct = default);
}
