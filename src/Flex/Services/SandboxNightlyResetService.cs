using Microsoft.Extensions.Options;

namespace Flex.Services;

/// <summary>
/// The sandbox's nightly reset (registered only with <c>Hosting:Sandbox</c>): once a day, at
/// <see cref="SandboxOptions.NightlyResetTime"/>, each organization of
/// <see cref="SandboxOptions.NightlyResetOrganizationIds"/> is pulled again from production, throwing away
/// what the day's visitors changed. Unattended, so it waits for a running pull and refuses to run without
/// the database's after-reset hook.
/// </summary>
public sealed class SandboxNightlyResetService : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IOptionsMonitor<SandboxOptions> _options;
    private readonly TimeProvider _time;
    private readonly ILogger<SandboxNightlyResetService> _logger;

    public SandboxNightlyResetService(IServiceScopeFactory scopeFactory, IOptionsMonitor<SandboxOptions> options,
        TimeProvider time, ILogger<SandboxNightlyResetService> logger)
    {
        _scopeFactory = scopeFactory;
        _options = options;
        _time = time;
        _logger = logger;
    }

    /// <summary>How long from <paramref name="now"/> until the next <paramref name="timeOfDay"/>.</summary>
    public static TimeSpan UntilNext(DateTime now, TimeSpan timeOfDay)
    {
        var next = now.Date + timeOfDay;
        return (next > now ? next : next.AddDays(1)) - now;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                await Task.Delay(UntilNext(_time.GetLocalNow().DateTime, _options.CurrentValue.NightlyResetTime), _time, stoppingToken);
                await ResetAsync(stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>Pulls every configured organization again; a failed one is logged and the rest still run.</summary>
    public async Task ResetAsync(CancellationToken ct)
    {
        foreach (var organizationId in _options.CurrentValue.NightlyResetOrganizationIds)
        {
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var sync = scope.ServiceProvider.GetRequiredService<ISandboxOrgSyncService>();
                if (!sync.IsConfigured)
                {
                    _logger.LogWarning("SANDBOX: nightly reset skipped, Sandbox:SourceConnection is not configured");
                    return;
                }
                var result = await sync.SyncOrgAsync(organizationId, requireAfterResetHook: true, waitIfBusy: true, ct);
                _logger.LogInformation("SANDBOX: nightly reset of organization {OrgId}: {Copied} rows across {Tables} tables",
                    organizationId, result.Copied, result.Tables);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "SANDBOX: nightly reset of organization {OrgId} failed", organizationId);
            }
        }
    }
}
