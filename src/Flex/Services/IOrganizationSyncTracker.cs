namespace Flex.Services;

/// <summary>
/// Tracks last successful sync time per organization for RapidStar import.
/// Used to implement 3-day threshold for automatic data freshness sync.
/// </summary>
public interface IOrganizationSyncTracker
{
    /// <summary>
    /// Get last successful sync time for an organization
    /// </summary>
    /// <param name="organizationId">The organization ID</param>
    /// <returns>Last sync time in UTC, or null if never synced</returns>
    DateTime? GetLastSyncTime(int organizationId);

    /// <summary>
    /// Record a successful sync for an organization
    /// </summary>
    /// <param name="organizationId">The organization ID</param>
    /// <param name="syncTime">Time of successful sync in UTC</param>
    void SetLastSyncTime(int organizationId, DateTime syncTime);

    /// <summary>
    /// Record a sync attempt for an organization (success or failure)
    /// </summary>
    /// <param name="organizationId">The organization ID</param>
    /// <param name="success">True if sync succeeded</param>
    /// <param name="error">Error message if sync failed</param>
    void RecordSyncAttempt(int organizationId, bool success, string? error = null);

    /// <summary>
    /// Check if organization needs sync based on 3-day threshold
    /// </summary>
    /// <param name="organizationId">The organization ID</param>
    /// <param name="maxAge">Maximum acceptable age of data (default: 3 days)</param>
    /// <returns>True if organization needs sync, false if data is fresh</returns>
    bool NeedsSync(int organizationId, TimeSpan? maxAge = null);

    /// <summary>
    /// Get sync status for all organizations
    /// </summary>
    /// <returns>Dictionary mapping organization ID to sync status</returns>
    Dictionary<int, OrganizationSyncStatus> GetAllSyncStatus();

    /// <summary>
    /// Clear sync tracking for an organization (e.g., when first created)
    /// </summary>
    /// <param name="organizationId">The organization ID</param>
    void ClearSyncStatus(int organizationId);
}
