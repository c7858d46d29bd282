/*
 * Authenticates requests that send an API key as an Authorization Bearer token. The token goes to
 * the API-key service, and a valid key becomes a principal whose claims carry its organization,
 * identity, permissions and an optional rate limit. A missing or non-Bearer header yields no
 * result, so other schemes can still run. An empty or rejected token fails. Challenges and forbids
 * are written as problem responses with status 401 or 403.
 */
using System.Security.Claims;
using System.Text.Encodings.Web;
using Flex.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;

namespace Flex.Api.Authentication;

/// <summary>
/// Scheme "ApiKey": `Authorization: Bearer flx_live_…` → a principal carrying the key's
/// organization, identity and permissions.
/// </summary>
public sealed class ApiKeyAuthenticationHandler : AuthenticationHandler<ApiKeyAuthenticationOptions>
{
    /// <summary>
    /// The trailing space is part of the prefix, so "Bearer" alone or "Bearerxyz" never matches,
    /// and the token is sliced right after the space.
    /// </summary>
    private const string BearerPrefix = "Bearer ";
    private readonly IApiKeyService _apiKeys;

    public ApiKeyAuthenticationHandler(
        IOptionsMonitor<ApiKeyAuthenticationOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder,
        IApiKeyService apiKeys)
        : base(options, logger, encoder)
    {
        _apiKeys = apiKeys;
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        if (!Request.Headers.TryGetValue(HeaderNames.Authorization, out var header)
            || header.Count == 0)
        {
            // No credentials at all: let the next scheme (or the challenge) deal with it.
            return AuthenticateResult.NoResult();
        }

        // StringValues.ToString joins several values with commas, so a repeated Authorization
        // header is read as one string.
        var raw = header.ToString();
        // The match ignores case, so "bearer abc" is accepted. Other schemes such as Basic get
        // NoResult rather than Fail.
        if (!raw.StartsWith(BearerPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return AuthenticateResult.NoResult();
        }

        // Example: "Bearer  flx_live_abc " yields "flx_live_abc" once the prefix is cut and Trim
        // runs.
        var token = raw[BearerPrefix.Length..].Trim();
        if (token.Length == 0)
        {
            return AuthenticateResult.Fail("Empty bearer token.");
        }

        var info = await _apiKeys.ValidateAsync(token, Context.RequestAborted);
        if (info is null)
        {
            // Logs at most the first 17 characters of a flx_live_ token. A shorter token or one
            // with another prefix is replaced by a fixed phrase.
            var prefix = token.StartsWith("flx_live_", StringComparison.Ordinal) && token.Length >= 17
                ? token[..17]
                : "not a flx_live_ key";
            Logger.LogInformation("API key rejected ({Prefix}…) from {RemoteIp}", prefix,
                Context.Connection.RemoteIpAddress);
            return AuthenticateResult.Fail("Invalid or revoked API key.");
        }

        // One ApiKey-typed identity carrying the organization, the key and its permissions.
        var identity = new ClaimsIdentity(Scheme.Name,
            ClaimTypes.Name, "http://schemas.microsoft.com/ws/2008/06/identity/claims/role");
        // Without a creating user, the name identifier falls back to "apikey:" plus the key id, so
        // this claim is always present.
        identity.AddClaim(new Claim(ClaimTypes.NameIdentifier, info.CreatedByUserId ?? $"apikey:{info.Id}"));
        identity.AddClaim(new Claim(ClaimTypes.Name, $"apikey:{info.Name}"));
        identity.AddClaim(new Claim("OrganizationId", info.OrganizationId.ToString()));
        identity.AddClaim(new Claim("ApiKeyId", info.Id.ToString()));
        identity.AddClaim(new Claim("ApiKeyPrefix", info.Prefix));
        foreach (var permission in info.Permissions)
        {
            identity.AddClaim(new Claim("Permission", permission));
        }
        // Per-key throttling limit, when the key sets one.
        if (info.RateLimitPerMinute is > 0)
        {
            // The pattern "is > 0" skips null, zero and negative limits, so the claim appears only
            // for a positive value.
            identity.AddClaim(new Claim("ApiKeyRateLimitPerMinute", info.RateLimitPerMinute.Value.ToString()));
        }

        var ticket = new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name);
        return AuthenticateResult.Success(ticket);
    }

    protected override Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        // Whether the header is present, not whether it is valid, chooses the wording, so a
        // non-Bearer header also gets error="invalid_token".
        var presented = Request.Headers.ContainsKey(HeaderNames.Authorization);
        // RFC 6750 §3.1: 'error' is present only for an invalid token; a merely missing one gets
        // a bare challenge.
        Response.Headers[HeaderNames.WWWAuthenticate] = presented
            ? $"Bearer realm=\"{Options.Realm}\", error=\"invalid_token\""
            : $"Bearer realm=\"{Options.Realm}\"";

        return ApiProblem.WriteAsync(Context, StatusCodes.Status401Unauthorized, "Unauthorized",
            presented
                ? "The API key is invalid or has been revoked."
                : "An API key is required. Send it as 'Authorization: Bearer flx_live_…'.");
    }

    /// <summary>
    /// Runs when this scheme is asked to forbid. The 403 body attributes the denial to a permission
    /// the key lacks.
    /// </summary>
    protected override Task HandleForbiddenAsync(AuthenticationProperties properties)
    {
        return ApiProblem.WriteAsync(Context, StatusCodes.Status403Forbidden, "Forbidden",
            "The API key does not hold the permission this operation requires.");
    }
}
