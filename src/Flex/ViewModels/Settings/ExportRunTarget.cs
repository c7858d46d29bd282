/*
 * Holds everything one export run needs to deliver its file: the organization, the trigger and the
 * destination kind, followed by separate optional groups of SFTP, S3 and email settings. Only the
 * first four properties must be set.
 */
using Flex.Models;

namespace Flex.ViewModels.Settings;

// Everything one export run needs to deliver its file: the organization, what
// triggered the run, and the destination's connection details.
public sealed class ExportRunTarget
{
    /// <summary>
    /// Because these are required init properties, an object initializer that leaves any of them
    /// out does not compile.
    /// </summary>
    public required int OrganizationId { get; init; }
    public required string OrganizationName { get; init; }
    public required string Trigger { get; init; }
    public required ExportDestinationKind Destination { get; init; }

    public DateTime? RunStartedUtc { get; init; }

    public string? SftpHost { get; init; }
    /// <summary>
    /// Defaults to 22, the standard SSH port, when the initializer does not set it.
    /// </summary>
    public int SftpPort { get; init; } = 22;
    public string? SftpUsername { get; init; }
    public SftpAuthMethod SftpAuth { get; init; }
    public string? SftpPassword { get; init; }
    public string? SftpPrivateKey { get; init; }
    public string? SftpPrivateKeyPassphrase { get; init; }
    public string? SftpRemoteDirectory { get; init; }
    /// <summary>
    /// An expected SHA-256 host-key fingerprint, kept as text.
    /// </summary>
    public string? SftpHostKeySha256 { get; init; }

    public string? S3EndpointUrl { get; init; }
    public string? S3Region { get; init; }
    public string? S3Bucket { get; init; }
    public string? S3Prefix { get; init; }
    public string? S3AccessKeyId { get; init; }
    public string? S3SecretAccessKey { get; init; }

    public string? EmailTo { get; init; }
}
