namespace Flex.Services.Assistant;

/// <summary>
/// The organization's assistant balance as the client's usage bar shows it. <see cref="Suspended"/>
/// is set only where the reply asks for the paused state (the status probe and answers).
/// </summary>
public sealed record AssistantChatBalance(decimal RemainingUsd, decimal TotalUsd, double UsageBarFraction, bool? Suspended);
