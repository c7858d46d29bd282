namespace Flex.Services
{
    /// <summary>
    /// Tracks sync status per organization to prevent unnecessary syncs.
    /// Syncs are only needed when:
    /// 1. Explicitly triggered by another organization's sync
    /// 2. A user switches to an organization
    /// 3. A manual sync is requested
    /// </summary>
    public interface IOrganizationSyncTracker
    {
        /// <summary>
        /// Gets when an organization was last synced, or null if never synced.
        /// </summary>
        DateTime? GetLastSyncTime(int organizationId);

        /// <summary>
        /// Marks an organization as needing sync (will be synced on next request).
        /// </summary>
        void SetLastSyncTime(int organizationId, DateTime syncTime);

        /// <summary>
        /// Records that an organization was successfully synced.
        /// </summary>
        void RecordSyncAttempt(int organizationId, bool success, string? error = null);

        /// <summary>
        /// Checks if an organization has had new data synced from OTHER organizations since its last sync.
        /// Returns true if sync is needed, false if recently synced.
        /// </summary>
        bool NeedsSync(int organizationId, TimeSpan? maxAge = null);

        /// <summary>
        /// Gets list of all organizations that need syncing.
        /// </summary>
        Dictionary<int, OrganizationSyncStatus> GetAllSyncStatus();

        /// <summary>
        /// Clears sync status for an organization (forces full sync on next request).
        /// </summary>
        void ClearSyncStatus(int organizationId);
    }
}
