/*
 * Keeps per-organization sync status in a JSON file under the content root, with an in-memory copy
 * guarded by a single lock. Reads go through GetAllSyncStatus, which fills the cache from the file
 * the first time and then hands out copies of it. Each write method first reloads the file and
 * changes one organization's entry. It then writes the whole map back and replaces the cache with
 * it, all while holding the lock, so writes from threads in this process do not interleave.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Flex.Services;

/// <summary>
/// Tracks synchronization status for organizations
/// </summary>
public class OrganizationSyncStatus
{
    public int OrganizationId { get; set; }
    /// <summary>
    /// LastSyncedUtc changes only on success, while LastSyncAttemptUtc changes on every recorded
    /// attempt, so a failed attempt leaves the last good sync time in place.
    /// </summary>
    public DateTime? LastSyncedUtc { get; set; }
    public DateTime? LastSyncAttemptUtc { get; set; }
    public bool LastSyncSuccessful { get; set; }
    public string? LastSyncError { get; set; }
    public int PendingPushCount { get; set; }
}

/// <summary>
/// Service for tracking and managing organization synchronization state
/// </summary>
public class OrganizationSyncTracker : IOrganizationSyncTracker
{
    private readonly ILogger<OrganizationSyncTracker> _logger;
    private readonly string _trackingFilePath;
    /// <summary>
    /// The cache stays null until the first read or write. After that, reads are served from it,
    /// and each write replaces it with a new map instead of editing it.
    /// </summary>
    private Dictionary<int, OrganizationSyncStatus>? _cache;
    private readonly object _lock = new();

    public OrganizationSyncTracker(
        ILogger<OrganizationSyncTracker> logger,
        IHostEnvironment environment)
    {
        _logger = logger;
        _trackingFilePath = Path.Combine(environment.ContentRootPath, "org_sync_status.json");
    }

    /// <summary>
    /// Gets the last sync time for an organization
    /// </summary>
    public DateTime? GetLastSyncTime(int organizationId)
    {
        var all = GetAllSyncStatus();
        // An organization with no entry reports null, which NeedsSync treats as never synced.
        return all.TryGetValue(organizationId, out var status) ? status.LastSyncedUtc : null;
    }

    /// <summary>
    /// Sets the last sync time for an organization
    /// </summary>
    public void SetLastSyncTime(int organizationId, DateTime syncTime)
    {
        lock (_lock)
        {
            var all = LoadStatus();
            if (!all.TryGetValue(organizationId, out var status))
            {
                status = new OrganizationSyncStatus { OrganizationId = organizationId };
                all[organizationId] = status;
            }

            // Both timestamps get the caller's time, and any earlier error is cleared.
            status.LastSyncedUtc = syncTime;
            status.LastSyncAttemptUtc = syncTime;
            status.LastSyncSuccessful = true;
            status.LastSyncError = null;

            SaveStatus(all);
            _cache = all;
        }
    }

    /// <summary>
    /// Checks if an organization needs syncing based on time since last sync
    /// </summary>
    public bool NeedsSync(int organizationId, TimeSpan? maxAge = null)
    {
        var lastSync = GetLastSyncTime(organizationId);
        if (lastSync == null)
        {
            return true; // Never synced
        }

        var age = maxAge ?? TimeSpan.FromMinutes(1);
        // With the default of one minute, a sync 90 seconds ago gives 90 s > 60 s and returns
        // true, and one exactly 60 seconds ago returns false. A stored time in the future gives a
        // negative age and also returns false.
        return DateTime.UtcNow - lastSync.Value > age;
    }

    /// <summary>
    /// Gets all current sync statuses
    /// </summary>
    public Dictionary<int, OrganizationSyncStatus> GetAllSyncStatus()
    {
        lock (_lock)
        {
            if (_cache != null)
            {
                // The copy is shallow: callers get their own dictionary but the same status
                // objects that the cache holds.
                return new Dictionary<int, OrganizationSyncStatus>(_cache);
            }

            _cache = LoadStatus();
            return new Dictionary<int, OrganizationSyncStatus>(_cache);
        }
    }

    /// <summary>
    /// Clears the sync status for an organization (forcing a full re-sync next time)
    /// </summary>
    public void ClearSyncStatus(int organizationId)
    {
        lock (_lock)
        {
            var all = LoadStatus();
            // When the organization has no entry, nothing is written and the cache stays as it
            // was.
            if (all.Remove(organizationId))
            {
                SaveStatus(all);
                _cache = all;
                _logger.LogInformation("Cleared sync status for organization {OrgId}", organizationId);
            }
        }
    }

    /// <summary>
    /// Records a sync attempt with success/failure
    /// </summary>
    public void RecordSyncAttempt(int organizationId, bool success, string? error = null)
    {
        lock (_lock)
        {
            var all = LoadStatus();
            if (!all.TryGetValue(organizationId, out var status))
            {
                status = new OrganizationSyncStatus { OrganizationId = organizationId };
                all[organizationId] = status;
            }

            status.LastSyncAttemptUtc = DateTime.UtcNow;
            status.LastSyncSuccessful = success;
            status.LastSyncError = error;

            if (success)
            {
                // DateTime.UtcNow is read a second time here, so LastSyncedUtc can be slightly
                // later than LastSyncAttemptUtc.
                status.LastSyncedUtc = DateTime.UtcNow;
            }

            SaveStatus(all);
            _cache = all;
        }
    }

    private Dictionary<int, OrganizationSyncStatus> LoadStatus()
    {
        try
        {
            // A missing file, a JSON null or any read or parse error all yield an empty map; in
            // the error case the failure is only logged.
            if (!File.Exists(_trackingFilePath))
            {
                return new Dictionary<int, OrganizationSyncStatus>();
            }

            var json = File.ReadAllText(_trackingFilePath);
            return JsonSerializer.Deserialize<Dictionary<int, OrganizationSyncStatus>>(json) 
                ?? new Dictionary<int, OrganizationSyncStatus>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load organization sync status");
            return new Dictionary<int, OrganizationSyncStatus>();
        }
    }

    private void SaveStatus(Dictionary<int, OrganizationSyncStatus> status)
    {
        try
        {
            var json = JsonSerializer.Serialize(status, new JsonSerializerOptions 
            { 
                WriteIndented = true 
            });
            // Write errors are logged and swallowed, and the callers still replace the cache, so
            // memory can then hold state that the file does not.
            File.WriteAllText(_trackingFilePath, json);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save organization sync status");
        }
    }
}
