using Flex.Api;
using Flex.Data;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

/// <summary>
/// Background job (ADR 0005) that prunes old <c>ApiRequestLog</c> rows so the
/// forensic trail doesn't grow unbounded. Cross-tenant maintenance (retention is
/// platform-level, not per-org), so it bypasses the tenant query filter via
/// <c>IgnoreQueryFilters</c>. Runs on a fixed interval against the
/// <c>TimestampUtc</c> index and deletes in a single set-based
/// <c>ExecuteDeleteAsync</c> statement — no entity materialization.
/// </summary>
public sealed class ApiRequestLogRetentionService : BackgroundService
{
    /// <summary>Rows older than this are pruned.</summary>
    public static readonly TimeSpan Retention = TimeSpan.FromDays(90);

    /// <summary>How often the prune runs.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromHours(24);

    /// <summary>
    /// The first prune waits one minute after start; later runs follow every Interval.
    /// </summary>
    private static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(1);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<ApiRequestLogRetentionService> _logger;

    public ApiRequestLogRetentionService(
        IServiceScopeFactory scopeFactory,
        ILogger<ApiRequestLogRetentionService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    /// <summary>
    /// Each pass is one prune followed by the interval; cancellation during either delay ends the
    /// loop without an exception.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Let startup settle before the first prune; a fixed interval keeps growth bounded.
        if (!await DelayAsync(StartupDelay, stoppingToken)) return;

        while (!stoppingToken.IsCancellationRequested)
        {
            await PruneAsync(stoppingToken);
            // Delay returns false on shutdown, so the loop exits here instead of pruning again.
            if (!await DelayAsync(Interval, stoppingToken)) break;
        }
    }

    private async Task PruneAsync(CancellationToken ct)
    {
        try
        {
            // A fresh scope per run, since the hosted service outlives any scoped DbContext.
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

            // With 90-day retention, a run at noon on day 100 deletes rows stamped before noon on
            // day 10.
            var cutoff = DateTime.UtcNow - Retention;
            var deleted = await db.ApiRequestLogs
                .IgnoreQueryFilters()
                .Where(l => l.TimestampUtc < cutoff)
                .ExecuteDeleteAsync(ct);

            if (deleted > 0)
                _logger.LogInformation(
                    "ApiRequestLog retention: deleted {Count} row(s) older than {Cutoff:u}",
                    deleted, cutoff);
            else
                _logger.LogDebug("ApiRequestLog retention: nothing older than {Cutoff:u}", cutoff);

            // Outbound webhook deliveries share the forensic-trail retention window.
            var deliveriesDeleted = await db.WebhookDeliveries
                .IgnoreQueryFilters()
                .Where(d => d.CreatedUtc < cutoff)
                .ExecuteDeleteAsync(ct);

            if (deliveriesDeleted > 0)
                _logger.LogInformation(
                    "WebhookDelivery retention: deleted {Count} row(s) older than {Cutoff:u}",
                    deliveriesDeleted, cutoff);

            // Idempotency replay records (ADR 0006) expire on their own retention window.
            var idempotencyCutoff = DateTime.UtcNow - IdempotencyFilter.Retention;
            // Uses IdempotencyFilter.Retention rather than Retention, so replay records may expire
            // on a different schedule from logs and deliveries.
            var idempotencyDeleted = await db.ApiIdempotencyRecords
                .IgnoreQueryFilters()
                .Where(r => r.CreatedUtc < idempotencyCutoff)
                .ExecuteDeleteAsync(ct);

            if (idempotencyDeleted > 0)
                _logger.LogInformation(
                    "ApiIdempotencyRecord retention: deleted {Count} row(s) older than {Cutoff:u}",
                    idempotencyDeleted, idempotencyCutoff);
            else
                _logger.LogDebug(
                    "ApiIdempotencyRecord retention: nothing older than {Cutoff:u}",
                    idempotencyCutoff);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Shutdown — not a failure.
        }
        catch (Exception ex)
        {
            // Any failure is logged and swallowed so the loop survives; the next attempt comes
            // after the full interval.
            _logger.LogWarning(ex, "ApiRequestLog retention run failed; will retry next interval");
        }
    }

    /// <summary>
    /// Turns cancellation into a false result so callers can stop without catching.
    /// </summary>
    private static async Task<bool> DelayAsync(TimeSpan delay, CancellationToken ct)
    {
        try
        {
            await Task.Delay(delay, ct);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }
}
