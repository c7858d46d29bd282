/*
 * Runs one organisation's scheduled export from start to finish. It claims the run through the
 * schedule service and writes the archive into a temporary file that deletes itself. It then
 * checks that the destination settings still match the claimed target and passes the file to the
 * sender whose Kind matches. Once a run is claimed, every path tries to record an outcome with
 * CompleteRunAsync, including failures and shutdown. Failure messages come from Describe and pass
 * through Redact before they are logged or stored.
 */
using System.Net.Sockets;
using Amazon.Runtime;
using Flex.ViewModels.Settings;
using Microsoft.Extensions.Logging;
using Renci.SshNet.Common;

namespace Flex.Services.ScheduledExport;

/// <summary>Runs one scheduled export: builds the archive into a temporary file, checks that the destination settings are
/// unchanged, hands the archive to the destination's sender and records the outcome.</summary>
public sealed class ScheduledExportRunner : IScheduledExportRunner
{
    /// <summary>The message recorded when the export settings changed while the archive was being built.</summary>
    public const string SettingsChangedMessage = "The export settings were changed while this export was being built, so it was not delivered. Use Run now to export with the new settings.";

    private readonly IExportScheduleService _schedules;
    private readonly IOrganizationExportService _export;
    private readonly IEnumerable<IExportDestinationSender> _senders;
    private readonly TimeProvider _time;
    private readonly ILogger<ScheduledExportRunner> _logger;

    public ScheduledExportRunner(IExportScheduleService schedules, IOrganizationExportService export, IEnumerable<IExportDestinationSender> senders, TimeProvider time, ILogger<ScheduledExportRunner> logger)
    {
        _schedules = schedules;
        _export = export;
        _senders = senders;
        _time = time;
        _logger = logger;
    }

    private DateTime Now => _time.GetUtcNow().UtcDateTime;

    /// <inheritdoc/>
    public async Task<bool> RunIfDueAsync(int organizationId, CancellationToken ct)
    {
        // A null result means the run is not due or is already claimed. A non-null target is the
        // snapshot of settings that this run delivers to.
        var target = await _schedules.BeginRunAsync(organizationId, Now, ct);
        if (target is null)
        {
            // Not due, or another run is in progress: leave it for the next tick.
            return false;
        }

        var started = Now;
        // This stays null unless the sender reports a newly learned SFTP host-key fingerprint,
        // which is then stored with the outcome.
        string hostKey = null;
        bool ok;
        string message;
        try
        {
            // If no registered sender handles this destination kind, the throw is caught below and
            // recorded as a failed run with this message.
            var sender = _senders.FirstOrDefault(s => s.Kind == target.Destination) ?? throw new ExportDeliveryException($"Destination {target.Destination} is not available on this server.");

            var tempPath = Path.Combine(Path.GetTempPath(), $"flex-scheduled-export-{Guid.NewGuid():N}.zip");
            // CreateNew with a GUID name refuses to overwrite an existing file. DeleteOnClose
            // removes the file when the stream is disposed, and await using disposes it only after
            // SendAsync has returned.
            await using var file = new FileStream(tempPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 81920, FileOptions.DeleteOnClose | FileOptions.Asynchronous);
            var summary = await _export.WriteZipAsync(organizationId, file, ct);
            var size = file.Length;
            // Writing the zip leaves the position at the end, so the size is read first and the
            // stream is rewound before delivery.
            file.Position = 0;

            // The archive is only delivered when the destination settings are still the ones the run started with.
            if (!await _schedules.IsRunTargetCurrentAsync(target, ct))
            {
                throw new ExportDeliveryException(SettingsChangedMessage);
            }

            // The name uses the run's start time, not the moment of delivery, so a run started at
            // 09:15 UTC gets a name ending -0915Z.zip.
            var fileName = ExportFileNames.For(target.OrganizationName, started);
            var delivered = await sender.SendAsync(new ExportDelivery(target, fileName, file, size), ct);
            hostKey = delivered.SftpHostKeySha256;
            ok = true;
            message = $"{summary.Tables} tables, {summary.Rows:N0} rows ({EmailLinkExportSender.FormatSize(size)}), {delivered.Description}.";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // This catch applies only when the host's token was cancelled. Any other
            // OperationCanceledException, such as an HTTP timeout, falls through to the general
            // catch.
            ok = false;
            message = "Interrupted because the server was restarting. Use Run now, or wait for the next scheduled run.";
        }
        catch (Exception ex)
        {
            ok = false;
            // Describe copies exception messages, which may echo a configured secret, so redaction
            // runs on its output.
            message = Redact(Describe(ex), target);
            _logger.LogDebug(ex, "Scheduled export for organization {OrgId} failed", organizationId);
        }

        var elapsed = Now - started;
        if (ok)
        {
            _logger.LogInformation("Scheduled export ({Trigger}) for organization {OrgId} to {Destination} succeeded in {Seconds:0}s: {Message}", target.Trigger, organizationId, target.Destination, elapsed.TotalSeconds, message);
        }
        else
        {
            _logger.LogWarning("Scheduled export ({Trigger}) for organization {OrgId} to {Destination} failed after {Seconds:0}s: {Message}", target.Trigger, organizationId, target.Destination, elapsed.TotalSeconds, message);
        }

        try
        {
            // CancellationToken.None lets the outcome be written even when shutdown interrupted
            // the run. A recording failure is logged rather than thrown.
            await _schedules.CompleteRunAsync(organizationId, ok, message, hostKey, Now, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not record the scheduled export outcome for organization {OrgId}", organizationId);
        }
        // True means a run was claimed and attempted, whether or not delivery succeeded.
        return true;
    }

    /// <summary>Turns a failure into a message for the person who owns the schedule.</summary>
    public static string Describe(Exception ex)
    {
        // Arms are tested in order. ExportDeliveryException comes first so its operator message
        // passes unchanged, and any unmatched type gets its type name added.
        return ex switch
        {
            ExportDeliveryException delivery => delivery.Message,
            SshAuthenticationException => "The SFTP server rejected the user name, password or key.",
            SshOperationTimeoutException => "The SFTP server did not respond in time.",
            SshConnectionException ssh => "The SFTP connection failed: " + ssh.Message,
            SocketException socket => "Could not connect to the server: " + socket.Message,
            AmazonServiceException service => "The storage service refused the upload: " + service.Message,
            AmazonClientException client => "Could not reach the storage service: " + client.Message,
            IOException io => "Could not write the export: " + io.Message,
            _ => "The export failed (" + ex.GetType().Name + "): " + ex.Message,
        };
    }

    /// <summary>Removes the destination's secrets from a message before it is logged or stored.</summary>
    public static string Redact(string message, ExportRunTarget target)
    {
        foreach (var secret in new[] { target.SftpPassword, target.SftpPrivateKey, target.SftpPrivateKeyPassphrase, target.S3SecretAccessKey })
        {
            // Empty values are skipped because String.Replace throws on an empty search string.
            // Secrets shorter than four characters are also left unreplaced.
            if (!string.IsNullOrEmpty(secret) && secret.Length >= 4)
            {
                message = message.Replace(secret, "[redacted]", StringComparison.Ordinal);
            }
        }
        return message;
    }
}
