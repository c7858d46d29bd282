namespace Flex.Models
{
    /// <summary>
    /// Represents the type of transfer template - Bundle or Kit
    /// </summary>
    public enum TransferTemplateType
    {
        /// <summary>
        /// Bundle: A bundle contains items. The quantity and markup are applied to each item in the bundle.
        /// The Create Transfer function consolidates bundles into individual items.
        /// </summary>
        Bundle = 0,

        /// <summary>
        /// Kit: A kit contains a fixed quantity of bundles. The kit has its own quantity,
        /// and each bundle within the kit has its own quantity and markup.
        /// The Create Transfer function consolidates: Kit → Bundle → Item
        /// </summary>
        Kit = 1
    }
}
