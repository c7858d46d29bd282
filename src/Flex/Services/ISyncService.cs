using Flex.Models;

namespace Flex.Services
{
    /// <summary>
    /// Service for synchronizing data between local SQL Server and remote PostgreSQL database.
    /// Uses timestamp-based sync with GUID-based foreign key resolution.
    /// Organization-level constraint: Only syncs data for the current organization.
    /// </summary>
    public interface ISyncService
    {
        /// <summary>
        /// Push local changes to remote database.
        /// Only syncs modified records that don't conflict with remote changes.
        /// </summary>
        /// <param name="organizationId">Organization to sync</param>
        /// <param name="userId">User performing the sync</param>
        /// <param name="cancellationToken">Cancellation token</param>
        Task<SyncResult> PushChangesAsync(int organizationId, string userId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Pull changes from remote database.
        /// Only retrieves records where SyncVersion has been incremented on remote.
        /// </summary>
        /// <param name="organizationId">Organization to sync</param>
        /// <param name="userId">User performing the sync</param>
        /// <param name="cancellationToken">Cancellation token</param>
        Task<SyncResult> PullChangesAsync(int organizationId, string userId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Perform bidirectional sync: pull remote changes then push local changes.
        /// </summary>
        /// <param name="organizationId">Organization to sync</param>
        /// <param name="userId">User performing the sync</param>
        /// <param name="forceSync">Force sync even if recently synced</param>
        /// <param name="cancellationToken">Cancellation token</param>
        Task<SyncResult> SyncAsync(int organizationId, string userId, bool forceSync = false, CancellationToken cancellationToken = default);

        /// <summary>
        /// Initialize GUIDs for all existing records that don't have them.
        /// This is required for sync to work with existing data from before sync was implemented.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        Task<int> InitializeSyncIdsAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Resolve all foreign key GUIDs to local id values.
        /// This ensures relationships are maintained after sync.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        Task ResolveAllForeignKeysAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Populate GUID references from int foreign key IDs before pushing to remote.
        /// This ensures relationships are sent to remote database.
        /// </summary>
        Task PopulateSyncIdReferencesAsync<T>(T entity) where T : class, ISyncable;

        /// <summary>
        /// Check if the remote database is available.
        /// </summary>
        Task<bool> IsRemoteAvailableAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Get the last sync status for an organization.
        /// </summary>
        Task<SyncStatus> GetSyncStatusAsync(int organizationId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Check if an organization needs to be synced (e.g., after user switches to it).
        /// </summary>
        bool NeedsSyncForOrganization(int organizationId);

        /// <summary>
        /// Marks all entities of organization that need sync on remote (rare).
        /// </summary>
        /// <param name="organizationId">Organization to sync</param>
        /// <param name="cancellationToken">Cancellation token</param>
        Task<int> MarkAllOrganizationEntitiesForSyncAsync(int organizationId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Acquire a cross-instance, reference-counted lock serializing syncs per organization.
        /// Blocks up to <paramref name="timeout"/>; throws <see cref="OrgBusyException"/> on timeout.
        /// Dispose to release (decrements the counter — never blind-deletes another holder's lock).
        /// </summary>
        /// <param name="organizationId">Organization to lock</param>
        /// <param name="timeout">Maximum time to wait for the lock</param>
        /// <param name="cancellationToken">Cancellation token</param>
        Task<IDisposable> AcquireOrgSyncLockAsync(int organizationId, TimeSpan timeout, CancellationToken cancellationToken = default);
    }
}
