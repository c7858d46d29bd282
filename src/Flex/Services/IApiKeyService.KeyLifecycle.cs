namespace Flex.Services
{
    using System.Collections.Generic;
    using System.Security.Claims;
    using System.Threading;
    using System.Threading.Tasks;
    using Flex.Models;

    /// <summary>
    /// Plaintext keys are only passed in; listing never returns plaintext or hash, and revocation
    /// is checked against the organization.
    /// </summary>
    public interface IApiKeyService
    {
        /// <summary>
        /// Creates a new API key. Fails if any requested permission is not in creatorPermissions.
        /// </summary>
        Task<ApiKeyCreateResult> CreateAsync(
            int organizationId,
            string name,
            IEnumerable<string> permissions,
            IReadOnlyCollection<string> creatorPermissions,
            string createdByUserId,
            int? rateLimitPerMinute = null,
            CancellationToken ct = default);

        /// <summary>
        /// Validates a plaintext key and returns the key's principal information, or null if invalid/disabled/expired.
        /// Throttles DB writes: LastUsedUtc updates at most once per minute per key.
        /// </summary>
        Task<ApiKeyPrincipalInfo> ValidateAsync(string plaintext, CancellationToken ct = default);

        /// <summary>
        /// Revokes a key by id. Scoped to organizationId to prevent cross-org revocation.
        /// </summary>
        Task<bool> RevokeAsync(int organizationId, int apiKeyId, CancellationToken ct = default);

        /// <summary>
        /// Lists keys for an organization (never includes plaintext or hash).
        /// </summary>
        Task<IReadOnlyList<ApiKey>> ListAsync(int organizationId, CancellationToken ct = default);
    }
}
