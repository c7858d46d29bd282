#nullable disable
using Flex.Models;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Rendering;
using System.ComponentModel.DataAnnotations;

namespace Flex.ViewModels.Settings;

/// <summary>
/// View model for the scheduled-export form: the general part (on/off, how
/// often, where the export goes) plus one group of flat fields for each
/// destination kind. The Razor page only renders the visible group; the rest
/// ride along as hidden fields so the choice survives a validation round-trip.
/// The secret fields come back empty on edit — a blank secret means "keep the
/// saved one", the same convention as the Account › Security form.
/// </summary>
public sealed class ScheduledExportViewModel
{
    [Display(Name = "Run automatically")] public bool IsEnabled { get; set; }

    /// <summary>
    /// No default, so a new form starts on the enum's zero value.
    /// </summary>
    public ExportScheduleFrequency Frequency { get; set; }

    /// <summary>Hour of day (UTC, 0–23) the export runs. The UI shows local time.</summary>
    [Display(Name = "Hour (UTC)")] public int HourUtc { get; set; } = 2;

    /// <summary>
    /// The Monday default gives a blank form a valid day. The value binds whatever Frequency is
    /// chosen.
    /// </summary>
    [Display(Name = "Day")] public DayOfWeek WeeklyDay { get; set; } = DayOfWeek.Monday;

    /// <summary>
    /// Defaults to SFTP, so a new form opens on the SFTP group. The other groups still post back as
    /// hidden fields.
    /// </summary>
    public ExportDestinationKind Destination { get; set; } = ExportDestinationKind.Sftp;

    [Display(Name = "Host")] public string SftpHost { get; set; }
    /// <summary>
    /// 22 is the standard SSH port, kept unless the user changes it.
    /// </summary>
    [Display(Name = "Port")] public int SftpPort { get; set; } = 22;
    [Display(Name = "User name")] public string SftpUsername { get; set; }
    [Display(Name = "Sign in with")] public SftpAuthMethod SftpAuth { get; set; }
    /// <summary>
    /// From never fills this or the other two SFTP secrets, so on edit they post back blank.
    /// ToInput passes them on as posted, and the save treats a blank one as "keep the saved value",
    /// which is why none of them is required.
    /// </summary>
    [Display(Name = "Password")] public string SftpPassword { get; set; }
    [Display(Name = "Private key")] public string SftpPrivateKey { get; set; }
    [Display(Name = "Key passphrase")] public string SftpPrivateKeyPassphrase { get; set; }
    [Display(Name = "Remote directory")] public string SftpRemoteDirectory { get; set; }
    /// <summary>
    /// From doesn't copy this back, so it starts unticked on every load. It has to be ticked again
    /// for each save that should accept a new host key.
    /// </summary>
    [Display(Name = "Trust a new host key")] public bool ResetSftpHostKey { get; set; }

    [Display(Name = "Endpoint URL")] public string S3EndpointUrl { get; set; }
    [Display(Name = "Region")] public string S3Region { get; set; }
    [Display(Name = "Bucket")] public string S3Bucket { get; set; }
    [Display(Name = "Key prefix")] public string S3Prefix { get; set; }
    /// <summary>
    /// Not treated as a secret: From fills it back in and WithoutSecrets leaves it, unlike
    /// S3SecretAccessKey.
    /// </summary>
    [Display(Name = "Access key ID")] public string S3AccessKeyId { get; set; }
    [Display(Name = "Secret access key")] public string S3SecretAccessKey { get; set; }

    [Display(Name = "Send the link to")] public string EmailTo { get; set; }

    /// <summary>Set by the controller — a subprocess export can't run on the web server.</summary>
    [BindNever] public bool IsWebHosted { get; set; }

    /// <summary>Set by the controller — a sandbox export points at sandbox data, so say so.</summary>
    [BindNever] public bool IsSandbox { get; set; }

    /// <summary>Set by the controller on save — what the last run did, shown on the page.</summary>
    [BindNever] public ExportScheduleView Current { get; set; } = new();

    /// <summary>The input for <c>IExportScheduleAdminService.SaveAsync</c>.</summary>
    public ExportScheduleInput ToInput() => new()
    {
        IsEnabled = IsEnabled,
        Frequency = Frequency,
        HourUtc = HourUtc,
        WeeklyDay = WeeklyDay,
        Destination = Destination,
        SftpHost = SftpHost,
        SftpPort = SftpPort,
        SftpUsername = SftpUsername,
        SftpAuth = SftpAuth,
        SftpPassword = SftpPassword,
        SftpPrivateKey = SftpPrivateKey,
        SftpPrivateKeyPassphrase = SftpPrivateKeyPassphrase,
        SftpRemoteDirectory = SftpRemoteDirectory,
        ResetSftpHostKey = ResetSftpHostKey,
        S3EndpointUrl = S3EndpointUrl,
        S3Region = S3Region,
        S3Bucket = S3Bucket,
        S3Prefix = S3Prefix,
        S3AccessKeyId = S3AccessKeyId,
        S3SecretAccessKey = S3SecretAccessKey,
        EmailTo = EmailTo
    };

    /// <summary>Fills the form from the saved view — secrets stay blank (keep-existing).</summary>
    public static ScheduledExportViewModel From(ExportScheduleView v) => new()
    {
        IsEnabled = v.IsEnabled,
        Frequency = v.Frequency,
        HourUtc = v.HourUtc,
        WeeklyDay = v.WeeklyDay,
        Destination = v.Destination,
        SftpHost = v.SftpHost,
        SftpPort = v.SftpPort,
        SftpUsername = v.SftpUsername,
        SftpAuth = v.SftpAuth,
        SftpRemoteDirectory = v.SftpRemoteDirectory,
        S3EndpointUrl = v.S3EndpointUrl,
        S3Region = v.S3Region,
        S3Bucket = v.S3Bucket,
        S3Prefix = v.S3Prefix,
        S3AccessKeyId = v.S3AccessKeyId,
        EmailTo = v.EmailTo,
        Current = v
    };

    /// <summary>Clears the secrets so the values the form posted back are never echoed.</summary>
    public ScheduledExportViewModel WithoutSecrets()
    {
        // Mutates this instance and returns it, so every reference to this model loses the posted
        // secrets, not just the returned one.
        SftpPassword = null;
        SftpPrivateKey = null;
        SftpPrivateKeyPassphrase = null;
        S3SecretAccessKey = null;
        return this;
    }
}

/// <summary>
/// Read-only status card at the top of the Import/export page — and, inside a
/// business connection, the viewer's own unsaved schedule — so the card can
/// render "Not configured" too.
/// </summary>
public sealed record ExportScheduleStatusModel(
    ExportScheduleView Schedule,
    bool IsWebHosted,
    bool IsSandbox = false);
