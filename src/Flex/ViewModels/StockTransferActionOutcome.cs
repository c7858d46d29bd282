namespace Flex.ViewModels;

/// <summary>
/// Outcome of a stock-transfer step, carried by the StockTransfer*Result records. Success is
/// zero, so a default outcome reads as success.
/// </summary>
public enum StockTransferActionOutcome
{
    Success,
    NotFound,
    AccessDenied,
    Rejected,
    Failed,
}
