using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// An organization's scheduled data export: when it runs and where the file goes (SFTP, S3 or an
/// emailed download link). Secrets are stored encrypted.
/// </summary>
public class OrganizationExportSchedule
{
    public int Id { get; set; }
    public int OrganizationId { get; set; }

    public bool IsEnabled { get; set; }

    public ExportScheduleFrequency Frequency { get; set; } = ExportScheduleFrequency.Daily;
    public int HourUtc { get; set; }
    public DayOfWeek WeeklyDay { get; set; } = DayOfWeek.Monday;

    public ExportDestinationKind Destination { get; set; } = ExportDestinationKind.EmailLink;

    // SFTP
    [StringLength(255)]
    public string? SftpHost { get; set; }
    public int SftpPort { get; set; } = 22;
    [StringLength(255)]
    public string? SftpUsername { get; set; }
    public SftpAuthMethod SftpAuth { get; set; } = SftpAuthMethod.Password;
    public string? SftpPasswordEncrypted { get; set; }
    public string? SftpPrivateKeyEncrypted { get; set; }
    public string? SftpPrivateKeyPassphraseEncrypted { get; set; }
    [StringLength(500)]
    public string? SftpRemoteDirectory { get; set; }
    /// <summary>The pinned host key fingerprint, recorded on the first successful run when empty.</summary>
    [StringLength(100)]
    public string? SftpHostKeySha256 { get; set; }

    // S3
    [StringLength(500)]
    public string? S3EndpointUrl { get; set; }
    [StringLength(100)]
    public string? S3Region { get; set; }
    [StringLength(255)]
    public string? S3Bucket { get; set; }
    [StringLength(500)]
    public string? S3Prefix { get; set; }
    [StringLength(255)]
    public string? S3AccessKeyId { get; set; }
    public string? S3SecretAccessKeyEncrypted { get; set; }

    // Email link
    [StringLength(500)]
    public string? EmailTo { get; set; }

    // Run state
    public DateTime? NextRunUtc { get; set; }
    public DateTime? RunRequestedUtc { get; set; }
    public DateTime? LastRunStartedUtc { get; set; }
    public DateTime? LastRunCompletedUtc { get; set; }
    public bool? LastRunSucceeded { get; set; }
    public string? LastRunMessage { get; set; }
    public DateTime? LastSuccessUtc { get; set; }

    public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
    public string? UpdatedBy { get; set; }
}
