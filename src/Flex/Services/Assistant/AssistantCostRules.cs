using System.Collections.Concurrent;

namespace Flex.Services.Assistant;

/// <summary>Per-model token pricing used to estimate a per-message cost.</summary>
public sealed record AssistantModelPricing(
    decimal InputPerMTok, decimal OutputPerMTok, decimal CacheReadPerMTok = 0m, decimal CacheWritePerMTok = 0m);

/// <summary>
/// Cost and context limits for the assistant. Worst-case latency ≈ turns × tool-loop depth;
/// worst-case cost ≈ tokens/call × calls × price. Both are bounded by the constants below.
/// </summary>
public static class AssistantCostRules
{
    // Constants — keep each conversation's context, and so its cost, small.
    public const int MaxHistoryMessages = 12;
    public const int MaxHistoryChars = 12_000;
    public const int MaxToolDigestChars = 1_500;

    /// <summary>Per-message text cap, applied server-side on append.</summary>
    public const int MaxHistoryMessageChars = 4_000;

    /// <summary>
    /// Dollar cost of one provider call, rounded to $0.000001. No pricing means no cost.
    /// </summary>
    public static decimal CostUsd(
        long inputTokens, long outputTokens, AssistantModelPricing? pricing,
        long cacheReadTokens = 0, long cacheWriteTokens = 0)
    {
        if (pricing is null) return 0m;
        var cost = PerMillion(inputTokens) * pricing.InputPerMTok
                 + PerMillion(outputTokens) * pricing.OutputPerMTok
                 + PerMillion(cacheReadTokens) * pricing.CacheReadPerMTok
                 + PerMillion(cacheWriteTokens) * pricing.CacheWritePerMTok;
        // Example at 1.00/5.00 per million: 2,000 input plus 500 output tokens gives 0.002 +
        // 0.0025 = $0.0045.
        return Math.Round(cost, 6, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Default rate card keyed by the model id a deployment sends (matched case-insensitively).
    /// </summary>
    public static readonly IReadOnlyDictionary<string, AssistantModelPricing> DefaultPricing =
        new Dictionary<string, AssistantModelPricing>(StringComparer.OrdinalIgnoreCase)
        {
            ["claude-haiku-4-5-20251001"] = new(1.00m, 5.00m, 0.10m, 1.25m),
            ["claude-sonnet-5"] = new(2.00m, 10.00m, 0.20m, 2.50m),
        };

    /// <summary>
    /// Resolve pricing for <paramref name="modelId"/>, in order: an exact per-model override,
    /// then the exact rate-card entry, then an override or rate-card entry for the same model
    /// FAMILY (a rolled date suffix — "…-sonnet-4-6-20260215" — keeps its family's rate), and
    /// only then the most expensive known rate, so spend is never silently undercounted.
    /// </summary>
    /// <remarks>
    /// <paramref name="overrides"/> takes the FULL <see cref="AssistantModelPricing"/> value
    /// (incl. cache rates), exactly the form <see cref="DefaultPricing"/> uses.
    /// </remarks>
    public static AssistantModelPricing ResolvePricing(
        string modelId, IReadOnlyDictionary<string, AssistantModelPricing>? overrides = null)
    {
        // A blank id skips every lookup and falls straight to the most expensive rate.
        if (!string.IsNullOrWhiteSpace(modelId))
        {
            if (overrides is not null && overrides.TryGetValue(modelId, out var overridePricing))
                return overridePricing;
            if (DefaultPricing.TryGetValue(modelId, out var pricing)) return pricing;

            // Exact lookups use the id as given, but Family trims it, so a padded id can still
            // match by family. When several overrides share a family, the first one enumerated
            // wins, and any override beats the rate card.
            var family = Family(modelId);
            if (overrides is not null)
            {
                foreach (var (key, value) in overrides)
                {
                    if (string.Equals(Family(key), family, StringComparison.OrdinalIgnoreCase))
                        return value;
                }
            }
            foreach (var (key, value) in DefaultPricing)
            {
                if (string.Equals(Family(key), family, StringComparison.OrdinalIgnoreCase))
                    return value;
            }
        }
        return MostExpensive(overrides);
    }

    /// <summary>
    /// The model family a rolled date suffix ("-YYYYMMDD") is dropped from; a non-dated id is its
    /// own family.
    /// </summary>
    internal static string Family(string modelId)
    {
        var id = modelId.Trim();
        var at = id.LastIndexOf('-');
        if (at > 0 && at < id.Length - 1)
        {
            var suffix = id[(at + 1)..];
            // A suffix of 6 or more digits is dropped: "claude-haiku-4-5-20251001" becomes
            // "claude-haiku-4-5". In "claude-sonnet-5" the suffix "5" is too short, so the id is
            // its own family. An id with a leading or trailing dash is kept whole.
            if (suffix.Length >= 6 && suffix.All(char.IsDigit)) return id[..at];
        }
        return id;
    }

    private static AssistantModelPricing MostExpensive(
        IReadOnlyDictionary<string, AssistantModelPricing>? overrides)
    {
        AssistantModelPricing? costliest = null;
        foreach (var pricing in DefaultPricing.Values)
        {
            // "Most expensive" compares output rates only, and on a tie the entry seen first is
            // kept. Overrides are included, so a costly override raises the fallback for unknown
            // models.
            if (costliest is null || pricing.OutputPerMTok > costliest.OutputPerMTok) costliest = pricing;
        }
        if (overrides is not null)
        {
            foreach (var pricing in overrides.Values)
            {
                if (costliest is null || pricing.OutputPerMTok > costliest.OutputPerMTok) costliest = pricing;
            }
        }
        return costliest ?? new AssistantModelPricing(2.00m, 10.00m, 0.20m, 2.50m);
    }

    /// <summary>
    /// Trim a conversation to the context budget: most recent messages only, never more than
    /// <see cref="MaxHistoryMessages"/> or <see cref="MaxHistoryChars"/> of text. The trimmed
    /// window always starts on a <c>"user"</c> message, so an assistant turn and its tool results
    /// are never split apart.
    /// </summary>
    public static IReadOnlyList<AssistantMessage> TrimHistory(IReadOnlyList<AssistantMessage> history)
    {
        if (history is null || history.Count == 0) return Array.Empty<AssistantMessage>();

        // Leading non-user messages are always dropped, even when the history fits the budget.
        var start = 0;
        while (start < history.Count && !IsUser(history[start])) start++;

        // Each pass drops at least one message and then moves on to the next "user" message. For
        // example, 14 short messages that are all "user" give start = 2. If no user-started window
        // fits, start reaches Count and the result is empty.
        while (start < history.Count && (history.Count - start > MaxHistoryMessages || CharCount(history, start) > MaxHistoryChars))
        {
            start++;
            while (start < history.Count && !IsUser(history[start])) start++;
        }
        // A new list is always returned, never the caller's instance.
        return start == 0 ? history.ToList() : history.Skip(start).ToList();
    }

    /// <summary>Character count of a message's text + tool-result blocks (images are not text).</summary>
    public static int TextLength(AssistantMessage message)
        => message.Content.Sum(b => (b.Text?.Length ?? 0) + (b.ToolResult?.Length ?? 0));

    private static int CharCount(IReadOnlyList<AssistantMessage> history, int start)
    {
        var total = 0;
        for (var i = start; i < history.Count; i++) total += TextLength(history[i]);
        return total;
    }

    private static bool IsUser(AssistantMessage m) => string.Equals(m.Role, "user", StringComparison.Ordinal);

    /// <summary>
    /// Zero or negative counts contribute nothing rather than a negative cost.
    /// </summary>
    private static decimal PerMillion(long tokens) => tokens <= 0 ? 0m : tokens / 1_000_000m;
}
