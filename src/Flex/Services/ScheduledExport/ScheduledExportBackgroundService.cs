using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Flex.Services.ScheduledExport;

/// <summary>Wakes once a minute to start any scheduled export that is due. Each organisation's run resolves its services
/// from a fresh scope.</summary>
public sealed class ScheduledExportBackgroundService : BackgroundService
{
    /// <summary>How often the service asks "which organisations are due now?".</summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(1);

    /// <summary>How often expired download links are swept — independent of the export poll, because nothing waits on
    /// housekeeping.</summary>
    public static readonly TimeSpan PruneInterval = TimeSpan.FromHours(1);

    // A little headroom after host start before the first database query lands.
    private static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(1);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly TimeProvider _time;
    private readonly ILogger<ScheduledExportBackgroundService> _logger;

    // Last sweep of the download links (TimeProvider clock). MinValue so the first tick always runs it.
    private DateTime _lastPruneUtc = DateTime.MinValue;

    public ScheduledExportBackgroundService(IServiceScopeFactory scopeFactory, TimeProvider time, ILogger<ScheduledExportBackgroundService> logger)
    {
        _scopeFactory = scopeFactory;
        _time = time;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // False means the host is stopping; the service exits without querying.
        if (!await DelayAsync(StartupDelay, stoppingToken))
        {
            return;
        }
        while (!stoppingToken.IsCancellationRequested)
        {
            // Ticks run one after another, and the delay starts only after a tick ends. A long
            // export therefore pushes back the next poll instead of overlapping it.
            await TickAsync(stoppingToken);
            if (!await DelayAsync(PollInterval, stoppingToken))
            {
                return;
            }
        }
    }

    /// <summary>One pass: starts a run for each organisation whose export is due. Exposed so tests can drive the background
    /// job deterministically instead of relying on real timer delays.</summary>
    public async Task TickAsync(CancellationToken ct)
    {
        IReadOnlyList<int> due;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            due = await scope.ServiceProvider.GetRequiredService<IExportScheduleService>().ListDueAsync(_time.GetUtcNow().UtcDateTime, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation caused by shutdown exits quietly. Any other cancellation is logged
            // as a failure below.
            return;
        }
        catch (Exception ex)
        {
            // A transient database failure must not kill every other organisation's schedule; the next minute's tick retries.
            _logger.LogWarning(ex, "Scheduled export: could not list due schedules; will retry");
            // An empty list still lets the pruning step below run.
            due = Array.Empty<int>();
        }

        foreach (var organizationId in due)
        {
            if (ct.IsCancellationRequested)
            {
                return;
            }
            try
            {
                using var scope = _scopeFactory.CreateScope();
                // Each organisation gets its own scope, so scoped services carry no state from one
                // run to the next.
                await scope.ServiceProvider.GetRequiredService<IScheduledExportRunner>().RunIfDueAsync(organizationId, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                // One organisation's unexpected failure must not stop the rest.
                _logger.LogWarning(ex, "Scheduled export for organization {OrgId} could not start; will retry", organizationId);
            }
        }

        // Maintenance, throttled to PruneInterval: expired download links are deleted with their files. Its own try/catch
        // so a pruning failure never aborts the poll above.
        var now = _time.GetUtcNow().UtcDateTime;
        // Because _lastPruneUtc starts at MinValue, the first tick always prunes; after that,
        // pruning happens at most once per PruneInterval.
        if (now - _lastPruneUtc < PruneInterval)
        {
            return;
        }
        // The time is stamped before pruning, so a failed sweep waits a full interval instead of
        // retrying every minute.
        _lastPruneUtc = now;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var deleted = await scope.ServiceProvider.GetRequiredService<IExportDownloadLinkService>().PruneExpiredAsync(now, ct);
            if (deleted > 0)
            {
                _logger.LogInformation("Scheduled export: deleted {Count} expired download link(s) and their files", deleted);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Scheduled export: pruning expired download links failed; will retry");
        }
    }

    private static async Task<bool> DelayAsync(TimeSpan delay, CancellationToken ct)
    {
        try
        {
            await Task.Delay(delay, ct);
            return true;
        }
        catch (OperationCanceledException)
        {
            // False tells the caller to stop the loop.
            return false;
        }
    }
}
