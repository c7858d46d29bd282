namespace Flex.ViewModels.Jobs;

/// <summary>
/// Describes where to send the user after a successful job close.
/// </summary>
public sealed record TransferRedirectTarget(TransferRedirectKind Kind, int? DestinationId);
