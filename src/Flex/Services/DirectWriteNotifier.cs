/*
 * Forwards organization ids from direct database writes to an HTTP notify endpoint in debounced
 * batches. StartAsync subscribes to the static ApplicationDbContext.DirectWriteCompleted event
 * only when direct-writer mode is on and both settings are present. Each event adds ids to a
 * concurrent set and pushes back a one-shot timer. When the timer fires, FlushAsync empties the
 * set and POSTs the ids in one request. The _flushing flag lets only one flush run at a time, and
 * ids that arrive during a flush re-arm the timer when it ends. StopAsync unsubscribes and
 * disposes the timer.
 */
using Flex.Data;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Flex.Services;

/// <summary>
/// Direct-write mode. When this app writes straight to the master DB, devices don't
/// see the change until their own sync poll — so this hosted service hooks the save event and
/// POSTs the affected org GUID(s) to /api/sync/notify, which fires real-time device
/// push. Debounced: a burst of writes collapses into a single notify per ~1.5 s.
/// No-op when direct-writer mode is off.
/// Config: Database:NotifyUrl, Database:NotifyKey.
/// </summary>
public class DirectWriteNotifier : Microsoft.Extensions.Hosting.IHostedService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
    private readonly ILogger<DirectWriteNotifier> _logger;

    /// <summary>
    /// Used as a set, with the byte value ignored, so an organization written several times within
    /// one window is sent once.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, byte> _pending = new();
    /// <summary>
    /// Created lazily on the first event, so none exists when the notifier never subscribed.
    /// </summary>
    private System.Threading.Timer? _timer;
    /// <summary>
    /// 1 while a flush is running and 0 otherwise; it is only changed through Interlocked.
    /// </summary>
    private int _flushing;
    private static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(1500);

    private string? _notifyUrl;
    private string? _notifyKey;

    public DirectWriteNotifier(IHttpClientFactory httpClientFactory,
                               Microsoft.Extensions.Configuration.IConfiguration configuration,
                               ILogger<DirectWriteNotifier> logger)
    {
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (!ApplicationDbContext.DirectWriterMode)
        {
            return Task.CompletedTask;
        }

        // A trailing slash is removed so that appending "/api/sync/notify" does not produce a
        // double slash.
        _notifyUrl = _configuration["Database:NotifyUrl"]?.TrimEnd('/');
        _notifyKey = _configuration["Database:NotifyKey"];

        if (string.IsNullOrWhiteSpace(_notifyUrl) || string.IsNullOrWhiteSpace(_notifyKey))
        {
            _logger.LogWarning("Database:DirectWriter is on but Database:NotifyUrl / Database:NotifyKey " +
                               "are not set — devices will only see web changes on their next poll");
            return Task.CompletedTask;
        }

        ApplicationDbContext.DirectWriteCompleted += OnDirectWriteCompleted;
        _logger.LogInformation("Direct-write notifier active → {Url}", _notifyUrl);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Removing a handler that was never added does nothing, so this works whether or not
        // StartAsync subscribed.
        ApplicationDbContext.DirectWriteCompleted -= OnDirectWriteCompleted;
        _timer?.Dispose();
        return Task.CompletedTask;
    }

    private void OnDirectWriteCompleted(IReadOnlyCollection<Guid> organizationSyncIds)
    {
        foreach (var id in organizationSyncIds)
        {
            // Guid.Empty ids are dropped; if nothing is pending afterwards, the timer is left
            // untouched.
            if (id != Guid.Empty) _pending[id] = 0;
        }
        if (_pending.IsEmpty) return;

        // Created disarmed; the callback discards the task because FlushAsync catches its own
        // exceptions.
        _timer ??= new System.Threading.Timer(_ => _ = FlushAsync(), null,
                                              System.Threading.Timeout.Infinite,
                                              System.Threading.Timeout.Infinite);
        // Each event moves the single firing 1.5 s past the latest write: writes at 0, 1.0 and 2.0
        // s produce one flush at about 3.5 s.
        _timer.Change(Debounce, System.Threading.Timeout.InfiniteTimeSpan);   // reset debounce window
    }

    private async Task FlushAsync()
    {
        // A concurrent flush returns at once; its ids stay pending and are picked up by the re-arm
        // in the running flush's finally block.
        if (Interlocked.Exchange(ref _flushing, 1) == 1) return;
        try
        {
            // The keys are snapshotted before removal, so ids added after the snapshot stay
            // pending for the next flush.
            var ids = _pending.Keys.ToList();
            foreach (var id in ids) _pending.TryRemove(id, out _);
            if (ids.Count == 0) return;

            var client = _httpClientFactory.CreateClient();
            client.Timeout = TimeSpan.FromSeconds(5);

            using var request = new HttpRequestMessage(HttpMethod.Post, _notifyUrl + "/api/sync/notify");
            request.Headers.Add("X-Internal-Key", _notifyKey);
            // The body is {"organizationIds":[...]}, since the anonymous property name is
            // serialized as written.
            request.Content = new StringContent(JsonSerializer.Serialize(new { organizationIds = ids }),
                                                Encoding.UTF8, "application/json");

            using var response = await client.SendAsync(request);
            // The ids were already removed from the set, so a non-success status is only logged
            // and those ids are not sent again.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Direct-write notify returned {Status}", (int)response.StatusCode);
            }
            else
            {
                _logger.LogDebug("Direct-write notify sent for {Count} org(s)", ids.Count);
            }
        }
        catch (Exception ex)
        {
            // Push is opportunistic — device polling still converges. Never crash the host.
            _logger.LogWarning(ex, "Direct-write notify failed");
        }
        finally
        {
            // The flag is cleared before the re-arm check so that the flush scheduled next is not
            // turned away by the guard.
            Interlocked.Exchange(ref _flushing, 0);
            // Ids that arrived while the request was in flight get their own debounced flush.
            if (!_pending.IsEmpty) _timer?.Change(Debounce, System.Threading.Timeout.InfiniteTimeSpan);
        }
    }
}
