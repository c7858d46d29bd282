/*
 * Limits each organization and user pair to a fixed number of assistant turns per rolling hour,
 * keeping timestamps in a static dictionary shared by every instance. Balance reads prune and
 * count them, and usage reports add one before counting. Settings and billing calls change nothing
 * and return fixed results.
 */
using System.Collections.Concurrent;

namespace Flex.Services.Assistant;

/// <summary>
/// Development balance client: enforces quotas without requiring a licensing server.
/// Caps usage per org/user per hour (rolling window).
/// </summary>
public sealed class SandboxAssistantBalanceClient : IAssistantBalanceClient
{
    public const int MaxTurnsPerHour = 20;

    private static readonly TimeSpan Window = TimeSpan.FromHours(1);
    /// <summary>
    /// Each list is locked on itself, because the concurrent dictionary guards only its slots and
    /// not the list contents.
    /// </summary>
    private static readonly ConcurrentDictionary<string, List<DateTime>> Turns = new();

    private static string Key(Guid org, string email)
        => $"{org:N}|{email.Trim().ToLowerInvariant()}";

    private static int CountRecent(string key, DateTime now)
    {
        if (!Turns.TryGetValue(key, out var list))
            return 0;
        int n;
        lock (list)
        {
            // A turn exactly one hour old is still counted; it drops out only once it is older.
            list.RemoveAll(t => now - t > Window);
            n = list.Count;
        }
        // The entry is removed only if it still maps to this same list, so idle keys do not build
        // up.
        if (n == 0) Turns.TryRemove(new KeyValuePair<string, List<DateTime>>(key, list));
        return n;
    }

    private static void RecordTurn(string key, DateTime now)
    {
        var list = Turns.GetOrAdd(key, _ => new List<DateTime>());
        lock (list)
        {
            list.RemoveAll(t => now - t > Window);
            list.Add(now);
        }
    }

    /// <summary>
    /// Amounts and the usage fraction are always zero; only the turn allowance varies, with
    /// "Sandbox" as the exhausted action.
    /// </summary>
    private static AssistantBalanceInfo Info(bool canStartTurn)
        => new(
            true,
            null,
            canStartTurn,
            !canStartTurn,
            0m,
            0m,
            0,
            canStartTurn ? "None" : "Sandbox");

    public Task<AssistantBalanceInfo> GetBalanceAsync(Guid organizationSyncId, string userEmail, CancellationToken ct = default)
    {
        var n = CountRecent(Key(organizationSyncId, userEmail), DateTime.UtcNow);
        return Task.FromResult(Info(n < MaxTurnsPerHour));
    }

    public Task<AssistantBalanceInfo> ReportUsageAsync(Guid organizationSyncId, string userEmail, decimal costUsd, long inputTokens, long outputTokens, Guid turnId = default, CancellationToken ct = default)
    {
        var key = Key(organizationSyncId, userEmail);
        // Cost and tokens are ignored and each report counts as one turn: with 19 recent turns
        // this makes 20, and 20 < 20 blocks further turns.
        RecordTurn(key, DateTime.UtcNow);
        var n = CountRecent(key, DateTime.UtcNow);
        return Task.FromResult(Info(n < MaxTurnsPerHour));
    }

    /// <summary>
    /// The settings are discarded and the result allows a turn whatever the current usage.
    /// </summary>
    public Task<AssistantBalanceInfo> UpdateSettingsAsync(
        Guid organizationSyncId,
        string userEmail,
        bool autoTopUpEnabled,
        bool requireApproval,
        decimal topUpAmountUsd,
        decimal autoTopUpMonthlyCapUsd,
        CancellationToken ct = default) => Task.FromResult(Info(true));

    /// <summary>
    /// Buying a top-up never charges and always fails with the same error as automatic top-up.
    /// </summary>
    public Task<AssistantTopUpResult> BuyTopUpAsync(Guid organizationSyncId, string userEmail, decimal? amountUsd, string returnUrl, CancellationToken ct = default)
        => Task.FromResult(new AssistantTopUpResult(
            false, "billing_not_configured", null, false, Info(true)));

    public Task<AssistantTopUpResult> AutoTopUpAsync(Guid organizationSyncId, string userEmail, CancellationToken ct = default)
        => Task.FromResult(new AssistantTopUpResult(
            false, "billing_not_configured", null, false, Info(true)));

    public Task<AssistantTopUpResult> ApproveTopUpAsync(Guid organizationSyncId, string userEmail, CancellationToken ct = default)
        => Task.FromResult(new AssistantTopUpResult(
            false, "no_subscription", null, false, Info(true)));

    /// <summary>
    /// Dismissing reports success without changing anything.
    /// </summary>
    public Task<AssistantTopUpResult> DismissTopUpAsync(Guid organizationSyncId, string userEmail, CancellationToken ct = default)
        => Task.FromResult(new AssistantTopUpResult(
            true, null, null, false, Info(true)));
}
