using Flex.Api.Authentication;
using Microsoft.AspNetCore.Authentication;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Registers the programmatic-key authentication scheme.
/// </summary>
public static class ApiKeyAuthenticationBuilderExtensions
{
    /// <summary>
    /// Adds the <c>ApiKey</c> authentication scheme (<c>Authorization: Bearer flx_live_…</c>).
    /// </summary>
    public static AuthenticationBuilder AddApiKey(this AuthenticationBuilder builder)
        => builder.AddScheme<ApiKeyAuthenticationOptions, ApiKeyAuthenticationHandler>("ApiKey", "Flex API key", _ => { });
}
