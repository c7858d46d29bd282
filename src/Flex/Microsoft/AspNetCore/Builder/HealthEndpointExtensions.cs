using Flex.Services;

namespace Microsoft.AspNetCore.Builder;

/// <summary>
/// `GET /health`: anonymous build-info payload, excluded from the API description.
/// </summary>
public static class HealthEndpointExtensions
{
    public const string Path = "/health";

    public static IEndpointConventionBuilder MapFlexHealth(
        this IEndpointRouteBuilder endpoints, BuildInfo build, Func<DateTimeOffset>? clock = null)
    {
        // The clock is read on each request and defaults to UtcNow, so a fixed clock gives a fixed
        // timestamp in the payload.
        return endpoints.MapGet(Path, () => Results.Json(build.ToHealthPayload((clock ?? (() => DateTimeOffset.UtcNow))())))
            .AllowAnonymous()
            .ExcludeFromDescription();
    }
}
