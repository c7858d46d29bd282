using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

/// <summary>
/// The periodic sync of an install that syncs (<c>Sync:Enabled</c>, device registered): every few minutes
/// each local organization known to the sync server (a non-empty SyncId) with an active member is pushed and
/// pulled through <see cref="ISyncService.SyncAsync"/>, on behalf of that member. The per-organization lock
/// of SyncAsync keeps it from colliding with a sync a user started.
/// </summary>
public sealed class SyncHostedService : BackgroundService
{
    private static readonly TimeSpan FirstDelay = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IConfiguration _configuration;
    private readonly ILogger<SyncHostedService> _logger;

    public SyncHostedService(IServiceScopeFactory scopeFactory, IConfiguration configuration, ILogger<SyncHostedService> logger)
    {
        _scopeFactory = scopeFactory;
        _configuration = configuration;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_configuration.GetValue<bool>("Sync:Enabled"))
            return;
        try
        {
            await Task.Delay(FirstDelay, stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await SyncAllAsync(stoppingToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Periodic sync pass failed; retrying later");
                }
                await Task.Delay(Interval, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>One pass over the organizations; skipped while the device is unregistered or the server is offline.</summary>
    public async Task SyncAllAsync(CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var services = scope.ServiceProvider;
        var sync = services.GetRequiredService<ISyncService>();
        if (!services.GetRequiredService<IDeviceRegistrationService>().IsDeviceRegistered() || !await sync.IsRemoteAvailableAsync(ct))
            return;

        var db = services.GetRequiredService<ApplicationDbContext>();
        var systemAdmins = db.UserRoles.Where(ur => db.Roles.Any(r => r.Id == ur.RoleId && r.Name == FlexRoles.SystemAdmin)).Select(ur => ur.UserId);
        var members = await db.Users.IgnoreQueryFilters()
            .Where(u => u.IsActive && !systemAdmins.Contains(u.Id)
                        && db.Organizations.Any(o => o.Id == u.OrganizationId && o.SyncId != Guid.Empty))
            .GroupBy(u => u.OrganizationId)
            .Select(g => new { OrganizationId = g.Key, UserId = g.Min(u => u.Id) })
            .ToListAsync(ct);

        foreach (var member in members)
        {
            var result = await sync.SyncAsync(member.OrganizationId, member.UserId!, forceSync: false, ct);
            if (!result.Success)
                _logger.LogWarning("Periodic sync of organization {OrgId} failed: {Errors}", member.OrganizationId, string.Join("; ", result.Errors));
        }
    }
}
