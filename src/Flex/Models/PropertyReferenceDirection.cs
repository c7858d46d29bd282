namespace Flex.Models
{
    /// <summary>
    /// Enum representing the direction of a property reference in calculations
    /// </summary>
    public enum PropertyReferenceDirection
    {
        /// <summary>
        /// Self reference - property belongs to the item being calculated
        /// </summary>
        Self = 0,

        /// <summary>
        /// Parent reference - property belongs to the item's parent
        /// </summary>
        Parent = 1,

        /// <summary>
        /// Child reference - property belongs to one of the item's children
        /// </summary>
        Child = 2
    }
}
