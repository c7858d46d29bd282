using System.Net.Mail;
using System.Text.RegularExpressions;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Settings;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

/// <summary>
/// <see cref="IExportScheduleService"/> over the <c>organization_export_schedule</c> row.
///
/// The rows are read with the query filters ignored; each call names the organization
/// whose row it works on.
/// </summary>
public sealed class ExportScheduleService : IExportScheduleService
{
    /// <summary>Longest stored / shown run message - <c>NVARCHAR(1000)</c>.</summary>
    public const int MaxMessageLength = 1000;

    /// <summary>Message shown when a save is refused for field errors; the page lifts the
    /// per-field text out of <see cref="ExportScheduleResult.Errors"/> itself.</summary>
    public const string FixFieldsMessage = "Please fix the highlighted fields.";

    /// <summary>Bucket name rules: lowercase letters, digits, dots and hyphens; 3-63
    /// characters; must not start or end on a separator.</summary>
    private static readonly Regex BucketName = new(
        "^[a-z0-9][a-z0-9.-]{1,61}[a-z0-9]$", RegexOptions.CultureInvariant);

    /// <summary>A host name with no scheme or port: letters, digits, dots and hyphens,
    /// plus <c>:</c> and brackets for an IPv6 address.</summary>
    private static readonly Regex HostName = new(
        @"^[A-Za-z0-9.\-:\[\]]{1,255}$", RegexOptions.CultureInvariant);

    private readonly ApplicationDbContext _db;
    private readonly ICredentialEncryptionService _encryption;
    private readonly IExportDownloadLinkService _downloads;

    public ExportScheduleService(
        ApplicationDbContext db,
        ICredentialEncryptionService encryption,
        IExportDownloadLinkService downloads)
    {
        _db = db;
        _encryption = encryption;
        _downloads = downloads;
    }

    private Task<OrganizationExportSchedule?> FindAsync(int organizationId, CancellationToken ct)
        => _db.OrganizationExportSchedules.IgnoreQueryFilters()
            .FirstOrDefaultAsync(s => s.OrganizationId == organizationId, ct);

    public async Task<ExportScheduleView> GetAsync(
        int organizationId, DateTime nowUtc, string? viewerEmail, CancellationToken ct = default)
    {
        // The read is untracked because this view never saves. With no row, the default view has
        // Exists false.
        var s = await _db.OrganizationExportSchedules.IgnoreQueryFilters().AsNoTracking()
            .FirstOrDefaultAsync(x => x.OrganizationId == organizationId, ct);

        if (s is null)
        {
            return new ExportScheduleView();
        }

        var isViewersOwn = ExportRecipientMask.IsViewersOwn(s.EmailTo, viewerEmail);
        return new ExportScheduleView
        {
            Exists = true,
            IsEnabled = s.IsEnabled,
            Frequency = s.Frequency,
            HourUtc = s.HourUtc,
            WeeklyDay = s.WeeklyDay,
            Destination = s.Destination,
            SftpHost = s.SftpHost,
            SftpPort = s.SftpPort,
            SftpUsername = s.SftpUsername,
            SftpAuth = s.SftpAuth,
            HasSftpPassword = !string.IsNullOrEmpty(s.SftpPasswordEncrypted),
            HasSftpPrivateKey = !string.IsNullOrEmpty(s.SftpPrivateKeyEncrypted),
            HasSftpPrivateKeyPassphrase = !string.IsNullOrEmpty(s.SftpPrivateKeyPassphraseEncrypted),
            SftpRemoteDirectory = s.SftpRemoteDirectory,
            SftpHostKeySha256 = s.SftpHostKeySha256,
            S3EndpointUrl = s.S3EndpointUrl,
            S3Region = s.S3Region,
            S3Bucket = s.S3Bucket,
            S3Prefix = s.S3Prefix,
            S3AccessKeyId = s.S3AccessKeyId,
            HasS3SecretAccessKey = !string.IsNullOrEmpty(s.S3SecretAccessKeyEncrypted),

            // The full address is only shown to the person it belongs to; everyone else
            // sees the masked form.
            EmailTo = isViewersOwn ? s.EmailTo : null,
            HasEmailTo = !string.IsNullOrWhiteSpace(s.EmailTo),
            EmailToMasked = ExportRecipientMask.Mask(s.EmailTo),
            EmailToVisible = isViewersOwn,

            NextRunUtc = s.NextRunUtc,
            RunRequestedUtc = s.RunRequestedUtc,
            LastRunStartedUtc = s.LastRunStartedUtc,
            LastRunCompletedUtc = s.LastRunCompletedUtc,
            LastRunSucceeded = s.LastRunSucceeded,
            LastRunMessage = ExportRecipientMask.MaskAll(
                s.LastRunMessage, isViewersOwn ? s.EmailTo : null),
            LastSuccessUtc = s.LastSuccessUtc,
            IsRunning = ExportScheduleRules.IsRunning(s, nowUtc),
        };
    }

    public async Task<ExportScheduleResult> SaveAsync(
        int organizationId,
        ExportScheduleInput input,
        string? actor,
        DateTime nowUtc,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        var errors = new Dictionary<string, string>();

        // Ranges first, so the destination checks below run over values that at
        // least parse - and so the enum reads use the validated types.
        if (input.HourUtc is < 0 or > 23)
        {
            errors["HourUtc"] = "Choose an hour between 00 and 23 (UTC).";
        }
        if (!Enum.IsDefined(input.Frequency))
        {
            errors["Frequency"] = "Choose daily or weekly.";
        }
        if (!Enum.IsDefined(input.WeeklyDay))
        {
            errors["WeeklyDay"] = "Choose a day of the week.";
        }
        if (!Enum.IsDefined(input.Destination))
        {
            errors["Destination"] = "Choose a destination.";
        }
        if (!Enum.IsDefined(input.SftpAuth))
        {
            errors["SftpAuth"] = "Choose password or private key.";
        }

        // The columns are their real width, so a longer value would *fail to persist*
        // and print an unexplained 500; say which field instead.
        TooLong(errors, nameof(input.SftpHost), input.SftpHost, 255);
        TooLong(errors, nameof(input.SftpUsername), input.SftpUsername, 255);
        TooLong(errors, nameof(input.SftpRemoteDirectory), input.SftpRemoteDirectory, 500);
        TooLong(errors, nameof(input.S3EndpointUrl), input.S3EndpointUrl, 500);
        TooLong(errors, nameof(input.S3Region), input.S3Region, 64);
        TooLong(errors, nameof(input.S3Bucket), input.S3Bucket, 255);
        TooLong(errors, nameof(input.S3Prefix), input.S3Prefix, 500);
        TooLong(errors, nameof(input.S3AccessKeyId), input.S3AccessKeyId, 128);
        TooLong(errors, nameof(input.EmailTo), input.EmailTo, 256);

        // PEM private keys run to ~3 KB; 16 KiB is generous. Without a cap, a megabyte
        // paste would write a megabyte ciphertext and every run would pay to decrypt it.
        TooLong(errors, nameof(input.SftpPrivateKey), input.SftpPrivateKey, 16384);

        // This returns before the row is read, so range errors never touch the database.
        if (errors.Count > 0)
        {
            return ExportScheduleResult.Fail(FixFieldsMessage, errors);
        }

        // This read is tracked, so for an existing row the assignments below are what
        // SaveChangesAsync writes.
        var row = await FindAsync(organizationId, ct);
        var s = row ?? new OrganizationExportSchedule { OrganizationId = organizationId };

        // Captured before the new values are applied below. A blank address field from
        // the viewer whose own address is stored clears it; anyone else's blank keeps
        // the stored (masked) address.
        var viewerResetsDenyMask = ExportRecipientMask.IsViewersOwn(row?.EmailTo, actor)
            && Clean(input.EmailTo) is null;

        // Only an EmailLink destination keeps an address; every other destination stores null. A
        // blank field falls back to the stored address, except when the stored address is the
        // actor's own. There a blank clears it, and an enabled save then fails the EmailTo check.
        var newEmailTo = input.Destination is ExportDestinationKind.EmailLink && !viewerResetsDenyMask
            ? Clean(input.EmailTo) ?? row?.EmailTo
            : null;
        var newSftpHost = Clean(input.SftpHost);
        // For a new row, s holds defaults, so any host counts as changed. That is harmless, as
        // there is no pin yet.
        var hostChanged = !string.Equals(newSftpHost, s.SftpHost, StringComparison.OrdinalIgnoreCase)
            || input.SftpPort != s.SftpPort;
        // A changed host or port counts as a changed account, so it also clears the stored SFTP
        // secrets. A new row never sets this, as it has nothing to clear. The user name compare is
        // case-sensitive but the host compare above is not, so a case-only host edit keeps both
        // the pin and the secrets.
        var usernameChanged = row is not null
            && (hostChanged || !string.Equals(Clean(input.SftpUsername), row.SftpUsername, StringComparison.Ordinal));
        var s3Changed = row is not null
            && (!string.Equals(Clean(input.S3EndpointUrl)?.TrimEnd('/'), row.S3EndpointUrl, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(Clean(input.S3AccessKeyId), row.S3AccessKeyId, StringComparison.Ordinal));

        // Revoke the links already sent when a stored email destination is switched off,
        // moved to another destination, or pointed at a different address.
        var wasEmailLink = row is not null && row.Destination == ExportDestinationKind.EmailLink;
        // Links are revoked when the stored row was an email destination and any of these holds:
        // the new destination is not EmailLink, the schedule goes from enabled to disabled, or the
        // address changes by more than letter case. A row that was already disabled and is saved
        // disabled again keeps its links. For example, a stored enabled row saved with the same
        // address revokes if IsEnabled is false, and does not revoke if it stays true.
        var revokeLinks = wasEmailLink
            && (!((!row!.IsEnabled || input.IsEnabled)
                  && input.Destination == ExportDestinationKind.EmailLink)
                || !string.Equals(newEmailTo, row.EmailTo, StringComparison.OrdinalIgnoreCase));

        s.IsEnabled = input.IsEnabled;
        s.Frequency = input.Frequency;
        s.HourUtc = input.HourUtc;
        s.WeeklyDay = input.WeeklyDay;
        s.Destination = input.Destination;
        s.SftpHost = newSftpHost;
        s.SftpPort = input.SftpPort;
        s.SftpUsername = Clean(input.SftpUsername);
        s.SftpAuth = input.SftpAuth;
        s.SftpRemoteDirectory = Clean(input.SftpRemoteDirectory);

        // A new server is a new pinning decision for the admin: either a changed
        // host/port or an explicit reset clears the pin.
        if (hostChanged || input.ResetSftpHostKey)
        {
            s.SftpHostKeySha256 = null;
        }

        // The endpoint is stored without a trailing '/', which is the form the s3Changed compare
        // expects.
        s.S3EndpointUrl = Clean(input.S3EndpointUrl)?.TrimEnd('/');
        s.S3Region = Clean(input.S3Region);
        s.S3Bucket = Clean(input.S3Bucket);
        // Every leading '/' is removed: "/exports/daily" is stored as "exports/daily", and "//a"
        // as "a".
        s.S3Prefix = Clean(input.S3Prefix)?.TrimStart('/');
        s.S3AccessKeyId = Clean(input.S3AccessKeyId);
        s.EmailTo = newEmailTo;

        // Point the schedule at someone else's account, and the passwords/key that
        // were for the old one must not ride along. A blank "leave empty to keep"
        // secret field is the alternative, and in this scenario it is exactly how
        // the old credential would get reused.
        if (usernameChanged)
        {
            // These clears must stay before the encrypt steps below. A secret typed in this same
            // save for the new account then survives, while the old one is dropped.
            s.SftpPasswordEncrypted = null;
            s.SftpPrivateKeyEncrypted = null;
            s.SftpPrivateKeyPassphraseEncrypted = null;
        }
        if (s3Changed)
        {
            s.S3SecretAccessKeyEncrypted = null;
        }

        // Encrypted here; a blank field keeps what is stored.
        if (!string.IsNullOrWhiteSpace(input.SftpPassword))
        {
            s.SftpPasswordEncrypted = _encryption.Encrypt(input.SftpPassword);
        }
        if (!string.IsNullOrWhiteSpace(input.SftpPrivateKey))
        {
            s.SftpPrivateKeyEncrypted = _encryption.Encrypt(input.SftpPrivateKey.Trim());
        }
        if (!string.IsNullOrWhiteSpace(input.SftpPrivateKeyPassphrase))
        {
            s.SftpPrivateKeyPassphraseEncrypted = _encryption.Encrypt(input.SftpPrivateKeyPassphrase);
        }
        if (!string.IsNullOrWhiteSpace(input.S3SecretAccessKey))
        {
            s.S3SecretAccessKeyEncrypted = _encryption.Encrypt(input.S3SecretAccessKey.Trim());
        }

        // Drop what the current selections say is unused, so no secret sits there
        // encrypted for nothing. Email-only clears the lot; password auth has no
        // private key.
        if (s.Destination != ExportDestinationKind.Sftp || s.SftpAuth != SftpAuthMethod.Password)
        {
            s.SftpPasswordEncrypted = null;
        }
        if (s.Destination != ExportDestinationKind.Sftp || s.SftpAuth != SftpAuthMethod.PrivateKey)
        {
            s.SftpPrivateKeyEncrypted = null;
            s.SftpPrivateKeyPassphraseEncrypted = null;
        }
        if (s.Destination != ExportDestinationKind.Sftp)
        {
            s.SftpHostKeySha256 = null;
        }
        if (s.Destination != ExportDestinationKind.S3)
        {
            s.S3SecretAccessKeyEncrypted = null;
        }

        // Enabling over an incomplete destination would leave the organisation with
        // a schedule that can never run - worse than refusing the save.
        if (s.IsEnabled)
        {
            // A disabled schedule may be saved with an incomplete destination; RequestRunAsync and
            // BeginRunAsync check it again before any run.
            ValidateDestination(s, errors);
            if (errors.Count > 0)
            {
                // The existing row is tracked and already holds the rejected values; without
                // clearing, the next SaveChangesAsync on this context would write them. A new row
                // has not been added yet, so only an existing one is at stake.
                _db.ChangeTracker.Clear();
                return ExportScheduleResult.Fail(FixFieldsMessage, errors);
            }
        }

        // This is recomputed on every save, so re-saving an enabled schedule moves the next run to
        // the first slot after nowUtc even when the timing fields are unchanged.
        s.NextRunUtc = s.IsEnabled
            ? ExportScheduleRules.NextRunAfter(s.Frequency, s.HourUtc, s.WeeklyDay, nowUtc)
            : null;
        // CompleteRunAsync and IsRunTargetCurrentAsync compare UpdatedUtc with the run's start.
        // Any save during a run, even of unrelated fields, therefore makes that run's target stale
        // and stops its host key from being pinned.
        s.UpdatedUtc = nowUtc;
        s.UpdatedBy = actor;

        if (row is null)
        {
            _db.OrganizationExportSchedules.Add(s);
        }

        // Settings commit before links are revoked. If this save throws, no link is revoked; if
        // the revoke throws, the new settings stay saved.
        await _db.SaveChangesAsync(ct);

        // Revoke only *after* the new settings commit.
        var revoked = revokeLinks
            ? await _downloads.RevokeForOrganizationAsync(organizationId, ct)
            : 0;

        var message = s.IsEnabled
            ? $"Scheduled export saved. Next run: {s.NextRunUtc:ddd d MMM yyyy HH:mm} UTC."
            : "Scheduled export saved. Automatic runs are off.";
        if (revoked > 0)
        {
            // 1 gives "1 outstanding download link was revoked."; 3 gives "3 outstanding download
            // links were revoked."
            message += $" {revoked} outstanding download link{(revoked == 1 ? " was" : "s were")} revoked.";
        }
        return ExportScheduleResult.Ok(message);
    }

    public async Task<ExportScheduleResult> RequestRunAsync(
        int organizationId, DateTime nowUtc, CancellationToken ct = default)
    {
        var s = await FindAsync(organizationId, ct);
        if (s is null)
        {
            // Nothing saved yet, so there is no destination to deliver to.
            return ExportScheduleResult.Fail("Save a destination first.", null);
        }

        var errors = new Dictionary<string, string>();
        ValidateDestination(s, errors);
        if (errors.Count > 0)
        {
            return ExportScheduleResult.Fail(
                "The saved destination is incomplete: " + string.Join(" ", errors.Values), errors);
        }

        // The destination is checked first, so an incomplete destination is reported even while a
        // run is in progress.
        if (ExportScheduleRules.IsRunning(s, nowUtc))
        {
            return ExportScheduleResult.Fail("An export is already running.", null);
        }
        if (s.RunRequestedUtc is not null)
        {
            // Already queued; say so rather than pretending to queue it twice.
            return ExportScheduleResult.Ok("An export is already queued; it starts within a minute.");
        }

        // IsEnabled is not checked here, so a disabled schedule can still be queued by hand.
        s.RunRequestedUtc = nowUtc;
        await _db.SaveChangesAsync(ct);
        return ExportScheduleResult.Ok("Export queued. It starts within a minute; refresh this page for the result.");
    }

    public async Task<IReadOnlyList<int>> ListDueAsync(DateTime nowUtc, CancellationToken ct = default)
    {
        // SQL narrows to the rows asking to be run now or enabled and past their next run;
        // IsDue - the same check the run itself makes - decides.
        var candidates = await _db.OrganizationExportSchedules.IgnoreQueryFilters().AsNoTracking()
            .Where(s => s.RunRequestedUtc != null
                     || (s.IsEnabled && s.NextRunUtc != null && s.NextRunUtc <= nowUtc))
            .ToListAsync(ct);

        // A row the SQL filter drops never reaches IsDue, so any widening of IsDue must be matched
        // in the Where above.
        return candidates
            .Where(s => ExportScheduleRules.IsDue(s, nowUtc))
            .Select(s => s.OrganizationId)
            .ToList();
    }

    public async Task<ExportRunTarget?> BeginRunAsync(
        int organizationId, DateTime nowUtc, CancellationToken ct = default)
    {
        var s = await FindAsync(organizationId, ct);
        if (s is null || !ExportScheduleRules.IsDue(s, nowUtc))
        {
            // The timer and the page's own Run now can both get here; the row is re-checked.
            return null;
        }

        // Captured *before* the request is cleared below.
        var trigger = s.RunRequestedUtc is not null ? "manual" : "scheduled";

        // A queued run still runs even when automatic runs are off.
        s.RunRequestedUtc = null;

        s.LastRunStartedUtc = nowUtc;
        // NextRunUtc advances only when the scheduled slot is what made the row due, so a manual
        // run between slots keeps the pending scheduled run. The next slot is computed from
        // nowUtc, not from the slot that was missed.
        if (s.IsEnabled && s.NextRunUtc is not null && s.NextRunUtc <= nowUtc)
        {
            s.NextRunUtc = ExportScheduleRules.NextRunAfter(s.Frequency, s.HourUtc, s.WeeklyDay, nowUtc);
        }

        // A destination that cannot run at all is recorded as a normal failed run for
        // the admin.
        var destinationProblems = new Dictionary<string, string>();
        ValidateDestination(s, destinationProblems);
        string? failure = destinationProblems.Count > 0
            ? "The saved destination is incomplete: " + string.Join(" ", destinationProblems.Values)
            : null;

        ExportRunTarget? target = null;
        if (failure is null)
        {
            try
            {
                target = BuildTarget(s, trigger, await OrganizationNameAsync(organizationId, ct), nowUtc);
            }
            catch (InvalidOperationException)
            {
                // A stored password or key that no longer decrypts; reported as a failed
                // run, where the admin is already looking.
                failure = "A stored password or key can no longer be read. "
                        + "Re-enter it in Settings → Scheduled export.";
            }
        }

        // The row is still saved below with the request cleared and NextRunUtc advanced. A broken
        // destination so gives one failed run per slot instead of retrying on every pass.
        if (failure is not null)
        {
            // LastSuccessUtc untouched: a failure must not make the last export look fresh.
            s.LastRunCompletedUtc = nowUtc;
            s.LastRunSucceeded = false;
            s.LastRunMessage = failure;
        }
        await _db.SaveChangesAsync(ct);
        return target;
    }

    public async Task CompleteRunAsync(
        int organizationId,
        bool succeeded,
        string? message,
        string? sftpHostKeySha256,
        DateTime nowUtc,
        CancellationToken ct = default)
    {
        var s = await FindAsync(organizationId, ct);
        if (s is null)
        {
            return;
        }

        s.LastRunCompletedUtc = nowUtc;
        s.LastRunSucceeded = succeeded;
        // A null message is stored as empty. A 1,500-character message is stored as its first 999
        // characters plus "…", exactly 1,000.
        s.LastRunMessage = Truncate(message ?? string.Empty, MaxMessageLength);
        if (succeeded)
        {
            s.LastSuccessUtc = nowUtc;
        }

        // Pin the host key the *first* server presents - but only while no pin exists,
        // and only if the admin has not repointed the destination during this run: a
        // key learned from the server the row used to name must not land on the new one.
        // A changed host or port clears the pin when the row is saved; the guard here
        // is the other half of that.
        if (succeeded
            && s.Destination == ExportDestinationKind.Sftp
            && string.IsNullOrEmpty(s.SftpHostKeySha256)
            && !string.IsNullOrEmpty(sftpHostKeySha256)
            && (s.LastRunStartedUtc is null || s.UpdatedUtc <= s.LastRunStartedUtc))
        {
            // An existing pin is never replaced here; only a save clears it. A row with no
            // recorded start still accepts the pin.
            s.SftpHostKeySha256 = sftpHostKeySha256;
        }

        await _db.SaveChangesAsync(ct);
    }

    public async Task<bool> IsRunTargetCurrentAsync(ExportRunTarget target, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(target);

        // The cast to DateTime? makes a missing row yield null rather than DateTime.MinValue,
        // which would pass the <= check and read as current.
        var updated = await _db.OrganizationExportSchedules.IgnoreQueryFilters().AsNoTracking()
            .Where(s => s.OrganizationId == target.OrganizationId)
            .Select(s => (DateTime?)s.UpdatedUtc)
            .FirstOrDefaultAsync(ct);

        // A deleted row makes the target stale too.
        return updated is not null && (target.RunStartedUtc is null || updated <= target.RunStartedUtc);
    }

    /// <summary>
    /// Falls back to "organization" when the organization row is missing.
    /// </summary>
    private async Task<string> OrganizationNameAsync(int organizationId, CancellationToken ct)
        => await _db.Organizations.IgnoreQueryFilters().AsNoTracking()
               .Where(o => o.Id == organizationId)
               .Select(o => o.Name)
               .FirstOrDefaultAsync(ct)
           ?? "organization";

    private ExportRunTarget BuildTarget(
        OrganizationExportSchedule s, string trigger, string organizationName, DateTime startedUtc)
        => new()
        {
            OrganizationId = s.OrganizationId,
            OrganizationName = organizationName,
            Trigger = trigger,
            Destination = s.Destination,
            RunStartedUtc = startedUtc,
            SftpHost = s.SftpHost,
            SftpPort = s.SftpPort,
            SftpUsername = s.SftpUsername,
            SftpAuth = s.SftpAuth,
            SftpPassword = DecryptOrNull(s.SftpPasswordEncrypted),
            SftpPrivateKey = DecryptOrNull(s.SftpPrivateKeyEncrypted),
            SftpPrivateKeyPassphrase = DecryptOrNull(s.SftpPrivateKeyPassphraseEncrypted),
            SftpRemoteDirectory = s.SftpRemoteDirectory,
            SftpHostKeySha256 = s.SftpHostKeySha256,
            S3EndpointUrl = s.S3EndpointUrl,
            S3Region = s.S3Region,
            S3Bucket = s.S3Bucket,
            S3Prefix = s.S3Prefix,
            S3AccessKeyId = s.S3AccessKeyId,
            S3SecretAccessKey = DecryptOrNull(s.S3SecretAccessKeyEncrypted),
            EmailTo = s.EmailTo,
        };

    /// <summary>
    /// A null or empty cipher never reaches Decrypt; a blank stored secret becomes a null field on
    /// the target.
    /// </summary>
    private string? DecryptOrNull(string? cipher)
        => string.IsNullOrEmpty(cipher) ? null : _encryption.Decrypt(cipher);

    /// <summary>Is the *saved* destination complete enough to deliver to?</summary>
    private static void ValidateDestination(
        OrganizationExportSchedule s, Dictionary<string, string> errors)
    {
        switch (s.Destination)
        {
            case ExportDestinationKind.Sftp:
                if (string.IsNullOrEmpty(s.SftpHost) || !HostName.IsMatch(s.SftpHost))
                {
                    errors["SftpHost"] = "Enter the SFTP server's host name (no sftp:// prefix).";
                }
                if (s.SftpPort is < 1 or > 65535)
                {
                    errors["SftpPort"] = "Port must be between 1 and 65535.";
                }
                if (string.IsNullOrEmpty(s.SftpUsername))
                {
                    errors["SftpUsername"] = "Enter the SFTP user name.";
                }
                if (s.SftpAuth == SftpAuthMethod.Password && string.IsNullOrEmpty(s.SftpPasswordEncrypted))
                {
                    errors["SftpPassword"] = "Enter the SFTP password.";
                }
                if (s.SftpAuth == SftpAuthMethod.PrivateKey && string.IsNullOrEmpty(s.SftpPrivateKeyEncrypted))
                {
                    errors["SftpPrivateKey"] = "Paste the private key (OpenSSH or PEM format).";
                }

                if (s.SftpRemoteDirectory is { Length: > 0 } dir && !IsSafePath(dir))
                {
                    errors["SftpRemoteDirectory"] = "Enter a directory path without \"..\".";
                }
                break;

            case ExportDestinationKind.S3:
                // A null endpoint skips this check; Clean never stores an empty one.
                if (s.S3EndpointUrl is not null
                    && (!Uri.TryCreate(s.S3EndpointUrl, UriKind.Absolute, out var endpoint)
                        || endpoint.Scheme != Uri.UriSchemeHttps))
                {
                    errors["S3EndpointUrl"] = "The endpoint must be an https:// URL (leave it blank for AWS).";
                }
                if (string.IsNullOrEmpty(s.S3Region) || s.S3Region.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-'))
                {
                    errors["S3Region"] = "Enter the bucket's region, e.g. us-east-1.";
                }
                if (string.IsNullOrEmpty(s.S3Bucket) || !BucketName.IsMatch(s.S3Bucket))
                {
                    errors["S3Bucket"] = "Enter a valid bucket name (3-63 lowercase letters, digits, dots or hyphens).";
                }
                if (s.S3Prefix is { Length: > 0 } prefix && !IsSafePath(prefix))
                {
                    errors["S3Prefix"] = "Enter a key prefix without \"..\".";
                }
                if (string.IsNullOrEmpty(s.S3AccessKeyId))
                {
                    errors["S3AccessKeyId"] = "Enter the access key ID.";
                }
                if (string.IsNullOrEmpty(s.S3SecretAccessKeyEncrypted))
                {
                    errors["S3SecretAccessKey"] = "Enter the secret access key.";
                }
                break;

            case ExportDestinationKind.EmailLink:
                if (!IsEmail(s.EmailTo))
                {
                    errors["EmailTo"] = "Enter the email address to send the download link to.";
                }
                break;
        }
    }

    /// <summary>Records a field whose submitted value is longer than its column.</summary>
    private static void TooLong(Dictionary<string, string> errors, string field, string? value, int max)
    {
        // Length is measured after trimming, because Clean stores the trimmed value: 255
        // characters plus trailing spaces fits a limit of 255.
        if (value is not null && value.Trim().Length > max)
        {
            errors[field] = $"Keep this under {max} characters.";
        }
    }

    /// <summary>
    /// No traversal, and no control characters such as a newline or a tab.
    /// </summary>
    private static bool IsSafePath(string path)
        => !path.Contains("..") && !path.Any(char.IsControl);

    /// <summary>One bare address only - never a display name or a list.</summary>
    private static bool IsEmail(string? value)
    {
        // 256 matches the EmailTo length limit applied in SaveAsync.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 256)
        {
            return false;
        }
        try
        {
            var parsed = new MailAddress(value);
            // A display-name form or a list either throws or parses to an Address that differs
            // from the input, so only one bare address passes.
            return parsed.Address == value;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>Blank means "not supplied" - so re-saving the form on unrelated settings
    /// does not erase a destination. Otherwise trimmed: "admin@host" and
    /// "admin@host " are the same account, and must not read as a repointing.</summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>A message over <see cref="MaxMessageLength"/> closes with an ellipsis.</summary>
    private static string Truncate(string value, int max)
        => value.Length <= max ? value : value[..(max - 1)] + "…";
}
