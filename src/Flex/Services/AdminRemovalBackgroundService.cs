namespace Flex.Services;

/// <summary>
/// Applies account-removal requests whose notice period has ended, on a timer, so a
/// removal happens when its notice ends rather than waiting for some other trigger.
///
/// <para>Each tick asks <see cref="IAdminRemovalService.ApplyDueAsync"/> to apply whatever
/// is due at the current UTC time, taken from <see cref="TimeProvider"/> so a test can
/// control it.</para>
/// </summary>
public sealed class AdminRemovalBackgroundService : BackgroundService
{
    /// <summary>How often the worker looks for due requests.</summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(15);

    /// <summary>How long after startup the worker waits before its first tick.</summary>
    private static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(1);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly TimeProvider _time;
    private readonly ILogger<AdminRemovalBackgroundService> _logger;

    public AdminRemovalBackgroundService(
        IServiceScopeFactory scopeFactory,
        TimeProvider time,
        ILogger<AdminRemovalBackgroundService> logger)
    {
        _scopeFactory = scopeFactory;
        _time = time;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Cancellation during the startup delay ends the worker before any tick runs.
        if (!await DelayAsync(StartupDelay, stoppingToken))
        {
            return;
        }

        // Each tick is followed by a full PollInterval wait, so ticks start fifteen minutes plus
        // the pass's own duration apart.
        while (!stoppingToken.IsCancellationRequested)
        {
            // TickAsync handles its own failures, so a bad pass never ends this loop.
            await TickAsync(stoppingToken);

            if (!await DelayAsync(PollInterval, stoppingToken))
            {
                return;
            }
        }
    }

    /// <summary>
    /// One pass. Public so a test drives a single tick deterministically instead of racing the
    /// timer.
    /// </summary>
    public async Task TickAsync(CancellationToken ct)
    {
        try
        {
            // A fresh scope per pass, because the worker lives for the whole host while the
            // removal service is resolved per scope; the scope is disposed when the pass ends.
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IAdminRemovalService>();

            var applied = await service.ApplyDueAsync(_time.GetUtcNow().UtcDateTime, ct);
            // Quiet ticks log nothing; only passes that applied at least one request are logged.
            if (applied > 0)
            {
                _logger.LogInformation(
                    "Admin removal: applied {Count} request(s) whose notice period ended", applied);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The host is stopping mid-pass; the next start's tick picks up whatever is still due.
        }
        catch (Exception ex)
        {
            // One bad pass must not take the worker down with it; the next tick retries.
            _logger.LogWarning(ex, "Admin removal pass failed; will retry");
        }
    }

    /// <summary>
    /// Reports cancellation as false instead of throwing, so ExecuteAsync returns normally on
    /// shutdown.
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
