namespace Flex.Models
{
    /// <summary>
    /// Selection behavior for a modifier category on an Item Template.
    /// </summary>
    public enum ModifierSelectionMode
    {
        /// <summary>
        /// Exactly one option must be purchased with the item.
        /// </summary>
        ChooseOne = 0,

        /// <summary>
        /// At most one option may be purchased with the item; none is allowed.
        /// </summary>
        ChooseOneOptional = 1,

        /// <summary>
        /// Any quantity of options may be purchased.
        /// </summary>
        ChooseManyWithQuantity = 2
    }
}
