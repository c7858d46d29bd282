namespace Flex.ViewModels.Jobs;

/// <summary>
/// One line that could not be transferred, with the reason.
/// </summary>
public sealed record TransferFailedLine(int LineId, string Reason);
