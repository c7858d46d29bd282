using System.Threading.RateLimiting;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Throttles API requests so a misbehaving integration or agent cannot monopolise the
/// server. Two independent fixed-window limits apply to every API call: one per key
/// (default 120 requests/minute, overridable per key via its configured limit) and one
/// per organization (600 requests/minute) so many keys across one org share an account
/// budget. Exceeding either returns 429 with a <c>Retry-After</c> header.
///
/// Calls without a key are throttled per client IP (<c>AnonymousPerMinute</c>, default
/// 30/min); client IP is whatever the app sees, so put a trusted reverse proxy (and
/// <c>UseForwardedHeaders</c>) in front of it in production.
/// </summary>
public static class FlexApiRateLimitingExtensions
{
    public const int DefaultPerKeyPerMinute = 120;
    public const int DefaultPerOrgPerMinute = 600;
    public const int DefaultAnonymousPerMinute = 30;

    public static IServiceCollection AddFlexApiRateLimiting(this IServiceCollection services, Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        var section = configuration.GetSection("Api:RateLimit");
        // Zero, negative or missing values fall back to the defaults.
        var perKeyDefault = Positive(section.GetValue<int?>("DefaultPerKeyPerMinute"), DefaultPerKeyPerMinute);
        var perOrg = Positive(section.GetValue<int?>("PerOrgPerMinute"), DefaultPerOrgPerMinute);
        var anonymous = Positive(section.GetValue<int?>("AnonymousPerMinute"), DefaultAnonymousPerMinute);

        services.AddRateLimiter(options =>
        {
            options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;

            var perKey = PartitionedRateLimiter.Create<HttpContext, string>(context =>
            {
                // Only API calls (the /api/v1/... controllers and the /mcp endpoint).
                if (!IsApi(context))
                {
                    return RateLimitPartition.GetNoLimiter("none");
                }

                // Set by the API key handler; absent on anonymous calls, which drop to per-IP
                // limiting.
                var keyId = context.User.FindFirst("ApiKeyId")?.Value;
                if (!string.IsNullOrEmpty(keyId))
                {
                    // Key the limiter by both the key id and the resolved limit, so
                    // raising or lowering a key's limit takes effect on its next call.
                    var limit = int.TryParse(context.User.FindFirst("ApiKeyRateLimitPerMinute")?.Value, out var configured) && configured > 0 ? configured : perKeyDefault;
                    // e.g. key 7 at 120/min uses "key:7:120"; changing to 300 starts a fresh
                    // "key:7:300" window, so counts are not carried over.
                    return RateLimitPartition.GetFixedWindowLimiter($"key:{keyId}:{limit}", _ => Window(limit));
                }

                // Calls with no remote address share one "unknown" bucket.
                var ip = context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
                return RateLimitPartition.GetFixedWindowLimiter($"ip:{ip}", _ => Window(anonymous));
            });

            var perOrgLimiter = PartitionedRateLimiter.Create<HttpContext, string>(context =>
            {
                if (!IsApi(context))
                {
                    return RateLimitPartition.GetNoLimiter("none");
                }

                var organizationId = context.User.FindFirst("OrganizationId")?.Value;
                if (!string.IsNullOrEmpty(organizationId))
                {
                    return RateLimitPartition.GetFixedWindowLimiter($"org:{organizationId}", _ => Window(perOrg));
                }

                // Without an organization claim only the per-key or per-IP limit applies.
                return RateLimitPartition.GetNoLimiter("none");
            });

            // A request must get a lease from both; either rejecting produces the 429.
            options.GlobalLimiter = PartitionedRateLimiter.CreateChained(perKey, perOrgLimiter);

            options.OnRejected = async (rejected, cancellationToken) =>
            {
                // Rounded up and at least 1; e.g. 12.3 s left gives "13". Without metadata the
                // full 60 s window is assumed.
                var retryAfter = rejected.Lease.TryGetMetadata(MetadataName.RetryAfter, out var wait)
                    ? (int)Math.Max(1, Math.Ceiling(wait.TotalSeconds))
                    : 60;
                rejected.HttpContext.Response.Headers.RetryAfter = retryAfter.ToString();
                await Flex.Api.ApiProblem.WriteAsync(rejected.HttpContext, StatusCodes.Status429TooManyRequests, "Too Many Requests", $"Rate limit exceeded. Retry after {retryAfter} second(s).");
            };
        });

        return services;
    }

    private static bool IsApi(HttpContext context) =>
        context.Request.Path.StartsWithSegments("/api/v1") ||
        context.Request.Path.StartsWithSegments("/mcp");

    private static int Positive(int? configured, int fallback) => configured is { } n && n > 0 ? n : fallback;

    private static FixedWindowRateLimiterOptions Window(int permits) => new()
    {
        PermitLimit = permits,
        Window = TimeSpan.FromMinutes(1),
        QueueLimit = 0,
        AutoReplenishment = true
    };
}
