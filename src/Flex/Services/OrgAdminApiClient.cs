/*
 * Builds and sends one admin request per SendAsync call to the sync server and turns every outcome
 * into an OrgAdminApiResponse. The order of checks is: no client gives NotConnected, a success
 * code gives Ok, any other code gives Rejected with the server's error and code, and a transport
 * failure gives Unreachable.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Flex.Services;

/// <summary>
/// Sends organization admin calls to the sync server's <c>/api/sync/admin/{path}</c> routes, with this
/// device's token, the acting administrator in <c>X-Admin-Email</c> and, when this device holds one,
/// that administrator's session token in <c>X-User-Token</c>. Outcomes are statuses, not exceptions.
/// </summary>
public sealed class OrgAdminApiClient : IOrgAdminApiClient
{
    public const string RoutePrefix = "/api/sync/admin/";

    /// <summary>
    /// Web defaults use camelCase names for request bodies.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly ISyncApiClientAccessor _clients;
    private readonly ISyncUserSessionStore _sessions;
    private readonly ILogger<OrgAdminApiClient> _logger;

    public OrgAdminApiClient(ISyncApiClientAccessor clients, ISyncUserSessionStore sessions, ILogger<OrgAdminApiClient> logger)
    {
        _clients = clients;
        _sessions = sessions;
        _logger = logger;
    }

    public async Task<OrgAdminApiResponse> SendAsync(HttpMethod method, string path, string adminEmail, object? body = null, CancellationToken ct = default)
    {
        // A null handle means no sync client can be created, so NotConnected is returned with
        // status 0 and no request is sent.
        using var handle = _clients.TryCreate(TimeSpan.FromSeconds(30));
        if (handle is null)
            return new OrgAdminApiResponse(OrgAdminApiStatus.NotConnected, 0, null, null);

        var userToken = await _sessions.GetAsync(adminEmail, ct);
        // Leading slashes are trimmed so the path joins the prefix with exactly one slash.
        using var request = new HttpRequestMessage(method, handle.BaseUrl + RoutePrefix + path.TrimStart('/'));
        request.Headers.Add("X-Admin-Email", adminEmail);
        if (!string.IsNullOrEmpty(userToken))
            request.Headers.Add("X-User-Token", userToken);
        if (method != HttpMethod.Get)
            request.Content = JsonContent.Create(body, options: Json);

        try
        {
            using var response = await handle.Client.SendAsync(request, ct);
            var text = await response.Content.ReadAsStringAsync(ct);
            // The body is kept only if it starts with { or [ after whitespace, which is all
            // LooksLikeJson checks.
            var json = LooksLikeJson(text) ? text : null;
            if (response.IsSuccessStatusCode)
                return new OrgAdminApiResponse(OrgAdminApiStatus.Ok, (int)response.StatusCode, null, json, null, userToken != null);

            string? error = null, code = null;
            if (json != null)
            {
                try
                {
                    using var doc = JsonDocument.Parse(json);
                    if (doc.RootElement.ValueKind == JsonValueKind.Object)
                    {
                        // The message is taken from "error", or from "message" when "error" is
                        // absent. Both are read only when they are strings.
                        error = Str(doc.RootElement, "error") ?? Str(doc.RootElement, "message");
                        code = Str(doc.RootElement, "code");
                    }
                }
                catch (JsonException) { }
            }
            _logger.LogWarning("Admin call {Method} {Path} refused: {Status} {Code}", method, path, (int)response.StatusCode, code);
            return new OrgAdminApiResponse(OrgAdminApiStatus.Rejected, (int)response.StatusCode, error, json, code, userToken != null);
        }
        catch (Exception e) when ((e is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            _logger.LogWarning(e, "Admin call {Method} {Path}: server unreachable", method, path);
            return new OrgAdminApiResponse(OrgAdminApiStatus.Unreachable, 0, null, null, null, userToken != null);
        }
    }

    private static bool LooksLikeJson(string text)
    {
        var t = text.TrimStart();
        return t.StartsWith('{') || t.StartsWith('[');
    }

    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
