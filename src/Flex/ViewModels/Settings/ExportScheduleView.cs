using Flex.Models;

namespace Flex.ViewModels.Settings;

// The Export Schedule section's data. Stored credentials are represented as
// booleans (is there a password on file?) rather than the values themselves, so
// the page stays useful without leaking secrets into the markup.
public sealed class ExportScheduleView
{
    // No schedule row has been saved yet. The page renders the same section either
    // way — there is a blank default form, not a different screen to dismiss first.
    public bool Exists { get; init; }

    public bool IsEnabled { get; init; }
    public ExportScheduleFrequency Frequency { get; init; }
    /// <summary>
    /// Used by the blank default form when Exists is false, so a first save starts at 02:00 UTC
    /// unless changed.
    /// </summary>
    public int HourUtc { get; init; } = 2;
    public DayOfWeek WeeklyDay { get; init; } = DayOfWeek.Monday;

    public ExportDestinationKind Destination { get; init; } = ExportDestinationKind.EmailLink;

    public string? SftpHost { get; init; }
    /// <summary>
    /// Defaults to the standard SSH port 22.
    /// </summary>
    public int SftpPort { get; init; } = 22;
    public string? SftpUsername { get; init; }
    public SftpAuthMethod SftpAuth { get; init; } = SftpAuthMethod.Password;
    /// <summary>
    /// These Has* flags replace the stored secrets. This view has no field that could carry a
    /// password, private key, passphrase or secret access key.
    /// </summary>
    public bool HasSftpPassword { get; init; }
    public bool HasSftpPrivateKey { get; init; }
    public bool HasSftpPrivateKeyPassphrase { get; init; }
    public string? SftpRemoteDirectory { get; init; }
    public string? SftpHostKeySha256 { get; init; }

    public string? S3EndpointUrl { get; init; }
    public string? S3Region { get; init; }
    public string? S3Bucket { get; init; }
    public string? S3Prefix { get; init; }
    public string? S3AccessKeyId { get; init; }
    public bool HasS3SecretAccessKey { get; init; }

    public string? EmailTo { get; init; }
    public bool HasEmailTo { get; init; }

    // Display-only address for the on-page recipient row, plus whether it is
    // currently shown unmasked.
    public string? EmailToMasked { get; init; }
    public bool EmailToVisible { get; init; }

    // Null means disabled (or no row yet) — there is no next run to report.
    public DateTime? NextRunUtc { get; init; }

    // On-demand "Run Now" state.
    public DateTime? RunRequestedUtc { get; init; }
    public bool IsRunning { get; init; }

    public DateTime? LastRunStartedUtc { get; init; }
    public DateTime? LastRunCompletedUtc { get; init; }
    /// <summary>
    /// Nullable, so a schedule that has no recorded outcome shows nothing rather than a failure.
    /// </summary>
    public bool? LastRunSucceeded { get; init; }
    public string? LastRunMessage { get; init; }

    // The most recent successful run. The outcome fields above are whatever
    // happened last, good or bad.
    public DateTime? LastSuccessUtc { get; init; }
}
