using Microsoft.AspNetCore.Builder;

namespace Flex.Middleware;

/// <summary>
/// Extension methods for registering SecurityHeadersMiddleware.
/// </summary>
public static class SecurityHeadersMiddlewareExtensions
{
    /// <summary>
    /// Adds the security headers middleware to the application pipeline.
    /// </summary>
    public static IApplicationBuilder UseSecurityHeaders(this IApplicationBuilder builder)
    {
        // Its place among the other Use calls decides which responses pass through it and receive
        // the headers.
        return builder.UseMiddleware<SecurityHeadersMiddleware>();
    }
}
