using System.Net;
using Flex.Models;
using Flex.ViewModels.Settings;

namespace Flex.Services.ScheduledExport;

/// <summary>
/// Stages the finished archive behind an expiring download link and emails that link to the address saved on
/// the export settings.
/// </summary>
public sealed class EmailLinkExportSender : IExportDestinationSender
{
    /// <summary>The path the staged archive is downloaded from: BaseUrl + this + the download token.</summary>
    public const string DownloadPathPrefix = "/export-download/";

    /// <summary>
    /// The reason given when the export settings changed while the archive was being built.
    /// </summary>
    public const string SettingsChangedMessage =
        "The export settings were changed while this export was being built, so the link was withdrawn and not "
        + "emailed. Use Run now to send it to the current destination.";

    private readonly IExportDownloadLinkService _links;
    private readonly IEmailService _email;
    private readonly IConfiguration _configuration;
    private readonly TimeProvider _time;
    private readonly IExportScheduleService _schedules;

    public EmailLinkExportSender(
        IExportDownloadLinkService links,
        IEmailService email,
        IConfiguration configuration,
        TimeProvider time,
        IExportScheduleService schedules)
    {
        _links = links;
        _email = email;
        _configuration = configuration;
        _time = time;
        _schedules = schedules;
    }

    public ExportDestinationKind Kind => ExportDestinationKind.EmailLink;

    public async Task<ExportDeliveryResult> SendAsync(ExportDelivery delivery, CancellationToken ct)
    {
        var target = delivery.Target;
        // Both settings are checked before anything is staged, so a missing value leaves no link
        // behind.
        if (string.IsNullOrEmpty(target.EmailTo))
            throw new ExportDeliveryException("No email address is saved.");
        var baseUrl = _configuration["BaseUrl"]?.TrimEnd('/');
        if (string.IsNullOrEmpty(baseUrl))
            throw new ExportDeliveryException(
                "The server has no BaseUrl configured, so a download link can't be built. Contact support.");

        // The archive is staged first; if the settings the run was built from are no longer current, the
        // staged link is revoked and nothing is emailed.
        var stored = await _links.StoreAsync(
            target.OrganizationId, delivery.Content, delivery.FileName,
            _time.GetUtcNow().UtcDateTime, ct);
        var (token, expires) = stored;
        // The check runs after staging, so the link revoked on a mismatch is the one just stored.
        var settingsStillMatch = await _schedules.IsRunTargetCurrentAsync(target, ct);
        if (!settingsStillMatch)
        {
            // CancellationToken.None lets the revocation run even when ct has already been
            // cancelled.
            await _links.RevokeAsync(token, CancellationToken.None);
            throw new ExportDeliveryException(SettingsChangedMessage);
        }

        var url = baseUrl + DownloadPathPrefix + token;
        // The organization and file names are HTML-encoded only in the HTML body; the plain-text
        // body uses them raw.
        var org = WebUtility.HtmlEncode(target.OrganizationName);
        var size = FormatSize(delivery.SizeBytes);
        // A trigger of "manual" reads "requested"; any other value reads "scheduled".
        var html =
            $"<p>Your {(target.Trigger == "manual" ? "requested" : "scheduled")} Flex data export for <strong>{org}</strong> is ready ({size}).</p>\r\n"
            + $"<p><a href=\"{url}\">Download {WebUtility.HtmlEncode(delivery.FileName)}</a></p>\r\n"
            + $"<p>The link works until {expires:ddd d MMM yyyy HH:mm} UTC and can be used by anyone who has it, so don't forward this email.\r\n"
            + $"The zip holds every table of your organization as JSON and CSV; passwords and other credentials are left out.</p>\r\n"
            + $"<p style=\"color:#666;font-size:12px\">You receive this because this address is set in Flex under Settings → Export All Data → Scheduled export.</p>";
        var text =
            $"Your Flex data export for {target.OrganizationName} is ready ({size}).\n\n"
            + $"Download: {url}\n\n"
            + $"The link works until {expires:ddd d MMM yyyy HH:mm} UTC and can be used by anyone who has it, so don't forward this email.";

        var sent = await _email.SendOrgEmailAsync(
            target.OrganizationId, target.EmailTo, "Your Flex data export for " + target.OrganizationName, html, text);
        // The send reports failure by returning false. The recipient is masked in every message
        // this method produces.
        if (!sent)
            throw new ExportDeliveryException(
                "The export was built but the email to " + ExportRecipientMask.Mask(target.EmailTo) + " could not be sent.");
        return new ExportDeliveryResult(
            $"download link emailed to {ExportRecipientMask.Mask(target.EmailTo)} (expires {expires:d MMM yyyy HH:mm} UTC)");
    }

    /// <summary>Readable file size: whole KB (at least 1), MB with one decimal, GB with up to two.</summary>
    public static string FormatSize(long bytes)
    {
        // 1024L keeps the product in long arithmetic. For example, 1,342,177,280 bytes gives "1.25
        // GB".
        if (bytes >= 1024L * 1024 * 1024) return $"{bytes / 1_073_741_824.0:0.##} GB";
        // 1,572,864 bytes gives "1.5 MB".
        if (bytes >= 1024L * 1024) return $"{bytes / 1_048_576.0:0.#} MB";
        // Integer division truncates, and the minimum is 1: 0 gives "1 KB" and 2047 gives "1 KB".
        return $"{Math.Max(1, bytes / 1024)} KB";
    }
}
