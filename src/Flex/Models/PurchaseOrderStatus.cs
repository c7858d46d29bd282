namespace Flex.Models
{
    /// <summary>
    /// Status for Purchase Orders received from Purchase Updates.
    /// </summary>
    public enum PurchaseOrderStatus
    {
        /// <summary>Purchase order is being drafted/created.</summary>
        Draft,
        /// <summary>Purchase order has been placed with the supplier.</summary>
        Ordered,
        /// <summary>All items have been shipped from the supplier.</summary>
        Shipped,
        /// <summary>Only some items have been shipped from the supplier.</summary>
        PartialShipped,
        /// <summary>All items have been delivered to the warehouse.</summary>
        Delivered,
        /// <summary>Only some items have been delivered to the warehouse.</summary>
        PartialReceived,
        /// <summary>All items have been received into inventory.</summary>
        Received,
        /// <summary>The purchase order has been cancelled.</summary>
        Cancelled
    }
}
