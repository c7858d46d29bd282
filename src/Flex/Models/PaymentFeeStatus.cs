namespace Flex.Models
{
    /// <summary>
    /// Indicates whether and to what degree the processor fee for a BalancePayment
    /// transaction is known locally.
    /// </summary>
    public enum PaymentFeeStatus
    {
        /// <summary>Fee is zero or not applicable (refunds, or no processor recorded).</summary>
        NotApplicable = 0,

        /// <summary>Transaction is in progress; fee has not yet been reported by the processor.</summary>
        Pending = 1,

        /// <summary>Processor has reported the fee. FeeAmount and NetAmount are populated.</summary>
        Known = 2,

        /// <summary>
        /// Processor reported a fee, then reported a different fee via a webhook later.
        /// Final value is in FeeAmount and NetAmount.
        /// </summary>
        Revised = 3
    }
}
