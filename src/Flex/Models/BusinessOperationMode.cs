namespace Flex.Models
{
    /// <summary>
    /// Defines the business operation mode for an organization, controlling pricing calculations.
    /// </summary>
    public enum BusinessOperationMode
    {
        /// <summary>
        /// Service provider mode — traditional cost + markup pricing where base cost is shown separately from markup.
        /// </summary>
        ServiceProvider = 0,

        /// <summary>
        /// Distributor mode — inclusive pricing where the unit price is multiplied by the markup, with no separate base cost line.
        /// </summary>
        Distributor = 1,

        /// <summary>
        /// Hybrid mode — allows switching between the service provider and distributor pricing modes per line item.
        /// </summary>
        Hybrid = 2
    }
}
