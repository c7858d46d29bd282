namespace Flex.Models
{
    /// <summary>
    /// Status of a stock alert
    /// </summary>
    public enum StockAlertStatus
    {
        /// <summary>
        /// Alert is active and has not been acknowledged
        /// </summary>
        Active,

        /// <summary>
        /// Alert has been acknowledged by a user
        /// </summary>
        Acknowledged,

        /// <summary>
        /// Alert has been resolved (stock replenished)
        /// </summary>
        Resolved,

        /// <summary>
        /// Alert has been dismissed by a user
        /// </summary>
        Dismissed
    }
}
