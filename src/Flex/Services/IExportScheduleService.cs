using Flex.ViewModels.Settings;

namespace Flex.Services;

// Persistence and policy for the organization export schedule.
public interface IExportScheduleService
{
    // The org's current configuration + status for the form/status panel.
    Task<ExportScheduleView> GetAsync(int organizationId, DateTime nowUtc, string viewerEmail,
        CancellationToken ct = default);

    // Save (the Save button).
    Task<ExportScheduleResult> SaveAsync(int organizationId, ExportScheduleInput input, string? actor,
        DateTime nowUtc, CancellationToken ct = default);

    // Manual run request.
    Task<ExportScheduleResult> RequestRunAsync(int organizationId, DateTime nowUtc, CancellationToken ct = default);

    // Organizations whose export is due.
    Task<IReadOnlyList<int>> ListDueAsync(DateTime nowUtc, CancellationToken ct = default);

    // Stages a run. Null when the organization has since disabled or no longer has a
    // valid frequency.
    Task<ExportRunTarget?> BeginRunAsync(int organizationId, DateTime nowUtc, CancellationToken ct = default);

    // Finalizes a run: records the outcome and, on success, the SFTP host-key fingerprint.
    Task CompleteRunAsync(int organizationId, bool succeeded, string message,
        string? sftpHostKeySha256, DateTime nowUtc, CancellationToken ct = default);

    // Is this run's staged target still the organization's current save?
    Task<bool> IsRunTargetCurrentAsync(ExportRunTarget target, CancellationToken ct = default);
}
