namespace Flex.Services;

/// <summary>
/// Where sync stands for one organization: whether it is on and reachable, when it last ran,
/// its last error and how many local rows wait to be pushed.
/// </summary>
public class SyncStatus
{
    public bool SyncEnabled { get; set; }
    public bool RemoteAvailable { get; set; }
    public DateTime? LastSyncUtc { get; set; }
    public string? LastSyncError { get; set; }
    public int PendingPushCount { get; set; }
}
