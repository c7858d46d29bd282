namespace Flex.Models
{
    /// <summary>
    /// Delivery status for items/groups within a shipment.
    /// </summary>
    public enum TransferItemStatus
    {
        /// <summary>
        /// Item is pending preparation.
        /// </summary>
        Pending,

        /// <summary>
        /// Item is currently in transit.
        /// </summary>
        InTransit,

        /// <summary>
        /// Item has been delivered successfully.
        /// </summary>
        Delivered,

        /// <summary>
        /// Delivery of this item failed.
        /// </summary>
        Failed,

        /// <summary>
        /// Item has been returned.
        /// </summary>
        Returned
    }
}
