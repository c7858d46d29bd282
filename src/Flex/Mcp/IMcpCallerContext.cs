using System.Security.Claims;
using Flex.Models;

namespace Flex.Mcp;

/// <summary>
/// The caller an MCP tool invocation runs as: the organization the presented API key belongs to,
/// the key's permissions and name, and the user who created the key. Write tools resolve that
/// creator (RequireActorAsync) and append AuditNote, so every write carries who asked and through
/// which API key.
/// </summary>
public interface IMcpCallerContext
{
    /// <summary>
    /// The caller's principal. The default implementation builds an "ApiKey" identity carrying the
    /// organization claim and one Permission claim per granted permission.
    /// </summary>
    ClaimsPrincipal Principal
    {
        get
        {
            // The non-empty authentication type makes IsAuthenticated true. A ClaimsIdentity built
            // without one reports itself unauthenticated.
            var identity = new ClaimsIdentity("ApiKey");
            // Reading OrganizationId here means an implementation that throws for a missing
            // organization also fails this getter.
            identity.AddClaim(new Claim("OrganizationId", OrganizationId.ToString()));
            // One claim per entry, in Permissions order, so a duplicated permission yields
            // duplicate claims.
            foreach (var permission in Permissions)
            {
                identity.AddClaim(new Claim("Permission", permission));
            }

            // A new principal is built on every read, so no principal is cached between accesses.
            return new ClaimsPrincipal(identity);
        }
    }

    /// <summary>The organization the presented key belongs to.</summary>
    int OrganizationId { get; }

    /// <summary>The key's permission claims, in grant order.</summary>
    IReadOnlyList<string> Permissions { get; }

    /// <summary>The key's display name; drives AuditNote.</summary>
    string KeyName { get; }

    /// <summary>True when the key holds the permission.</summary>
    bool HasPermission(string permission);

    /// <summary>
    /// Fails the tool's invocation with McpException unless the key holds the permission.
    /// </summary>
    void RequirePermission(string permission);

    /// <summary>
    /// Fails the tool unless the module is active for the caller's organization.
    /// </summary>
    Task RequireModuleAsync(string moduleKey, CancellationToken ct = default);

    /// <summary>
    /// The key creator's ApplicationUser — the recorded author of any write a tool makes.
    /// Fails unless that user exists, belongs to the caller's organization and is active.
    /// </summary>
    Task<ApplicationUser> RequireActorAsync(CancellationToken ct = default);

    /// <summary>Appends the attribution tail ("via API key 'NAME'") to free text.</summary>
    string AuditNote(string? text = null);
}
