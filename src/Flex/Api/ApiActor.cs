using System.Security.Claims;
using Flex.Api;
using Flex.Models;
using Microsoft.AspNetCore.Identity;

namespace Flex.Api;

/// <summary>
/// The acting principal of a public API v1 request: the API key and, when the key is bound to a user, that
/// user. Resolved from the request principal, so it is safe to use from services too.
/// </summary>
public sealed class ApiActor
{
    /// <summary>Prefix the key scheme uses for the API key's name and identifier claims.</summary>
    private const string KeyPrefix = "apikey:";

    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly UserManager<ApplicationUser> _userManager;
    private bool _userResolved;
    private ApplicationUser? _user;

    public ApiActor(IHttpContextAccessor httpContextAccessor, UserManager<ApplicationUser> userManager)
    {
        _httpContextAccessor = httpContextAccessor;
        _userManager = userManager;
    }

    private ClaimsPrincipal Principal =>
        _httpContextAccessor.HttpContext?.User ?? throw new InvalidOperationException("ApiActor is only available during an HTTP request.");

    /// <summary>True when the principal carries an API key id claim.</summary>
    public bool IsApiKey => Principal.HasClaim(c => c.Type == "ApiKeyId");

    public int ApiKeyId => RequiredInt("ApiKeyId");

    public int OrganizationId => RequiredInt("OrganizationId");

    /// <summary>The API key's display name, without the authentication-only prefix.</summary>
    public string KeyName
    {
        get
        {
            var name = Principal.FindFirstValue(ClaimTypes.Name) ?? string.Empty;
            // Only an exact, case-sensitive leading prefix is removed; "apikey:Sync" gives "Sync",
            // while any other name is returned unchanged.
            return name.StartsWith(KeyPrefix, StringComparison.Ordinal) ? name[KeyPrefix.Length..] : name;
        }
    }

    /// <summary>The user the key acts as, or <c>null</c> when the key is not bound to a user.</summary>
    public string? UserId
    {
        get
        {
            var id = Principal.FindFirstValue(ClaimTypes.NameIdentifier);
            // A NameIdentifier that starts with the key prefix is the key's own identity, not a
            // user, so it reads as unbound.
            return string.IsNullOrEmpty(id) || id.StartsWith(KeyPrefix, StringComparison.Ordinal) ? null : id;
        }
    }

    /// <summary>The "via API key '&lt;name&gt;'" audit/echo suffix for this key.</summary>
    public string AuditSuffix => $"via API key '{KeyName}'";

    /// <summary>Append the API-key attribution suffix to operator-facing text (echo and <see cref="ApiOperationResponse.Message"/>).</summary>
    public string Audit(string text) => $"{text} ({AuditSuffix})";

    /// <summary>The acting user, or <c>null</c> for a key with no user. Resolved at most once per request.</summary>
    public async Task<ApplicationUser?> GetUserAsync()
    {
        // The flag, not a null check, marks the lookup done, so an unbound key or a missing user
        // is not looked up again.
        if (_userResolved)
        {
            return _user;
        }

        // Set before the await, so a failed lookup also counts as resolved and later calls return
        // null.
        _userResolved = true;
        var id = UserId;
        if (id is not null)
        {
            _user = await _userManager.FindByIdAsync(id);
        }

        return _user;
    }

    /// <summary>Display name to record with audited operations: "&lt;user name&gt; via API key '&lt;name&gt;'".</summary>
    public async Task<string> DisplayNameAsync()
    {
        var user = await GetUserAsync();
        // A user with an empty or null UserName falls back to the key-only form, e.g. "API key
        // 'Sync'" instead of " via API key 'Sync'".
        return user is { UserName.Length: > 0 }
            ? $"{user.UserName} {AuditSuffix}"
            : $"API key '{KeyName}'";
    }

    private int RequiredInt(string claimType)
    {
        // Missing, non-numeric, zero and negative values all throw, so callers only ever see
        // positive ids.
        if (!int.TryParse(Principal.FindFirstValue(claimType), out var value) || value <= 0)
        {
            throw new InvalidOperationException($"API key principal has no {claimType} claim.");
        }

        return value;
    }
}
