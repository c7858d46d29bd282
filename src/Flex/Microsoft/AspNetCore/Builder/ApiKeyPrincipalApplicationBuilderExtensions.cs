using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Microsoft.AspNetCore.Builder;

/// <summary>
/// Must run after authentication and before authorization and rate limiting, which read
/// HttpContext.User for the key and organization claims.
/// </summary>
public static class ApiKeyPrincipalApplicationBuilderExtensions
{
    /// <summary>
    /// Copies a successful ApiKey authentication result onto
    /// HttpContext.User so programmatic activity is attributed to the
    /// authenticated caller instead of being treated as anonymous.
    /// </summary>
    public static IApplicationBuilder UseApiKeyPrincipal(this IApplicationBuilder app)
    {
        return app.Use(async (context, next) =>
        {
            // Runs on every request; a missing or invalid key leaves the existing User unchanged
            // rather than failing the request.
            var result = await context.AuthenticateAsync("ApiKey");
            if (result.Succeeded && result.Principal != null)
            {
                context.User = result.Principal;
            }

            await next(context);
        });
    }
}
