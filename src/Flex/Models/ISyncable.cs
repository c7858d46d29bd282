namespace Flex.Models;

/// <summary>
/// Interface for all entities that support two-way synchronization
/// </summary>
public interface ISyncable
{
    /// <summary>
    /// Globally unique identifier for cross-device/cross-server sync
    /// Used to identify the same entity across different installations
    /// </summary>
    Guid SyncId { get; set; }

    /// <summary>
    /// Last time this entity was synced to main server (UTC timestamp)
    /// Used by sync service to detect which entities need syncing
    /// </summary>
    DateTime? LastSyncedUtc { get; set; }

    /// <summary>
    /// Version number for conflict detection
    /// Incremented on every update to detect concurrent modifications
    /// </summary>
    int SyncVersion { get; set; }

    /// <summary>
    /// Indicates this entity has local changes that need syncing
    /// Set to true on Create/Update, false after successful sync
    /// More efficient than timestamp comparison for querying pending changes
    /// </summary>
    bool IsPendingSync { get; set; }
}
