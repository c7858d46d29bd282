/*
 * Downloads, verifies and launches application updates that arrive as notifications, then checks
 * the outcome on the next start. StartUpdateAsync rejects the request if an update is already
 * running or the target is not newer, checks free disk space, and starts DownloadWithRetryAsync in
 * the background without awaiting it. That loop streams the installer to a temp file, checks its
 * SHA-256 hash, retries every 60 seconds on failure, and runs a 60-second countdown before
 * ApplyUpdateAsync. ApplyUpdateAsync takes a database backup, writes a pending-update file, starts
 * the installer silently and stops the host. On the next start, CheckAndReportPendingUpdateAsync
 * reads that file, compares versions, posts the result to the backend and deletes the file.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Flex.Services;

/// <summary>
/// Notification payload for an available update
/// </summary>
public class UpdateAvailableNotification
{
    /// <summary>
    /// Names are fixed with JsonPropertyName so the camelCase keys of the incoming payload bind no
    /// matter which naming policy the serializer uses.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("downloadUrl")]
    public string DownloadUrl { get; set; } = "";

    /// <summary>
    /// Compared in VerifyHashAsync against the hex SHA-256 of the downloaded file, ignoring letter
    /// case.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("fileHash")]
    public string FileHash { get; set; } = "";

    /// <summary>
    /// Used only as the progress total when the download response carries no Content-Length header.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("fileSize")]
    public long FileSize { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("isMandatory")]
    public bool IsMandatory { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("releaseNotes")]
    public string? ReleaseNotes { get; set; }
}

/// <summary>
/// Status information for an in-progress update
/// </summary>
public class UpdateStatus
{
    /// <summary>
    /// The background download task changes this object in place, but StartUpdateAsync and
    /// CancelUpdate replace it with a new one, so a reference taken from CurrentStatus earlier
    /// stops reflecting later changes.
    /// </summary>
    public UpdateState State { get; set; }
    public string? TargetVersion { get; set; }
    /// <summary>
    /// Percentage from 0 to 100, written as chunks arrive and forced to 100 when the stream ends.
    /// </summary>
    public int DownloadProgress { get; set; }
    /// <summary>
    /// Seconds left before install, counting down from 60 to 1; it never shows 0.
    /// </summary>
    public int CountdownSeconds { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Set from DateTime.UtcNow, so the value is UTC.
    /// </summary>
    public DateTime? UpdateStartedAt { get; set; }
}

/// <summary>
/// Result of attempting to start an update
/// </summary>
public class UpdateStartResult
{
    /// <summary>
    /// True only means the background download was started; install success is known only after
    /// restart, through the pending-update file.
    /// </summary>
    public bool Success { get; set; }
    public string? Error { get; set; }
    public bool AlreadyUpdating { get; set; }
    public bool AlreadyOnVersion { get; set; }
    public bool InsufficientDiskSpace { get; set; }
}

/// <summary>
/// One instance tracks one update attempt at a time. The private fields below are the whole record
/// of that attempt: the background task writes them while callers read them through CurrentStatus.
/// </summary>
public class UpdateService : IUpdateService
{
    private readonly ILogger<UpdateService> _logger;
    private readonly IUpdateSafetyService _safetyService;
    private readonly IConfiguration _configuration;
    private readonly IHostApplicationLifetime _appLifetime;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Count of 1, acquired with a zero timeout so a second concurrent caller gets AlreadyUpdating
    /// at once instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim _updateLock = new(1, 1);

    // Pending update info file for post-update verification
    private static readonly string PendingUpdateFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Flex", "pending_update.json");

    /// <summary>
    /// Replaced on each start and on cancel; changed in place by the background loop, the countdown
    /// and ApplyUpdateAsync.
    /// </summary>
    private UpdateStatus _status = new();
    /// <summary>
    /// One token is passed through the download, the retry delays and the countdown, so cancelling
    /// it stops whichever of these is running.
    /// </summary>
    private CancellationTokenSource? _downloadCts;
    /// <summary>
    /// Assigned only after the hash check passes, so ApplyUpdateAsync launches a file that matched
    /// the expected hash.
    /// </summary>
    private string? _downloadedInstallerPath;
    /// <summary>
    /// Read by SavePendingUpdateInfoAsync for the target version; CancelUpdate sets it back to
    /// null.
    /// </summary>
    private UpdateAvailableNotification? _currentNotification;
    /// <summary>
    /// Compared with the whole megabytes free on the drive that holds LocalApplicationData.
    /// </summary>
    private const long RequiredDiskSpaceMB = 500;
    private const int CountdownSeconds = 60;
    /// <summary>
    /// 60000 ms is a 60-second wait between failed download or verification attempts.
    /// </summary>
    private const int RetryDelayMs = 60000;

    /// <summary>
    /// Every state except None and Failed counts as in progress, including DownloadFailed and
    /// VerificationFailed while the retry loop waits, so those block new start requests.
    /// </summary>
    public bool IsUpdateInProgress => _status.State != UpdateState.None && _status.State != UpdateState.Failed;
    public UpdateStatus CurrentStatus => _status;

    public UpdateService(
        ILogger<UpdateService> logger,
        IUpdateSafetyService safetyService,
        IConfiguration configuration,
        IHostApplicationLifetime appLifetime,
        IServiceProvider serviceProvider)
    {
        _logger = logger;
        _safetyService = safetyService;
        _configuration = configuration;
        _appLifetime = appLifetime;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Get current application version from assembly
    /// </summary>
    public string GetCurrentVersion()
    {
        // The informational version string is compared through FlexVersionComparer here and by
        // exact string equality after restart, so its exact format affects both checks.
        var version = typeof(UpdateService).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // Falls back to "unknown" when the assembly carries no informational version attribute.
        return version ?? "unknown";
    }

    /// <summary>
    /// Start an update from a remote notification
    /// </summary>
    public async Task<UpdateStartResult> StartUpdateAsync(UpdateAvailableNotification notification)
    {
        // Prevent concurrent updates
        if (IsUpdateInProgress)
        {
            _logger.LogWarning("Update already in progress, ignoring new update request");
            return new UpdateStartResult { Success = false, AlreadyUpdating = true };
        }

        // Check if we're already on this version or newer
        var currentVersion = GetCurrentVersion();
        // The update goes ahead only when the comparer reports the notified version as newer than
        // the running one; an equal or older target is refused.
        if (!FlexVersionComparer.IsNewer(currentVersion, notification.Version))
        {
            _logger.LogInformation(
                "Current version {CurrentVersion} is same or newer than {TargetVersion}, ignoring update",
                currentVersion, notification.Version);
            return new UpdateStartResult { Success = false, AlreadyOnVersion = true };
        }

        // Use locking to prevent two requests from starting an update simultaneously
        var acquired = await _updateLock.WaitAsync(0);
        if (!acquired)
        {
            return new UpdateStartResult { Success = false, AlreadyUpdating = true };
        }

        try
        {
            // Checked again under the lock because another caller may have started an update
            // between the first check and acquiring the lock.
            if (IsUpdateInProgress)
            {
                _logger.LogWarning("Update already in progress, ignoring new update request");
                return new UpdateStartResult { Success = false, AlreadyUpdating = true };
            }

            _currentNotification = notification;
            // A fresh object clears progress, countdown and error text left over from an earlier
            // failed attempt.
            _status = new UpdateStatus
            {
                State = UpdateState.CheckingDiskSpace,
                TargetVersion = notification.Version,
                UpdateStartedAt = DateTime.UtcNow
            };

            _logger.LogInformation("Starting update to version {Version}", notification.Version);

            // Check disk space first
            if (!CheckDiskSpace())
            {
                _status.State = UpdateState.Failed;
                _status.ErrorMessage = $"Insufficient disk space. At least {RequiredDiskSpaceMB} MB required.";
                _logger.LogWarning("Insufficient disk space for update");
                return new UpdateStartResult
                {
                    Success = false,
                    InsufficientDiskSpace = true,
                    Error = _status.ErrorMessage
                };
            }

            // Start download in background
            _downloadCts = new CancellationTokenSource();
            // The task is discarded, not awaited, so this method returns while the download runs.
            // The finally block then releases the lock, so the lock only guards the start; after
            // that, new requests are kept out by the state check.
            _ = DownloadWithRetryAsync(notification, _downloadCts.Token);

            return new UpdateStartResult { Success = true };
        }
        finally
        {
            _updateLock.Release();
        }
    }

    /// <summary>
    /// Cancel an in-progress update
    /// </summary>
    public void CancelUpdate()
    {
        // Only the Downloading and DownloadFailed states are cancelled. In any other state, such
        // as Verifying, VerificationFailed or Countdown, this call does nothing.
        if (_status.State == UpdateState.Downloading || _status.State == UpdateState.DownloadFailed)
        {
            // Cancelling interrupts the pending stream read or retry delay with
            // OperationCanceledException, and the loop exits through its break.
            _downloadCts?.Cancel();
            _status = new UpdateStatus { State = UpdateState.None };
            _currentNotification = null;
            _logger.LogInformation("Update cancelled by user");
        }
    }

    /// <summary>
    /// Force immediate update, skipping countdown
    /// </summary>
    public async Task ApplyUpdateNowAsync()
    {
        // Can run while the countdown loop is still ticking; the countdown is cancelled here,
        // so it does not call ApplyUpdateAsync a second time.
        if (_status.State == UpdateState.Countdown || _status.State == UpdateState.ReadyToInstall)
        {
            // Cancelling the token makes the countdown's Task.Delay throw. The retry loop catches
            // that and breaks before the countdown reaches its own call to ApplyUpdateAsync.
            _downloadCts?.Cancel();
            await ApplyUpdateAsync();
        }
    }

    /// <summary>
    /// Check if disk space is sufficient for update
    /// </summary>
    private bool CheckDiskSpace()
    {
        _status.State = UpdateState.CheckingDiskSpace;

        try
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Uses the root of the LocalApplicationData path, or "C:" when GetPathRoot returns
            // null.
            var drive = new DriveInfo(Path.GetPathRoot(localAppData) ?? "C:");
            // Integer division rounds down: 524,287,999 free bytes gives 499 MB, which fails the
            // 500 MB check, while 524,288,000 gives exactly 500 and passes.
            var availableMB = drive.AvailableFreeSpace / (1024 * 1024);

            _logger.LogInformation("Available disk space: {AvailableMB} MB", availableMB);
            return availableMB >= RequiredDiskSpaceMB;
        }
        catch (Exception ex)
        {
            // The exception is logged and true is returned, so an unreadable drive does not block
            // the update.
            _logger.LogError(ex, "Failed to check disk space");
            // Allow update to proceed if we can't check disk space
            return true;
        }
    }

    /// <summary>
    /// Download with retry loop - retries every 60 seconds on failure
    /// </summary>
    private async Task DownloadWithRetryAsync(UpdateAvailableNotification notification, CancellationToken cancellationToken)
    {
        // Each pass restarts at Downloading with progress 0. The loop ends on cancellation or
        // after the countdown step.
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                _status.State = UpdateState.Downloading;
                _status.DownloadProgress = 0;

                // Create temp directory for download
                var tempDir = Path.Combine(Path.GetTempPath(), "FlexUpdate");
                // The folder and file name depend only on the version, so a retry overwrites the
                // previous attempt's file.
                Directory.CreateDirectory(tempDir);
                var installerPath = Path.Combine(tempDir, $"FlexSetup_{notification.Version}.exe");

                // Download the installer
                await DownloadInstallerAsync(notification, installerPath, cancellationToken);

                // Verify hash
                _status.State = UpdateState.Verifying;
                // The hash is computed over the whole written file after the download stream has
                // closed.
                var hashValid = await VerifyHashAsync(installerPath, notification.FileHash);

                if (!hashValid)
                {
                    _status.State = UpdateState.VerificationFailed;
                    _status.ErrorMessage = "Downloaded file hash does not match expected hash";
                    _logger.LogError("Hash verification failed for {Version}", notification.Version);

                    // Delete invalid file and retry
                    try { File.Delete(installerPath); } catch { }
                    // This delay sits inside the try, so a cancellation while waiting reaches the
                    // OperationCanceledException handler and ends the loop.
                    await Task.Delay(RetryDelayMs, cancellationToken);
                    continue;
                }

                // Success - store path and start countdown
                _downloadedInstallerPath = installerPath;
                _logger.LogInformation("Update downloaded and verified: {Path}", installerPath);

                // Awaited inside the try, so a cancellation during the countdown leaves through
                // the same handler. The following break ends the loop whether the countdown
                // finished or returned early.
                await StartCountdownAsync(cancellationToken);
                break;
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Update download cancelled");
                break;
            }
            catch (Exception ex)
            {
                // Any other failure, such as a non-success HTTP status or an I/O error, is
                // recorded and the whole download is retried after the delay.
                _status.State = UpdateState.DownloadFailed;
                _status.ErrorMessage = ex.Message;
                _logger.LogError(ex, "Download failed, retrying in {RetryDelay} seconds", CountdownSeconds);

                try
                {
                    // This needs its own try because it runs inside a catch block: a cancellation
                    // here would otherwise escape the unobserved background task instead of ending
                    // the loop.
                    await Task.Delay(RetryDelayMs, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Download the installer from the remote URL with device auth token
    /// </summary>
    private async Task DownloadInstallerAsync(
        UpdateAvailableNotification notification,
        string destinationPath,
        CancellationToken cancellationToken)
    {
        // A new client for each attempt, disposed when the method returns.
        using var httpClient = new HttpClient();
        httpClient.Timeout = TimeSpan.FromMinutes(10); // Allow time for large downloads

        // Add device auth token for protected download endpoints on the backend
        if (IsBackendUrl(notification.DownloadUrl))
        {
            var deviceToken = await GetDeviceTokenAsync();
            if (!string.IsNullOrEmpty(deviceToken))
            {
                httpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", deviceToken);
            }
        }

        // ResponseHeadersRead returns once the headers arrive, so the body is read in chunks below
        // rather than buffered whole, which is what makes progress reporting possible.
        using var response = await httpClient.GetAsync(
            notification.DownloadUrl,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);

        // A non-success status throws here, and the retry loop handles it as a failed download.
        response.EnsureSuccessStatusCode();

        // When neither Content-Length nor FileSize gives a positive size, progress stays at 0
        // until the stream ends.
        var totalBytes = response.Content.Headers.ContentLength ?? notification.FileSize;
        await using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
        // FileMode.Create truncates any file left from an earlier attempt.
        await using var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);

        var buffer = new byte[8192];
        var totalBytesRead = 0L;
        int bytesRead;

        while ((bytesRead = await contentStream.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
            totalBytesRead += bytesRead;

            if (totalBytes > 0)
            {
                // Multiplying before dividing keeps integer precision: 25,000,000 of 100,000,000
                // bytes gives 2,500,000,000 / 100,000,000 = 25.
                _status.DownloadProgress = (int)((totalBytesRead * 100) / totalBytes);
            }
        }

        // Set to 100 even when the size was unknown or did not match the number of bytes actually
        // read.
        _status.DownloadProgress = 100;
        _logger.LogInformation("Downloaded {TotalBytes} bytes for update", totalBytesRead);
    }

    /// <summary>
    /// Whether the URL points to the same scheme, host and port as the backend
    /// </summary>
    internal static bool IsBackendUrl(string url)
    {
        // Only scheme, host and port are compared, ignoring case; path and query do not matter. A
        // URL that does not parse as absolute, on either side, gives false.
        var backendUrl = SyncEndpoint.BaseUrl;
        return Uri.TryCreate(url, UriKind.Absolute, out var target)
            && Uri.TryCreate($"{backendUrl}", UriKind.Absolute, out var backend)
            && Uri.Compare(target, backend, UriComponents.SchemeAndServer,
                UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
    }

    /// <summary>
    /// Get device token from device registration service
    /// </summary>
    private Task<string?> GetDeviceTokenAsync()
    {
        try
        {
            // Resolved from a short-lived scope. A missing registration or any error while reading
            // it is logged below, and null is returned.
            using var scope = _serviceProvider.CreateScope();
            var deviceService = scope.ServiceProvider.GetRequiredService<IDeviceRegistrationService>();
            var registrationInfo = deviceService.GetRegistrationInfo();
            // The lookup is synchronous; the result is only wrapped in a completed Task.
            return Task.FromResult(registrationInfo?.ApiToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read device token");
        }
        return Task.FromResult<string?>(null);
    }

    /// <summary>
    /// Verify SHA256 hash of downloaded file
    /// </summary>
    private async Task<bool> VerifyHashAsync(string filePath, string expectedHash)
    {
        using var sha256 = SHA256.Create();
        await using var stream = File.OpenRead(filePath);

        var hashBytes = await sha256.ComputeHashAsync(stream);
        // BitConverter produces dash-separated uppercase pairs; removing the dashes and
        // lowercasing gives 64 hex characters, and the case-insensitive comparison below also
        // accepts an uppercase expected hash.
        var computedHash = BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();

        return string.Equals(computedHash, expectedHash, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Start a 60-second countdown before applying update
    /// </summary>
    private async Task StartCountdownAsync(CancellationToken cancellationToken)
    {
        _status.State = UpdateState.Countdown;
        _status.CountdownSeconds = CountdownSeconds;

        _logger.LogInformation("Starting {CountdownSeconds} second countdown before update", CountdownSeconds);

        // The first tick shows 60 and the last shows 1, with 60 one-second delays in between, so
        // the install starts about a minute after verification.
        for (int i = CountdownSeconds; i > 0; i--)
        {
            // This check catches a cancellation between ticks; a cancellation during a delay
            // throws out to the retry loop instead.
            if (cancellationToken.IsCancellationRequested)
                return;

            _status.CountdownSeconds = i;
            await Task.Delay(1000, cancellationToken);
        }

        // Countdown complete - apply update
        await ApplyUpdateAsync();
    }

    /// <summary>
    /// Apply the update by launching the installer
    /// </summary>
    private async Task ApplyUpdateAsync()
    {
        // Guards against the path never having been set and against the file being deleted after
        // verification.
        if (string.IsNullOrEmpty(_downloadedInstallerPath) || !File.Exists(_downloadedInstallerPath))
        {
            _status.State = UpdateState.Failed;
            _status.ErrorMessage = "Installer file not found";
            _logger.LogError("Cannot apply update - installer file not found");
            return;
        }

        try
        {
            // STEP 1: Create database backup before update
            _status.State = UpdateState.CreatingBackup;
            _logger.LogInformation("Creating pre-update database backup");

            // The backup is tagged with the running version; a null result is the safety service's
            // signal that the backup failed.
            var backupPath = await _safetyService.CreatePreUpdateBackupAsync(GetCurrentVersion());

            if (backupPath == null)
            {
                // CRITICAL: If backup fails, DO NOT proceed with update
                _status.State = UpdateState.Failed;
                _status.ErrorMessage = "Failed to create database backup. Update aborted to protect your data.";
                _logger.LogError("Update aborted - failed to create pre-update database backup");
                return;
            }

            _logger.LogInformation("Backup created: {BackupPath}", backupPath);

            // Cleanup old backups (keep last 5)
            _safetyService.CleanupOldBackups(5);

            // STEP 2: Save pending update info for post-update verification
            await SavePendingUpdateInfoAsync(backupPath);

            // STEP 3: Launch installer
            _status.State = UpdateState.Installing;
            _logger.LogInformation("Launching installer: {InstallerPath}", _downloadedInstallerPath);

            // Build installer arguments
            var args = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART";

            var startInfo = new ProcessStartInfo
            {
                FileName = _downloadedInstallerPath,
                Arguments = args,
                UseShellExecute = true
            };

            // A file that cannot be started throws here, and the catch below marks the update
            // Failed.
            Process.Start(startInfo);

            // Small delay to ensure installer starts
            await Task.Delay(2000);

            _logger.LogInformation("Shutting down application for update installation");

            // Stop the application
            _appLifetime.StopApplication();
        }
        catch (Exception ex)
        {
            _status.State = UpdateState.Failed;
            _status.ErrorMessage = ex.Message;
            _logger.LogError(ex, "Failed to apply update");
        }
    }

    /// <summary>
    /// Save pending update info to a file for post-update verification
    /// </summary>
    private async Task SavePendingUpdateInfoAsync(string backupPath)
    {
        try
        {
            // FromVersion is the running version. ToVersion comes from the stored notification, or
            // is "unknown" if CancelUpdate has cleared it.
            var pendingInfo = new PendingUpdateInfo
            {
                FromVersion = GetCurrentVersion(),
                ToVersion = _currentNotification?.Version ?? "unknown",
                StartedAt = DateTime.UtcNow,
                BackupPath = backupPath
            };

            var json = JsonSerializer.Serialize(pendingInfo, new JsonSerializerOptions { WriteIndented = true });

            var directory = Path.GetDirectoryName(PendingUpdateFilePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Overwrites any pending file left from an earlier attempt.
            await File.WriteAllTextAsync(PendingUpdateFilePath, json);
            _logger.LogInformation("Saved pending update info: {FromVersion} -> {ToVersion}",
                pendingInfo.FromVersion, pendingInfo.ToVersion);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save pending update info");
            // Don't fail the update just because we couldn't save the pending info
        }
    }

    /// <summary>
    /// Check for pending update on startup and report result to remote
    /// </summary>
    public async Task CheckAndReportPendingUpdateAsync()
    {
        // No file means no update was launched since the last report, or the file was already
        // handled.
        if (!File.Exists(PendingUpdateFilePath))
        {
            return;
        }

        PendingUpdateInfo? pendingInfo = null;
        try
        {
            var json = await File.ReadAllTextAsync(PendingUpdateFilePath);
            pendingInfo = JsonSerializer.Deserialize<PendingUpdateInfo>(json);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read pending update info");
            // An unreadable file is deleted so the same failure does not repeat on every start.
            TryDeletePendingUpdateFile();
            return;
        }

        if (pendingInfo == null)
        {
            TryDeletePendingUpdateFile();
            return;
        }

        var currentVersion = GetCurrentVersion();
        // Exact string equality, unlike the comparer used in StartUpdateAsync, so "1.2.0" and
        // "1.2" count as a failed update.
        var success = currentVersion == pendingInfo.ToVersion;

        _logger.LogInformation(
            "Update result: {Result}. Previous: {FromVersion}, Expected: {ToVersion}, Current: {CurrentVersion}",
            success ? "SUCCESS" : "FAILED",
            pendingInfo.FromVersion, pendingInfo.ToVersion, currentVersion);

        // Report result to remote server
        await ReportUpdateResultAsync(pendingInfo, currentVersion, success);

        // Clean up pending update file
        TryDeletePendingUpdateFile();
    }

    /// <summary>
    /// Report the update result back to the remote server
    /// </summary>
    private async Task ReportUpdateResultAsync(PendingUpdateInfo pendingInfo, string currentVersion, bool success)
    {
        try
        {
            // Get device token for authentication
            var token = await GetDeviceTokenAsync();
            // Without a device token the result is only logged locally and not sent.
            if (string.IsNullOrEmpty(token))
            {
                _logger.LogWarning("Cannot report update result - no device token");
                return;
            }

            var backendUrl = SyncEndpoint.BaseUrl;
            using var httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", token);

            // The anonymous type's member names become the JSON keys as written. errorMessage is
            // null on success and describes the version mismatch otherwise.
            var reportData = new
            {
                fromVersion = pendingInfo.FromVersion,
                toVersion = pendingInfo.ToVersion,
                actualVersion = currentVersion,
                success,
                startedAt = pendingInfo.StartedAt,
                completedAt = DateTime.UtcNow,
                errorMessage = success ? null : $"Version mismatch: expected {pendingInfo.ToVersion}, got {currentVersion}"
            };

            var content = new StringContent(
                JsonSerializer.Serialize(reportData),
                Encoding.UTF8,
                "application/json");

            // Posted to the backend base URL followed by the fixed report path, using the device
            // token as bearer credentials.
            var response = await httpClient.PostAsync(
                $"{backendUrl}/api/sync/updates/report-result", content);

            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation("Successfully reported update result to remote");
            }
            else
            {
                _logger.LogWarning("Failed to report update result: {StatusCode}", response.StatusCode);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to report update result to remote");
            // Don't fail local operations if reporting fails
        }
    }

    /// <summary>
    /// Safely delete the pending update file
    /// </summary>
    private void TryDeletePendingUpdateFile()
    {
        try
        {
            // The existence check avoids an exception when the file is already gone; any other
            // delete failure is logged and ignored.
            if (File.Exists(PendingUpdateFilePath))
            {
                File.Delete(PendingUpdateFilePath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete pending update file");
        }
    }
}

/// <summary>
/// Information about a pending update, saved before installer launch
/// </summary>
public class PendingUpdateInfo
{
    public string FromVersion { get; set; } = "";
    public string ToVersion { get; set; } = "";
    /// <summary>
    /// Written as DateTime.UtcNow just before the installer starts, and reported back as startedAt.
    /// </summary>
    public DateTime StartedAt { get; set; }
    /// <summary>
    /// The path returned by the safety service's pre-update backup.
    /// </summary>
    public string? BackupPath { get; set; }
}
