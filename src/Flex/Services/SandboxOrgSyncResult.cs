namespace Flex.Services;

/// <summary>
/// The outcome of one sandbox organisation pull (<see cref="ISandboxOrgSyncService.SyncOrgAsync"/>):
/// row counts across the copied tables, how long it took and whether the after-reset hook ran.
/// </summary>
public sealed record SandboxOrgSyncResult(
    int OrganizationId,
    string OrganizationName,
    long Deleted,
    long Copied,
    long Tables,
    TimeSpan Elapsed,
    bool AfterResetHookRan);
