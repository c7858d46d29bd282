namespace Flex.Services.ScheduledExport;

/// <summary>Runs an organisation's scheduled export when it is due.</summary>
public interface IScheduledExportRunner
{
    /// <summary>
    /// The due check happens inside, so callers need not check the schedule first.
    /// </summary>
    Task<bool> RunIfDueAsync(int organizationId, CancellationToken ct);
}
