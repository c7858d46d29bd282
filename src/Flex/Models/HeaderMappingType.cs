namespace Flex.Models
{
    /// <summary>
    /// Defines how a CSV column should be mapped during import
    /// </summary>
    public enum HeaderMappingType
    {
        /// <summary>
        /// Map to an ItemProperty with specified data type
        /// </summary>
        Property = 0,

        /// <summary>
        /// Map to a category (e.g., "categories/appliances/refrigerators")
        /// </summary>
        Category = 1,

        /// <summary>
        /// Map directly to the system barcode field
        /// </summary>
        Barcode = 2,

        /// <summary>
        /// Skip this column during import
        /// </summary>
        Skip = 3
    }
}
