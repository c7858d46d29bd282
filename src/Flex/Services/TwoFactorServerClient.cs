/*
 * Sends two-factor requests to the sync server and turns the answers into result objects.
 * VerifySignInAsync posts a sign-in ticket with a code and deserializes the reply straight into
 * ServerSignInVerification. Every management call goes through SendAsync instead, which posts to
 * /api/auth/two-factor/{action} with the account's stored session token and returns a result
 * together with the parsed JSON root. Callers read extra fields from that root with Str, Bool and
 * Codes only after a success. GetStatusAsync and the setting-changing calls then bring the local
 * user row in line through MirrorEnabledAsync, and the changing calls first save the session token
 * the server returns.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// Two-factor held on the sync server, where the user row lives. Two halves:
/// <para><b>Completing a sign-in</b> (<c>two-factor/verify</c>) — presents the server's ticket with a code.</para>
/// <para><b>Managing your own</b> (<c>/api/auth/two-factor/*</c>) — status, authenticator key, enable, disable,
/// authenticator reset and recovery-code regeneration, sent on the account's behalf with its session token.</para>
/// <para>The recovery codes and the authenticator live on the server. Locally only the enabled flag is mirrored
/// and the session token is stored after the server rotates it.</para>
/// </summary>
public sealed class TwoFactorServerClient : ITwoFactorServerClient
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reads, which match the lowercase
    /// property names the server sends.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly ISyncApiClientAccessor _clients;
    private readonly ISyncUserSessionStore _sessions;
    private readonly ApplicationDbContext _db;
    private readonly ILogger<TwoFactorServerClient> _logger;

    public TwoFactorServerClient(
        ISyncApiClientAccessor clients,
        ISyncUserSessionStore sessions,
        ApplicationDbContext db,
        ILogger<TwoFactorServerClient> logger)
    {
        _clients = clients;
        _sessions = sessions;
        _db = db;
        _logger = logger;
    }

    /// <summary>True when this deployment's sign-in, and its two-factor settings, live on a sync server rather
    /// than in its own user table: sync is enabled and the deployment is neither web hosted nor a sandbox.</summary>
    public static bool IsServerHeld(IConfiguration configuration) =>
        configuration.GetValue<bool>("Sync:Enabled")
        // A hosted deployment always uses the LOCAL two-factor client
        && !configuration.GetValue<bool>("Hosting:WebHosted")
        && !configuration.GetValue<bool>("Hosting:Sandbox");

    /// <summary>Completes a sign-in one factor short — presents the server's signed ticket with a code.</summary>
    public async Task<ServerSignInVerification> VerifySignInAsync(
        string ticket, string? code, string? recoveryCode, CancellationToken ct = default)
    {
        // A null handle means no client could be created, and it is reported as a connection error
        // rather than a refused factor.
        using var handle = _clients.TryCreate(TimeSpan.FromSeconds(20));
        if (handle is null)
        {
            return new ServerSignInVerification
            {
                Success = false,
                IsConnectionError = true,
                Error = "This device is not registered with the sync server.",
            };
        }

        try
        {
            using var response = await handle.Client.PostAsJsonAsync(
                handle.BaseUrl + "/api/auth/two-factor/verify",
                new { ticket, code, recoveryCode },
                Json,
                ct);

            var body = await response.Content.ReadAsStringAsync(ct);

            // This check runs before parsing, so a superseded-device reply always gets the fixed
            // device_token_superseded code and carries the bearer that was sent.
            if (DeviceRevocationFlag.IsSupersededResponse(response.StatusCode, body))
            {
                return new ServerSignInVerification
                {
                    Success = false,
                    Code = "device_token_superseded",
                    Error = "This device needs to reconnect to the sync server. Sign in again.",
                    SentDeviceToken = handle.Client.DefaultRequestHeaders.Authorization?.Parameter,
                };
            }

            ServerSignInVerification? result = null;
            // Text that is not JSON leaves result null, and so does the JSON literal null; both
            // fall through to the unexpected-response branch.
            try { result = JsonSerializer.Deserialize<ServerSignInVerification>(body, Json); }
            catch (JsonException) { }

            // An unparseable reply is flagged as a connection error that quotes the HTTP status,
            // e.g. a 502 proxy page gives "Unexpected response from server (502).".
            if (result is null)
            {
                return new ServerSignInVerification
                {
                    Success = false,
                    IsConnectionError = true,
                    Error = $"Unexpected response from server ({(int)response.StatusCode}).",
                };
            }

            // Success needs both the body's flag and a 2xx status, so a 400 whose body says
            // success true still fails; Error and Code pass through unchanged.
            result.Success = result.Success && response.IsSuccessStatusCode;
            return result;
        }
        catch (Exception e) when ((e is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            // Only transport failures and timeouts reach this branch; a cancellation from the
            // caller's own token is not caught and propagates to the caller.
            _logger.LogWarning(e, "two-factor verify unreachable");
            return new ServerSignInVerification { Success = false, IsConnectionError = true, Error = "Could not reach the server." };
        }
    }

    /// <inheritdoc />
    public async Task<ServerTwoFactorResult> GetStatusAsync(ApplicationUser user, CancellationToken ct = default)
    {
        // root is null on unreachable or unparseable replies, so the status is built only from a
        // successful object body.
        var (result, root) = await SendAsync(user, "status", null, ct);
        if (!result.Succeeded || root is null) return result;

        var r = root.Value;
        // Missing or non-boolean flags read as false and a missing or non-integer
        // recoveryCodesLeft reads as 0, e.g. {"twoFactorEnabled":true} gives true, false, 0,
        // false.
        var status = new ServerTwoFactorStatus(
            Bool(r, "twoFactorEnabled"),
            Bool(r, "hasAuthenticator"),
            r.TryGetProperty("recoveryCodesLeft", out var left) && left.TryGetInt32(out var n) ? n : 0,
            Bool(r, "organizationRequiresTwoFactor"));

        // The server's answer overwrites the local flag, and the database is written only when the
        // two differ.
        await MirrorEnabledAsync(user, status.TwoFactorEnabled, ct);
        return result with { Status = status };
    }

    /// <inheritdoc />
    public async Task<ServerTwoFactorResult> GetAuthenticatorKeyAsync(ApplicationUser user, CancellationToken ct = default)
    {
        var (result, root) = await SendAsync(user, "authenticator-key", null, ct);
        if (!result.Succeeded || root is null) return result;
        // SharedKey is null when the body has no string sharedKey.
        return result with { SharedKey = Str(root.Value, "sharedKey") };
    }

    /// <inheritdoc />
    public async Task<ServerTwoFactorResult> EnableAsync(
        ApplicationUser user, string code, string currentPassword, CancellationToken ct = default)
    {
        var (result, root) = await SendAsync(user, "enable", new { code, currentPassword }, ct);
        if (!result.Succeeded || root is null) return result;

        // The rotated token and the enabled flag are stored locally before the codes are handed
        // back.
        await AfterStampRotationAsync(user, root.Value, enabled: true, ct);
        // The recovery codes are returned to the caller and are not saved here.
        return result with { RecoveryCodes = Codes(root.Value) };
    }

    /// <inheritdoc />
    public async Task<ServerTwoFactorResult> DisableAsync(
        ApplicationUser user, string? code, string? recoveryCode, CancellationToken ct = default)
    {
        var (result, root) = await SendAsync(user, "disable", new { code, recoveryCode }, ct);
        // Only a success saves the new token and clears the local flag; a failure is returned
        // untouched.
        if (result.Succeeded && root is not null)
            await AfterStampRotationAsync(user, root.Value, enabled: false, ct);
        return result;
    }

    /// <inheritdoc />
    public async Task<ServerTwoFactorResult> ResetAuthenticatorAsync(
        ApplicationUser user, string? code, string? recoveryCode, CancellationToken ct = default)
    {
        var (result, root) = await SendAsync(user, "reset-authenticator", new { code, recoveryCode }, ct);
        // A reset is mirrored locally as disabled, the same as a disable, after the server's token
        // is saved.
        if (result.Succeeded && root is not null)
            await AfterStampRotationAsync(user, root.Value, enabled: false, ct);
        return result;
    }

    /// <inheritdoc />
    public async Task<ServerTwoFactorResult> RegenerateRecoveryCodesAsync(
        ApplicationUser user, string code, CancellationToken ct = default)
    {
        var (result, root) = await SendAsync(user, "recovery-codes", new { code }, ct);
        // Regenerating codes changes no local state; only the new codes come back.
        if (!result.Succeeded || root is null) return result;
        return result with { RecoveryCodes = Codes(root.Value) };
    }

    /// <inheritdoc />
    public async Task MirrorEnabledAsync(ApplicationUser user, bool enabled, CancellationToken ct = default)
    {
        // Returns early when the flag already matches, so repeated status reads cause no writes.
        if (user.TwoFactorEnabled == enabled) return;

        user.TwoFactorEnabled = enabled;
        var entry = _db.Entry(user);
        // A detached user is attached first so this context can track it and save the change.
        if (entry.State == EntityState.Detached)
        {
            _db.Users.Attach(user);
            entry = _db.Entry(user);
        }
        // For a freshly attached user, SaveChanges then updates only this column instead of the
        // whole row.
        entry.Property(u => u.TwoFactorEnabled).IsModified = true;

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Both the local session token and the enabled flag follow a change the server made.</summary>
    private async Task AfterStampRotationAsync(ApplicationUser user, JsonElement root, bool enabled, CancellationToken ct)
    {
        // The token is taken from the reply's userToken string field and saved before the flag is
        // mirrored.
        await _sessions.SaveAsync(user.Id, Str(root, "userToken"), ct);
        await MirrorEnabledAsync(user, enabled, ct);
    }

    /// <summary>Sends one request to the server, authenticating as the account.</summary>
    private async Task<(ServerTwoFactorResult Result, JsonElement? Root)> SendAsync(
        ApplicationUser user, string action, object? body, CancellationToken ct)
    {
        // Reported as Unreachable with a null root, so every caller returns before it reads any
        // fields.
        using var handle = _clients.TryCreate(TimeSpan.FromSeconds(20));
        if (handle is null)
            return (new ServerTwoFactorResult(false, "This device is not connected to the sync server.", Unreachable: true), null);

        // The account's session token travels with the request.
        var token = await _sessions.GetAsync(user.Email, ct);

        try
        {
            // With no stored token the request goes out without X-User-Token, and the server's
            // reply decides the outcome.
            if (!string.IsNullOrEmpty(token))
                handle.Client.DefaultRequestHeaders.Add("X-User-Token", token);

            using var response = await handle.Client.PostAsJsonAsync(
                $"{handle.BaseUrl}/api/auth/two-factor/{action}", body ?? new { }, Json, ct);

            var text = await response.Content.ReadAsStringAsync(ct);

            JsonElement? root = null;
            // Default options are enough because a JsonElement keeps names as written; non-JSON
            // text leaves root null.
            try { root = JsonSerializer.Deserialize<JsonElement>(text); }
            catch (JsonException) { }

            // Success needs a 2xx status and an object body, so a 200 carrying an array or plain
            // text is treated as a refusal.
            if (response.IsSuccessStatusCode && root is { ValueKind: JsonValueKind.Object })
                return (new ServerTwoFactorResult(true), root);

            // default(JsonElement) has ValueKind Undefined, so a body that is not an object skips
            // the error and code lookups.
            var failure = root is { ValueKind: JsonValueKind.Object }
                ? root.Value
                : default;
            var error = failure.ValueKind == JsonValueKind.Object ? Str(failure, "error") : null;
            var code = failure.ValueKind == JsonValueKind.Object ? Str(failure, "code") : null;

            // No submitted factor or secret is written here.
            _logger.LogWarning(
                "Two-factor {Action} refused for {Email}: {Status} {Code}",
                action, user.Email, (int)response.StatusCode, code);

            // The server's own error text wins; otherwise the status is quoted, e.g. a 403 with an
            // empty body gives "The server refused the request (403).".
            return (new ServerTwoFactorResult(
                false, error ?? $"The server refused the request ({(int)response.StatusCode}).", code), root);
        }
        catch (Exception e) when ((e is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            // Transport failures and timeouts not caused by the caller's token become Unreachable
            // with no root.
            _logger.LogWarning(e, "Two-factor {Action} unreachable", action);
            return (new ServerTwoFactorResult(
                false, "Could not reach the server. An internet connection is required to change two-factor settings.",
                Unreachable: true), null);
        }
    }

    /// <summary>
    /// Values that are not strings, such as numbers or JSON null, read as null instead of throwing.
    /// </summary>
    private static string? Str(JsonElement r, string name) =>
        r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Only JSON true counts; false, the string "true" and a missing property all read as false.
    /// </summary>
    private static bool Bool(JsonElement r, string name) =>
        r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Null and empty entries are dropped, so ["a", null, "", "b"] gives ["a", "b"]; a missing or
    /// non-array property gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> Codes(JsonElement r) =>
        r.TryGetProperty("recoveryCodes", out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Select(c => c.GetString()).Where(c => !string.IsNullOrEmpty(c)).Select(c => c!).ToList()
            : Array.Empty<string>();
}
