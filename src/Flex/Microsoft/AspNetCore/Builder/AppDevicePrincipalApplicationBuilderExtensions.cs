using Microsoft.AspNetCore.Authentication;

namespace Microsoft.AspNetCore.Builder;

/// <summary>
/// Applies a successful app-device authentication result to
/// <see cref="Microsoft.AspNetCore.Http.HttpContext.User"/> so <c>[Authorize]</c> / policy checks
/// see a populated user.
/// </summary>
public static class AppDevicePrincipalApplicationBuilderExtensions
{
    public static IApplicationBuilder UseAppDevicePrincipal(this IApplicationBuilder app)
    {
        return app.Use(async (context, next) =>
        {
            // Only a successful result carrying a principal replaces User. A failed or empty
            // result leaves the existing User and still continues the pipeline.
            var result = await context.AuthenticateAsync("AppDevice");
            if (result.Succeeded && result.Principal is not null)
                context.User = result.Principal;
            await next();
        });
    }
}
