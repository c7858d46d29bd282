/*
 * Queues an "on my way" text for a job's customer, previews the same body without saving anything,
 * and lists a job's texts newest first. QueueOnMyWayAsync checks that the text-messaging module is
 * active and loads the job through JobForTextQuery, which limits it to the actor's organization.
 * It then picks a phone number, turns away repeats inside DuplicateWindow, and saves the queued
 * message and a matching job update together. Queueing and previewing both build the body with
 * ComposeOnMyWayBodyAsync, which gathers names and the site and hands them to the static
 * BuildOnMyWayBody.
 */
using Flex.Data;
using Flex.Messaging;
using Flex.Models;
using Flex.ViewModels.Jobs;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <inheritdoc cref="IOutboundTextService"/>
public class OutboundTextService : IOutboundTextService
{
    /// <summary>Max length of an on-my-way body.</summary>
    public const int OnMyWayBodyMaxLength = 320;

    /// <summary>Two "on my way" texts for one job within this window is almost always a double-click.</summary>
    public static readonly TimeSpan DuplicateWindow = TimeSpan.FromMinutes(10);

    public const string ModuleDisabledMessage = "Text messaging is not enabled for this organisation.";
    public const string NoPhoneMessage = "No dialable phone number on this customer.";
    public const string JobNotFoundMessage = "Job not found.";
    /// <summary>
    /// The "10 minutes" in this text repeats DuplicateWindow by hand, so changing the window
    /// without changing this message makes the message wrong.
    /// </summary>
    public const string DuplicateMessage = "An \"on my way\" text was already sent for this job in the last 10 minutes.";

    private readonly ApplicationDbContext _context;
    private readonly IModuleService _modules;
    private readonly ILogger<OutboundTextService> _logger;

    public OutboundTextService(
        ApplicationDbContext context,
        IModuleService modules,
        ILogger<OutboundTextService> logger)
    {
        _context = context;
        _modules = modules;
        _logger = logger;
    }

    public async Task<OutboundTextResult> QueueOnMyWayAsync(
        int jobId,
        ApplicationUser actor,
        int etaMinutes,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(actor);

        if (!await _modules.IsActiveAsync(actor.OrganizationId, "text-messaging", ct))
            return OutboundTextResult.Fail(ModuleDisabledMessage);

        var job = await JobForTextQuery(jobId, actor.OrganizationId).FirstOrDefaultAsync(ct);
        if (job == null)
            return OutboundTextResult.Fail(JobNotFoundMessage);

        var customer = job.Customer;
        if (customer == null)
            return OutboundTextResult.Fail(NoPhoneMessage);

        // The mobile number wins whenever it is not blank. Phone is used only when MobilePhone is
        // null or whitespace, so a mobile number that fails normalization ends in NoPhoneMessage
        // without trying Phone.
        if (!PhoneNumbers.TryNormalizeE164(
                string.IsNullOrWhiteSpace(customer.MobilePhone) ? customer.Phone : customer.MobilePhone,
                out var toNumber))
        {
            return OutboundTextResult.Fail(NoPhoneMessage);
        }

        var now = DateTime.UtcNow;
        // Any on-my-way text for this job requested at or after `since` counts. For example, at
        // 14:00 a text from 13:50 blocks a new one and a text from 13:49 does not. A hit returns a
        // warning and saves nothing.
        var since = now - DuplicateWindow;
        var duplicate = await _context.OutboundTextMessages
            .AnyAsync(t => t.JobId == jobId
                        && t.Kind == OutboundTextKind.OnMyWay
                        && t.RequestedUtc >= since, ct);
        if (duplicate)
            return OutboundTextResult.Warning(DuplicateMessage);

        var body = await ComposeOnMyWayBodyAsync(job, customer, actor, etaMinutes, ct);

        var text = new OutboundTextMessage
        {
            OrganizationId = job.OrganizationId,
            JobId = job.Id,
            JobSyncId = job.SyncId,
            CustomerId = customer.Id,
            CustomerSyncId = customer.SyncId,
            ToNumber = toNumber,
            Body = body,
            Kind = OutboundTextKind.OnMyWay,
            Status = OutboundTextStatus.Queued,
            RequestedById = actor.Id,
            RequestedBySyncId = actor.SyncId == Guid.Empty ? null : actor.SyncId,
            RequestedUtc = now,
            IsPendingSync = true,
        };

        // Falls back from Email to UserName to Id, so the creator field is filled even without an
        // email.
        var actorEmail = actor.Email ?? actor.UserName ?? actor.Id;
        // With both names missing, the trimmed result is empty and CreatedByName is left null.
        var actorName = $"{actor.FirstName} {actor.LastName}".Trim();
        var update = new JobUpdate
        {
            JobId = job.Id,
            JobSyncId = job.SyncId,
            UpdateType = JobUpdateType.TextMessage,
            Description = Truncate($"Text queued to {toNumber}: {body}", 2000),
            CreatedDate = now,
            CreatedBy = Truncate(actorEmail, 100),
            CreatedByName = string.IsNullOrEmpty(actorName) ? null : Truncate(actorName, 100),
            IsPendingSync = true,
        };

        _context.OutboundTextMessages.Add(text);
        _context.JobUpdates.Add(update);
        // Both new rows go out in a single SaveChangesAsync call, so the message and its job
        // update are written together.
        await _context.SaveChangesAsync(ct);

        _logger.LogInformation(
            "Queued on-my-way text {SyncId} for job {JobId} to {ToNumber} by {User}",
            text.SyncId, job.Id, toNumber, actorEmail);

        return OutboundTextResult.Ok(text, $"Text queued to {toNumber}.");
    }

    public async Task<string?> PreviewOnMyWayAsync(
        int jobId,
        ApplicationUser actor,
        int etaMinutes,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // Read-only lookup for previewing. It returns null when the job or its customer is
        // missing, and unlike queueing it checks neither the module nor the phone number.
        var job = await JobForTextQuery(jobId, actor.OrganizationId)
            .AsNoTracking()
            .FirstOrDefaultAsync(ct);
        if (job?.Customer == null)
            return null;

        return await ComposeOnMyWayBodyAsync(job, job.Customer, actor, etaMinutes, ct);
    }

    public async Task<IReadOnlyList<OutboundTextMessage>> ListForJobAsync(
        int jobId,
        int organizationId,
        CancellationToken ct = default)
    {
        // Id breaks ties between texts that share the same RequestedUtc, which keeps the order
        // stable.
        return await _context.OutboundTextMessages
            .AsNoTracking()
            .Where(t => t.JobId == jobId && t.OrganizationId == organizationId)
            .OrderByDescending(t => t.RequestedUtc)
            .ThenByDescending(t => t.Id)
            .ToListAsync(ct);
    }

    private IQueryable<Job> JobForTextQuery(int jobId, int organizationId) =>
        _context.Jobs
            .Include(j => j.Customer)
            .Include(j => j.CustomerAddress)
            .Include(j => j.Organization)
            .Where(j => j.Id == jobId && j.OrganizationId == organizationId);

    private async Task<string> ComposeOnMyWayBodyAsync(
        Job job,
        Customer customer,
        ApplicationUser actor,
        int etaMinutes,
        CancellationToken ct)
    {
        // Uses the included Organization first, queries the name only if that is null, and ends
        // with an empty string if neither yields one.
        var orgName = job.Organization?.Name
                      ?? await _context.Organizations
                          .Where(o => o.Id == job.OrganizationId)
                          .Select(o => o.Name)
                          .FirstOrDefaultAsync(ct)
                      ?? string.Empty;

        var siteLine = FirstNonEmpty(
            job.CustomerAddress?.Address,
            customer.Address);

        // PrimaryContact is preferred over Name. For example, a contact of "Jane Doe" gives
        // "Jane".
        var customerFirst = FirstWord(FirstNonEmpty(customer.PrimaryContact, customer.Name));
        var actorFirst = FirstWord(FirstNonEmpty(actor.FirstName, actor.UserName));

        return BuildOnMyWayBody(customerFirst, actorFirst, orgName, siteLine, etaMinutes);
    }

    public static string BuildOnMyWayBody(
        string customerFirstName,
        string actorFirstName,
        string orgName,
        string siteLine,
        int etaMinutes)
    {
        // A blank site becomes "your job", and a negative ETA is raised to 0. For example,
        // etaMinutes -5 reads "ETA about 0 min.". The whole body is then cut to 320 characters.
        var site = string.IsNullOrWhiteSpace(siteLine) ? "your job" : siteLine.Trim();
        var eta = Math.Max(0, etaMinutes);

        var body = $"Hi {customerFirstName}, this is {actorFirstName} from {orgName}. " +
                   $"I'm on my way to {site} — ETA about {eta} min.";

        return Truncate(body, OnMyWayBodyMaxLength);
    }

    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var v in values)
        {
            if (!string.IsNullOrWhiteSpace(v))
                return v.Trim();
        }

        return string.Empty;
    }

    private static string FirstWord(string? value)
    {
        var trimmed = (value ?? string.Empty).Trim();
        if (trimmed.Length == 0)
            return string.Empty;

        var space = trimmed.IndexOf(' ');
        // The input is already trimmed, so a space is never at index 0. With no space, IndexOf
        // gives -1 and the whole string is returned. For example, "Ann Lee" has its space at 3 and
        // gives "Ann".
        return space <= 0 ? trimmed : trimmed[..space];
    }

    /// <summary>
    /// Cuts at exactly max characters and adds no ellipsis.
    /// </summary>
    private static string Truncate(string value, int max) =>
        value.Length <= max ? value : value[..max];
}
