/*
 * Handles requests to demote or deactivate an Organization Admin: listing them, creating one,
 * approving, contesting or cancelling one, and a periodic walk that applies the ones whose notice
 * period has ended. Every list and decision is sent to the remote server through
 * IOrgAdminApiClient.SendAsync, with the acting user's email sent along with each call. Each JSON
 * answer is read into ServerEnvelope and turned into AdminRemovalRequestInfo by ReadOne or
 * ReadList, and any failed answer is mapped to an outcome by FromRemoteFailure. When the server
 * reports a change as applied, MirrorAsync sets the local account through UserManager. NotifyAsync
 * then sends an in-app notification and an e-mail to the target or to the requester.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Users;

namespace Flex.Services;

/// <summary>
/// <see cref="IAdminRemovalService"/>: asking for and deciding on an admin's removal always goes
/// through the remote server; once a change is applied, the local account is set to the chosen
/// state through the Identity manager.
/// </summary>
public sealed class AdminRemovalService : IAdminRemovalService
{
    /// <summary>
    /// ApplyDueAsync reads at most this many due rows per call; any others stay Pending and a later
    /// call picks them up.
    /// </summary>
    private const int DueBatchSize = 50;

    /// <summary>
    /// Web defaults give camelCase, case-insensitive property names. The string enum converter
    /// reads enums from their names, such as "Pending", rather than from numbers. One static
    /// instance is shared by every Read call.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    // The endpoints answer with the whole request (and, for decisions, whether it was applied),
    // with enums written by name.
    private sealed class ServerEnvelope
    {
        /// <summary>
        /// Filled by the single-request endpoints (create, resolve, apply); null when the answer
        /// carries only a list.
        /// </summary>
        public ServerRequest? Request { get; set; }

        /// <summary>
        /// Filled by the list endpoint; a missing array reads as an empty list in ReadList.
        /// </summary>
        public List<ServerRequest>? Requests { get; set; }

        /// <summary>
        /// False when the property is absent, so an answer without it counts as not applied.
        /// </summary>
        public bool Applied { get; set; }
    }

    private sealed class ServerRequest
    {
        public int Id { get; set; }

        public string? TargetUserId { get; set; }

        public string? TargetEmail { get; set; }

        public string? TargetName { get; set; }

        public string? RequestedByUserId { get; set; }

        public string? RequestedByEmail { get; set; }

        public string? RequestedByName { get; set; }

        public AdminRemovalAction Action { get; set; }

        public string? NewRole { get; set; }

        public string? Reason { get; set; }

        public AdminRemovalStatus Status { get; set; }

        public DateTime CreatedUtc { get; set; }

        public DateTime EffectiveUtc { get; set; }

        public DateTime? ResolvedUtc { get; set; }

        public string? ResolvedByEmail { get; set; }

        public string? ResolutionNote { get; set; }

        /// <summary>
        /// Missing ids and emails become empty strings, while names, role, reason and resolution
        /// fields stay null. Every date goes through Utc, so callers always get UTC-kinded values.
        /// </summary>
        public AdminRemovalRequestInfo ToInfo() => new(
            Id,
            TargetUserId ?? "",
            TargetEmail ?? "",
            TargetName,
            RequestedByUserId ?? "",
            RequestedByEmail ?? "",
            RequestedByName,
            Action,
            NewRole,
            Reason,
            Status,
            Utc(CreatedUtc),
            Utc(EffectiveUtc),
            ResolvedUtc is { } resolved ? Utc(resolved) : null,
            ResolvedByEmail,
            ResolutionNote);

        // Date-only rows come back as Unspecified; normalise to UTC.
        private static DateTime Utc(DateTime d) => d.Kind == DateTimeKind.Utc
            ? d
            : DateTime.SpecifyKind(d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : d, DateTimeKind.Utc);
    }

    /// <summary>
    /// Used only to read local users: own-organisation filtering, requester emails and due
    /// requests. Every state change goes through _users or the server.
    /// </summary>
    private readonly ApplicationDbContext _db;
    private readonly UserManager<ApplicationUser> _users;
    private readonly IOrgAdminApiClient _server;
    private readonly ILogger<AdminRemovalService> _logger;
    /// <summary>
    /// Optional; when null, NotifyAsync skips the in-app notification and still tries e-mail.
    /// </summary>
    private readonly INotificationService? _notifications;
    /// <summary>
    /// Optional; when null, NotifyAsync sends no e-mail.
    /// </summary>
    private readonly IEmailService? _email;

    public AdminRemovalService(
        ApplicationDbContext db,
        UserManager<ApplicationUser> users,
        IOrgAdminApiClient server,
        ILogger<AdminRemovalService> logger,
        INotificationService? notifications = null,
        IEmailService? email = null)
    {
        _db = db;
        _users = users;
        _server = server;
        _logger = logger;
        _notifications = notifications;
        _email = email;
    }

    // -- Page reads: straight from the server, on every device.

    /// <inheritdoc />
    public async Task<AdminRemovalListResult> ListAsync(ApplicationUser actor, bool includeClosed, CancellationToken ct = default)
    {
        // The flag is sent as a literal "true" or "false" query value. A GET carries no body,
        // hence the null.
        var response = await _server.SendAsync(HttpMethod.Get, "org/removal-requests?includeClosed=" + (includeClosed ? "true" : "false"), actor.Email, null, ct);

        if (!response.Ok)
        {
            // The Request that FromRemoteFailure may attach is dropped; a list result carries only
            // the outcome and the message.
            var failure = FromRemoteFailure(response);
            return new AdminRemovalListResult { Outcome = failure.Outcome, Message = failure.Message };
        }

        // ReadList returns an empty list for an unreadable body, so a 2xx answer with bad JSON
        // shows as a successful, empty list.
        return new AdminRemovalListResult { Outcome = AdminRemovalOutcome.Success, Requests = ReadList(response.Json) };
    }

    /// <inheritdoc />
    public async Task<AdminRemovalListResult> ListOwnOrganizationAsync(ApplicationUser actor, bool includeClosed, CancellationToken ct = default)
    {
        // A failed or empty list is returned unchanged, which skips the database query.
        var list = await ListAsync(actor, includeClosed, ct);
        if (!list.Succeeded || list.Requests.Count == 0)
        {
            return list;
        }

        // "Own organisation" is decided by the local user rows: a target not known here, or in
        // another organisation, is left out.
        var targetIds = list.Requests.Select(r => r.TargetUserId).Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList();
        // IgnoreQueryFilters lets rows hidden by the context's global filters still count as
        // own-organisation users. Empty target ids were dropped before the query.
        var local = await _db.Users
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(u => targetIds.Contains(u.Id) && u.OrganizationId == actor.OrganizationId)
            .Select(u => u.Id)
            .ToListAsync(ct);
        // Ordinal matching of ids. Requests with a null target id, or with a target not found
        // here, fail the filter below and are left out.
        var own = local.ToHashSet(StringComparer.Ordinal);

        return new AdminRemovalListResult
        {
            Outcome = list.Outcome,
            Message = list.Message,
            Requests = list.Requests.Where(r => r.TargetUserId is not null && own.Contains(r.TargetUserId)).ToList()
        };
    }

    // -- Decisions: always remote.

    /// <inheritdoc />
    public async Task<AdminRemovalResult> RequestAsync(ApplicationUser actor, string targetEmail, AdminRemovalAction action, string? newRole, string? reason, CancellationToken ct = default)
    {
        // Surrounding spaces are removed before the lookup and the send. Null or whitespace-only
        // input ends up empty and is rejected.
        var email = targetEmail?.Trim();
        if (string.IsNullOrEmpty(email))
        {
            return Invalid("targetEmail", "The account to remove is required.");
        }

        // A demotion needs a role from AdminRemovalRules.DemotionRoles, matched by that
        // collection's own comparison.
        if (action == AdminRemovalAction.Demote && (newRole is null || !AdminRemovalRules.DemotionRoles.Contains(newRole)))
        {
            return Invalid("role", "A demotion must be to Manager or User.");
        }

        if (action == AdminRemovalAction.Deactivate)
        {
            // A deactivation never sends a role, even when the caller passed one.
            newRole = null;
        }

        // A blank reason becomes null, and the length limit is checked on the trimmed text.
        reason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
        if (reason?.Length > AdminRemovalRules.MaxReasonLength)
        {
            return Invalid("reason", AdminRemovalRules.ReasonTooLongMessage);
        }

        // Authorisation first: a lower admin gets the same 403 the server would give,
        // without a round-trip.
        var actorRank = FlexRoles.StandardRank(await _users.GetRolesAsync(actor));
        // Only a rank exactly equal to OrganizationAdminRank gets past these two checks. A higher
        // rank gets the System Admin message and a lower one gets the generic refusal.
        if (actorRank > AdminRemovalRules.OrganizationAdminRank)
        {
            return Fail(AdminRemovalOutcome.Forbidden, "System Admins change roles directly; removal requests are for Organization Admins.");
        }

        if (actorRank < AdminRemovalRules.OrganizationAdminRank)
        {
            return Fail(AdminRemovalOutcome.Forbidden, "Only an active Organization Admin of the organization can request an admin's removal.");
        }

        // A target in another organisation gets the same NotFound answer as an email with no local
        // account.
        var target = await _users.FindByEmailAsync(email);
        if (target is not null && target.OrganizationId != actor.OrganizationId)
        {
            return Fail(AdminRemovalOutcome.NotFound, "The requested user does not exist.");
        }

        // A user this device has never seen is left for the server to check; one it knows not to
        // be an Organization Admin gets a 400 straight away.
        if (target is not null && FlexRoles.StandardRank(await _users.GetRolesAsync(target)) != AdminRemovalRules.OrganizationAdminRank)
        {
            return Invalid("targetEmail", "Only Organization Admins need a removal request; change this account directly.");
        }

        // The action goes out as the lower-case word "deactivate" or "demote". For a deactivation
        // the role is null and the reason may be null.
        var response = await _server.SendAsync(
            HttpMethod.Post,
            "org/removal-requests",
            actor.Email,
            new { targetEmail = email, action = action == AdminRemovalAction.Deactivate ? "deactivate" : "demote", role = newRole, reason },
            ct);

        if (!response.Ok)
        {
            return FromRemoteFailure(response);
        }

        // A null request means the 2xx body was empty, malformed or had no request object.
        var (request, applied) = ReadOne(response.Json);
        if (request is null)
        {
            return Fail(AdminRemovalOutcome.RemoteFailed, "The server's answer could not be read.");
        }

        // An answer that is applied at once is treated, in the log and the message, as the actor
        // removing their own access. Only the local mirror is updated, and nobody is notified.
        if (applied)
        {
            await MirrorAsync(request);
            _logger.LogInformation("{Admin} removed their own admin access ({Change}), request {Id}", actor.Email, request.Description, request.Id);
            return Ok(request, true,
                request.Action == AdminRemovalAction.Deactivate
                    ? "Your account has been deactivated."
                    : $"You are now {request.NewRole}. Your other devices pick this up at their next sign-in.");
        }

        _logger.LogInformation(
            "{Admin} requested removal of admin {Target} ({Change}), request {Id}, effective {Effective:u}",
            actor.Email, request.TargetEmail, request.Description, request.Id, request.EffectiveUtc);

        // The target's in-app notice expires one day after the effective time instead of
        // NotifyAsync's default of seven days.
        await NotifyAsync(
            request,
            toTarget: true,
            $"Removal of your admin access requested",
            $"{NameOf(request.RequestedByName, request.RequestedByEmail)} asked to {Phrase(request)}. It takes effect on {request.EffectiveUtc:yyyy-MM-dd} (UTC) unless you contest it; you can also approve it now.",
            expiresUtc: request.EffectiveUtc.AddDays(1));

        // Applied is false here: the request stays pending until the target approves or contests
        // it, or until ApplyDueAsync runs after the effective time.
        return Ok(request, false,
            $"Removal requested: {request.TargetEmail} will be {Past(request)} on {request.EffectiveUtc:yyyy-MM-dd} (UTC) unless they contest it, or sooner if they approve.");
    }

    /// <inheritdoc />
    public Task<AdminRemovalResult> ApproveAsync(ApplicationUser actor, int requestId, CancellationToken ct = default)
        => ResolveAsync(actor, requestId, AdminRemovalVerb.Approve, ct);

    /// <inheritdoc />
    public Task<AdminRemovalResult> ContestAsync(ApplicationUser actor, int requestId, CancellationToken ct = default)
        => ResolveAsync(actor, requestId, AdminRemovalVerb.Contest, ct);

    /// <inheritdoc />
    public Task<AdminRemovalResult> CancelAsync(ApplicationUser actor, int requestId, CancellationToken ct = default)
        => ResolveAsync(actor, requestId, AdminRemovalVerb.Cancel, ct);

    /// <summary>
    /// Shared by approve, contest and cancel. The verb is sent as its lower-case enum name, for
    /// example "contest". The answer is read the same way as in RequestAsync, and only the
    /// follow-up depends on the verb.
    /// </summary>
    private async Task<AdminRemovalResult> ResolveAsync(ApplicationUser actor, int requestId, AdminRemovalVerb verb, CancellationToken ct)
    {
        var response = await _server.SendAsync(
            HttpMethod.Post,
            "org/removal-requests/resolve",
            actor.Email,
            new { requestId, verb = verb.ToString().ToLowerInvariant() },
            ct);

        if (!response.Ok)
        {
            return FromRemoteFailure(response);
        }

        var (request, applied) = ReadOne(response.Json);
        if (request is null)
        {
            return Fail(AdminRemovalOutcome.RemoteFailed, "The server's answer could not be read.");
        }

        _logger.LogInformation(
            "{Actor} {Verb} admin removal request {Id} ({Target}, {Change})",
            actor.Email, verb, request.Id, request.TargetEmail, request.Description);

        switch (verb)
        {
            case AdminRemovalVerb.Approve:
                // The local account changes only when the server says the approval was applied.
                // The requester is notified either way.
                if (applied)
                {
                    await MirrorAsync(request);
                }

                // Sent to the requester; NotifyAsync skips it when the request is about the
                // requester themselves.
                await NotifyAsync(request, toTarget: false, "Admin removal approved",
                    $"{NameOf(request.TargetName, request.TargetEmail)} approved your request to {Phrase(request)}; it has been done.");
                return Ok(request, applied, request.Action == AdminRemovalAction.Deactivate
                    ? "Approved: your account has been deactivated."
                    : $"Approved: you are now {request.NewRole}.");

            case AdminRemovalVerb.Contest:
                // Only the requester is told; neither the server answer nor the local account
                // carries a change.
                await NotifyAsync(request, toTarget: false, "Admin removal contested",
                    $"{NameOf(request.TargetName, request.TargetEmail)} contested your request to {Phrase(request)}. Nothing was changed.");
                return Ok(request, false, "Contested: the removal request is closed and nothing was changed.");

            // Reached by Cancel, the only other value ResolveAsync receives here.
            default:
                // A target withdrawing a request about themselves is not told that nothing changed.
                if (!string.Equals(request.TargetUserId, actor.Id, StringComparison.Ordinal))
                {
                    await NotifyAsync(request, toTarget: true, "Admin removal withdrawn",
                        $"The request to {Phrase(request)} was withdrawn. Nothing was changed.");
                }

                return Ok(request, false, "The removal request was cancelled.");
        }
    }

    /// <inheritdoc />
    public async Task<int> ApplyDueAsync(DateTime nowUtc, CancellationToken ct = default)
    {
        // Each application is re-validated by the server, so a candidate that a concurrent contest
        // or manual change invalidated simply comes back as Cancelled.
        List<OrganizationAdminRemovalRequest> due;
        try
        {
            // Pending rows whose effective time is at or before nowUtc, oldest first with Id
            // breaking ties, capped at DueBatchSize. The rows are not tracked because their status
            // changes on the server, not through this context.
            due = await _db.OrganizationAdminRemovalRequests
                .IgnoreQueryFilters()
                .AsNoTracking()
                .Where(r => r.Status == AdminRemovalStatus.Pending && r.EffectiveUtc <= nowUtc)
                .OrderBy(r => r.EffectiveUtc)
                .ThenBy(r => r.Id)
                .Take(DueBatchSize)
                .ToListAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation ends the walk quietly with zero applied. Any other listing error is
            // logged and also returns zero.
            return 0;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Admin removal: could not list due requests; will retry");
            return 0;
        }

        var applied = 0;

        foreach (var row in due)
        {
            // Checked between rows: the rows already applied are still counted in the return
            // value.
            if (ct.IsCancellationRequested)
            {
                break;
            }

            try
            {
                // The call is made on behalf of the requester.
                var requesterId = row.RequestedByUserId;
                // The requester's current local email is preferred. The email stored on the row is
                // used when the user is missing or has no email.
                var requesterEmail = await _db.Users
                    .IgnoreQueryFilters()
                    .AsNoTracking()
                    .Where(u => u.Id == requesterId)
                    .Select(u => u.Email)
                    .FirstOrDefaultAsync(ct) ?? row.RequestedByEmail;

                var response = await _server.SendAsync(
                    HttpMethod.Post,
                    "org/removal-requests/apply",
                    requesterEmail,
                    new { requestId = row.Id },
                    ct);

                // Read before the status check because a 409 body still carries the request that
                // was cancelled.
                var (request, isApplied) = ReadOne(response.Json);

                if (!response.Ok)
                {
                    // A candidate a concurrent contest or change invalidated is 409 Cancelled — not
                    // an error; the next walk picks up whatever else is due.
                    if (response.Status == OrgAdminApiStatus.Rejected && response.StatusCode == 409 && request is not null
                        && !request.IsPending && request.Status == AdminRemovalStatus.Cancelled)
                    {
                        _logger.LogInformation("Admin removal request {Id} lapsed: {Note}", row.Id, request.ResolutionNote);
                        await NotifyAsync(request, toTarget: false, "Admin removal request lapsed",
                            $"Your request to {Phrase(request)} could not be applied: {request.ResolutionNote}");
                        continue;
                    }

                    // Any other failure is logged and skipped without being counted.
                    _logger.LogWarning("Admin removal request {Id} not applied: {Status} {Code} {Error}",
                        row.Id, response.Status, response.StatusCode, response.ServerError);
                    continue;
                }

                // A 2xx answer with no readable request or with Applied false is skipped silently
                // and not counted.
                if (request is null || !isApplied)
                {
                    continue;
                }

                // Counted before mirroring, so a row whose mirror or notifications throw
                // afterwards is still included in the result, and the error is logged below.
                applied++;
                await MirrorAsync(request);
                _logger.LogInformation("Admin removal request {Id} applied after the notice period: {Target} ({Change})",
                    request.Id, request.TargetEmail, request.Description);

                // Both sides are told; the requester's notice is skipped when they are also the
                // target.
                await NotifyAsync(request, toTarget: true, "Admin access removed",
                    $"The notice period for the request to {Phrase(request)} ended without a contest; it has been done.");
                await NotifyAsync(request, toTarget: false, "Admin removal applied",
                    $"Your request to {Phrase(request)} was applied after the {AdminRemovalRules.NoticeDays}-day notice period.");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation during a row stops the walk and returns the count so far.
                break;
            }
            catch (Exception ex)
            {
                // Any other error affects only this row, and the loop goes on to the next one.
                _logger.LogWarning(ex, "Admin removal request {Id} could not be applied; will retry", row.Id);
            }
        }

        return applied;
    }

    // -- Mirroring and notifications.

    /// <summary>
    /// Applies the target's final state to the local account through the Identity manager.
    /// </summary>
    private async Task MirrorAsync(AdminRemovalRequestInfo request)
    {
        // The local user's current email is preferred, found by the target's id. The request's
        // TargetEmail is used when the id is empty, the user is not found, or the user's email is
        // null.
        var email = (string.IsNullOrEmpty(request.TargetUserId) ? null : await _users.FindByIdAsync(request.TargetUserId))?.Email ?? request.TargetEmail;

        if (request.Action == AdminRemovalAction.Deactivate)
        {
            // A deactivation marks the account inactive and leaves its roles as they are.
            await LocalUserMirror.SetActiveAsync(_users, email, false);
        }
        else if (request.NewRole is not null)
        {
            // A demotion with a null NewRole changes nothing locally.
            await LocalUserMirror.SetStandardRoleAsync(_users, email, request.NewRole);
        }
    }

    /// <summary>
    /// A best-effort notification of one side of the request (never throws): the target, or the
    /// requester unless they are the target.
    /// </summary>
    private async Task NotifyAsync(AdminRemovalRequestInfo request, bool toTarget, string title, string message, DateTime? expiresUtc = null)
    {
        // The target or the requester is chosen by toTarget; with no address, nothing is sent.
        var email = toTarget ? request.TargetEmail : request.RequestedByEmail;
        if (string.IsNullOrEmpty(email))
        {
            return;
        }

        // The requester side is skipped when the request is about themselves, since the target
        // side already reaches them.
        if (!toTarget && request.IsSelf)
        {
            return;
        }

        try
        {
            // The in-app notification needs a local user for its organisation, user and sync ids.
            // E-mail is still tried without one.
            var user = await _users.FindByEmailAsync(email);

            if (_notifications is not null && user is not null)
            {
                // The message is cut to its first 500 characters, and the notice expires after
                // seven days unless expiresUtc is given. Example: RequestAsync passes one day
                // after the effective time.
                await _notifications.CreateNotificationAsync(new Notification
                {
                    OrganizationId = user.OrganizationId,
                    UserId = user.Id,
                    UserSyncId = user.SyncId,
                    Title = title,
                    Message = message.Length > 500 ? message[..500] : message,
                    Type = NotificationType.SystemAlert,
                    LinkUrl = "/Account/UserList",
                    CreatedDate = DateTime.UtcNow,
                    ExpiresDate = expiresUtc ?? DateTime.UtcNow.AddDays(7)
                });
            }

            if (_email is not null)
            {
                // A known user is mailed through the organisation's sender; an unknown address
                // goes through the generic SendEmailAsync. The HTML part encodes the message, and
                // the plain-text part carries it unchanged.
                var sent = user is not null
                    ? await _email.SendOrgEmailAsync(user.OrganizationId, email, $"Flex: {title}", $"<p>{System.Net.WebUtility.HtmlEncode(message)}</p><p>Review it under Users in Flex.</p>", message + "\n\nReview it under Users in Flex.")
                    : await _email.SendEmailAsync(email, $"Flex: {title}", $"<p>{System.Net.WebUtility.HtmlEncode(message)}</p><p>Review it under Users in Flex.</p>", message + "\n\nReview it under Users in Flex.");

                // A false result is only logged and is not retried.
                if (!sent)
                {
                    _logger.LogWarning("Admin removal e-mail to {Email} for request {Id} was not sent", email, request.Id);
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure is logged and swallowed, so a decision's result never depends on
            // delivery.
            _logger.LogWarning(ex, "Admin removal notification for request {Id} failed", request.Id);
        }
    }

    // -- Small formatting helpers.

    private static string NameOf(string? name, string email) => string.IsNullOrWhiteSpace(name) ? email : name.Trim();

    /// <remarks>Lower-case fragment of the request's one-line description: "demote x@y to Manager" / "deactivate x@y".</remarks>
    private static string Phrase(AdminRemovalRequestInfo r) => r.Action != AdminRemovalAction.Deactivate
        ? $"demote {r.TargetEmail} to {r.NewRole}"
        : $"deactivate {r.TargetEmail}";

    /// <summary>
    /// Past-tense counterpart of Phrase, used in the requester's confirmation: "demoted to Manager"
    /// or "deactivated".
    /// </summary>
    private static string Past(AdminRemovalRequestInfo r) => r.Action != AdminRemovalAction.Deactivate
        ? $"demoted to {r.NewRole}"
        : "deactivated";

    /// <summary>
    /// Returns null for a blank body or for JSON that fails to parse, so callers treat both as "no
    /// envelope".
    /// </summary>
    private static ServerEnvelope? Read(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<ServerEnvelope>(json, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static (AdminRemovalRequestInfo? Request, bool Applied) ReadOne(string json)
    {
        var envelope = Read(json);
        // Applied reads as false whenever the envelope or its flag is missing.
        return (envelope?.Request?.ToInfo(), envelope?.Applied ?? false);
    }

    private static IReadOnlyList<AdminRemovalRequestInfo> ReadList(string json)
    {
        var envelope = Read(json);
        // Falls back to an empty list when the body or its Requests array is missing.
        return envelope?.Requests?.Select(r => r.ToInfo()).ToList() ?? [];
    }

    private static AdminRemovalResult FromRemoteFailure(OrgAdminApiResponse response)
    {
        // Both transport failures map to RemoteUnavailable with a fixed message and never read the
        // body.
        if (response.Status == OrgAdminApiStatus.NotConnected)
        {
            return Fail(AdminRemovalOutcome.RemoteUnavailable, "This device is not connected to the remote server.");
        }

        if (response.Status == OrgAdminApiStatus.Unreachable)
        {
            return Fail(AdminRemovalOutcome.RemoteUnavailable, "Unable to reach the remote server.");
        }

        // The message comes from the session helper first, then from the server's error, then from
        // a generic text. Example: a 500 with neither gives "The server returned an error (500)."
        // and the outcome RemoteFailed.
        var message = UserAdministrationService.UserSessionMessage(response) ?? response.ServerError ?? $"The server returned an error ({response.StatusCode}).";
        // 401 and 403 both map to Forbidden. Any code not listed, including the 5xx codes, maps to
        // RemoteFailed.
        var outcome = response.StatusCode switch
        {
            400 => AdminRemovalOutcome.ValidationFailed,
            401 => AdminRemovalOutcome.Forbidden,
            403 => AdminRemovalOutcome.Forbidden,
            404 => AdminRemovalOutcome.NotFound,
            409 => AdminRemovalOutcome.Conflict,
            _ => AdminRemovalOutcome.RemoteFailed
        };

        // A request in the error body, such as a cancelled one on a 409, is attached to the
        // result. Otherwise Request is null.
        var (request, _) = ReadOne(response.Json);
        return new AdminRemovalResult { Outcome = outcome, Message = message, Request = request };
    }

    /// <summary>
    /// Success result; Applied tells the caller whether the server already made the change.
    /// </summary>
    private static AdminRemovalResult Ok(AdminRemovalRequestInfo request, bool applied, string message)
        => new() { Outcome = AdminRemovalOutcome.Success, Request = request, Applied = applied, Message = message };

    private static AdminRemovalResult Fail(AdminRemovalOutcome outcome, string message)
        => AdminRemovalResult.Fail(outcome, message);

    /// <summary>
    /// Like Fail with ValidationFailed, but it also names the input field at fault, such as
    /// "reason".
    /// </summary>
    private static AdminRemovalResult Invalid(string field, string message)
        => AdminRemovalResult.Fail(AdminRemovalOutcome.ValidationFailed, message, field);
}
