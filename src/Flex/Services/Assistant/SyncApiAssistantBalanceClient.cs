/*
 * Turns each assistant balance, usage, settings and top-up operation into a JSON POST to the Sync
 * API, authenticated with the bearer token from the device registration. The public methods only
 * pick a path and build an anonymous body; PostBalanceAsync and PostTopUpAsync send it through
 * PostAsync and map the returned DTOs to AssistantBalanceInfo or AssistantTopUpResult. A device
 * without a token, an empty base URL, a non-success status or an exception during the request all
 * yield null instead of an error, so callers must treat null as "no answer".
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace Flex.Services.Assistant;

/// <summary>
/// Calls the Flex Sync API's assistant billing endpoints (/api/sync/assistant/balance,
/// /usage and the top-up/settings endpoints) with the local device's API token.
/// </summary>
public sealed class SyncApiAssistantBalanceClient : IAssistantBalanceClient
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IDeviceRegistrationService _deviceRegistration;
    private readonly ILogger<SyncApiAssistantBalanceClient> _logger;

    public SyncApiAssistantBalanceClient(
        IHttpClientFactory httpClientFactory,
        IDeviceRegistrationService deviceRegistration,
        ILogger<SyncApiAssistantBalanceClient> logger)
    {
        _httpClientFactory = httpClientFactory;
        _deviceRegistration = deviceRegistration;
        _logger = logger;
    }

    /// <summary>
    /// The two arguments form the whole request body.
    /// </summary>
    public Task<AssistantBalanceInfo?> GetBalanceAsync(Guid organizationSyncId, string userEmail, CancellationToken ct = default) =>
        PostBalanceAsync("/api/sync/assistant/balance", new { userEmail, organizationSyncId }, ct);

    /// <summary>
    /// The default turnId is sent as JSON null rather than as an empty Guid, so the server gets no
    /// turn identifier.
    /// </summary>
    public Task<AssistantBalanceInfo?> ReportUsageAsync(
        Guid organizationSyncId,
        string userEmail,
        decimal costUsd,
        long inputTokens,
        long outputTokens,
        Guid turnId = default,
        CancellationToken ct = default) =>
        PostBalanceAsync(
            "/api/sync/assistant/usage",
            new { userEmail, organizationSyncId, costUsd, inputTokens, outputTokens, turnId = turnId == Guid.Empty ? (Guid?)null : turnId },
            ct);

    public Task<AssistantBalanceInfo?> UpdateSettingsAsync(
        Guid organizationSyncId,
        string userEmail,
        bool autoTopUpEnabled,
        bool requireApproval,
        decimal topUpAmountUsd,
        decimal autoTopUpMonthlyCapUsd,
        CancellationToken ct = default) =>
        PostBalanceAsync(
            "/api/sync/assistant/settings",
            new { userEmail, organizationSyncId, autoTopUpEnabled, requireApproval, topUpAmountUsd, autoTopUpMonthlyCapUsd },
            ct);

    /// <summary>
    /// A null amountUsd is serialized as null, and returnUrl is passed through unchanged.
    /// </summary>
    public Task<AssistantTopUpResult?> BuyTopUpAsync(
        Guid organizationSyncId,
        string userEmail,
        decimal? amountUsd,
        string returnUrl,
        CancellationToken ct = default) =>
        PostTopUpAsync(
            "/api/sync/assistant/top-up",
            new { userEmail, organizationSyncId, amountUsd, returnUrl },
            ct);

    public Task<AssistantTopUpResult?> AutoTopUpAsync(
        Guid organizationSyncId,
        string userEmail,
        CancellationToken ct = default) =>
        PostTopUpAsync("/api/sync/assistant/auto-top-up", new { userEmail, organizationSyncId }, ct);

    public Task<AssistantTopUpResult?> ApproveTopUpAsync(
        Guid organizationSyncId,
        string userEmail,
        CancellationToken ct = default) =>
        PostTopUpAsync("/api/sync/assistant/approve-top-up", new { userEmail, organizationSyncId }, ct);

    public Task<AssistantTopUpResult?> DismissTopUpAsync(
        Guid organizationSyncId,
        string userEmail,
        CancellationToken ct = default) =>
        PostTopUpAsync("/api/sync/assistant/dismiss-top-up", new { userEmail, organizationSyncId }, ct);

    /// <summary>
    /// Null from PostAsync, whether the call was skipped, failed or the body was JSON null, stays
    /// null; otherwise ToInfo maps the DTO.
    /// </summary>
    private async Task<AssistantBalanceInfo?> PostBalanceAsync(string path, object body, CancellationToken ct)
    {
        var dto = await PostAsync<BalanceDto>(path, body, ct);
        return dto is null ? null : ToInfo(dto);
    }

    private async Task<AssistantTopUpResult?> PostTopUpAsync(string path, object body, CancellationToken ct)
    {
        var dto = await PostAsync<TopUpDto>(path, body, ct);
        if (dto is null)
            return null;

        // A top-up response may lack a balance; Balance on the result is then null while the other
        // fields are still copied.
        return new AssistantTopUpResult(
            dto.Ok,
            dto.Error,
            dto.Url,
            dto.Charged,
            dto.Balance is null ? null : ToInfo(dto.Balance));
    }

    /// <summary>
    /// Posts to the Flex Sync API with the local device's bearer token. Returns null when the
    /// device isn't connected or the call fails.
    /// </summary>
    private async Task<T?> PostAsync<T>(string path, object body, CancellationToken ct) where T : class
    {
        // Registration is read on each call, so connecting or disconnecting the device takes
        // effect on the next request.
        var device = _deviceRegistration.GetRegistrationInfo();
        if (device is null || string.IsNullOrEmpty(device.ApiToken))
        {
            _logger.LogWarning("Assistant call {Path} skipped: this device isn't connected to Flex Sync.", path);
            return null;
        }

        // An empty base URL skips the call without logging, unlike the missing-token case above.
        var baseUrl = SyncEndpoint.BaseUrl;
        if (string.IsNullOrEmpty(baseUrl))
            return null;

        try
        {
            using var client = _httpClientFactory.CreateClient("SyncApi");
            // The token is set on this HttpClient instance's default headers; the factory returns
            // a new instance for each CreateClient call.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", device.ApiToken);

            // The path is concatenated onto the base URL as is, and the body is serialized with
            // System.Net.Http.Json's web defaults.
            using var response = await client.PostAsJsonAsync(baseUrl + path, body, ct);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Assistant {Path} returned {Status}", path, (int)response.StatusCode);
                return null;
            }

            // Web defaults match property names case-insensitively; fields missing from the
            // response keep false, 0 or null.
            return await response.Content.ReadFromJsonAsync<T>(ct);
        }
        catch (Exception ex)
        {
            // Any exception, cancellation through ct included, is logged as a warning and returned
            // as null instead of propagating.
            _logger.LogWarning(ex, "Assistant {Path} failed", path);
            return null;
        }
    }

    /// <summary>
    /// All fields are copied; only ExhaustedAction gets a default, "HardStop", when the server
    /// sends it null or empty.
    /// </summary>
    private static AssistantBalanceInfo ToInfo(BalanceDto dto) => new(
        dto.Ok,
        dto.Error,
        dto.CanStartTurn,
        dto.Exhausted,
        dto.RemainingUsd,
        dto.TotalUsd,
        dto.UsageBarFraction,
        string.IsNullOrEmpty(dto.ExhaustedAction) ? "HardStop" : dto.ExhaustedAction,
        dto.AutoTopUpEnabled,
        dto.RequireTopUpApproval,
        dto.TopUpAmountUsd,
        dto.AutoTopUpMonthlyCapUsd,
        dto.PendingTopUpRequestedUtc,
        dto.Suspended,
        dto.GlobalPaused,
        dto.MonthlyLimitUsd,
        dto.TrialIncludedCapUsd);

    /// <summary>
    /// Shape of the balance JSON, also nested inside top-up responses; settable properties let the
    /// deserializer fill it.
    /// </summary>
    private sealed class BalanceDto
    {
        public bool Ok { get; set; }
        public string? Error { get; set; }
        public bool CanStartTurn { get; set; }
        public bool Exhausted { get; set; }
        public decimal RemainingUsd { get; set; }
        public decimal TotalUsd { get; set; }
        public double UsageBarFraction { get; set; }
        public string? ExhaustedAction { get; set; }
        public bool AutoTopUpEnabled { get; set; }
        public bool RequireTopUpApproval { get; set; }
        public decimal TopUpAmountUsd { get; set; }
        public decimal AutoTopUpMonthlyCapUsd { get; set; }
        public DateTime? PendingTopUpRequestedUtc { get; set; }
        public bool Suspended { get; set; }
        public bool GlobalPaused { get; set; }
        public decimal? MonthlyLimitUsd { get; set; }
        public decimal? TrialIncludedCapUsd { get; set; }
    }

    /// <summary>
    /// Top-up response shape; Url and Balance are optional, so both can come back null.
    /// </summary>
    private sealed class TopUpDto
    {
        public bool Ok { get; set; }
        public string? Error { get; set; }
        public string? Url { get; set; }
        public bool Charged { get; set; }
        public BalanceDto? Balance { get; set; }
    }
}
