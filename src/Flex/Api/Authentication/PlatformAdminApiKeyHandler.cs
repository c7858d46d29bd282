using System.Net;
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using Flex.Services;

namespace Flex.Api.Authentication;

/// <summary>
/// Authenticates <see cref="PlatformAdminApiKeyDefaults.Scheme"/> — the
/// <c>flx_admin_</c> platform-admin key, sent as <c>Authorization: Bearer &lt;key&gt;</c>.
/// <para>
/// A success seeds a synthetic <see cref="ClaimsIdentity"/> carrying the
/// <c>SystemAdmin</c> role and the key's id, so an action can be attributed to the key
/// rather than to a person.
/// </para>
/// <para>
/// Returning <see cref="AuthenticateResult.NoResult"/> when <c>Authorization</c> is
/// absent or is not a bearer token is load-bearing: anything this scheme does not
/// recognise is left to another scheme rather than rejected here.
/// </para>
/// </summary>
public sealed class PlatformAdminApiKeyHandler
    : AuthenticationHandler<PlatformAdminApiKeyOptions>
{
    private const string BearerPrefix = "Bearer ";

    private readonly IPlatformAdminApiKeyService _keys;

    public PlatformAdminApiKeyHandler(
        IOptionsMonitor<PlatformAdminApiKeyOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder,
        IPlatformAdminApiKeyService keys)
        : base(options, logger, encoder)
    {
        _keys = keys;
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // A header present with no values counts as absent.
        if (!Request.Headers.TryGetValue(HeaderNames.Authorization, out var authorization)
            || authorization.Count == 0)
        {
            return AuthenticateResult.NoResult();
        }

        var header = authorization.ToString();
        if (!header.StartsWith(BearerPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return AuthenticateResult.NoResult();
        }

        var token = header[BearerPrefix.Length..].Trim();
        if (token.Length == 0)
        {
            // Unlike a missing or non-bearer header, an empty bearer token fails here instead of
            // being left to another scheme.
            return AuthenticateResult.Fail("Empty bearer token.");
        }

        var remoteIp = Context.Connection.RemoteIpAddress;
        // The remote address goes to the service because it decides IpNotAllowed.
        var result = await _keys.AuthenticateAsync(token, remoteIp, Context.RequestAborted);

        // A refusal that must first name the cause decides it itself, because the
        // challenge hook only sees the generic failure. Recorded on the context the
        // challenge response carries through.
        if (result.Status is PlatformAdminKeyStatus.Expired or PlatformAdminKeyStatus.IpNotAllowed
            && result.Info is not null)
        {
            var reason = result.Status == PlatformAdminKeyStatus.Expired
                ? PlatformAdminApiKeyDefaults.ExpiredReason
                : PlatformAdminApiKeyDefaults.IpReason;
            Context.Items[PlatformAdminApiKeyDefaults.ReasonItem] = reason;

            // Attributed by the key's public prefix, never by its full value.
            Logger.LogWarning(
                "Platform-admin key {Prefix}… refused ({Reason}) from {RemoteIp}",
                result.Info.Prefix, reason, remoteIp);

            // The challenge takes the reason from Context.Items, not from this failure message.
            return AuthenticateResult.Fail(reason);
        }

        if (!result.Succeeded || result.Info is null)
        {
            // Logs at most 18 characters: the 10 of "flx_admin_" plus 8 more. Any other token is
            // logged only as a fixed phrase, never by its value.
            var shape = token.StartsWith("flx_admin_", StringComparison.Ordinal)
                && token.Length >= 18
                    ? token[..18]
                    : "not a flx_admin_ key";
            Logger.LogWarning("Platform-admin key rejected ({Prefix}…) from {RemoteIp}", shape, remoteIp);
            return AuthenticateResult.Fail("Invalid or revoked platform-admin key.");
        }

        var info = result.Info;

        // Setting the name and role claim types lets Identity.Name and IsInRole("SystemAdmin")
        // read the claims added below.
        var identity = new ClaimsIdentity(
            Scheme.Name,
            ClaimTypes.Name,
            ClaimTypes.Role);

        // The "platform-admin:" prefix keeps a key's id from reading as a person's user id.
        identity.AddClaim(new Claim(ClaimTypes.NameIdentifier, "platform-admin:" + info.Id));
        identity.AddClaim(new Claim(ClaimTypes.Name, "platform-admin:" + info.Name));
        identity.AddClaim(new Claim(ClaimTypes.Role, "SystemAdmin"));
        // The bare key id, for attribution; its presence marks the action as made by a key.
        identity.AddClaim(new Claim(PlatformAdminApiKeyDefaults.KeyIdClaim, info.Id.ToString()));

        var ticket = new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name);
        return AuthenticateResult.Success(ticket);
    }

    protected override Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        // The reason recorded in <see cref="HandleAuthenticateAsync"/> writes its own response,
        // because the challenge hook cannot distinguish a refusal from an absent header.
        var reason = Context.Items.TryGetValue(PlatformAdminApiKeyDefaults.ReasonItem, out var value)
            ? value as string
            : null;

        // An IP refusal also has 403's semantics ("authenticated, but not from an
        // allowed address") and a 401 challenge would needlessly invite a retry.
        if (reason == PlatformAdminApiKeyDefaults.IpReason)
        {
            return ApiProblem.WriteAsync(
                Context,
                StatusCodes.Status403Forbidden,
                "Forbidden",
                $"This platform-admin key does not allow requests from IP address {Context.Connection.RemoteIpAddress}.");
        }

        if (reason == PlatformAdminApiKeyDefaults.ExpiredReason)
        {
            // Expired tokens get invalid_token with a description, telling the client the key
            // itself must be replaced.
            Response.Headers[HeaderNames.WWWAuthenticate] =
                $"Bearer realm=\"{Options.Realm}\", error=\"invalid_token\", error_description=\"The key has expired\"";

            return ApiProblem.WriteAsync(
                Context,
                StatusCodes.Status401Unauthorized,
                "Unauthorized",
                "The platform-admin key has expired.");
        }

        // Reached with no recorded reason: no header, a non-bearer header, an empty token or a
        // rejected key.
        var authorizationPresent = Request.Headers.ContainsKey(HeaderNames.Authorization);

        // error=invalid_token is sent only when a credential was offered; a bare realm just asks
        // for one.
        Response.Headers[HeaderNames.WWWAuthenticate] = authorizationPresent
            ? $"Bearer realm=\"{Options.Realm}\", error=\"invalid_token\""
            : $"Bearer realm=\"{Options.Realm}\"";

        return ApiProblem.WriteAsync(
            Context,
            StatusCodes.Status401Unauthorized,
            "Unauthorized",
            authorizationPresent
                ? "The platform-admin key is invalid or has been revoked."
                : "A platform-admin key is required. Send it as 'Authorization: Bearer flx_admin_…'.");
    }

    /// <summary>
    /// A valid key that lacks permission for the action gets 403 in the same problem format.
    /// </summary>
    protected override Task HandleForbiddenAsync(AuthenticationProperties properties)
        => ApiProblem.WriteAsync(
            Context,
            StatusCodes.Status403Forbidden,
            "Forbidden",
            "This credential is not permitted to perform the operation.");
}
