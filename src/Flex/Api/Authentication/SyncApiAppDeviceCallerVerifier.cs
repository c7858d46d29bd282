using Microsoft.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Flex.Services;
using Microsoft.Extensions.Caching.Memory;

namespace Flex.Api.Authentication;

/// <summary>
/// Asks the sync API whether an App client call may be honoured. This project holds no account
/// credentials: <c>POST /api/auth/user-session/whoami</c> is the test of both tokens, and its
/// answer is cached briefly so that the sync API is not asked for every request.
/// </summary>
public sealed class SyncApiAppDeviceCallerVerifier : IAppDeviceCallerVerifier
{
    /// <summary>The path asked on the sync API.</summary>
    public const string WhoAmIPath = "/api/auth/user-session/whoami";

    /// <summary>
    /// Shown for every refusal, whatever code the sync API sent. The handler repeats this text as
    /// its own fallback, so keep the two alike.
    /// </summary>
    public const string SignInAgainMessage =
        "Your session for the AI assistant has expired. Sign out of Flex and sign in again while connected to the internet.";

    /// <summary>
    /// Always paired with the code "unreachable". The handler answers that code with 503 and does
    /// not count it as a failed attempt.
    /// </summary>
    public const string UnreachableMessage =
        "Can't reach the AI assistant service right now. Please check your connection and try again.";

    /// <summary>
    /// How long a caller established by <c>whoami</c> is remembered. Short, because it is a
    /// cached decision: approval of the user lapses here at most a minute late.
    /// </summary>
    public static readonly TimeSpan CacheLifetime = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Web defaults read camelCase, case-insensitive names, so "userId" in the body fills UserId.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IMemoryCache _cache;
    private readonly ILogger<SyncApiAppDeviceCallerVerifier> _logger;

    public SyncApiAppDeviceCallerVerifier(
        IHttpClientFactory httpClientFactory,
        IMemoryCache cache,
        ILogger<SyncApiAppDeviceCallerVerifier> logger)
    {
        _httpClientFactory = httpClientFactory;
        _cache = cache;
        _logger = logger;
    }

    public async Task<AppDeviceCaller> VerifyAsync(string deviceToken, string userToken, CancellationToken ct = default)
    {
        var cacheKey = CacheKey(deviceToken, userToken);
        // Only a verified caller is ever stored (see the Set below), so a refused pair is asked
        // about again on its next request.
        if (_cache.TryGetValue(cacheKey, out AppDeviceCaller? cached) && cached is not null)
        {
            return cached;
        }

        var baseUrl = SyncEndpoint.BaseUrl;
        if (string.IsNullOrEmpty(baseUrl))
        {
            // Reads as unreachable rather than a failure of the caller, which it is not at fault for.
            return AppDeviceCaller.Fail("unreachable", UnreachableMessage);
        }

        try
        {
            using var client = _httpClientFactory.CreateClient();
            // When this timeout elapses it surfaces as OperationCanceledException while ct is not
            // cancelled, and the catch below treats it as an outage.
            client.Timeout = TimeSpan.FromSeconds(15);

            // TrimEnd keeps a base ending in '/' from producing "//api/auth/...".
            using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl.TrimEnd('/') + WhoAmIPath);
            // Without validation, the tokens are sent exactly as received and are not parsed as
            // header syntax first.
            request.Headers.TryAddWithoutValidation(HeaderNames.Authorization, "Bearer " + deviceToken);
            request.Headers.TryAddWithoutValidation(AppDeviceAuthenticationDefaults.UserTokenHeader, userToken);

            using var response = await client.SendAsync(request, ct);

            if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            {
                // The sync API refused both tokens; this is a refusal, not a query we failed to ask.
                var refusal = await TryReadAsync(response, ct);
                _logger.LogInformation("App device caller refused by the sync API: {Status} {Code}",
                    (int)response.StatusCode, refusal?.Code);
                // The sync API's own code is passed on when it sent one, but the user always sees
                // the sign-in-again text.
                return AppDeviceCaller.Fail(refusal?.Code ?? "refused", SignInAgainMessage);
            }

            // Any other non-success status, 404 and 5xx included, counts as an outage. The caller
            // gets 503 and no failed attempt is counted.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("whoami answered {Status}", (int)response.StatusCode);
                return AppDeviceCaller.Fail("unreachable", UnreachableMessage);
            }

            var answer = await TryReadAsync(response, ct);
            // A success status still needs Success, a user id and an organisation above 0. An
            // empty or unreadable body becomes a refusal, and that counts against the address.
            if (answer is not { Success: true, UserId.Length: > 0, OrganizationId: > 0 })
            {
                return AppDeviceCaller.Fail("refused", SignInAgainMessage);
            }

            var caller = new AppDeviceCaller(answer.UserId, answer.OrganizationId, null, null);
            // Kept for CacheLifetime per token pair; the handler still checks the local user on
            // every request, cached or not.
            _cache.Set(cacheKey, caller, CacheLifetime);
            return caller;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The sync API did not answer in time; that is an upstream fault, not this caller's.
            return AppDeviceCaller.Fail("unreachable", UnreachableMessage);
        }
        catch (HttpRequestException ex)
        {
            // Connection failures are treated as an outage, not a refusal, so they never count
            // against the address.
            _logger.LogWarning(ex, "whoami unreachable");
            return AppDeviceCaller.Fail("unreachable", UnreachableMessage);
        }
    }

    /// <summary>
    /// The answer's wire shape, read with the <see cref="JsonSerializerDefaults.Web"/> policy of <c>Json</c>.
    /// </summary>
    private sealed class WhoAmIAnswer
    {
        public bool Success { get; set; }
        public string? UserId { get; set; }
        public int OrganizationId { get; set; }
        /// <summary>
        /// Read only from 401/403 bodies, to pass on the sync API's refusal code.
        /// </summary>
        public string? Code { get; set; }
    }

    /// <summary>
    /// An answer is read best-effort: a body that does not fit <see cref="WhoAmIAnswer"/> is no answer at all.
    /// </summary>
    private static async Task<WhoAmIAnswer?> TryReadAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            // A malformed or empty body throws JsonException, and a non-JSON content type throws
            // NotSupportedException; both come back as null. A literal JSON null also yields null.
            return await response.Content.ReadFromJsonAsync<WhoAmIAnswer>(Json, ct);
        }
        catch (JsonException) { return null; }
        catch (NotSupportedException) { return null; }
    }

    /// <summary>
    /// The two tokens hashed together, so that neither token is held in the cache key itself.
    /// </summary>
    public static string CacheKey(string deviceToken, string userToken)
    {
        // The separator keeps ("ab","c") and ("a","bc") from hashing to the same key.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(deviceToken + "\n" + userToken));
        // The key is the prefix plus 64 hex characters, whatever the token lengths.
        return "appdevice:" + Convert.ToHexString(hash);
    }
}
