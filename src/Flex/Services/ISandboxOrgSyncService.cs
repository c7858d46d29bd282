namespace Flex.Services;

/// <summary>
/// The operator-side "reset the sandbox organisation" mechanism: rebuilds the sandbox
/// organisation in the assistant sync API.
/// </summary>
public interface ISandboxOrgSyncService
{
    /// <summary>True when the sync is set up and can be attempted.</summary>
    bool IsConfigured { get; }

    /// <summary>
    /// Rebuilds the sandbox organisation in the sync API.
    /// </summary>
    /// <param name="organizationId">The sandbox organisation's id.</param>
    /// <param name="requireAfterResetHook">
    /// When true, refuse to send unless an earlier <c>sandbox_reset</c> hook was received.
    /// </param>
    /// <param name="waitIfBusy">
    /// When true, wait for an in-flight sync to finish and sync the latest state rather
    /// than coasting on it.
    /// </param>
    Task<SandboxOrgSyncResult> SyncOrgAsync(
        int organizationId, bool requireAfterResetHook = false, bool waitIfBusy = false, CancellationToken ct = default);
}
