using System.Security.Claims;
using System.Text.Json;
using Flex.Services.Billing;

namespace Flex.Middleware;

/// <summary>
/// Enforces the billing contract of <see cref="OrgBillingRules"/>: a Suspended organization is
/// read-only. Reads pass; a write by a member of a suspended organization is refused with 402 and
/// the error code <see cref="OrgBillingRules.SuspendedErrorCode"/> for JSON and API callers, and
/// sent to the billing page for a browser form post. Billing, sign-in/out and the error pages stay
/// writable so the organization can restore billing. Runs after authentication.
/// </summary>
public class BillingStatusMiddleware
{
    /// <summary>Each entry also allows the paths beneath it.</summary>
    private static readonly string[] AllowedPrefixes =
    {
        "/Billing",
        "/Account/Login",
        "/Account/Logout",
        "/Account/LogoutRedirect",
        "/Error",
        "/health",
    };

    private const string SuspendedMessage =
        "Your organization's subscription is suspended, so it is read-only. Update billing to restore full access.";

    private readonly RequestDelegate _next;

    public BillingStatusMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context, IOrgBillingStatusService billing)
    {
        var request = context.Request;
        if (IsRead(request.Method) || IsAllowed(request.Path))
        {
            await _next(context);
            return;
        }

        var organizationId = OrganizationIdOf(context.User);
        if (organizationId <= 0
            || !(await billing.GetAsync(organizationId, context.RequestAborted)).IsReadOnly)
        {
            await _next(context);
            return;
        }

        if (WantsJson(request))
        {
            context.Response.StatusCode = StatusCodes.Status402PaymentRequired;
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(JsonSerializer.Serialize(new
            {
                success = false,
                error = OrgBillingRules.SuspendedErrorCode,
                message = SuspendedMessage,
            }));
            return;
        }

        context.Response.Redirect("/Billing");
    }

    /// <summary>
    /// The organization the caller acts for, from its "OrganizationId" claim (cookie users and API
    /// keys both carry one); 0 when there is none or it is not a number.
    /// </summary>
    public static int OrganizationIdOf(ClaimsPrincipal? user)
        => int.TryParse(user?.FindFirst("OrganizationId")?.Value, out var id) ? id : 0;

    /// <summary>
    /// True when the caller expects a JSON answer rather than a page: the API and MCP surfaces,
    /// XHR calls, JSON request bodies and requests that accept JSON.
    /// </summary>
    public static bool WantsJson(HttpRequest request)
    {
        if (request.Path.StartsWithSegments("/api") || request.Path.StartsWithSegments("/mcp"))
            return true;
        if (string.Equals(request.Headers.XRequestedWith.ToString(), "XMLHttpRequest", StringComparison.OrdinalIgnoreCase))
            return true;
        if (request.HasJsonContentType())
            return true;
        return request.Headers.Accept.ToString().Contains("application/json", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsRead(string method)
        => HttpMethods.IsGet(method) || HttpMethods.IsHead(method) || HttpMethods.IsOptions(method) || HttpMethods.IsTrace(method);

    private static bool IsAllowed(PathString path)
        => AllowedPrefixes.Any(p => path.StartsWithSegments(p, StringComparison.OrdinalIgnoreCase));
}

public static class BillingStatusMiddlewareExtensions
{
    /// <summary>
    /// Adds the read-only gate for suspended organizations; register after authentication.
    /// </summary>
    public static IApplicationBuilder UseBillingStatusGate(this IApplicationBuilder builder)
    {
        return builder.UseMiddleware<BillingStatusMiddleware>();
    }
}
