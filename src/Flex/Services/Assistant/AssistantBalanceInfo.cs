namespace Flex.Services.Assistant;

/// <summary>
/// Assistant balance + optional auto top-up settings.
/// </summary>
public sealed record AssistantBalanceInfo(
    bool Ok,
    string? Error,
    bool CanStartTurn,
    bool Exhausted,
    decimal RemainingUsd,
    decimal TotalUsd,
    double UsageBarFraction,
    string? ExhaustedAction,
    bool AutoTopUpEnabled = false,
    bool RequireTopUpApproval = false,
    decimal TopUpAmountUsd = 10m,
    decimal AutoTopUpMonthlyCapUsd = 0m,
    DateTime? PendingTopUpRequestedUtc = null,
    bool Suspended = false,
    bool GlobalPaused = false,
    decimal? MonthlyLimitUsd = null,
    decimal? TrialIncludedCapUsd = null);
