namespace Flex.Models
{
    /// <summary>
    /// Shipping lifecycle status for items within a Transfer.
    /// Tracks from creation to delivery.
    /// </summary>
    public enum ShipmentStatus
    {
        /// <summary>
        /// Implicit numbering starting at Ordered = 0; append new states to keep stored values.
        /// </summary>
        Ordered,
        Pending,
        Shipped,
        InTransit,
        OutForDelivery,
        Delivered,
        Cancelled,
        Returned
    }
}
