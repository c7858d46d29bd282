/*
 * Uploads one export file over SFTP. It checks that a host and user are set, resolves the host
 * through ExportDestinationGuard.ResolvePublicAsync, and connects to that resolved address rather
 * than the name. It signs in with either a private key or a password. The HostKeyReceived handler
 * asks SftpHostKeyPolicy.Accept about the offered fingerprint and records both the fingerprint and
 * whether it was refused. The result gives the uploaded location and, when no fingerprint was
 * pinned, the one the server offered.
 */
using System.Text;
using Flex.Models;
using Renci.SshNet;

namespace Flex.Services.ScheduledExport;

/// <summary>Uploads the export to an SFTP server (SSH.NET). The connection goes to the address the destination guard
/// checked, the host key must match the pinned fingerprint when one is pinned, and a first key learned is reported back
/// for pinning. Credentials are never written to the log or placed in a message.</summary>
public sealed class SftpExportSender : IExportDestinationSender
{
    private readonly ScheduledExportOptions _options;

    public SftpExportSender(ScheduledExportOptions options)
    {
        _options = options;
    }

    public ExportDestinationKind Kind => ExportDestinationKind.Sftp;

    public async Task<ExportDeliveryResult> SendAsync(ExportDelivery delivery, CancellationToken ct)
    {
        var target = delivery.Target;
        // Without a host or user name the delivery fails before any lookup or connection is tried.
        if (string.IsNullOrEmpty(target.SftpHost) || string.IsNullOrEmpty(target.SftpUsername))
        {
            throw new ExportDeliveryException("The SFTP host or user name is missing.");
        }

        // Connecting to this resolved address, not the host name, means the address the guard
        // checked is the one actually used.
        var address = await ExportDestinationGuard.ResolvePublicAsync(target.SftpHost, _options.AllowPrivateDestinations, ct);
        AuthenticationMethod auth;
        if (target.SftpAuth == SftpAuthMethod.PrivateKey)
        {
            // The key text is read as UTF-8. The passphrase overload is used only when a
            // passphrase is set.
            using var keyStream = new MemoryStream(Encoding.UTF8.GetBytes(target.SftpPrivateKey ?? string.Empty));
            auth = new PrivateKeyAuthenticationMethod(target.SftpUsername,
                string.IsNullOrEmpty(target.SftpPrivateKeyPassphrase) ? new PrivateKeyFile(keyStream) : new PrivateKeyFile(keyStream, target.SftpPrivateKeyPassphrase));
        }
        else
        {
            // A missing password is sent as an empty string.
            auth = new PasswordAuthenticationMethod(target.SftpUsername, target.SftpPassword ?? string.Empty);
        }

        // One SftpTimeout setting limits both the connection attempt and each later operation.
        var connection = new Renci.SshNet.ConnectionInfo(address.ToString(), target.SftpPort, target.SftpUsername, auth) { Timeout = _options.SftpTimeout };
        using var client = new SftpClient(connection) { OperationTimeout = _options.SftpTimeout };
        string observed = null;
        var rejected = false;
        // The handler runs during ConnectAsync. Setting CanTrust to false makes the connect fail,
        // and rejected marks that failure for the catch below.
        client.HostKeyReceived += (_, e) =>
        {
            observed = e.FingerPrintSHA256;
            e.CanTrust = SftpHostKeyPolicy.Accept(target.SftpHostKeySha256, observed);
            rejected = !e.CanTrust;
        };

        try
        {
            await client.ConnectAsync(ct);
        }
        catch (Exception ex) when (rejected)
        {
            throw new ExportDeliveryException($"The SFTP server's host key (SHA256:{observed}) does not match the one trusted for this destination. If the server's key was changed on purpose, tick \"Trust a new host key\" and save.", ex);
        }

        // Trailing slashes are trimmed, so "/out/" becomes "/out" and the path "/out/report.csv".
        // A blank directory uploads the bare file name.
        var directory = string.IsNullOrWhiteSpace(target.SftpRemoteDirectory) ? null : target.SftpRemoteDirectory.TrimEnd('/');
        var path = directory is null ? delivery.FileName : directory + "/" + delivery.FileName;
        // The remote directory must already exist; it is not created.
        if (directory is not null && !await client.ExistsAsync(directory, ct))
        {
            throw new ExportDeliveryException("The remote directory " + directory + " does not exist on the SFTP server.");
        }
        await client.UploadFileAsync(delivery.Content, path, ct);
        client.Disconnect();

        // The message shows the configured host name, not the resolved address, with one leading
        // slash removed from the path. The fingerprint is returned only when none was pinned, so
        // it can be stored for later runs.
        return new ExportDeliveryResult(
            $"uploaded to sftp://{target.SftpHost}:{target.SftpPort}/{path.TrimStart('/')}",
            string.IsNullOrEmpty(target.SftpHostKeySha256) ? observed : null);
    }
}
