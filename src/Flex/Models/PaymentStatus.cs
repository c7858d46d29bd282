namespace Flex.Models
{
    /// <summary>
    /// Payment status constants for individual payment records (JobPayment, etc.).
    /// Job-level payment status values are defined in JobPaymentStatus.
    /// </summary>
    public static class PaymentStatus
    {
        /// <summary>
        /// Status strings for single payment records; job-level values live in JobPaymentStatus and
        /// overlap only in part.
        /// </summary>
        public const string Pending = "Pending";
        public const string Partial = "Partial";
        public const string Paid = "Paid";
        public const string Overdue = "Overdue";
        public const string Refunded = "Refunded";
        public const string Invoiced = "Invoiced";
        public const string Cancelled = "Cancelled";
    }
}
