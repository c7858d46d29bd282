namespace Flex.Middleware;

/// <summary>
/// Adds baseline security headers to every response, including clickjacking protection.
/// </summary>
public sealed class SecurityHeadersMiddleware
{
    /// <summary>
    /// frame-ancestors matches X-Frame-Options SAMEORIGIN. The policy sets no script or style
    /// rules, except that uploaded files (an SVG logo among them) run no script.
    /// </summary>
    private const string ContentSecurityPolicy =
        "frame-ancestors 'self'; object-src 'none'; base-uri 'self'";

    private readonly RequestDelegate _next;

    public SecurityHeadersMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    /// <summary>
    /// Set before calling the next component, because headers can't change once the response has
    /// started. The indexer replaces any earlier value.
    /// </summary>
    public Task InvokeAsync(HttpContext context)
    {
        var headers = context.Response.Headers;

        headers["X-Content-Type-Options"] = "nosniff";
        headers["Referrer-Policy"] = "strict-origin-when-cross-origin";
        headers["X-Frame-Options"] = "SAMEORIGIN";
        headers["Content-Security-Policy"] = context.Request.Path.StartsWithSegments("/uploads")
            ? ContentSecurityPolicy + "; script-src 'none'" : ContentSecurityPolicy;

        return _next(context);
    }
}
