/*
 * Fulfillment stages from Pending through Complete, plus Cancelled; each value equals its name,
 * and const values are compiled into callers.
 */
namespace Flex.Models
{
    /// <summary>
    /// Constants for SalesOrder.Status string values
    /// </summary>
    public static class SalesOrderStatus
    {
        public const string Pending = "Pending";
        public const string Picking = "Picking";
        public const string Packed = "Packed";
        public const string Shipped = "Shipped";
        public const string Delivered = "Delivered";
        public const string Complete = "Complete";
        public const string Cancelled = "Cancelled";
    }
}
