using System.Security.Claims;
using Flex.Extensions;
using Flex.Models;
using Flex.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using ModelContextProtocol;

namespace Flex.Mcp;

/// <summary>
/// IMcpCallerContext over the authenticated HTTP request: the claims are read from the current
/// request's user, and the key's creator is resolved on demand through the host's
/// UserManager&lt;ApplicationUser&gt;.
/// </summary>
public sealed class HttpMcpCallerContext : IMcpCallerContext
{
    /// <summary>
    /// The prefix is stripped from KeyName. A NameIdentifier carrying it is never looked up as a
    /// user id.
    /// </summary>
    private const string KeyNamePrefix = "apikey:";
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly IModuleService _modules;
    /// <summary>
    /// A separate flag is needed because _actor alone cannot tell "not looked up yet" from "looked
    /// up and not found".
    /// </summary>
    private bool _actorResolved;
    private ApplicationUser _actor;

    /// <summary>Captures the services; the authenticated principal is read from the current request per call.</summary>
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
    /// The authenticated caller behind the MCP request: the current HTTP request's user. Fails
    /// outside an HTTP request.
    /// </summary>
    public ClaimsPrincipal Principal =>
        _httpContextAccessor.HttpContext?.User
        ?? throw new McpException("This tool is only available during an authenticated MCP request.");

    /// <summary>
    /// The organization the presented key belongs to, from the OrganizationId claim; a missing or
    /// non-positive value fails the tool.
    /// </summary>
    public int OrganizationId =>
        int.TryParse(Principal.FindFirstValue("OrganizationId"), out var organizationId) && organizationId > 0
            ? organizationId
            : throw new McpException("The presented API key is missing its organization; recreate the key.");

    /// <summary>The key's permission claims, enumerated from the principal's Permission claims in claim order.</summary>
    public IReadOnlyList<string> Permissions =>
        Principal.FindAll("Permission").Select(c => c.Value).ToList();

    /// <summary>
    /// The key's display name, read from the principal's name claim with its "apikey:" prefix removed.
    /// </summary>
    public string KeyName
    {
        get
        {
            // A missing name claim gives an empty KeyName, so AuditNote then reads "via API key
            // ''".
            var name = Principal.FindFirstValue(ClaimTypes.Name) ?? string.Empty;
            return name.StartsWith(KeyNamePrefix, StringComparison.Ordinal)
                ? name[KeyNamePrefix.Length..]
                : name;
        }
    }

    /// <summary>True when the principal holds the permission, via ClaimsPrincipalExtensions.HasPermission.</summary>
    public bool HasPermission(string permission) => Principal.HasPermission(permission);

    /// <summary>
    /// Throws when the principal lacks the permission: a tool-level McpException, so only the
    /// individual tool invocation fails.
    /// </summary>
    public void RequirePermission(string permission)
    {
        if (!HasPermission(permission))
        {
            throw new McpException($"This API key does not hold the '{permission}' permission required for this tool.");
        }
    }

    /// <summary>
    /// Throws a tool-level McpException when the module is not active for the caller's organization.
    /// </summary>
    public async Task RequireModuleAsync(string moduleKey, CancellationToken ct = default)
    {
        // OrganizationId is evaluated before the call, so a missing organization claim fails here
        // before the module service is queried.
        if (!await _modules.IsActiveAsync(OrganizationId, moduleKey, ct))
        {
            throw new McpException($"The '{moduleKey}' module is not active for this organization, so this tool is unavailable.");
        }
    }

    /// <summary>
    /// The key creator's ApplicationUser for write attribution. The user must exist, belong to the
    /// key's organization and be active; every failure is a tool-level McpException naming the remedy.
    /// </summary>
    public async Task<ApplicationUser> RequireActorAsync(CancellationToken ct = default)
    {
        // Checks run in order: existence, then organization, then active flag. The first failure
        // decides which remedy message the caller sees.
        var actor = await ResolveActorAsync();
        if (actor == null)
        {
            throw new McpException("The user who created this API key does not exist on this server, so the write cannot be attributed. Create a new key here.");
        }

        // The user is compared with the key's organization claim, not the user's current one, so a
        // creator moved to another organization can no longer author writes.
        if (actor.OrganizationId != OrganizationId)
        {
            throw new McpException("The user who created this API key belongs to a different organization, so the write cannot be attributed. Create a new key here.");
        }

        if (!actor.IsActive)
        {
            throw new McpException("The user who created this API key is deactivated, so the write cannot be attributed. Create a new key here.");
        }

        return actor;
    }

    /// <summary>
    /// Appends the "via API key 'NAME'" attribution tail to free text; empty or null free text yields
    /// the tail alone.
    /// </summary>
    public string AuditNote(string text)
    {
        var tail = $"via API key '{KeyName}'";
        // Example: "  Moved stock " with key 'Van' gives "Moved stock (via API key 'Van')".
        // Whitespace-only text yields the tail alone.
        return string.IsNullOrWhiteSpace(text) ? tail : $"{text.Trim()} ({tail})";
    }

    /// <summary>
    /// Resolves the NameIdentifier claim through the UserManager at most once, caching a null outcome
    /// too; a claim that is missing or carries the "apikey:" prefix resolves to null without a query.
    /// </summary>
    private async Task<ApplicationUser> ResolveActorAsync()
    {
        if (_actorResolved)
        {
            return _actor;
        }

        // The flag is set before the lookup, so if FindByIdAsync throws, later calls return the
        // cached null instead of querying again.
        _actorResolved = true;
        var userId = Principal.FindFirstValue(ClaimTypes.NameIdentifier);
        // A missing id or an "apikey:"-prefixed id resolves to null without querying the
        // UserManager.
        if (string.IsNullOrEmpty(userId) || userId.StartsWith(KeyNamePrefix, StringComparison.Ordinal))
        {
            return _actor = null;
        }

        return _actor = await _userManager.FindByIdAsync(userId);
    }
}
