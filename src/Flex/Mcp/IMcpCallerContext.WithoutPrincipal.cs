using Flex.Models;

namespace Flex.Mcp
{
    /// <summary>
    /// The authenticated API key — its organization and granted permissions.
    /// </summary>
    public interface IMcpCallerContext
    {
        /// <summary>
        /// Every query in the tools is scoped by this value.
        /// </summary>
        int OrganizationId { get; }
        IReadOnlyList<string> Permissions { get; }

        /// <summary>Key name, for actor annotation.</summary>
        string KeyName { get; }

        /// <summary>
        /// Non-throwing check, for callers that branch instead of failing the whole call.
        /// </summary>
        bool HasPermission(string permission);

        /// <summary>Throws a tool-level denial if the key was not granted <paramref name="permission"/>.</summary>
        void RequirePermission(string permission);

        /// <summary>Throws a tool-disabled error if <paramref name="moduleKey"/> is not active for the organization.</summary>
        Task RequireModuleAsync(string moduleKey, CancellationToken ct = default);

        /// <summary>The key's actor user; throws if the actor account is missing.</summary>
        Task<ApplicationUser> RequireActorAsync(CancellationToken ct = default);

        /// <summary>Suffixes <paramref name="text"/> with the key+actor audit note.</summary>
        string AuditNote(string text);
    }
}
