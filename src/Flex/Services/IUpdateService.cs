namespace Flex.Services;

/// <summary>
/// Interface for the update download service.
/// </summary>
public interface IUpdateService
{
    /// <summary>
    /// Gets whether an update is currently in progress.
    /// </summary>
    bool IsUpdateInProgress { get; }

    /// <summary>
    /// Gets the current update status.
    /// </summary>
    UpdateStatus CurrentStatus { get; }

    /// <summary>
    /// Starts the update download and installation process.
    /// </summary>
    /// <param name="notification">The update notification with download URL.</param>
    /// <returns>The result of starting the update.</returns>
    Task<UpdateStartResult> StartUpdateAsync(UpdateAvailableNotification notification);

    /// <summary>
    /// Cancels the current download.
    /// </summary>
    void CancelUpdate();

    /// <summary>
    /// Applies the downloaded update immediately (skip countdown).
    /// </summary>
    Task ApplyUpdateNowAsync();

    /// <summary>
    /// Gets the current application version.
    /// </summary>
    string GetCurrentVersion();

    /// <summary>
    /// Checks whether a manual/Velopack update is pending from a previous application session.
    /// Called once on startup to detect and report any pending update.
    /// </summary>
    Task CheckAndReportPendingUpdateAsync();
}

/// <summary>
/// Represents the current state of the update process.
/// </summary>
public enum UpdateState
{
    /// <summary>No update in progress.</summary>
    None,
    /// <summary>Checking disk space before download.</summary>
    CheckingDiskSpace,
    /// <summary>Download in progress.</summary>
    Downloading,
    /// <summary>Download failed.</summary>
    DownloadFailed,
    /// <summary>Verifying SHA256 hash.</summary>
    Verifying,
    /// <summary>Hash verification failed.</summary>
    VerificationFailed,
    /// <summary>Ready to install.</summary>
    ReadyToInstall,
    /// <summary>Countdown before automatic install.</summary>
    Countdown,
    /// <summary>Creating auto-backup before update.</summary>
    CreatingBackup,
    /// <summary>Installing update.</summary>
    Installing,
    /// <summary>Installation failed.</summary>
    Failed
}
