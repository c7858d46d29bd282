namespace Flex.Services;

/// <summary>
/// The outcome of a push, a pull or a whole sync run for one organization.
/// </summary>
public class SyncResult
{
    public bool Success { get; set; }
    public List<string> Errors { get; set; } = new();
    public int EntitiesPushed { get; set; }
    public int EntitiesPulled { get; set; }
    public int EntitiesSkipped { get; set; }
    public int ConflictsDetected { get; set; }
    public int ConflictsResolved { get; set; }
    public TimeSpan Duration { get; set; }

    /// <summary>Rows the server refused one by one during the push.</summary>
    public List<SyncEntityFailure> FailedEntities { get; set; } = new();

    /// <summary>Push conflicts that were not settled by taking the server's copy, with the reason.</summary>
    public List<(SyncPushConflict Conflict, string Reason)> UnresolvedConflicts { get; set; } = new();
}

/// <summary>
/// A push conflict as reported to the user: the row, both versions and what happened to it.
/// </summary>
public class SyncConflict
{
    public string EntityType { get; set; } = string.Empty;
    public Guid SyncId { get; set; }
    public int LocalVersion { get; set; }
    public int RemoteVersion { get; set; }
    public string Description { get; set; } = string.Empty;
}

/// <summary>
/// One row the server refused during a push, with its reason.
/// </summary>
public class SyncEntityFailure
{
    public Guid SyncId { get; set; }
    public string EntityType { get; set; } = string.Empty;
    public string? Error { get; set; }

    /// <summary>Machine-readable reason, e.g. "illegal_transition".</summary>
    public string? Code { get; set; }
}
