using System.Security.Claims;
using Flex.Controllers;
using Flex.Models;
using Microsoft.AspNetCore.Identity;

namespace Flex.Middleware;

/// <summary>
/// Enforces an organization's "require two‑factor for every member" policy right after
/// authentication: a signed‑in member with no authenticator set up is funnelled to the
/// enrollment wizard. The wizard, recovery codes, logout, sign‑in, the error/health endpoints
/// and the impersonation off‑switch stay reachable so a member can always sign in and finish
/// setup. Non‑browser callers get a JSON 403 instead of a redirect loop. Runs after
/// authentication/session, before static files / the module gate.
/// </summary>
public class TwoFactorEnrollmentMiddleware
{
    public const string ErrorCode = "two_factor_required";
    public const string SetupPath = "/Account/EnableAuthenticator";

    /// <summary>
    /// Each entry also allows the paths beneath it. Without the setup entry an unenrolled member
    /// would be redirected in a loop, and without the logout entries they couldn't sign out.
    /// </summary>
    private static readonly string[] AllowedPrefixes =
    {
        SetupPath, // the enrollment wizard itself
        "/Account/ShowRecoveryCodes",
        "/Account/Logout",
        "/Account/LogoutRedirect",
        "/Account/Login",
        "/Account/AccessDenied",
        "/health",
        "/Error",
        "/Home/Shutdown",
        "/Home/DoShutdown",
        "/Account/TriggerSync",
        "/Account/SyncStatus",
        "/Account/GetSignalRInfo",
        "/Sandbox/StopActingAs", // the impersonation off‑switch must always work
        // headless/API surfaces
        "/api/v1", "/mcp", "/openapi", "/docs", "/llms",
    };

    private readonly RequestDelegate _next;

    public TwoFactorEnrollmentMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context, IOrgTwoFactorPolicy policy, UserManager<ApplicationUser> userManager)
    {
        // The cheapest tests run first, so the organization policy is looked up only for a cookie
        // session on a gated path that isn't impersonation.
        if (!ShouldCheck(context.Request.Path.Value, context.User) || IsImpersonating(context) ||
            !await policy.IsRequiredAsync(BillingStatusMiddleware.OrganizationIdOf(context.User), context.RequestAborted))
        {
            await _next(context);
            return;
        }

        var user = await userManager.GetUserAsync(context.User);
        // A principal whose user record can't be loaded passes through rather than being blocked.
        if (user == null || !await policy.MustEnrollAsync(user, userManager, context.RequestAborted))
        {
            await _next(context);
            return;
        }

        // A redirect would hand a script call the wizard's HTML, so script and JSON callers get a
        // 403 with a JSON body instead.
        if (BillingStatusMiddleware.WantsJson(context.Request) || IsScriptRequest(context.Request))
        {
            context.Response.StatusCode = 403;
            context.Response.ContentType = "application/json";
            // The error value matches ErrorCode; change both together.
            await context.Response.WriteAsync(
                "{\"success\":false,\"error\":\"two_factor_required\",\"message\":\"Your organization requires two-factor sign-in. Set up an authenticator app first.\"}");
            return;
        }

        // Plain page navigation → funnel into the wizard.
        context.Response.Redirect(SetupPath);
    }

    /// <summary>
    /// True for a request issued by script (fetch/XHR and the like) rather than by navigating
    /// the page: the Sec-Fetch-Mode header is present and isn't "navigate".
    /// </summary>
    /// <remarks>
    /// Only navigations are redirected into the wizard; script requests get the JSON response.
    /// </remarks>
    public static bool IsScriptRequest(HttpRequest request)
    {
        var mode = request.Headers["Sec-Fetch-Mode"].ToString();
        // An absent header counts as navigation, so clients that don't send it are redirected
        // rather than given JSON.
        return mode.Length > 0 && !string.Equals(mode, "navigate", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True while an HQ support engineer is acting as another user (see
    /// <c>SandboxController.ActiveImpersonatorId</c>). The gate stands down for that window so
    /// the engineer can open the member's pages even when the member hasn't enrolled.
    /// </summary>
    public static bool IsImpersonating(HttpContext context)
        => !string.IsNullOrEmpty(SandboxController.ActiveImpersonatorId(context));

    /// <summary>
    /// True when this middleware should evaluate the request: an authenticated cookie session
    /// (the Application scheme) to a page we don't allow through unconditionally.
    /// </summary>
    public static bool ShouldCheck(string? path, ClaimsPrincipal? user)
    {
        if (user?.Identity?.IsAuthenticated != true)
            return false;
        // Only cookie sessions go through the interactive wizard; other identities have no
        // browser to redirect and pass through.
        if (user.Identity.AuthenticationType != IdentityConstants.ApplicationScheme)
            return false;
        // A null path becomes empty, which matches no prefix, so the request is still checked.
        path ??= "";
        foreach (var p in AllowedPrefixes)
        {
            // Exact match, or the prefix followed by "/" or ".": "/health/ready" and "/llms.txt"
            // pass, while "/Account/LoginHistory" is still checked.
            if (path.Equals(p, StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith(p + "/", StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith(p + ".", StringComparison.OrdinalIgnoreCase))
                return false;
        }
        return true;
    }
}

public static class TwoFactorEnrollmentMiddlewareExtensions
{
    /// <summary>
    /// Adds the two-factor enrollment gate; register AFTER authentication and session, before
    /// static files and the module gate.
    /// </summary>
    public static IApplicationBuilder UseTwoFactorEnrollmentGate(this IApplicationBuilder builder)
    {
        return builder.UseMiddleware<TwoFactorEnrollmentMiddleware>();
    }
}
