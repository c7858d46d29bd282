using System.Collections.Concurrent;
using Flex.Data;
using Flex.Models;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;

using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services.Assistant;

/// <summary>
/// A change the assistant has drafted and that is waiting for the person to confirm. The
/// client holds this opaque id and sends it back with the person's decision; the draft itself —
/// which tool, which arguments — lives on the server and cannot be substituted.
/// </summary>
public sealed record AssistantChatPending(string Id, string Confirmation);

/// <summary>
/// The assistant's answer to one question, shaped for the client. Tool output never reaches the
/// client directly — only the model's reply to it.
/// <para>
/// <see cref="Pending"/> is present when a change is waiting for the user to confirm or cancel;
/// the client replays its stored value back to <c>/api/ai/confirm</c> verbatim.
/// <see cref="Balance"/> is the org's balance after this question, for the client's usage bar;
/// absent when the post-turn usage report did not land.
/// </para>
/// </summary>
public sealed class AssistantChatReply
{
    public bool Ok { get; init; }

    /// <summary>Why the question could not be answered, when <see cref="Ok"/> is false.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Error { get; init; }

    /// <summary>
    /// True when the question was refused because the assistant is paused for the organization
    /// while unusual usage is reviewed, so the client can show a dedicated paused notice.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Suspended { get; init; }

    /// <summary>
    /// True when the question was refused because the managed service has globally paused
    /// the assistant for an anomaly investigation (any org). Carries no balance or per-org
    /// state — the client clears whatever it cached and shows a dedicated
    /// "temporarily paused" notice. Distinct from <see cref="Suspended"/> (per-org hold)
    /// so the two states can be surfaced differently.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? GlobalPaused { get; init; }

    /// <summary>
    /// True on the "you've used this month's allotment" refusal. It carries the synced balance,
    /// so the client can update its usage bar.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Exhausted { get; init; }

    /// <summary>The answer in plain markdown.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Answer { get; init; }

    /// <summary>The estimated cost of this question, in US dollars.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? CostUsd { get; init; }

    /// <summary>True when the answer was cut off at the output token limit.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Truncated { get; init; }

    /// <summary>A drafted change awaiting confirmation, or null.</summary>
    public AssistantChatPending? Pending { get; init; }

    /// <summary>
    /// The conversation this reply belongs to, 32 lowercase hex characters. The client replays
    /// it into <c>/api/ai/chat</c> and <c>/api/ai/confirm</c> within one session so the model
    /// keeps context across questions, and drops it on a new chat or a page reload. Always
    /// present on an answer; absent on a failure reply without a conversation.
    /// </summary>
    public string? ConversationId { get; init; }

    /// <summary>The org's balance after this question, for the client's usage bar; absent when unreported.</summary>
    public AssistantChatBalance? Balance { get; init; }

    public static AssistantChatReply Fail(string error) => new() { Ok = false, Error = error };
}

/// <summary>
/// Answers one administration question from inside the app, on the hosted service's AI
/// allotment, using <see cref="AssistantConversationService"/>. Balances are read from and
/// usage is reported to the managed service.
/// <para>
/// Writes take a confirm-first path: a change is drafted and held as a pending card
/// (<see cref="AssistantChatPending"/>) that the user confirms or cancels in a separate request.
/// </para>
/// </summary>
public sealed class AssistantChatService
{
    /// <summary>
    /// Longest question accepted, in characters. Chosen for abuse limiting, not budget: a
    /// 4000-character question is roughly a single page of text, well inside what any
    /// administration question needs.
    /// </summary>
    public const int MaxQuestionLength = 4000;

    /// <summary>
    /// Attempts to deliver a turn's usage report: the first plus one retry.
    /// </summary>
    public const int UsageReportAttempts = 2;

    /// <summary>
    /// Concurrent questions one organization may have in flight at once in this process.
    /// Each turn streams from the provider, so this, not the token ceiling, is what
    /// bounds the local resources each account can consume. The ceiling lets an admin ask a
    /// follow-up before the previous answer lands.
    /// </summary>
    public const int MaxTurnsInFlightPerOrg = 3;

    /// <summary>
    /// Shown when <see cref="MaxTurnsInFlightPerOrg"/> is reached.
    /// </summary>
    public const string BusyMessage = "Your organization already has several questions being answered. Please wait for one to finish and try again.";

    /// <summary>Shown when the assistant cannot be built in this environment at all.</summary>
    public const string NotAvailableMessage =
        "The AI assistant runs on the hosted service and isn't available on this device.";

    private readonly ApplicationDbContext _context;
    private readonly AssistantConversationService? _conversation;
    private readonly IAssistantBalanceClient? _balance;
    private readonly ILogger<AssistantChatService> _logger;

    /// <summary>
    /// Current turns per organization. A process-wide field, not an instance one, so that
    /// per-request instances share the count. An entry is removed when its last turn ends, so
    /// the dictionary's size is bounded by organizations with a turn in flight.
    /// </summary>
    private static readonly ConcurrentDictionary<int, int> TurnsInFlight = new();

    /// <summary>Care-notice text when a turn is refused because the org's assistant module is being turned off.</summary>
    public const string EndingExhaustedMessage =
        "You've used this month's AI assistant allotment. The assistant has been turned off and runs only on the usage already paid for, so top-ups aren't available. An admin can turn it back on under Modules.";

    /// <summary>
    /// The conversation and balance services are optional. When either is null, IsAvailable is
    /// false and every public call returns NotAvailableMessage before touching the database.
    /// </summary>
    public AssistantChatService(ApplicationDbContext context, ILogger<AssistantChatService> logger,
        AssistantConversationService? conversation = null, IAssistantBalanceClient? balance = null)
    {
        _context = context;
        _logger = logger;
        _conversation = conversation;
        _balance = balance;
    }

    /// <summary>
    /// False when this host cannot run the assistant at all: the conversation or balance
    /// service could not be built.
    /// </summary>
    public bool IsAvailable => _conversation != null && _balance != null;

    /// <summary>
    /// Probe: whether the caller has a hosted account to bill against, read through the service.
    /// Creates no conversation and spends nothing. Used by the client to render the usage bar
    /// and balance rather than waiting for the first question.
    /// </summary>
    public async Task<AssistantChatReply> GetStatusAsync(ApplicationUser user,
        CancellationToken ct = default)
    {
        if (!IsAvailable)
        {
            return AssistantChatReply.Fail(NotAvailableMessage);
        }

        var orgSyncId = await OrgSyncIdAsync(user, ct);
        var balance = await _balance!.GetBalanceAsync(orgSyncId, user.Email ?? string.Empty, ct);
        var refusal = BalanceRefusal(balance);
        if (refusal != null)
        {
            return refusal;
        }

        // The status probe includes the org's Suspended flag in the balance so the client can show
        // the paused state before asking.
        return new AssistantChatReply { Ok = true, Balance = ToBalance(balance!, suspended: true) };
    }

    /// <summary>
    /// Asks one question.
    /// </summary>
    /// <param name="hasPermission">Same <c>{Section}.{Level}</c> check the UI gates with.</param>
    /// <param name="conversationId">
    /// The conversation this question continues (see <see cref="AssistantChatReply.ConversationId"/>),
    /// or null for the first question of a session. A malformed id simply starts fresh.
    /// </param>
    public async Task<AssistantChatReply> AskAsync(ApplicationUser user,
        Func<string, bool> hasPermission, string? question, string? conversationId,
        CancellationToken ct = default)
    {
        if (!IsAvailable)
        {
            return AssistantChatReply.Fail(NotAvailableMessage);
        }

        if (string.IsNullOrWhiteSpace(question))
        {
            return AssistantChatReply.Fail("Ask a question first.");
        }

        if (question.Length > MaxQuestionLength)
        {
            return AssistantChatReply.Fail("That question is too long. Please shorten it and try again.");
        }

        var orgSyncId = await OrgSyncIdAsync(user, ct);

        // Balance first: a known-out-of-money question is refused before any money is spent
        // and before a conversation exists, so a refused turn creates nothing to clean up.
        var orgEmail = user.Email ?? string.Empty;
        var balance = await _balance!.GetBalanceAsync(orgSyncId, orgEmail, ct);
        var refusal = BalanceRefusal(balance);
        if (refusal != null)
        {
            return refusal;
        }

        // The null-forgiving operator holds here because BalanceRefusal returns null only for a
        // non-null balance with Ok true.
        if (balance!.Suspended)
        {
            return new AssistantChatReply
            {
                Ok = false,
                Suspended = true,
                Error = "The AI assistant is temporarily paused for your organization while we " +
                        "review unusual usage. Please contact support if you think this is a " +
                        "mistake.",
                Balance = ToBalance(balance, suspended: false),
            };
        }

        if (balance.GlobalPaused)
        {
            return new AssistantChatReply
            {
                Ok = false,
                GlobalPaused = true,
                Error = "The AI assistant is briefly paused across all organizations while we " +
                        "investigate unusual activity. Please try again shortly.",
            };
        }

        if (!balance.CanStartTurn)
        {
            // An automatic charge or an approval request may restore the balance; a module
            // that is being turned off refuses with the care notice instead.
            if (balance.ExhaustedAction == "AutoCharge" || balance.ExhaustedAction == "RequestApproval")
            {
                var topUp = await _balance.AutoTopUpAsync(orgSyncId, orgEmail, ct);
                if (topUp?.Balance != null)
                {
                    // When the top-up returns no balance, the balance read before the attempt is
                    // kept and the second CanStartTurn check below decides.
                    balance = topUp.Balance;
                }

                // This is tested even when the top-up returned a balance. A module that is being
                // turned off refuses regardless of funds.
                if (topUp?.Error == "module_ending")
                {
                    return new AssistantChatReply
                    {
                        Ok = false,
                        Exhausted = true,
                        Error = EndingExhaustedMessage,
                        Balance = ToBalance(balance, suspended: false),
                    };
                }
            }
        }

        // This is checked again because the top-up may not have restored the balance, or the
        // exhausted action may offer no top-up at all. Reaching it means the balance is still
        // unusable.
        if (!balance.CanStartTurn)
        {
            // Ending means an active, undeleted assistant module whose deactivation time is still
            // in the future, so it is scheduled to turn off but has not yet.
            var isEnding = await IsAssistantEndingAsync(user.OrganizationId);

            return new AssistantChatReply
            {
                Ok = false,
                Exhausted = true,
                Error = isEnding ? EndingExhaustedMessage : ExhaustedMessage(balance),
                // The exhausted refusal carries the org's balance so the client can sync from it.
                Balance = ToBalance(balance, suspended: false),
            };
        }

        var toolContext = new AssistantToolContext
        {
            Actor = user,
            Db = _context,
            HasPermission = hasPermission,
        };

        // The turn slot is taken only after every refusal above. Refused questions therefore never
        // occupy one, and every path past here releases it through inFlight in the finally block.
        if (!TryEnterTurn(user.OrganizationId))
        {
            return AssistantChatReply.Fail(BusyMessage);
        }

        var usage = new AssistantTurnUsage();
        var usageReported = false;
        // This flag ensures ExitTurn runs exactly once per entered turn, whether the slot was
        // freed early on success or is freed here on failure.
        var inFlight = true;
        try
        {
            try
            {
                // A malformed or missing id is passed as null, which starts a fresh conversation.
                var answered = await _conversation!.AskAsync(
                    question, NormalizeConversationId(conversationId),
                    toolContext, usage, ct);
                // The slot is released before usage is reported. The report can take up to about
                // 32 seconds (15 s, a 2 s pause, then 15 s again), and holding the slot for that
                // long would count a finished question against MaxTurnsInFlightPerOrg.
                ExitTurn(user.OrganizationId);
                inFlight = false;
                // This is set before the report runs, not after, so the finally block never sends
                // a second report for the same turn. ReportUsageAsync catches its own failures, so
                // once it starts, this turn's usage is reported only here.
                usageReported = true;

                var reported = await ReportUsageAsync(orgSyncId, orgEmail, usage, user.OrganizationId);

                // When no usage report lands, the balance read before the turn is shown instead.
                return ToReply(answered, reported ?? balance);
            }
            catch (AssistantProviderException e)
            {
                _logger.LogWarning(e, "Assistant provider error for org {OrgId}", user.OrganizationId);
                return AssistantChatReply.Fail("The AI service is unavailable right now. Please try again in a moment.");
            }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                _logger.LogError(e, "Assistant failed for org {OrgId}", user.OrganizationId);
                return AssistantChatReply.Fail("Something went wrong. Please try again.");
            }
        }
        finally
        {
            if (inFlight)
            {
                ExitTurn(user.OrganizationId);
            }

            // Usage the model already spent must still reach the balance when the turn fails
            // or is cancelled before the report above runs.
            if (!usageReported)
            {
                await ReportUsageAsync(orgSyncId, orgEmail, usage, user.OrganizationId);
            }
        }
    }

    /// <summary>
    /// Enters one turn for <paramref name="orgId"/>, or reports that the limit is reached,
    /// as a compare-and-swap so there is no window between the read and the write for a racing
    /// turn to slip past.
    /// </summary>
    private static bool TryEnterTurn(int orgId)
    {
        int current;
        do
        {
            // GetOrAdd re-creates an entry that ExitTurn removed between iterations. TryUpdate
            // succeeds only if the count is still the value read, so a concurrent change forces a
            // retry. With the limit at 3, counts 0, 1 and 2 admit a turn and 3 refuses.
            current = TurnsInFlight.GetOrAdd(orgId, 0);
            if (current >= MaxTurnsInFlightPerOrg)
            {
                return false;
            }
        }
        while (!TurnsInFlight.TryUpdate(orgId, current + 1, current));
        return true;
    }

    /// <inheritdoc cref="TryEnterTurn"/>
    private static void ExitTurn(int orgId)
    {
        bool removed;
        do
        {
            // If there is no entry or a non-positive count, there is nothing to release, so an
            // extra call is a no-op rather than a negative count.
            if (!TurnsInFlight.TryGetValue(orgId, out var current) || current <= 0)
            {
                return;
            }

            // Remove at one, never decrement to zero: an idle organization should not
            // leave a dictionary entry behind for the rest of the process's life.
            removed = current == 1
                ? TurnsInFlight.TryRemove(new KeyValuePair<int, int>(orgId, 1))
                : TurnsInFlight.TryUpdate(orgId, current - 1, current);
        }
        while (!removed);
    }

    /// <summary>
    /// How long one usage-report attempt may run before it is abandoned.
    /// </summary>
    public static readonly TimeSpan UsageReportAttemptTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Pause between the two report attempts above — long enough for a blip to clear, short
    /// enough that the user is not kept waiting. Public and settable
    /// only so a test can collapse the wait; nothing else should change it.
    /// </summary>
    public static TimeSpan UsageReportRetryDelay { get; set; } = TimeSpan.FromSeconds(2);

    private async Task<AssistantBalanceInfo?> ReportUsageAsync(Guid orgSyncId, string userEmail,
        AssistantTurnUsage usage, int orgId)
    {
        // A turn that spent nothing, for example one that failed before reaching the model, sends
        // no report and returns null.
        if (!usage.HasUsage)
        {
            return null;
        }

        // A null result counts as a failed attempt and is retried like an exception. The same
        // TurnId goes out on every attempt.
        for (var attempt = 1; attempt <= UsageReportAttempts; attempt++)
        {
            try
            {
                // Each attempt gets its own timeout and is not linked to the request's token. This
                // lets a cancelled or failed turn still draw down what it spent, which is why the
                // finally block can report after cancellation.
                using var timeout = new CancellationTokenSource(UsageReportAttemptTimeout);
                if (await _balance!.ReportUsageAsync(orgSyncId, userEmail, usage.CostUsd,
                        usage.InputTokens, usage.OutputTokens, usage.TurnId,
                        timeout.Token) is {} balance)
                {
                    return balance;
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Assistant usage report threw for org {OrgId} (attempt {Attempt})", orgId, attempt);
            }

            if (attempt < UsageReportAttempts)
            {
                // The delay ignores the request's token, so a cancelled request still waits for
                // the retry.
                await Task.Delay(UsageReportRetryDelay);
            }
        }

        // Every attempt failed, so the turn is billed nowhere. The log line is the
        // operational record.
        _logger.LogError("Assistant usage of ${Cost} ({Input} in / {Output} out tokens) for org {OrgId} could not be reported; it was not drawn down",
            usage.CostUsd, usage.InputTokens, usage.OutputTokens, orgId);
        return null;
    }

    /// <summary>
    /// Executes or cancels a change the assistant drafted on an earlier turn. Confirmation
    /// lives here rather than on the model, which acts only when this method is called with
    /// approval — see <see cref="AssistantConversationService.ConfirmAsync"/>.
    /// </summary>
    public async Task<AssistantChatReply> ConfirmAsync(ApplicationUser user,
        Func<string, bool> hasPermission, string? pendingId, bool approve,
        CancellationToken ct = default)
    {
        if (!IsAvailable)
        {
            return AssistantChatReply.Fail(NotAvailableMessage);
        }

        if (string.IsNullOrWhiteSpace(pendingId))
        {
            return AssistantChatReply.Fail("There's nothing to confirm.");
        }

        var toolContext = new AssistantToolContext
        {
            Actor = user,
            Db = _context,
            HasPermission = hasPermission,
        };

        try
        {
            // Confirming takes no balance check, no turn slot and no usage report. The reply
            // carries no Balance.
            var answered = await _conversation!.ConfirmAsync(pendingId, approve, toolContext, ct);
            return ToReply(answered, null);
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogError(e, "Assistant confirm failed for org {OrgId}", user.OrganizationId);
            return AssistantChatReply.Fail("The change couldn't be completed. Please try again.");
        }
    }

    /// <summary>
    /// Accepts the 32-hex id the service issues, and nothing else: anything that is not plain
    /// lowercase hex after trimming becomes null, which starts a fresh conversation.
    /// </summary>
    public static string? NormalizeConversationId(string? id) =>
        string.IsNullOrWhiteSpace(id)
            ? null
            : id.Trim().ToLowerInvariant() is { Length: 32 } key && key.All(Uri.IsHexDigit)
                ? key
                : null;

    private async Task<bool> IsAssistantEndingAsync(int organizationId)
    {
        // The current time is read once, so the query compares against a single instant.
        var now = DateTime.UtcNow;
        return await _context.OrganizationModules
            .AsNoTracking()
            .AnyAsync(m => m.OrganizationId == organizationId
                           && m.ModuleKey == "ai-assistant"
                           && !m.IsDeleted
                           && m.Status == ModuleActivationStatus.Active
                           && m.DeactivatedUtc > now);
    }

    /// <summary>
    /// Wording for the exhausted refusal, chosen from the service's <c>exhausted_action</c>
    /// hint.
    /// </summary>
    public static string ExhaustedMessage(AssistantBalanceInfo b) => b.ExhaustedAction switch
    {
        "FixedLimit" => "You've used this organization's fixed monthly AI assistant limit. " +
                        "It resets at the start of next month.",
        "Sandbox" => "You've reached the demo's hourly limit for the AI assistant — this keeps " +
                     "the public sandbox affordable. Please try again a little later.",
        "AutoCharge" => "We couldn't process your automatic top-up. An admin can add one in " +
                        "Settings → AI Assistant.",
        "RequestApproval" when b.PendingTopUpRequestedUtc is not null =>
            "You've used this month's AI assistant allotment. A top-up is awaiting an " +
            "admin's approval — try again once it's approved.",
        "RequestApproval" => "You've used this month's AI assistant allotment. An admin needs to " +
                             "approve a top-up to continue.",
        _ => "You've used this month's AI assistant allotment. It resets at the start of next " +
             "month, or an admin can add a top-up in Settings → AI Assistant.",
    };

    /// <summary>
    /// Maps a missing or non-usable balance to the refusal to show, or null when a turn may
    /// proceed. Known error codes get their own line; other codes fall through to one generic line.
    /// </summary>
    private static AssistantChatReply? BalanceRefusal(AssistantBalanceInfo? balance) => balance switch
    {
        null => AssistantChatReply.Fail("Can't reach the AI assistant service right now. " +
                                        "Please check your connection and try again."),
        { Ok: false, Error: "module_inactive" } => AssistantChatReply.Fail(
            "The AI assistant module isn't active for your organization."),
        { Ok: false, Error: "org_suspended" } => AssistantChatReply.Fail(
            "Your organization's subscription is suspended, so the AI assistant is " +
            "unavailable until billing is restored."),
        { Ok: false } => AssistantChatReply.Fail(
            "The AI assistant isn't available right now."),
        _ => null,
    };

    private static AssistantChatBalance ToBalance(AssistantBalanceInfo b, bool suspended = false)
    {
        // The Suspended flag is copied into the balance only when requested, and is null
        // otherwise.
        return new AssistantChatBalance(
            b.RemainingUsd, b.TotalUsd, b.UsageBarFraction, suspended ? b.Suspended : (bool?)null);
    }

    private static AssistantChatReply ToReply(AssistantAnswer answer, AssistantBalanceInfo? balance) => new()
    {
        Ok = true,
        Answer = answer.Text,
        CostUsd = answer.CostUsd,
        Truncated = answer.Truncated,
        Pending = answer.Pending is null ? null
            : new AssistantChatPending(answer.Pending.Id, answer.Pending.Confirmation),
        ConversationId = answer.ConversationId,
        Balance = balance is null ? null : ToBalance(balance, suspended: true),
    };

    /// <summary>The org's stable sync id, for keying the usage balance on the service.</summary>
    private Task<Guid> OrgSyncIdAsync(ApplicationUser user, CancellationToken ct)
    {
        // Organizations is filtered by the user's OrganizationId, and only the SyncId column is
        // fetched.
        return _context.Organizations
            .Where(o => o.Id == user.OrganizationId)
            .Select(o => o.SyncId)
            .FirstOrDefaultAsync(ct);
    }
}
