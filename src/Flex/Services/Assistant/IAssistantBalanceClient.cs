namespace Flex.Services.Assistant;

/// <summary>
/// Flex side of the assistant credit wallet, which the sync API owns: reads the balance,
/// reports usage and manages top-ups for an organisation.
/// </summary>
public interface IAssistantBalanceClient
{
    /// <summary>
    /// The organisation is named by its sync Guid, not the local int id, together with the acting
    /// user's email.
    /// </summary>
    Task<AssistantBalanceInfo> GetBalanceAsync(Guid organizationSyncId, string userEmail, CancellationToken ct = default);

    /// <summary>
    /// When turnId is omitted it defaults to Guid.Empty. Cost is in US dollars, and tokens are
    /// counted separately for input and output.
    /// </summary>
    Task<AssistantBalanceInfo> ReportUsageAsync(Guid organizationSyncId, string userEmail, decimal costUsd, long inputTokens, long outputTokens, Guid turnId = default, CancellationToken ct = default);

    Task<AssistantBalanceInfo> UpdateSettingsAsync(
        Guid organizationSyncId, string userEmail,
        bool autoTopUpEnabled, bool requireApproval, decimal topUpAmountUsd, decimal autoTopUpMonthlyCapUsd,
        CancellationToken ct = default);

    Task<AssistantTopUpResult> BuyTopUpAsync(Guid organizationSyncId, string userEmail, decimal? amountUsd, string returnUrl, CancellationToken ct = default);

    Task<AssistantTopUpResult> AutoTopUpAsync(Guid organizationSyncId, string userEmail, CancellationToken ct = default);

    Task<AssistantTopUpResult> ApproveTopUpAsync(Guid organizationSyncId, string userEmail, CancellationToken ct = default);

    Task<AssistantTopUpResult> DismissTopUpAsync(Guid organizationSyncId, string userEmail, CancellationToken ct = default);
}
