using System.ComponentModel.DataAnnotations;

namespace Flex.Models
{
    /// <summary>
    /// Represents the type of payment transaction
    /// </summary>
    public enum TransactionType
    {
        /// <summary>
        /// Payment covering the full amount
        /// </summary>
        [Display(Name = "Full Payment")]
        FullPayment = 0,

        /// <summary>
        /// Deposit/down payment before work or shipment
        /// </summary>
        [Display(Name = "Deposit")]
        Deposit = 1,

        /// <summary>
        /// Final payment covering remaining balance
        /// </summary>
        [Display(Name = "Balance Payment")]
        BalancePayment = 2,

        /// <summary>
        /// Partial payment (neither full nor deposit)
        /// </summary>
        [Display(Name = "Partial Payment")]
        PartialPayment = 3,

        /// <summary>
        /// Refund payment
        /// </summary>
        [Display(Name = "Refund")]
        Refund = 4
    }
}
