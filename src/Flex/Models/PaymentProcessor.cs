namespace Flex.Models
{
    /// <summary>
    /// Identifies which payment processor handled a BalancePayment transaction.
    /// Used to decide which reconciliation/sync path applies.
    /// </summary>
    public enum PaymentProcessor
    {
        /// <summary>No processor — cash, check, or other non-card payment.</summary>
        None = 0,

        /// <summary>Square (card processor with terminal and online checkout).</summary>
        Square = 1,

        /// <summary>Stripe (online card processing).</summary>
        Stripe = 2
    }
}
