/*
 * Builds problem-details bodies (status, title, detail, the request path as the instance, and a
 * trace id) and either writes them straight to the response or wraps them in an MVC result. Both
 * routes share Create, so the bodies match.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;

namespace Flex.Api;

/// <summary>
/// Writes <c>application/problem+json</c> responses for API endpoints that fail outside the MVC
/// result-filter pipeline.
/// </summary>
public static class ApiProblem
{
    public const string ContentType = "application/problem+json";

    /// <summary>
    /// Web defaults serialize the properties with camelCase names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static Task WriteAsync(HttpContext context, int statusCode, string title, string? detail = null)
    {
        // Once the response has started, the status and content type can no longer change, so
        // nothing is written.
        if (context.Response.HasStarted)
        {
            return Task.CompletedTask;
        }

        context.Response.StatusCode = statusCode;
        var problem = Create(context, statusCode, title, detail);
        return context.Response.WriteAsJsonAsync(problem, Json, ContentType, context.RequestAborted);
    }

    /// <summary>An MVC <see cref="ObjectResult"/> carrying the problem body — use this from controllers.</summary>
    public static ObjectResult Result(HttpContext context, int statusCode, string title, string? detail = null) =>
        new(Create(context, statusCode, title, detail)) { StatusCode = statusCode, ContentTypes = { ContentType } };

    private static ProblemDetails Create(HttpContext context, int statusCode, string title, string? detail)
    {
        var problem = new ProblemDetails
        {
            Status = statusCode,
            Title = title,
            Detail = detail,
            Instance = context.Request.Path,
        };
        // The current Activity id is used first so the trace id matches distributed tracing. The
        // per-request TraceIdentifier is the fallback when no Activity is running.
        problem.Extensions["traceId"] = Activity.Current?.Id ?? context.TraceIdentifier;
        return problem;
    }
}
