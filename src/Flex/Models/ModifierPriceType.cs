namespace Flex.Models
{
    /// <summary>
    /// Pricing style applied when a modifier option is purchased.
    /// </summary>
    public enum ModifierPriceType
    {
        /// <summary>
        /// A fixed dollar amount, recognized from the option's MarkedUpPrice.
        /// </summary>
        Fixed = 0,

        /// <summary>
        /// A percent uplift applied to the container's remaining cost after all
        /// Manual Costs (e.g., shipping) are allocated.
        /// </summary>
        PercentOfBase = 1
    }
}
