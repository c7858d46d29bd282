namespace Flex.ViewModels;

/// <summary>
/// Outcome of scanning one item or pallet code during a stock transfer.
/// </summary>
public sealed record StockTransferScanResult(
    StockTransferActionOutcome Outcome,
    string Message,
    string? ItemName = null,
    int? TransferItemId = null,
    int QuantityPicked = 0,
    int QuantityNeeded = 0)
{
    public bool Succeeded => Outcome == StockTransferActionOutcome.Success;
}

/// <summary>
/// A "skip" decision for a transfer. The caller either reroutes everything to one
/// destination (SingleDestinationId + AllToSame=true) or decides per item (AllToSame=false).
/// </summary>
public sealed class StockTransferSkipRequest
{
    public int? SingleDestinationId { get; set; }
    public string? SingleDestinationType { get; set; }
    /// <summary>
    /// Defaults to true, so a new request starts in the single-destination form unless the caller
    /// opts into per-item decisions.
    /// </summary>
    public bool AllToSame { get; set; } = true;

    /// <summary>
    /// Starts empty, so entries can be added without first creating the dictionary.
    /// </summary>
    public Dictionary<int, StockTransferRedirectTarget> ItemRedirections { get; set; } = new();
}

public sealed record StockTransferRedirectTarget(int DestinationId, string DestinationType);
