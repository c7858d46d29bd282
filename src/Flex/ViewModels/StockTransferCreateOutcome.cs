namespace Flex.ViewModels;

/// <summary>Outcome of creating a stock transfer, carried by <see cref="StockTransferCreateResult"/>.</summary>
public enum StockTransferCreateOutcome
{
    Created,
    RequestInvalid,
    ValidationFailed,
}
