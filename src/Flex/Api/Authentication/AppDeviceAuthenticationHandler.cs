using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text.Encodings.Web;
using Flex.Models;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;

namespace Flex.Api.Authentication;

/// <summary>
/// Authenticates <c>/api</c> calls from the in-app assistant client.
/// <para>
/// The client holds no session cookie for this host, so it sends two tokens instead:
/// <c>Authorization: Bearer</c> carries the sync API's device token and
/// <c>X-User-Token</c> carries the user-session token. Neither is ours to
/// validate or to produce; the sync API's <c>whoami</c> answers both, and what it
/// said is cached for a minute so that it is not consulted per request.
/// </para>
/// <para>
/// A caller is then resolved to a local <see cref="ApplicationUser"/> by the id the
/// sync API returned and rebuilt through Identity's claims factory, exactly as
/// cookie sign-in would have.
/// </para>
/// </summary>
public sealed class AppDeviceAuthenticationHandler : AuthenticationHandler<AppDeviceAuthenticationOptions>
{
    private const string BearerPrefix = "Bearer ";

    /// <summary>Where a failed attempt's reason is carried to the challenge response.</summary>
    private const string FailureItemKey = "AppDeviceAuthFailure";

    /// <summary>Failed attempts tolerated per remote address per minute before refusal is flat.</summary>
    public const int MaxFailuresPerMinute = 20;

    private readonly IAppDeviceCallerVerifier _verifier;
    private readonly IMemoryCache _cache;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly IUserClaimsPrincipalFactory<ApplicationUser> _claimsFactory;

    public AppDeviceAuthenticationHandler(
        IOptionsMonitor<AppDeviceAuthenticationOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder,
        IAppDeviceCallerVerifier verifier,
        UserManager<ApplicationUser> userManager,
        IUserClaimsPrincipalFactory<ApplicationUser> claimsFactory,
        IMemoryCache cache)
        : base(options, logger, encoder)
    {
        _verifier = verifier;
        _cache = cache;
        _userManager = userManager;
        _claimsFactory = claimsFactory;
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // When disabled, the scheme steps aside rather than failing, so other schemes still get
        // the request.
        if (!Options.Enabled)
        {
            return AuthenticateResult.NoResult();
        }

        var authorization = Request.Headers[HeaderNames.Authorization].ToString();
        // Because of Trim, a header holding only spaces counts as absent.
        var userToken = Request.Headers[AppDeviceAuthenticationDefaults.UserTokenHeader].ToString().Trim();

        // Not offered means not ours: a browser session, a bearer JWT or an admin
        // key belongs to another scheme and is forwarded unread.
        if (!authorization.StartsWith(BearerPrefix, StringComparison.OrdinalIgnoreCase) || userToken.Length == 0)
        {
            return AuthenticateResult.NoResult();
        }

        // Slicing by prefix length is valid because the check above matched the prefix
        // case-insensitively: "bearer abc" gives "abc".
        var deviceToken = authorization[BearerPrefix.Length..].Trim();
        if (deviceToken.Length == 0)
        {
            // "Bearer " with nothing after it is passed over and is not counted as a failed
            // attempt.
            return AuthenticateResult.NoResult();
        }

        // The counter is per address only. Callers whose remote address is unknown all share one
        // counter.
        var failureKey = "appdevice-fail:" + Context.Connection.RemoteIpAddress;
        // Checked before the sync API is asked, so a limited address causes no outbound call. From
        // 20 failures on, even valid tokens are refused until the entry expires.
        if (_cache.TryGetValue<int>(failureKey, out var failures) && failures >= MaxFailuresPerMinute)
        {
            return Refuse("too_many_attempts",
                "Too many failed attempts. Wait a minute, then sign in again.");
        }

        var caller = await _verifier.VerifyAsync(deviceToken, userToken, Context.RequestAborted);
        if (!caller.Ok)
        {
            // An outage says nothing about guessing; only a refusal counts towards the limit.
            if (caller.FailCode != "unreachable")
            {
                // Each Set restarts the one-minute expiry, so the window runs from the last
                // counted failure, not the first.
                _cache.Set(failureKey, failures + 1, TimeSpan.FromMinutes(1));
            }

            return Refuse(caller.FailCode ?? "refused", caller.FailMessage
                ?? "Your session for the AI assistant has expired. Sign out of Flex and sign in again while connected to the internet.");
        }

        // The id comes from the sync API and must name a local user; a missing user is refused
        // below.
        var user = await _userManager.FindByIdAsync(caller.UserId!);

        // Freshening every minute is not enough once someone has been removed from the
        // organisation: that caller must stop working at once, not when the cache lapses.
        if (user is not { IsActive: true } || user.OrganizationId != caller.OrganizationId)
        {
            // A user now in a different organisation is refused the same way as an inactive one.
            return Refuse("user_invalid", "Your session for the AI assistant has expired. Sign out of Flex and sign in again while connected to the internet.");
        }

        var principal = await _claimsFactory.CreateAsync(user);
        // Claims, name type and role type are copied from the factory's first identity, so role
        // checks behave as they do for a cookie sign-in.
        var sourceIdentity = principal.Identities.First();

        // A distinct authentication type (the scheme name) keeps this identity
        // recognisable apart from a browser session that carries the same claims.
        var identity = new ClaimsIdentity(
            sourceIdentity.Claims,
            Scheme.Name,
            sourceIdentity.NameClaimType,
            sourceIdentity.RoleClaimType);

        return AuthenticateResult.Success(new AuthenticationTicket(
            new ClaimsPrincipal(identity), Scheme.Name));
    }

    /// <summary>
    /// Records why the caller was refused, so that <see cref="HandleChallengeAsync"/> can answer with it.
    /// </summary>
    private AuthenticateResult Refuse(string code, string message)
    {
        // Stored as a (string, string) tuple; HandleChallengeAsync reads it back only in that
        // exact shape.
        Context.Items[FailureItemKey] = (code, message);
        return AuthenticateResult.Fail(message);
    }

    protected override Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        // No recorded reason means this scheme never saw a token pair, for example because none
        // was sent.
        var (code, message) = Context.Items[FailureItemKey] is (string c, string m)
            ? (c, m)
            : ("user_session_required", "Your session for the AI assistant has expired. Sign out of Flex and sign in again while connected to the internet.");

        // Only an outage gets 503, so the client can tell "try later" from "sign in again".
        // too_many_attempts and user_invalid stay 401.
        Response.StatusCode = code == "unreachable"
            ? StatusCodes.Status503ServiceUnavailable
            : StatusCodes.Status401Unauthorized;

        return Response.WriteAsJsonAsync(new { success = false, error = message, code });
    }

    protected override Task HandleForbiddenAsync(AuthenticationProperties properties)
    {
        // Authenticated but not allowed. The body keeps the same success/error/code shape as the
        // challenge.
        Response.StatusCode = StatusCodes.Status403Forbidden;
        return Response.WriteAsJsonAsync(new
        {
            success = false,
            error = "You don't have permission to do that.",
            code = "forbidden"
        });
    }
}
