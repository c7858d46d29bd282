/*
 * Times each request that passes the API check and, after the rest of the pipeline has run, saves
 * one log row through a service scope of its own. For an /mcp POST, the JSON-RPC body is read and
 * rewound before the request goes on, so the endpoint still receives it whole. An exception from
 * later middleware is logged as 500 and rethrown. A failure while saving the row only produces a
 * warning.
 */
using System.Diagnostics;
using System.Text.Json;
using Flex.Api;
using Flex.Api.Authentication;
using Flex.Data;
using Flex.Models;

namespace Flex.Middleware;

/// <summary>
/// Writes one <see cref="ApiRequestLog"/> row for every <c>/api/v1</c> and <c>/mcp</c> request: the key
/// and organization it ran as, method, path, status, duration and remote address; for <c>/mcp</c> also
/// the JSON-RPC method and, on <c>tools/call</c>, the tool. <c>GET /api/v1/activity</c> reads these
/// rows. A failure to log never fails the request.
/// </summary>
public sealed class ApiRequestLogMiddleware
{
    private readonly RequestDelegate _next;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<ApiRequestLogMiddleware> _logger;

    public ApiRequestLogMiddleware(RequestDelegate next, IServiceScopeFactory scopeFactory, ILogger<ApiRequestLogMiddleware> logger)
    {
        _next = next;
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // Requests outside the API surface pass straight through, with no timing and no row.
        if (!FlexApiRateLimitState.IsApi(context))
        {
            await _next(context);
            return;
        }

        // The MCP body is read before _next so the method and tool are known even if the handler
        // fails. The stopwatch starts afterwards, so DurationMs leaves out the parse time.
        var (mcpMethod, mcpTool) = context.Request.Path.StartsWithSegments("/mcp")
            ? await ReadMcpCallAsync(context.Request)
            : (null, null);
        var started = Stopwatch.GetTimestamp();
        var failed = false;
        try
        {
            await _next(context);
        }
        catch
        {
            // The response status may still read 200 here, so a thrown request is recorded as 500.
            // The bare throw keeps the original stack trace.
            failed = true;
            throw;
        }
        finally
        {
            await WriteAsync(context, failed ? StatusCodes.Status500InternalServerError : context.Response.StatusCode,
                (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds, mcpMethod, mcpTool);
        }
    }

    private async Task WriteAsync(HttpContext context, int status, long durationMs, string? mcpMethod, string? mcpTool)
    {
        try
        {
            var user = context.User;
            // Claims from an accepted key come first, and the rejection record fills in the
            // organization, key and prefix when a key was refused. A 401 with no recorded reason
            // is labelled by whether an Authorization header was sent.
            var rejection = ApiKeyRejection.From(context);
            var row = new ApiRequestLog
            {
                OrganizationId = int.TryParse(user.FindFirst("OrganizationId")?.Value, out var org) ? org : rejection?.OrganizationId,
                ApiKeyId = int.TryParse(user.FindFirst("ApiKeyId")?.Value, out var key) ? key : rejection?.ApiKeyId,
                KeyPrefix = user.FindFirst("ApiKeyPrefix")?.Value ?? rejection?.Prefix,
                Method = context.Request.Method,
                Path = Truncate(context.Request.Path.Value ?? "/", 2048)!,
                McpMethod = mcpMethod,
                McpTool = mcpTool,
                StatusCode = status,
                AuthFailure = rejection?.Reason
                    ?? (status == StatusCodes.Status401Unauthorized
                        ? (context.Request.Headers.ContainsKey("Authorization") ? "invalid_key" : "missing_key")
                        : null),
                DurationMs = durationMs,
                RemoteIp = Truncate(context.Connection.RemoteIpAddress?.ToString(), 64),
                TimestampUtc = DateTime.UtcNow,
            };

            // A scope of its own: the request's context may hold a failed unit of work.
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            db.ApiRequestLogs.Add(row);
            await db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            // The error stays here because WriteAsync runs in a finally block, and a save failure
            // must neither fail the request nor replace an exception already being rethrown.
            _logger.LogWarning(ex, "Could not write the API request log for {Method} {Path}", context.Request.Method, context.Request.Path);
        }
    }

    /// <summary>The JSON-RPC method of an MCP POST (the first of a batch) and the tool a <c>tools/call</c> names.</summary>
    private static async Task<(string?, string?)> ReadMcpCallAsync(HttpRequest request)
    {
        if (!HttpMethods.IsPost(request.Method))
            return (null, null);

        request.EnableBuffering();
        try
        {
            using var doc = await JsonDocument.ParseAsync(request.Body, cancellationToken: request.HttpContext.RequestAborted);
            // Only the first message of a batch is read. An empty array or a non-object leaves
            // both values null.
            var message = doc.RootElement.ValueKind == JsonValueKind.Array && doc.RootElement.GetArrayLength() > 0
                ? doc.RootElement[0]
                : doc.RootElement;
            if (message.ValueKind != JsonValueKind.Object
                || !message.TryGetProperty("method", out var method) || method.ValueKind != JsonValueKind.String)
                return (null, null);

            string? tool = null;
            if (method.GetString() == "tools/call"
                && message.TryGetProperty("params", out var parameters) && parameters.ValueKind == JsonValueKind.Object
                && parameters.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String)
                tool = name.GetString();
            // The tool stays null unless the method is tools/call and params.name is a string.
            // Both values are cut to ApiRequestLog.MaxMcpNameLength.
            return (Truncate(method.GetString(), ApiRequestLog.MaxMcpNameLength), Truncate(tool, ApiRequestLog.MaxMcpNameLength));
        }
        catch (JsonException)
        {
            return (null, null);
        }
        finally
        {
            // The rewind runs on every path, including a JSON parse error, so the next reader
            // starts at the first byte.
            request.Body.Position = 0;
        }
    }

    /// <summary>
    /// Null, empty and short strings come back unchanged. Longer ones keep their first max
    /// characters.
    /// </summary>
    private static string? Truncate(string? value, int max) => value is { Length: > 0 } && value.Length > max ? value[..max] : value;
}
