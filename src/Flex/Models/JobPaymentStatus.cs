/*
 * String constants for a job's payment state; being const, their values are compiled into each
 * caller.
 */
namespace Flex.Models
{
    /// <summary>
    /// Payment status constants for jobs.
    /// </summary>
    public static class JobPaymentStatus
    {
        public const string Unpaid = "Unpaid";
        public const string Partial = "Partial";
        public const string Paid = "Paid";
        public const string Overpaid = "Overpaid";
        public const string Refunded = "Refunded";
    }
}
