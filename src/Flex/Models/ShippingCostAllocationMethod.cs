namespace Flex.Models
{
    /// <summary>
    /// Method used to allocate shipping costs across transfer items.
    /// </summary>
    public enum ShippingCostAllocationMethod
    {
        /// <summary>
        /// Basis for splitting shipping cost across transfer items, with implicit values.
        /// </summary>
        ByItemCost,
        ByItemCount,
        ByWeight,
        BySize
    }
}
