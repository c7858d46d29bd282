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

        var state = new Flex.Api.FlexApiRateLimitState(perKeyDefault, anonymous);
        services.AddSingleton(state);

        services.AddRateLimiter(options =>
        {
            options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;

            // The per-key (or per-IP) buckets live in FlexApiRateLimitState, which also reports
            // them in the X-RateLimit-* headers, so the headers show what this limiter counts.
            var perKey = state.PerKey;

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
