/*
 * Counts calls per caller in fixed windows and refuses the action with 429 once the caller's count
 * in the current window passes MaxRequests. The counts live on the attribute instance, so every
 * request to the decorated action shares them.
 */
using System.Collections.Concurrent;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Microsoft.AspNetCore.RateLimiting;

/// <summary>
/// Caps one action at <c>maxRequests</c> calls per <c>windowSeconds</c> for each caller (the
/// signed-in user, else the remote address). A call over the cap gets 429 with Retry-After.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
public sealed class RateLimitAttribute : ActionFilterAttribute
{
    private readonly ConcurrentDictionary<string, (DateTime WindowStart, int Count)> _windows = new();

    public RateLimitAttribute(int maxRequests, int windowSeconds)
    {
        MaxRequests = maxRequests;
        Window = TimeSpan.FromSeconds(windowSeconds);
    }

    public int MaxRequests { get; }
    public TimeSpan Window { get; }

    public override void OnActionExecuting(ActionExecutingContext context)
    {
        var http = context.HttpContext;
        var caller = http.User.FindFirstValue(ClaimTypes.NameIdentifier)
            ?? http.Connection.RemoteIpAddress?.ToString() ?? "anonymous";
        var now = DateTime.UtcNow;
        // A caller's first call, or its first call at least Window after its window began, starts
        // a new window at count 1. Any other call adds one. With 2 calls per 60 seconds, a third
        // call 10 seconds in reaches count 3 and is refused.
        var window = _windows.AddOrUpdate(caller, _ => (now, 1),
            (_, w) => now - w.WindowStart >= Window ? (now, 1) : (w.WindowStart, w.Count + 1));
        if (window.Count > MaxRequests)
        {
            // Seconds left in the window, rounded up: 50 in that example. The header never sends
            // less than 1.
            var retryAfter = (int)Math.Ceiling((window.WindowStart + Window - now).TotalSeconds);
            http.Response.Headers["Retry-After"] = Math.Max(retryAfter, 1).ToString();
            context.Result = new StatusCodeResult(StatusCodes.Status429TooManyRequests);
        }
    }
}
