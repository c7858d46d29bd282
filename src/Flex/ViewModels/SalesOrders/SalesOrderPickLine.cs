namespace Flex.ViewModels.SalesOrders;

// One pick line: TransferItemId is the affiliated transfer's line; Quantity is
// the units to ship.
public sealed class SalesOrderPickLine
{
    public int TransferItemId { get; set; }

    /// <summary>
    /// Whole units, while SalesOrderLinePickResult reports picked quantities as decimals.
    /// </summary>
    public int Quantity { get; set; }
}
