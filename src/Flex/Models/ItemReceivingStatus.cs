namespace Flex.Models
{
    /// <summary>
    /// Status of an incoming PO item shipment for the item lookup receiving display
    /// </summary>
    public enum ItemReceivingStatus
    {
        /// <summary>Purchase order has been placed but not yet shipped</summary>
        Pending,
        /// <summary>Items are in transit from the supplier</summary>
        Shipped,
        /// <summary>Items have been delivered to a warehouse</summary>
        Delivered,
        /// <summary>Items have been received and checked in</summary>
        Received,
        /// <summary>Purchase order was cancelled</summary>
        Cancelled
    }
}
