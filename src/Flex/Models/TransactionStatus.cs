using System.ComponentModel.DataAnnotations;

namespace Flex.Models
{
    /// <summary>
    /// Represents the status of a payment transaction
    /// </summary>
    public enum TransactionStatus
    {
        /// <summary>
        /// Transaction is being processed
        /// </summary>
        [Display(Name = "Pending")]
        Pending = 0,

        /// <summary>
        /// Transaction completed successfully
        /// </summary>
        [Display(Name = "Completed")]
        Completed = 1,

        /// <summary>
        /// Transaction failed
        /// </summary>
        [Display(Name = "Failed")]
        Failed = 2,

        /// <summary>
        /// Transaction was refunded (fully)
        /// </summary>
        [Display(Name = "Refunded")]
        Refunded = 3,

        /// <summary>
        /// Transaction was partially refunded
        /// </summary>
        [Display(Name = "Partially Refunded")]
        PartiallyRefunded = 4,

        /// <summary>
        /// Transaction was cancelled before processing
        /// </summary>
        [Display(Name = "Cancelled")]
        Cancelled = 5
    }
}
