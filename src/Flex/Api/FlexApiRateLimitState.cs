using System.Collections.Concurrent;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace Flex.Api;

/// <summary>
/// Rate-limiting state of the Flex public API: one fixed one-minute window per partition, so the
/// <c>X-RateLimit-Reset</c> header names a known boundary the caller can act on.
///
/// <para>Callers with an API key are charged per key (partition <c>key:&lt;id&gt;:&lt;limit&gt;</c>, the limit being the
/// key's <c>ApiKeyRateLimitPerMinute</c> claim, or the configured default when it is missing or not positive). All other
/// API requests are charged per remote address (partition <c>ip:&lt;remote address&gt;</c>) at the anonymous allowance.</para>
/// </summary>
public sealed class FlexApiRateLimitState
{
    public const string LimitHeader = "X-RateLimit-Limit";
    public const string RemainingHeader = "X-RateLimit-Remaining";
    public const string ResetHeader = "X-RateLimit-Reset";

    public static readonly TimeSpan WindowLength = TimeSpan.FromMinutes(1);

    private readonly int _perKeyDefault;
    private readonly int _anonymous;
    private readonly TimeProvider _time;
    /// <summary>
    /// Tick timestamp from _time at which each partition's limiter was created, keyed by partition.
    /// Describe reads it to estimate the reset, and an entry is written once for each new
    /// partition and removed when that partition's limiter is disposed.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _windowStarts = new(StringComparer.Ordinal);

    public FlexApiRateLimitState(int perKeyDefault, int anonymousPerMinute, TimeProvider? time = null)
    {
        _perKeyDefault = perKeyDefault;
        _anonymous = anonymousPerMinute;
        _time = time ?? TimeProvider.System;
        PerKey = PartitionedRateLimiter.Create<HttpContext, string>(context =>
            Partition(context) is var (key, limit)
                ? RateLimitPartition.Get(key, _ =>
                {
                    // This runs only when a partition's limiter is first built, so it records the
                    // start of that partition's first window; later windows are taken to follow
                    // every WindowLength from it.
                    var start = _time.GetTimestamp();
                    _windowStarts[key] = start;
                    return new TrackedLimiter(new FixedWindowRateLimiter(Window(limit)),
                        () => _windowStarts.TryRemove(new KeyValuePair<string, long>(key, start)));
                })
                : RateLimitPartition.GetNoLimiter("none"));
    }

    /// <summary>The limiter: one fixed-window bucket per partition (see <see cref="Partition"/>); requests outside the API
    /// are not limited.</summary>
    public PartitionedRateLimiter<HttpContext> PerKey { get; }

    /// <summary>True for the paths that are rate limited: the <c>/api/v1</c> tree and the MCP transport at <c>/mcp</c>.</summary>
    public static bool IsApi(HttpContext context) =>
        context.Request.Path.StartsWithSegments("/api/v1") || context.Request.Path.StartsWithSegments("/mcp");

    /// <summary>Which bucket this request is charged to, and its size: (partition key, permits per minute), or null for
    /// requests outside the API.</summary>
    public (string Partition, int Limit)? Partition(HttpContext context)
    {
        if (!IsApi(context))
            return null;

        var keyId = context.User.FindFirst("ApiKeyId")?.Value;
        if (!string.IsNullOrEmpty(keyId)) {
            // A missing, unparsable, zero or negative claim falls back to the configured default.
            var limit = int.TryParse(context.User.FindFirst("ApiKeyRateLimitPerMinute")?.Value, out var configured) && configured > 0
                ? configured
                : _perKeyDefault;
            // The limit is part of the key because a partition's limiter is built once with its
            // size. A key whose claim changes gets a fresh bucket of the new size instead of
            // keeping the old one.
            return ($"key:{keyId}:{limit}", limit);
        }

        // Without a remote address, every such request shares the single "ip:unknown" bucket.
        var address = context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        return ("ip:" + address, _anonymous);
    }

    /// <summary>This request's bucket in numbers the client can act on: (allowance per minute, permits left now, seconds until
    /// the window resets), or null for requests outside the API.</summary>
    public (int Limit, int Remaining, int ResetSeconds)? Describe(HttpContext context)
    {
        var partition = Partition(context);
        if (partition is null)
            return null;

        var (key, limit) = partition.Value;
        var statistics = PerKey.GetStatistics(context);
        // With no statistics the full allowance is reported; otherwise the count is clamped to
        // 0..limit.
        var remaining = statistics is null ? limit : (int)Math.Clamp(statistics.CurrentAvailablePermits, 0, limit);

        // This is 60 s when no window start is recorded for this key.
        var resetSeconds = (int)Math.Ceiling(WindowLength.TotalSeconds);
        if (_windowStarts.TryGetValue(key, out var windowStart)) {
            // This is the position inside the current window. A start 130 s ago gives 130 % 60 =
            // 10, so the reset is ceil(60 - 10) = 50 s, and Max keeps the result at least 1.
            var elapsed = _time.GetElapsedTime(windowStart).TotalSeconds % WindowLength.TotalSeconds;
            resetSeconds = Math.Max(1, (int)Math.Ceiling(WindowLength.TotalSeconds - elapsed));
        }

        return (limit, remaining, resetSeconds);
    }

    /// <summary>Write the rate-limit headers for this request onto its response.</summary>
    public void ApplyHeaders(HttpContext context)
    {
        if (Describe(context) is not var (limit, remaining, resetSeconds))
            return;

        var headers = context.Response.Headers;
        headers[LimitHeader] = limit.ToString();
        headers[RemainingHeader] = remaining.ToString();
        headers[ResetHeader] = resetSeconds.ToString();
    }

    internal static FixedWindowRateLimiterOptions Window(int permits) => new()
    {
        PermitLimit = permits,
        Window = WindowLength,
        QueueLimit = 0, // reject immediately instead of queueing
        AutoReplenishment = true,
    };

    /// <summary>Forwards to an inner limiter and runs a callback when it is disposed.</summary>
    private sealed class TrackedLimiter : RateLimiter
    {
        private readonly RateLimiter _inner;
        private readonly Action _onDispose;

        public TrackedLimiter(RateLimiter inner, Action onDispose)
        {
            _inner = inner;
            _onDispose = onDispose;
        }

        public override TimeSpan? IdleDuration => _inner.IdleDuration;

        public override RateLimiterStatistics? GetStatistics() => _inner.GetStatistics();

        protected override RateLimitLease AttemptAcquireCore(int permitCount) => _inner.AttemptAcquire(permitCount);

        protected override ValueTask<RateLimitLease> AcquireAsyncCore(int permitCount, CancellationToken cancellationToken) =>
            _inner.AcquireAsync(permitCount, cancellationToken);

        protected override void Dispose(bool disposing)
        {
            if (disposing) {
                _onDispose();
                _inner.Dispose();
            }
        }

        protected override async ValueTask DisposeAsyncCore()
        {
            _onDispose();
            await _inner.DisposeAsync().ConfigureAwait(false);
        }
    }
}
