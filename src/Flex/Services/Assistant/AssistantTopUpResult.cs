/*
 * Result of a top-up request: status, error, optional URL, charge flag and balance.
 */
namespace Flex.Services.Assistant;

public sealed record AssistantTopUpResult(
    bool Ok,
    string? Error,
    string? Url,
    bool Charged,
    AssistantBalanceInfo? Balance);
