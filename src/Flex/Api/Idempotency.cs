using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Flex.Data;
using Flex.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace Flex.Api;

#region Attributes

/// <summary>
/// TypeFilterAttribute builds the filter per use and resolves its constructor arguments from DI.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
public sealed class IdempotentAttribute : TypeFilterAttribute
{
    public IdempotentAttribute() : base(typeof(IdempotencyFilter))
    {
    }
}

#endregion

#region Idempotency

public sealed class IdempotencyFilter : IAsyncResourceFilter
{
    public const string HeaderName = "Idempotency-Key";
    public const string MissingHeaderDetail = "Idempotency-Key header is required.";
    public const string KeyTooLongDetail = "Idempotency-Key must be between 1 and 128 characters.";
    public const string MismatchDetail = "Idempotency-Key reused with a different request.";

    public const string ReplayedHeaderName = "Idempotent-Replayed";
    public const int MaxKeyLength = 128;

    /// <summary>
    /// How long a replay is guaranteed to work. Deliberately short — an integrator that has
    /// not seen a response in a day has a bigger problem than a lost idempotency record.
    /// </summary>
    public static readonly TimeSpan Retention = TimeSpan.FromHours(24);

    /// <summary>
    /// How long a key can sit with an outcome that never arrived — the response was lost, or
    /// the connection died mid-write. Such a key is treated as abandoned, and the next
    /// request with it is reprocessed. Without this a lost reply is unrecoverable; an
    /// outright deny would turn a dropped connection into a permanent 409.
    /// </summary>
    public static readonly TimeSpan InProgressTimeout = TimeSpan.FromMinutes(5);

    // The stored status code of a claimed key whose outcome has not been recorded yet.
    public const int InProgressStatus = 0;

    public const string InProgressDetail =
        "A request with this Idempotency-Key is still being processed. " +
        "Wait for it to finish, then retry with the same key to get its result.";

    private readonly ApplicationDbContext _db;
    private readonly JsonSerializerOptions _json;
    private readonly ILogger<IdempotencyFilter> _logger;

    public IdempotencyFilter(
        ApplicationDbContext db,
        IOptions<Microsoft.AspNetCore.Mvc.JsonOptions> jsonOptions,
        ILogger<IdempotencyFilter> logger)
    {
        _db = db;
        _json = jsonOptions.Value.JsonSerializerOptions;
        _logger = logger;
    }

    public async Task OnResourceExecutionAsync(
        ResourceExecutingContext context,
        ResourceExecutionDelegate next)
    {
        HttpContext http = context.HttpContext;
        CancellationToken ct = http.RequestAborted;

        // ── 1. The caller must name the request they are retrying ──────────────────────
        string? key = http.Request.Headers[HeaderName].ToString().Trim();
        // A header that is absent or only whitespace trims to empty and is reported as missing.
        if (key.Length == 0)
        {
            context.Result = ApiProblem.Result(http, StatusCodes.Status400BadRequest, "Bad Request", MissingHeaderDetail);
            return;
        }
        if (key.Length > MaxKeyLength)
        {
            context.Result = ApiProblem.Result(http, StatusCodes.Status400BadRequest, "Bad Request", KeyTooLongDetail);
            return;
        }

        // Claims that are absent, non-numeric or not positive all come back null.
        int? apiKeyId = ClaimInt(http.User, "ApiKeyId");
        int? organizationId = ClaimInt(http.User, "OrganizationId");
        if (apiKeyId == null || organizationId == null)
        {
            // API-key auth is the only surface this filter belongs on.
            throw new InvalidOperationException(
                "[Idempotent] requires an API-key principal (ApiKeyId/OrganizationId claims). " +
                "Is the action under ApiV1ControllerBase?");
        }

        // The hash is computed before the lookup, and it rewinds the body so model binding can
        // still read it.
        string hash = await ComputeRequestHashAsync(http.Request, ct);

        // ── 2. Look the key up ──────────────────────────────────────────────────────────
        ApiIdempotencyRecord? existing = await _db.ApiIdempotencyRecords
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(r => r.ApiKeyId == apiKeyId.Value && r.IdempotencyKey == key, ct);

        if (existing != null)
        {
            // A row with status 0 is a claim that never got an outcome, and it is only abandoned
            // after five minutes.
            bool abandoned = existing.ResponseStatusCode == 0
                             && existing.CreatedUtc < DateTime.UtcNow - InProgressTimeout;

            // Expired and abandoned rows both reprocess. Neither refusal is permanent: an
            // orphan that survived forever would dead-letter its key, and an integrator whose
            // response never arrived would never get their reply.
            if (!abandoned && existing.CreatedUtc >= DateTime.UtcNow - Retention)
            {
                // A mismatch is checked before in-progress, so a different request under a live
                // key gets 422 rather than 409.
                if (!string.Equals(existing.RequestHash, hash, StringComparison.Ordinal))
                {
                    context.Result = ApiProblem.Result(http, StatusCodes.Status422UnprocessableEntity,
                        "Unprocessable Entity", MismatchDetail);
                    return;
                }

                if (existing.ResponseStatusCode == 0)
                {
                    context.Result = ApiProblem.Result(http, StatusCodes.Status409Conflict, "Conflict", InProgressDetail);
                    return;
                }

                http.Response.Headers[ReplayedHeaderName] = "true";
                if (!string.IsNullOrEmpty(existing.ResponseLocation))
                    http.Response.Headers.Location = existing.ResponseLocation;
                context.Result = Replay(existing);
                return;
            }

            // Expired or abandoned — reprocess it. The unique index would otherwise refuse
            // to store the new outcome.
            _db.ApiIdempotencyRecords.Remove(existing);
            // The delete is saved on its own before the new claim is inserted, because one
            // SaveChanges holding both could collide on the unique key.
            await _db.SaveChangesAsync(ct);
        }

        // Claim the key before executing. A ResponseStatusCode of 0 marks the claim as in
        // progress; a claim whose outcome is never written falls into the "abandoned" path.
        var record = new ApiIdempotencyRecord
        {
            OrganizationId = organizationId.Value,
            ApiKeyId = apiKeyId.Value,
            IdempotencyKey = key,
            RequestHash = hash,
            ResponseStatusCode = 0,
            ResponseBody = null,
            CreatedUtc = DateTime.UtcNow
        };
        _db.ApiIdempotencyRecords.Add(record);
        try
        {
            // The unique index on the key is what serialises concurrent first requests, so only
            // one insert succeeds.
            await _db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException ex)
        {
            // Lost the race for the same key. Detached, so nothing of this doomed insert is
            // left in the tracker.
            _db.Entry(record).State = EntityState.Detached;
            _logger.LogDebug(ex, "Idempotency-Key already claimed by a concurrent request for key {ApiKeyId}", apiKeyId);
            context.Result = ApiProblem.Result(http, StatusCodes.Status409Conflict, "Conflict", InProgressDetail);
            return;
        }

        // ── 3. Execute the action ──────────────────────────────────────────────────────
        ResourceExecutedContext executed;
        try
        {
            // Any exception from the pipeline frees the claim and then propagates unchanged.
            executed = await next();
        }
        catch
        {
            await ForgetAsync(record);
            throw;
        }

        // ── 4. Record the outcome, or release the claim ────────────────────────────────
        // Anything the action left tracked must not trip the writes below.
        _db.ChangeTracker.Clear();

        // Cancelled or unhandled failures leave nothing to replay, so the key is freed for retry.
        if (executed.Canceled || (executed.Exception != null && !executed.ExceptionHandled))
        {
            await ForgetAsync(record);
            return;
        }

        (int? status, string? body) = Capture(executed.Result);

        // No response at all, a 5xx, or one that must not be stored → release the claim (see
        // IsStorable). A 4xx is worth storing: validation failures and conflicts are
        // decisions, and replaying one without re-executing is the point.
        if (status is not (>= 200 and < 500) || !IsStorable(status.Value))
        {
            await ForgetAsync(record);
            return;
        }

        // The record was detached when the tracker was cleared, so it is reattached with Update
        // below.
        record.ResponseStatusCode = status.Value;
        record.ResponseBody = body;
        // The Location the action set, for replay.
        // Read after execution, which is the first moment the action's own header is visible.
        record.ResponseLocation = CaptureLocation(http.Response, executed.Result);
        try
        {
            _db.ApiIdempotencyRecords.Update(record);
            // CancellationToken.None is used so the outcome is still stored when the client has
            // already disconnected after the action committed.
            await _db.SaveChangesAsync(CancellationToken.None);
        }
        catch (DbUpdateException ex)
        {
            // The action's own work committed, so the response goes out anyway: the client
            // gets its answer, and the worst case is that the key is not replayable.
            _logger.LogWarning(ex,
                "Idempotency outcome for key {ApiKeyId} was not stored; the key will be retryable after {Timeout}",
                apiKeyId, InProgressTimeout);
        }
    }

    /// <summary>
    /// Whether an outcome is worth storing for replay. A 401 depends on the key presented,
    /// and a 403 on its scopes — both can change on the same key, and pinning one for a day
    /// would keep replaying a failure that no longer applies.
    ///
    /// 422 stays storable — unlike 401/403 it is about this request's data, and replaying a
    /// bad request without re-running its validation is the point.
    /// </summary>
    public static bool IsStorable(int statusCode) => statusCode != 401 && statusCode != 403;

    /// <summary>
    /// The Location the action set, from the response headers or a <see cref="CreatedResult"/>.
    /// Captured for replay; dropped over the cap rather than truncated — a cut-off Location
    /// replays as a wrong URL instead of no URL.
    /// </summary>
    private static string? CaptureLocation(HttpResponse response, IActionResult result)
    {
        string? location = response.Headers.Location.ToString();
        if (string.IsNullOrEmpty(location)
            && result is CreatedResult created)
            location = created.Location;

        return !string.IsNullOrEmpty(location)
               && location.Length <= 2048
            ? location
            : null;
    }

    /// <summary>
    /// Frees a key whose request produced nothing storable. If this fails too, the claim
    /// simply waits out <see cref="InProgressTimeout"/>.
    /// </summary>
    private async Task ForgetAsync(ApiIdempotencyRecord record)
    {
        try
        {
            _db.ChangeTracker.Clear();
            _db.ApiIdempotencyRecords.Remove(record);
            // CancellationToken.None is used so the release still runs when the client has already
            // disconnected.
            await _db.SaveChangesAsync(CancellationToken.None);
        }
        catch (DbUpdateException ex)
        {
            _logger.LogWarning(ex,
                "Could not release idempotency slot for key {ApiKeyId}; it expires after {Timeout}",
                record.ApiKeyId, InProgressTimeout);
        }
    }

    /// <summary>
    /// Method + path + query + body — the whole retry shape, no more.
    /// Rewinds the request body afterwards so model binding still sees it.
    /// </summary>
    public static async Task<string> ComputeRequestHashAsync(HttpRequest request, CancellationToken ct = default)
    {
        // Buffering makes the body seekable, so it can be read here and read again by model
        // binding.
        request.EnableBuffering();

        string body;
        using (var reader = new StreamReader(request.Body, Encoding.UTF8, false, 4096, leaveOpen: true))
        {
            body = await reader.ReadToEndAsync(ct);
        }

        if (request.Body.CanSeek)
            request.Body.Position = 0;

        // An example of the material is "POST\n/v1/orders?x=1\n{...}", so the same body on a
        // different path or query hashes differently.
        string material = request.Method + "\n" + request.Path.Value + request.QueryString.Value + "\n" + body;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material))).ToLowerInvariant();
    }

    /// <summary>The action's response as it would be serialized — replayable byte-for-byte.</summary>
    private (int? Status, string? Body) Capture(IActionResult? result) => result switch
    {
        JsonResult r => (r.StatusCode ?? StatusCodes.Status200OK, Serialize(r.Value)),
        ObjectResult r => (r.StatusCode ?? StatusCodes.Status200OK, Serialize(r.Value)),
        ContentResult r => (r.StatusCode ?? StatusCodes.Status200OK, r.Content),
        StatusCodeResult r => (r.StatusCode, null),
        EmptyResult => (StatusCodes.Status200OK, null),
        _ => (null, null)
    };

    private string? Serialize(object? value)
        => value is null ? null : JsonSerializer.Serialize(value, value.GetType(), _json);

    /// <summary>
    /// A null body replays as a bare status with no content.
    /// </summary>
    private static IActionResult Replay(ApiIdempotencyRecord record)
    {
        if (record.ResponseBody == null)
            return new StatusCodeResult(record.ResponseStatusCode);

        return new ContentResult
        {
            StatusCode = record.ResponseStatusCode,
            Content = record.ResponseBody,
            ContentType = record.ResponseStatusCode >= StatusCodes.Status400BadRequest
                ? "application/problem+json"
                : "application/json"
        };
    }

    private static int? ClaimInt(System.Security.Claims.ClaimsPrincipal user, string claimType)
        => int.TryParse(user.FindFirstValue(claimType), out int v) && v > 0 ? v : null;
}

#endregion
