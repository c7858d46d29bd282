namespace Flex.Models;

/// <summary>
/// Text values of SalesOrder.FulfillmentStatus, rolled up from the order's transfers. Priority:
/// InProgress comes first, then Pending, then Completed, then Cancelled.
/// </summary>
public static class SalesOrderFulfillmentStatus
{
    public const string None = "None";
    public const string Pending = "Pending";
    public const string InProgress = "InProgress";
    public const string Completed = "Completed";
    public const string Cancelled = "Cancelled";

    /// <summary>The fulfillment status one transfer stands for.</summary>
    public static string FromTransferStatus(TransferStatus status) => status switch
    {
        TransferStatus.Draft or TransferStatus.Pending => Pending,
        TransferStatus.Completed or TransferStatus.Delivered or TransferStatus.Received => Completed,
        TransferStatus.Cancelled or TransferStatus.Failed or TransferStatus.Rejected => Cancelled,
        _ => InProgress
    };

    /// <summary>Lower wins when several transfers are rolled up into one order status.</summary>
    public static int GetPriority(string fulfillmentStatus) => fulfillmentStatus switch
    {
        InProgress => 1,
        Pending => 2,
        Completed => 3,
        Cancelled => 4,
        _ => int.MaxValue
    };
}
