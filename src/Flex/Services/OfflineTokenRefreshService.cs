/*
 * On a device where sync is enabled and Hosting:WebHosted is false, this service refreshes each
 * user's offline login token about once an hour. For every unexpired local token it posts the
 * user's email to the sync server, using the device's API token. The server either returns a new
 * token and expiry, which replace the old ones, or rejects the user, in which case the local token
 * is deleted and the user's security stamp is changed. ExecuteAsync starts a timer whose ticks run
 * RefreshTokensAsync, which calls RefreshSingleTokenAsync for each token and HandleTokenRejection
 * on rejection. All of a run's changes go through one scoped DbContext and are saved together at
 * the end.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using System.Text;
using System.Text.Json;

namespace Flex.Services;

/// <summary>
/// Background service that periodically refreshes offline auth tokens for all locally stored users.
/// When connectivity is available, this silently extends token lifetimes so they never expire
/// while the device is online. If the server rejects a refresh (unpaid org, revoked user),
/// the local token is removed immediately.
/// </summary>
public class OfflineTokenRefreshService : BackgroundService
{
    private readonly ILogger<OfflineTokenRefreshService> _logger;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IConfiguration _configuration;
    private readonly IHttpClientFactory _httpClientFactory;
    private System.Threading.Timer? _timer;
    /// <summary>
    /// This source is linked to the host's stopping token, so either the host or StopAsync cancels
    /// it. Every timer tick reads the same instance.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// A count of one allows at most one refresh run at a time; overlapping ticks are skipped
    /// rather than queued.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(1);

    public OfflineTokenRefreshService(
        ILogger<OfflineTokenRefreshService> logger,
        IServiceScopeFactory scopeFactory,
        IConfiguration configuration,
        IHttpClientFactory httpClientFactory)
    {
        _logger = logger;
        _scopeFactory = scopeFactory;
        _configuration = configuration;
        _httpClientFactory = httpClientFactory;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Both early returns happen before _cts and _timer are created, which is why StopAsync and
        // Dispose use null-conditional access on them.
        if (!_configuration.GetValue<bool>("Sync:Enabled"))
        {
            _logger.LogInformation("OfflineTokenRefreshService: Sync is disabled, service will not run.");
            return;
        }

        if (_configuration.GetValue<bool>("Hosting:WebHosted"))
        {
            _logger.LogInformation("OfflineTokenRefreshService: Hosting:WebHosted is true, service will not run.");
            return;
        }

        _logger.LogInformation("OfflineTokenRefreshService starting.");
        _cts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);

        // Wait a bit after startup to let the app fully initialize
        try
        {
            // If the service is stopped during this five-minute delay, it returns without ever
            // creating the timer.
            await Task.Delay(TimeSpan.FromMinutes(5), _cts.Token);
        }
        catch (TaskCanceledException)
        {
            return;
        }

        // A due time of zero means the first refresh starts as soon as the delay ends. The
        // callback only queues work with Task.Run and discards the task, so RefreshTokensAsync
        // must catch its own exceptions, which it does.
        _timer = new System.Threading.Timer(_ =>
        {
            if (!_cts.Token.IsCancellationRequested)
                _ = Task.Run(() => RefreshTokensAsync(_cts.Token), _cts.Token);
        }, null, TimeSpan.Zero, RefreshInterval);

        try
        {
            // This keeps ExecuteAsync pending until the host stops; the timer does the actual
            // work.
            await Task.Delay(Timeout.Infinite, stoppingToken);
        }
        catch (TaskCanceledException)
        {
            _logger.LogInformation("OfflineTokenRefreshService stopping.");
        }
    }

    private async Task RefreshTokensAsync(CancellationToken cancellationToken)
    {
        // A timeout of zero returns false immediately if another run holds the semaphore, for
        // example one that took longer than the one-hour interval.
        bool acquired = await _semaphore.WaitAsync(0, cancellationToken);
        if (!acquired)
        {
            _logger.LogDebug("OfflineTokenRefreshService: Previous run still in progress, skipping.");
            return;
        }

        try
        {
            _logger.LogDebug("OfflineTokenRefreshService: Starting token refresh check.");

            // A new scope is created per run because the DbContext and UserManager are scoped,
            // while this service lives for the whole app.
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            var userManager = scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>();

            var registrationService = scope.ServiceProvider.GetRequiredService<IDeviceRegistrationService>();
            // The registration's ApiToken becomes the bearer token on every refresh request, so a
            // device without one cannot refresh.
            var registration = registrationService.GetRegistrationInfo();
            if (registration == null || string.IsNullOrEmpty(registration.ApiToken))
            {
                _logger.LogDebug("OfflineTokenRefreshService: Device not registered, skipping.");
                return;
            }

            var apiBaseUrl = SyncEndpoint.BaseUrl;
            if (string.IsNullOrEmpty(apiBaseUrl))
            {
                _logger.LogWarning("OfflineTokenRefreshService: Sync:ApiBaseUrl not configured.");
                return;
            }

            // Get all non-expired tokens
            var tokens = await context.LocalAuthTokens
                .Where(t => t.ExpiresAt > DateTime.UtcNow)
                .ToListAsync(cancellationToken);

            // The query above already excludes expired tokens, so those are neither refreshed nor
            // removed here.
            if (tokens.Count == 0)
            {
                _logger.LogDebug("OfflineTokenRefreshService: No active tokens to refresh.");
                return;
            }

            _logger.LogInformation("OfflineTokenRefreshService: Refreshing {Count} active token(s).", tokens.Count);

            foreach (var localToken in tokens)
            {
                // Cancellation is checked only between tokens; after the break, the save below
                // still runs with the same token.
                if (cancellationToken.IsCancellationRequested)
                    break;

                try
                {
                    await RefreshSingleTokenAsync(context, userManager, registration, apiBaseUrl, localToken, cancellationToken);
                }
                catch (Exception ex)
                {
                    // This per-token catch lets one failing user not stop the others; that user's
                    // token is left as it was.
                    _logger.LogError(ex, "OfflineTokenRefreshService: Error refreshing token for {Email}.", localToken.UserEmail);
                }
            }

            // One save persists every token replacement and removal from this run. If it throws,
            // the outer catch logs the error and none of this run's changes are stored.
            await context.SaveChangesAsync(cancellationToken);
            _logger.LogDebug("OfflineTokenRefreshService: Token refresh check complete.");
        }
        catch (OperationCanceledException)
        {
            // Shutting down
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "OfflineTokenRefreshService: Unexpected error during token refresh.");
        }
        finally
        {
            // The release happens only after a successful acquire, because the skip path returns
            // before this try block.
            _semaphore.Release();
        }
    }

    private async Task RefreshSingleTokenAsync(
        ApplicationDbContext context,
        UserManager<ApplicationUser> userManager,
        DeviceRegistrationInfo registration,
        string apiBaseUrl,
        LocalAuthToken localToken,
        CancellationToken cancellationToken)
    {
        // The bearer header is set on this freshly created client instance for each token.
        var client = _httpClientFactory.CreateClient("SyncApi");
        client.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", registration.ApiToken);

        // System.Text.Json keeps the PascalCase name by default, so the body is {"Email": "<user
        // email>"}.
        var requestBody = new { Email = localToken.UserEmail };
        var json = JsonSerializer.Serialize(requestBody);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        HttpResponseMessage response;
        try
        {
            // TrimEnd keeps the path to a single slash: a base URL with or without a trailing "/"
            // both produce base + "/api/auth/refresh-offline-token".
            response = await client.PostAsync(
                apiBaseUrl.TrimEnd('/') + "/api/auth/refresh-offline-token",
                content,
                cancellationToken);
        }
        catch (HttpRequestException ex)
        {
            // A network failure leaves the token unchanged. It is tried again next hour and stays
            // usable until its current ExpiresAt.
            _logger.LogDebug("OfflineTokenRefreshService: Network error for {Email}: {Message}", localToken.UserEmail, ex.Message);
            return;
        }
        catch (TaskCanceledException)
        {
            // This covers both shutdown and HttpClient timeouts; either way the token is left
            // untouched.
            return;
        }

        // The body is read before checking the status because both the success branch and the
        // 403/404 branch parse it.
        var responseJson = await response.Content.ReadAsStringAsync(cancellationToken);

        if (response.IsSuccessStatusCode)
        {
            var result = JsonSerializer.Deserialize<RefreshTokenResponse>(responseJson, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            // A 2xx reply with Success true but no token or no expiry matches neither branch, so
            // nothing changes and nothing is logged.
            if (result != null && result.Success && !string.IsNullOrEmpty(result.Token) && result.ExpiresAt.HasValue)
            {
                // Replace the old token with the new, refreshed one
                localToken.Token = result.Token;
                // IssuedAt comes from the local clock, while ExpiresAt is taken from the server's
                // reply.
                localToken.IssuedAt = DateTime.UtcNow;
                localToken.ExpiresAt = result.ExpiresAt.Value;
                _logger.LogInformation("OfflineTokenRefreshService: Refreshed token for {Email}, new expiry: {Expiry}",
                    localToken.UserEmail, result.ExpiresAt.Value);
            }
            else if (result != null && !result.Success)
            {
                // Server explicitly rejected: remove local token and lock out
                await HandleTokenRejection(context, userManager, localToken, result.Reason ?? "unknown");
            }
        }
        else if (response.StatusCode == System.Net.HttpStatusCode.Forbidden
              || response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            // Server says no: payment inactive or user not found
            var result = JsonSerializer.Deserialize<RefreshTokenResponse>(responseJson, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            // An empty reason falls back to "rejected". A body that is not JSON makes Deserialize
            // throw; the per-token catch then logs it and the token is kept.
            await HandleTokenRejection(context, userManager, localToken, result?.Reason ?? "rejected");
        }
        else
        {
            // Any other status, such as 401 or 500, leaves the token as it is until the next run.
            _logger.LogWarning("OfflineTokenRefreshService: Unexpected status {Status} for {Email}",
                (int)response.StatusCode, localToken.UserEmail);
        }
    }

    private async Task HandleTokenRejection(
        ApplicationDbContext context,
        UserManager<ApplicationUser> userManager,
        LocalAuthToken localToken,
        string reason)
    {
        // The removal below is only marked on the shared context; it takes effect at the
        // SaveChangesAsync call in RefreshTokensAsync. The user lookup compares both emails
        // lowercased, so it ignores case.
        _logger.LogWarning(
            "OfflineTokenRefreshService: Token rejected for {Email}, reason: {Reason}. Removing token and invalidating session.",
            localToken.UserEmail, reason);

        // Remove the local token immediately: no grace for unpaid/revoked
        context.LocalAuthTokens.Remove(localToken);

        // Invalidate any active cookie session by updating the user's security stamp
        var user = await userManager.Users
            .FirstOrDefaultAsync(u => u.Email != null && u.Email.ToLower() == localToken.UserEmail.ToLower());
        if (user != null)
        {
            // A new stamp makes Identity reject existing cookie sessions the next time their
            // security stamp is validated.
            user.SecurityStamp = Guid.NewGuid().ToString();
            await userManager.UpdateAsync(user);
            _logger.LogInformation("OfflineTokenRefreshService: Invalidated SecurityStamp for {Email} (reason: {Reason})",
                localToken.UserEmail, reason);
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("OfflineTokenRefreshService is stopping.");
        // This stops further ticks and signals any in-flight run to cancel, but it does not wait
        // for that run to finish.
        _timer?.Change(Timeout.Infinite, 0);
        _cts?.Cancel();
        await base.StopAsync(cancellationToken);
    }

    public override void Dispose()
    {
        _timer?.Dispose();
        _cts?.Dispose();
        _semaphore.Dispose();
        base.Dispose();
    }

    // Local record type to deserialize the refresh-offline-token response
    private class RefreshTokenResponse
    {
        /// <summary>
        /// When the server replies with Success false, Reason carries the explanation that gets
        /// logged; a missing Reason falls back to "unknown".
        /// </summary>
        public bool Success { get; set; }
        public string? Token { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public string? Reason { get; set; }
    }
}
