using System.Security.Claims;
using Flex.Mcp;
using Flex.Models;
using Flex.Extensions;
using Flex.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using ModelContextProtocol;

namespace Flex.Mcp;

/// <summary>
/// Reads the API-key principal placed on HttpContext.User, and resolves the user the key was created by.
/// Reads permission claims at call time rather than copying them at construction. When the user can't be
/// resolved the caller is a key-only caller with no actor.
/// </summary>
public sealed class HttpMcpCallerContext : IMcpCallerContext
{
    // Prefix on key-only name values; KeyName strips it back off so audit notes read the plain key name.
    private const string KeyNamePrefix = "apikey:";

    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly IModuleService _modules;

    /// <summary>
    /// Separate flag so a null actor is cached too; a key-only caller would otherwise hit the
    /// lookup on every call.
    /// </summary>
    private bool _actorResolved;
    private ApplicationUser? _actor;

    public HttpMcpCallerContext(
        IHttpContextAccessor httpContextAccessor,
        UserManager<ApplicationUser> userManager,
        IModuleService modules)
    {
        _httpContextAccessor = httpContextAccessor;
        _userManager = userManager;
        _modules = modules;
    }

    /// <summary>
    /// Read on every access, so outside a request each member throws rather than returning empty
    /// values.
    /// </summary>
    private ClaimsPrincipal Principal =>
        _httpContextAccessor.HttpContext?.User
        ?? throw new McpException("This tool is only available during an authenticated MCP request.");

    /// <exception cref="McpException"> if no key principal (and its organization) is present.</exception>
    public int OrganizationId
    {
        get
        {
            // Missing, non-numeric, zero or negative organization values are all rejected alike.
            if (!int.TryParse(Principal.FindFirstValue("OrganizationId"), out var orgId) || orgId <= 0)
                throw new McpException("The presented API key is missing its organization; recreate the key.");
            return orgId;
        }
    }

    /// <summary>The permission grants the caller holds.</summary>
    public IReadOnlyList<string> Permissions =>
        Principal.FindAll("Permission").Select(c => c.Value).ToList();

    /// <summary>Display name of the presented key, with the internal prefix stripped.</summary>
    public string KeyName
    {
        get
        {
            var raw = Principal.FindFirstValue(ClaimTypes.Name) ?? string.Empty;
            // Ordinal, case-sensitive match: "apikey:Bot" yields "Bot", while "APIKEY:Bot" is
            // returned unchanged.
            return raw.StartsWith(KeyNamePrefix, StringComparison.Ordinal) ? raw[KeyNamePrefix.Length..] : raw;
        }
    }

    public bool HasPermission(string permission) =>
        Principal.HasPermission(permission);

    public void RequirePermission(string permission)
    {
        if (!HasPermission(permission))
            throw new McpException($"This API key does not hold the '{permission}' permission required for this tool.");
    }

    public async Task RequireModuleAsync(string moduleKey, CancellationToken ct = default)
    {
        // Reading OrganizationId first means a key without an organization fails before any module
        // lookup.
        if (!await _modules.IsActiveAsync(OrganizationId, moduleKey, ct))
            throw new McpException($"The '{moduleKey}' module is not active for this organization, so this tool is unavailable.");
    }

    public async Task<ApplicationUser> RequireActorAsync(CancellationToken ct = default)
    {
        var user = await ResolveActorAsync();
        if (user is null)
            throw new McpException("The user who created this API key does not exist on this server, so the write cannot be attributed. Create a new key here.");
        // A creator found by id still cannot be credited when their organization differs from the
        // key's.
        if (user.OrganizationId != OrganizationId)
            throw new McpException("The user who created this API key belongs to a different organization, so the write cannot be attributed. Create a new key here.");
        return user;
    }

    /// <summary>
    /// Tags a call-supplied audit note with the API key's name, so a write is attributable to this agent
    /// rather than just to the user who created the key.
    /// </summary>
    public string AuditNote(string? text)
    {
        var tag = $"via API key '{KeyName}'";
        // Example: "fixed price" becomes "fixed price (via API key 'Bot')"; null or whitespace
        // text yields just the tag.
        return string.IsNullOrWhiteSpace(text) ? tag : $"{text.Trim()} ({tag})";
    }

    // Memoized per instance, so the actor lookup is one UserManager round trip.
    private async Task<ApplicationUser?> ResolveActorAsync()
    {
        if (_actorResolved)
            return _actor;
        // Set before the lookup, so if FindByIdAsync throws, later calls return null instead of
        // retrying.
        _actorResolved = true;

        var userId = Principal.FindFirstValue(ClaimTypes.NameIdentifier);
        // Key-only principals carry the prefixed value as their identifier, which is no user id
        // and is never looked up.
        if (string.IsNullOrEmpty(userId) || userId.StartsWith(KeyNamePrefix, StringComparison.Ordinal))
        {
            _actor = null;
            return null;
        }

        return _actor = await _userManager.FindByIdAsync(userId);
    }
}
