/*
 * Lists, reads, creates, triages, replies to, records feedback on and converts an organization's
 * leads, with every query filtered by organization id and the IsDeleted flag. Reads run untracked,
 * while writes load a tracked lead, change it and save through the one shared context, then report
 * the outcome in a result object. Triage and feedback saves retry once after a concurrency
 * conflict by detaching the stale lead and loading it again. Conversion opens a transaction on the
 * context, creates or picks the customer, optionally creates a draft job through the job service,
 * and then marks the lead; any early exit goes through AbortAsync, which rolls back and clears the
 * change tracker.
 */
using Flex.Data;
using Flex.Messaging;
using Flex.Models;
using Flex.ViewModels.Customers;
using Flex.ViewModels.Jobs;
using Flex.ViewModels.Leads;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// The lead inbox and conversion pipeline.
/// <para>
/// A <see cref="Lead"/> is a contact that has not been confirmed as a customer yet.
/// <b>Converting</b> one hands its details to <see cref="ICustomerService"/> and
/// <see cref="IJobWorkflowService"/>.
/// </para>
/// </summary>
/// <remarks>
/// Services return <c>Flex.ViewModels.Leads</c> result objects rather than throwing for
/// ordinary validation failures. Every method is organization-scoped.
/// </remarks>
public sealed class LeadService : ILeadService
{
    /// <summary>
    /// Caps only the job's Description; the full request text still reaches the job through
    /// BuildJobNotes. For example, a 1,200-character summary gives a 500-character description and
    /// a "Request:" note line holding all 1,200 characters.
    /// </summary>
    private const int JobDescriptionMax = 500;

    /// <summary>
    /// Every query and save in this class goes through this one context, so an entity left tracked
    /// after a failed save could be written by a later save; that is why the write paths detach
    /// entities or clear the tracker before returning.
    /// </summary>
    private readonly ApplicationDbContext _context;
    private readonly ICustomerService _customers;
    private readonly IJobWorkflowService _jobs;
    private readonly ILogger<LeadService> _logger;

    public LeadService(
        ApplicationDbContext context,
        ICustomerService customers,
        IJobWorkflowService jobs,
        ILogger<LeadService> logger)
    {
        _context = context;
        _customers = customers;
        _jobs = jobs;
        _logger = logger;
    }

    /// <summary>
    /// Returns one page of leads, newest first, with the filtered total, the ids on that page that
    /// have a failed send, and the organization-wide count of New leads.
    /// </summary>
    public async Task<LeadListResult> ListAsync(
        int orgId, LeadListQuery query, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(query);

        // Out-of-range paging is coerced rather than rejected: PageSize 0 becomes 1, 500 becomes
        // 200, and Page -3 becomes 1.
        var pageSize = Math.Clamp(query.PageSize, 1, 200);
        var page = Math.Max(1, query.Page);

        var q = _context.Leads.AsNoTracking()
            .Where(l => l.OrganizationId == orgId && !l.IsDeleted);

        // Any filter value not named here leaves status unrestricted, so that case lists leads in
        // every status.
        q = query.Filter switch
        {
            LeadInboxFilter.Open => q.Where(l =>
                l.Status == LeadStatus.New || l.Status == LeadStatus.Contacted),
            LeadInboxFilter.New => q.Where(l => l.Status == LeadStatus.New),
            LeadInboxFilter.Converted => q.Where(l => l.Status == LeadStatus.Converted),
            LeadInboxFilter.Closed => q.Where(l =>
                l.Status == LeadStatus.Lost || l.Status == LeadStatus.Spam),
            _ => q
        };

        // Source is matched by exact equality against the stored value, with no trimming or case
        // folding.
        if (!string.IsNullOrWhiteSpace(query.Source))
        {
            q = q.Where(l => l.Source == query.Source);
        }

        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            // The term is lowercased once here and compared against lowercased columns, while the
            // raw phone column is searched for the term as typed.
            var term = query.Search.Trim().ToLower();
            // The same normalisation the store uses, so differently formatted numbers
            // find the same lead.
            var phone = PhoneNumbers.TryNormalizeE164(term, out var normalized) ? normalized : null;

            // A lead is found by phone either when the term and the stored ContactPhoneNormalized
            // normalize to the same E.164 value, or when the raw stored phone contains the typed
            // text; terms that do not parse as a phone number rely on the substring checks only.
            q = q.Where(l =>
                (phone != null && l.ContactPhoneNormalized == phone) ||
                (l.ContactName != null && l.ContactName.ToLower().Contains(term)) ||
                (l.ContactPhone != null && l.ContactPhone.Contains(term)) ||
                (l.ContactEmail != null && l.ContactEmail.ToLower().Contains(term)) ||
                (l.Summary != null && l.Summary.ToLower().Contains(term)));
        }

        // Counted before Skip and Take so TotalCount covers the whole filtered set, not just the
        // page.
        var total = await q.CountAsync(ct);

        // With page 3 and a page size of 50, this skips 100 rows and returns rows 101 to 150 in
        // received order.
        var items = await q
            .OrderByDescending(l => l.ReceivedUtc)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(ct);

        // Only the leads on the current page are checked for send failures, which keeps the
        // message query small.
        var ids = items.Select(l => l.Id).ToList();

        // Leads whose feedback or reply failed to send, so the queue can flag them.
        var notSent = items
            .Where(l => l.FeedbackStatus == LeadWriteBackStatus.Failed)
            .Select(l => l.Id)
            .ToHashSet();

        // An empty page skips the message query entirely.
        if (ids.Count > 0)
        {
            // Adds leads that have at least one failed outbound message; the HashSet absorbs ids
            // already present from failed feedback.
            notSent.UnionWith(await _context.LeadMessages.AsNoTracking()
                .Where(m =>
                    m.OrganizationId == orgId &&
                    ids.Contains(m.LeadId) &&
                    !m.IsDeleted &&
                    m.DeliveryStatus == LeadWriteBackStatus.Failed)
                .Select(m => m.LeadId)
                .Distinct()
                .ToListAsync(ct));
        }

        // NewCount comes from a separate query that ignores the filter, source, search and page,
        // so the badge stays the same while the user browses.
        return new LeadListResult
        {
            Items = items,
            NotSentLeadIds = notSent,
            TotalCount = total,
            NewCount = await CountNewAsync(orgId, ct),
            Page = page,
            PageSize = pageSize
        };
    }

    /// <summary>
    /// Counts leads in New status for the organization, skipping deleted leads.
    /// </summary>
    public Task<int> CountNewAsync(int orgId, CancellationToken ct = default) =>
        _context.Leads.AsNoTracking()
            .Where(l => l.OrganizationId == orgId && !l.IsDeleted && l.Status == LeadStatus.New)
            .CountAsync(ct);

    /// <summary>
    /// Returns null for a lead that does not exist, belongs to another organization or is
    /// soft-deleted.
    /// </summary>
    public async Task<Lead?> GetAsync(int orgId, int leadId, CancellationToken ct = default)
    {
        var lead = await _context.Leads.AsNoTracking()
            .Include(l => l.Customer)
            .Include(l => l.Job)
            .FirstOrDefaultAsync(l => l.Id == leadId && l.OrganizationId == orgId && !l.IsDeleted, ct);

        if (lead is null)
        {
            return null;
        }

        // Messages are loaded in a second query so deleted messages can be filtered out and the
        // rest ordered oldest first; they are assigned onto the untracked lead, so nothing here is
        // saved.
        lead.Messages = await _context.LeadMessages.AsNoTracking()
            .Where(m => m.LeadId == lead.Id && m.OrganizationId == orgId && !m.IsDeleted)
            .OrderBy(m => m.OccurredUtc)
            .ToListAsync(ct);

        return lead;
    }

    /// <summary>
    /// Existing customers this lead may already be, matched on phone number or email.
    /// </summary>
    public async Task<IReadOnlyList<LeadCustomerMatch>> FindCustomerMatchesAsync(
        int orgId, int leadId, CancellationToken ct = default)
    {
        // A missing, foreign or deleted lead yields an empty list rather than an error.
        var lead = await _context.Leads.AsNoTracking()
            .FirstOrDefaultAsync(l => l.Id == leadId && l.OrganizationId == orgId && !l.IsDeleted, ct);

        if (lead is null)
        {
            return Array.Empty<LeadCustomerMatch>();
        }

        // The phone used is the stored E.164 form; the email is trimmed and lowercased so it can
        // be compared against lowercased customer emails in SQL.
        var phone = lead.ContactPhoneNormalized;
        var email = string.IsNullOrWhiteSpace(lead.ContactEmail)
            ? null
            : lead.ContactEmail.Trim().ToLowerInvariant();

        // A lead with neither a usable phone nor an email cannot match anyone.
        if (phone is null && email is null)
        {
            return Array.Empty<LeadCustomerMatch>();
        }

        // A phone number is stored in whatever shape its importer used, so the SQL pass
        // casts a wide net (last four digits) and the exact match below decides.
        var last4 = phone is { Length: >= 4 } ? phone[^4..] : null;

        // The SQL filter keeps customers whose phone or mobile contains the last four digits, or
        // whose lowercased email equals the lead's. At most 200 candidates are then examined in
        // memory.
        var phoneMatches = _context.Customers.AsNoTracking()
            .Where(c => c.OrganizationId == orgId && !c.IsDeleted)
            .Where(c =>
                (last4 != null && (
                    (c.Phone != null && c.Phone.Contains(last4)) ||
                    (c.MobilePhone != null && c.MobilePhone.Contains(last4)))) ||
                (email != null &&
                    c.Email != null && c.Email.ToLower() == email))
            .Select(c => new
            {
                c.Id,
                c.Name,
                c.CompanyName,
                c.Phone,
                c.MobilePhone,
                c.Email
            })
            .Take(200);

        var candidates = await phoneMatches.ToListAsync(ct);

        var matches = new List<LeadCustomerMatch>();

        // Each candidate is checked again in memory. A phone match needs a stored phone or mobile
        // that normalizes to exactly the lead's E.164 value, so a customer who only shares the
        // last four digits is dropped. Phone is checked first, so a customer matching on both is
        // labelled "phone".
        foreach (var c in candidates)
        {
            string? how = null;

            if (phone != null && (SamePhone(c.Phone, phone) || SamePhone(c.MobilePhone, phone)))
            {
                how = "phone";
            }
            else if (email != null &&
                     string.Equals(c.Email?.Trim(), email, StringComparison.OrdinalIgnoreCase))
            {
                how = "email";
            }

            // Candidates that came back only because of the loose last-four-digit filter end here.
            if (how is null)
            {
                continue;
            }

            // The number shown is the main phone, or the mobile when there is no main phone.
            matches.Add(new LeadCustomerMatch(
                c.Id,
                c.Name,
                c.CompanyName,
                c.Phone ?? c.MobilePhone,
                c.Email,
                how));
        }

        // Sorted by name so the picker lists matches alphabetically.
        return matches.OrderBy(m => m.Name).ToList();
    }

    /// <summary>
    /// Returns false when the stored value is null or does not normalize, so unparseable numbers
    /// never count as a match.
    /// </summary>
    private static bool SamePhone(string? stored, string e164) =>
        PhoneNumbers.TryNormalizeE164(stored, out var other) && other == e164;

    // ------------------------------------------------------------------
    // Manual entry
    // ------------------------------------------------------------------

    public async Task<LeadWriteResult> CreateManualAsync(
        CreateLeadRequest request, int orgId, ApplicationUser actor,
        CancellationToken ct = default)
    {
        // Missing request or actor throws; every other problem comes back as a result.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(actor);

        // Clean trims, turns blank input into null and cuts to the column length, so a name of 250
        // characters is stored as its first 200.
        var name = Clean(request.ContactName, 200);
        var phone = Clean(request.ContactPhone, 32);
        var email = Clean(request.ContactEmail, 256);

        // At least one way to identify or reach the contact is required; other fields may all be
        // blank.
        if (name is null && phone is null && email is null)
        {
            return LeadWriteResult.Fail(
                LeadWriteOutcome.Invalid, "Enter at least a name, phone number or email.");
        }

        // A blank assignee id passes as "no assignee"; an id not in this organization returns an
        // error.
        var (assignedId, assignError) = await ValidAssigneeAsync(request.AssignedUserId, orgId, ct);
        if (assignError != null)
        {
            return LeadWriteResult.Fail(LeadWriteOutcome.Invalid, assignError);
        }

        // The normalized phone is derived from the cleaned phone and left null when it does not
        // parse. A supplied received time is converted with ToUniversalTime, which treats a value
        // of Unspecified kind as local time; without one, the current UTC time is used.
        var lead = new Lead
        {
            OrganizationId = orgId,
            Source = "manual",
            LeadType = request.LeadType,
            ContactName = name,
            ContactPhone = phone,
            ContactPhoneNormalized = PhoneNumbers.TryNormalizeE164(phone, out var normalized)
                ? normalized
                : null,
            ContactEmail = email,
            ServiceLabel = Clean(request.ServiceLabel, 200),
            Summary = Clean(request.Summary, 4000),
            Notes = Clean(request.Notes, 4000),
            AssignedUserId = assignedId,
            ReceivedUtc = request.ReceivedUtc?.ToUniversalTime() ?? DateTime.UtcNow,
            Status = LeadStatus.New,
            CreatedBy = actor.Email
        };

        _context.Leads.Add(lead);

        try
        {
            // A database failure is logged and reported as SaveFailed instead of being thrown.
            await _context.SaveChangesAsync(ct);
        }
        catch (DbUpdateException ex)
        {
            _logger.LogError(ex, "Failed to create a manual lead in organization {OrganizationId}", orgId);
            return LeadWriteResult.Fail(LeadWriteOutcome.SaveFailed, "The lead could not be saved.");
        }

        return LeadWriteResult.Ok(lead);
    }

    // ------------------------------------------------------------------
    // Triage
    // ------------------------------------------------------------------

    /// <remarks>
    /// Optimistic locking holds this up: a second person working the same lead should get
    /// "reload and try again", not a silent last-write-wins. A concurrency conflict reloads the
    /// lead and re-applies once.
    /// </remarks>
    public async Task<LeadWriteResult> UpdateTriageAsync(
        int leadId, UpdateLeadTriageRequest request, int orgId, ApplicationUser actor,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(actor);

        (string? AssignedId, string? Error) assignee = default;

        // The assignee is validated only when one is sent. An empty string passes validation as
        // (null, null) and then clears the assignment below, while null leaves the assignment
        // unchanged.
        if (request.AssignedUserId != null)
        {
            assignee = await ValidAssigneeAsync(request.AssignedUserId, orgId, ct);

            if (assignee.Error != null)
            {
                return LeadWriteResult.Fail(LeadWriteOutcome.Invalid, assignee.Error);
            }
        }

        // Attempt 1 retries after a concurrency conflict. On attempt 2 the filtered catch no
        // longer applies, so a second conflict falls through to the general DbUpdateException
        // handler, which replies "reload and try again".
        for (var attempt = 1; ; attempt++)
        {
            var lead = await _context.Leads
                .FirstOrDefaultAsync(l => l.Id == leadId && l.OrganizationId == orgId && !l.IsDeleted, ct);

            if (lead is null)
            {
                return LeadWriteResult.Fail(LeadWriteOutcome.NotFound);
            }

            // Sending the lead's current status, even Converted, is not a status change and passes
            // both guards below.
            var changesStatus = request.Status.HasValue && request.Status.Value != lead.Status;

            // Conversion must go through ConvertAsync, which links a customer and job; triage may
            // not set Converted directly.
            if (changesStatus && request.Status == LeadStatus.Converted)
            {
                return LeadWriteResult.Fail(
                    LeadWriteOutcome.Invalid, "Use Convert to turn a lead into a customer.");
            }

            // A converted lead keeps its status; only its other triage fields stay editable.
            if (changesStatus && lead.Status == LeadStatus.Converted)
            {
                return LeadWriteResult.Fail(
                    LeadWriteOutcome.Invalid, "This lead has already been converted.");
            }

            if (changesStatus)
            {
                lead.Status = request.Status!.Value;
            }

            // A null field means "leave as is"; a non-null but blank value clears the field
            // because Clean returns null for it. Phone is not editable here.
            if (request.ContactName != null) lead.ContactName = Clean(request.ContactName, 200);
            if (request.ContactEmail != null) lead.ContactEmail = Clean(request.ContactEmail, 256);
            if (request.Notes != null) lead.Notes = Clean(request.Notes, 4000);
            if (request.AssignedUserId != null) lead.AssignedUserId = assignee.AssignedId;

            lead.ModifiedBy = actor.Email;

            try
            {
                await _context.SaveChangesAsync(ct);
                return LeadWriteResult.Ok(lead);
            }
            catch (DbUpdateConcurrencyException) when (attempt == 1)
            {
                // Detaching is needed because a tracked query would otherwise return the
                // already-tracked instance with its stale values; once detached, the next pass
                // reads the current row.
                _context.Entry(lead).State = EntityState.Detached;
            }
            catch (DbUpdateException ex)
            {
                _logger.LogError(ex, "Failed to update lead {LeadId}", leadId);
                // Detached so this failed change is not written by a later save on the same
                // context.
                _context.Entry(lead).State = EntityState.Detached;

                return LeadWriteResult.Fail(
                    LeadWriteOutcome.SaveFailed,
                    ex is DbUpdateConcurrencyException
                        ? "The lead just changed. Reload and try again."
                        : "The lead could not be saved.");
            }
        }
    }

    // ------------------------------------------------------------------
    // Replies and feedback
    // ------------------------------------------------------------------

    /// <summary>
    /// Queues a reply to the lead's sender.
    /// <para>
    /// This is a <b>new</b> message row, not an edit of the inbound one: the conversation
    /// happened in that order.
    /// </para>
    /// </summary>
    public async Task<LeadWriteResult> QueueReplyAsync(
        int leadId, string? text, int orgId, ApplicationUser actor, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // Trimmed first, so a reply of only spaces is rejected as empty and the length limit
        // applies to the trimmed text.
        var body = text?.Trim();

        if (string.IsNullOrEmpty(body))
        {
            return LeadWriteResult.Fail(LeadWriteOutcome.Invalid, "Type a reply first.");
        }

        if (body.Length > 1000)
        {
            return LeadWriteResult.Fail(
                LeadWriteOutcome.Invalid,
                $"Keep the reply to {1000:N0} characters or fewer.");
        }

        var lead = await _context.Leads.AsNoTracking()
            .FirstOrDefaultAsync(l => l.Id == leadId && l.OrganizationId == orgId && !l.IsDeleted, ct);

        if (lead is null)
        {
            return LeadWriteResult.Fail(LeadWriteOutcome.NotFound);
        }

        // The error text depends on the source: a Google lead of a type that cannot be answered
        // gets a different message from a lead of another source.
        if (!LeadWriteBackRules.CanReply(lead))
        {
            return LeadWriteResult.Fail(
                LeadWriteOutcome.Invalid,
                lead.Source == "google-lsa"
                    ? "Google only accepts replies on message leads."
                    : "Only Google leads can be answered from Flex.");
        }

        // Covers a double tap: the same reply queued a moment ago is not queued twice.
        var since = DateTime.UtcNow - LeadWriteBackRules.DuplicateReplyWindow;

        // A match needs the same lead, identical body and a delivery status that is set and not
        // Failed, so a reply that failed to send can be queued again, and rows with no delivery
        // status are ignored.
        var isDuplicate = await _context.LeadMessages.AsNoTracking()
            .AnyAsync(m =>
                m.LeadId == lead.Id &&
                m.OrganizationId == orgId &&
                !m.IsDeleted &&
                m.DeliveryStatus != null &&
                m.DeliveryStatus != LeadWriteBackStatus.Failed &&
                m.Body == body &&
                m.OccurredUtc >= since, ct);

        if (isDuplicate)
        {
            return LeadWriteResult.Fail(
                LeadWriteOutcome.Invalid, "That reply is already on its way.");
        }

        // The reply is stored as a Business message with status Queued; if it later becomes
        // Failed, ListAsync flags the lead as not sent.
        var message = new LeadMessage
        {
            OrganizationId = orgId,
            LeadId = lead.Id,
            LeadSyncId = lead.SyncId,
            Channel = LeadMessageChannel.Message,
            Participant = LeadMessageParticipant.Business,
            OccurredUtc = DateTime.UtcNow,
            Body = body,
            DeliveryStatus = LeadWriteBackStatus.Queued,
            SentByUserId = actor.Id
        };

        _context.LeadMessages.Add(message);

        try
        {
            await _context.SaveChangesAsync(ct);
        }
        catch (DbUpdateException ex)
        {
            _logger.LogError(ex, "Failed to queue a reply on lead {LeadId}", leadId);
            // Detached so a later save on this context does not retry the failed insert.
            _context.Entry(message).State = EntityState.Detached;

            return LeadWriteResult.Fail(LeadWriteOutcome.SaveFailed, "The reply could not be saved.");
        }

        // Returns the untracked lead as loaded; the new message is not attached to its Messages.
        return LeadWriteResult.Ok(lead);
    }

    /// <summary>
    /// Records the business owner's feedback on a lead and queues it for sending.
    /// </summary>
    public async Task<LeadWriteResult> QueueFeedbackAsync(
        int leadId, LeadFeedbackRequest request, int orgId, ApplicationUser actor,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(actor);

        // Answer and reason are cut to 40 characters; the comment is trimmed but not truncated
        // here, and an empty comment becomes null.
        var answer = Clean(request.Answer, 40);
        var reason = Clean(request.Reason, 40);
        var comment = request.Comment?.Trim() is { Length: > 0 } c ? c : null;

        var shapeError = LeadWriteBackRules.ValidateSurvey(answer, reason, comment);
        if (shapeError != null)
        {
            return LeadWriteResult.Fail(LeadWriteOutcome.Invalid, shapeError);
        }

        // Same single-retry pattern as UpdateTriageAsync: a first concurrency conflict reloads the
        // lead, and a second one returns SaveFailed.
        for (var attempt = 1; ; attempt++)
        {
            var lead = await _context.Leads
                .FirstOrDefaultAsync(l => l.Id == leadId && l.OrganizationId == orgId && !l.IsDeleted, ct);

            if (lead is null)
            {
                return LeadWriteResult.Fail(LeadWriteOutcome.NotFound);
            }

            // The lead is detached before returning so the rejected lead does not stay tracked;
            // the message differs for non-Google leads and for leads that already have feedback.
            if (!LeadWriteBackRules.CanSendFeedback(lead))
            {
                _context.Entry(lead).State = EntityState.Detached;

                return LeadWriteResult.Fail(
                    LeadWriteOutcome.Invalid,
                    lead.Source != "google-lsa"
                        ? "Only Google leads take feedback."
                        : "Feedback for this lead was already given.");
            }

            lead.FeedbackAnswer = answer;
            lead.FeedbackReason = reason;
            lead.FeedbackComment = comment;
            lead.FeedbackByUserId = actor.Id;
            // Status goes back to Queued and the previous error is cleared, so a resend after a
            // failure no longer shows the old error and ListAsync stops flagging the lead.
            lead.FeedbackStatus = LeadWriteBackStatus.Queued;
            lead.FeedbackError = null;
            lead.ModifiedBy = actor.Email;

            try
            {
                await _context.SaveChangesAsync(ct);
                return LeadWriteResult.Ok(lead);
            }
            catch (DbUpdateConcurrencyException) when (attempt == 1)
            {
                _context.Entry(lead).State = EntityState.Detached;
            }
            catch (DbUpdateException ex)
            {
                _logger.LogError(ex, "Failed to queue feedback on lead {LeadId}", leadId);
                _context.Entry(lead).State = EntityState.Detached;

                return LeadWriteResult.Fail(LeadWriteOutcome.SaveFailed, "The feedback could not be saved.");
            }
        }
    }

    // ------------------------------------------------------------------
    // Conversion
    // ------------------------------------------------------------------

    /// <summary>
    /// Turns the lead into a customer (a new one, or the existing one picked from the matches)
    /// and, when asked, a draft job for it, and marks the lead Converted. All of it commits
    /// together or not at all.
    /// </summary>
    public async Task<LeadConvertResult> ConvertAsync(
        int leadId, ConvertLeadRequest request, int orgId, ApplicationUser actor,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(actor);

        // Loaded tracked because the same instance is updated and saved at the end of the
        // transaction.
        var lead = await _context.Leads
            .FirstOrDefaultAsync(l => l.Id == leadId && l.OrganizationId == orgId && !l.IsDeleted, ct);
        if (lead is null)
        {
            return LeadConvertResult.Fail(LeadWriteOutcome.NotFound);
        }

        // A repeat conversion succeeds with the existing customer and job ids and the
        // AlreadyConverted flag, and the new request is ignored.
        if (lead.Status == LeadStatus.Converted)
        {
            return AlreadyConverted(lead.CustomerId, lead.JobId);
        }

        // A new name is required only when no existing customer is picked; if both are given, the
        // existing customer is used.
        var newName = Clean(request.NewCustomerName, 200);
        if (request.ExistingCustomerId is null && newName is null)
        {
            return LeadConvertResult.Fail(LeadWriteOutcome.Invalid, "Enter the new customer's name or pick an existing customer.");
        }

        // Opened on this context; await using disposes it when the method exits, and every early
        // exit inside goes through AbortAsync.
        await using var tx = await _context.Database.BeginTransactionAsync(ct);
        try
        {
            Customer? customer;
            var created = false;
            if (request.ExistingCustomerId is int existingId)
            {
                customer = await _context.Customers
                    .FirstOrDefaultAsync(c => c.Id == existingId && c.OrganizationId == orgId && !c.IsDeleted, ct);
                if (customer is null)
                {
                    return await AbortAsync(tx, LeadConvertResult.Fail(LeadWriteOutcome.Invalid, "That customer no longer exists."));
                }
            }
            else
            {
                // A typed phone that does not fit the customer's column gives way to the lead's own.
                var phone = Clean(request.NewCustomerPhone, int.MaxValue);
                var saved = await _customers.CreateAsync(new SaveCustomerRequest
                {
                    Name = newName!,
                    CompanyName = Clean(request.NewCustomerCompanyName, 200),
                    Phone = phone is { Length: <= 20 } ? phone : FitPhone(lead),
                    Email = Clean(request.NewCustomerEmail, 256),
                }, orgId, actor.Id, ct);
                // The customer service's validation messages are joined with spaces into one
                // reason; if there are none, its message is used instead.
                if (saved.Outcome != CustomerWriteOutcome.Success)
                {
                    var reason = saved.ValidationErrors.Count > 0
                        ? string.Join(" ", saved.ValidationErrors.Select(e => e.message))
                        : saved.Message;
                    return await AbortAsync(tx, LeadConvertResult.Fail(LeadWriteOutcome.Invalid, reason ?? "The customer could not be saved."));
                }
                customer = saved.Customer!;
                created = true;
            }

            int? jobId = null;
            Guid? jobSyncId = null;
            string? warning = null;
            if (request.CreateJob)
            {
                // The description comes from the typed text, or else the lead's summary, each up
                // to 4,000 characters, and is then cut to 500; with neither present it falls back
                // to the service label.
                var fullDescription = Clean(request.JobDescription, 4000) ?? Clean(lead.Summary, 4000);
                var job = await _jobs.CreateAsync(new CreateJobRequest
                {
                    CustomerId = customer.Id,
                    IsDraft = true,
                    Status = JobStatus.Draft,
                    CreatedAs = JobCreationOrigin.Job,
                    JobType = Clean(request.JobType, 100) ?? new CreateJobRequest().JobType,
                    Description = Clean(fullDescription ?? ServiceText(lead), JobDescriptionMax),
                    Notes = BuildJobNotes(lead, fullDescription),
                }, actor);
                // Either an error message or NotFound counts as a failed job creation and undoes
                // the customer created above.
                if (job.ErrorMessage != null || job.NotFound)
                {
                    return await AbortAsync(tx, LeadConvertResult.Fail(LeadWriteOutcome.Invalid, job.ErrorMessage ?? "The job could not be created."));
                }
                jobId = job.JobId;
                // The job's SyncId is read back by id; it stays null if the row is not found.
                jobSyncId = await _context.Jobs.Where(j => j.Id == job.JobId).Select(j => (Guid?)j.SyncId).FirstOrDefaultAsync(ct);
                warning = job.WarningMessage;
            }

            // The lead is marked only after the customer and any job exist, and the transaction is
            // committed only after this save succeeds.
            lead.Status = LeadStatus.Converted;
            lead.CustomerId = customer.Id;
            lead.CustomerSyncId = customer.SyncId;
            lead.JobId = jobId;
            lead.JobSyncId = jobSyncId;
            lead.ConvertedUtc = DateTime.UtcNow;
            lead.ConvertedByUserId = actor.Id;
            lead.ModifiedBy = actor.Email;
            await _context.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);

            return new LeadConvertResult
            {
                Outcome = LeadWriteOutcome.Ok,
                CustomerId = customer.Id,
                JobId = jobId,
                CustomerCreated = created,
                Warning = warning
            };
        }
        catch (DbUpdateException ex)
        {
            _logger.LogError(ex, "Failed to convert lead {LeadId}", leadId);
            return await AbortAsync(tx, LeadConvertResult.Fail(LeadWriteOutcome.SaveFailed, "The lead could not be converted."));
        }
    }

    /// <summary>
    /// Undoes a partly done conversion: rolls back the transaction and drops every tracked change,
    /// so nothing from the failed attempt is saved by a later save on this context.
    /// </summary>
    private async Task<LeadConvertResult> AbortAsync(
        IDbContextTransaction tx, LeadConvertResult result)
    {
        // CancellationToken.None lets the rollback run even when the request's token is already
        // cancelled.
        await tx.RollbackAsync(CancellationToken.None);
        _context.ChangeTracker.Clear();

        return result;
    }

    /// <summary>
    /// Reported as Ok so callers treat a repeat conversion as success and can go straight to the
    /// linked records.
    /// </summary>
    private static LeadConvertResult AlreadyConverted(int? customerId, int? jobId) => new()
    {
        Outcome = LeadWriteOutcome.Ok,
        CustomerId = customerId,
        JobId = jobId,
        AlreadyConverted = true
    };

    /// <summary>
    /// Returns (null, null) for a blank id, (id, null) for a user in this organization, and (null,
    /// message) otherwise.
    /// </summary>
    private async Task<(string? AssignedId, string? Error)> ValidAssigneeAsync(
        string? userId, int orgId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(userId))
        {
            return (null, null);
        }

        // Only someone in this organization can take the work. An id from another tenant is
        // treated exactly like one that does not exist.
        var exists = await _context.Users.AsNoTracking()
            .AnyAsync(u => u.Id == userId && u.OrganizationId == orgId, ct);

        return exists ? (userId, null) : (null, "Please select a valid user.");
    }

    /// <summary>
    /// Returns the lead's normalized number whenever it has one; otherwise it returns the raw
    /// number when it is at most 20 characters, so a 25-character raw entry with no normalized form
    /// yields null.
    /// </summary>
    private static string? FitPhone(Lead lead)
    {
        // The normalised number is preferred; the raw entry is used only when it is no
        // longer than 20 characters.
        string? number = lead.ContactPhoneNormalized;

        if (number is null)
        {
            var raw = lead.ContactPhone;

            if (raw is null || raw.Length > 20)
            {
                return null;
            }

            number = raw;
        }

        return number;
    }

    /// <summary>
    /// The note a converted lead's job starts with, so the crew can see where the work came
    /// from.
    /// </summary>
    private static string? BuildJobNotes(Lead lead, string? fullDescription)
    {
        var parts = new List<string>
        {
            $"From {SourceName(lead.Source)} lead received {lead.ReceivedUtc:yyyy-MM-dd HH:mm} UTC."
        };

        if (lead.ContactPhone is not null)
        {
            parts.Add($"Lead phone: {lead.ContactPhone}");
        }

        var service = ServiceText(lead);
        if (service is not null)
        {
            parts.Add($"Service: {service}");
        }

        if (fullDescription is not null)
        {
            parts.Add($"Request: {fullDescription}");
        }

        if (lead.Notes is not null)
        {
            parts.Add(lead.Notes);
        }

        return string.Join("\n", parts);
    }

    /// <summary>
    /// The lead's own label wins; otherwise the label is looked up from its category id.
    /// </summary>
    private static string? ServiceText(Lead lead) =>
        lead.ServiceLabel ?? LeadCategories.Label(lead.CategoryId);

    /// <summary>
    /// Known sources get a display name; any other source string is shown unchanged.
    /// </summary>
    public static string SourceName(string source) => source switch
    {
        "google-lsa" => "Google LSA",
        "manual" => "manual",
        _ => source
    };

    /// <summary>
    /// Blank input becomes null, and other input is trimmed and cut to max characters, so "  Ann  "
    /// with max 2 gives "An".
    /// </summary>
    private static string? Clean(string? value, int max)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var t = value.Trim();
        return t.Length <= max ? t : t[..max];
    }
}
