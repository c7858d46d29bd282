namespace Flex.Models
{
    /// <summary>
    /// Status or availability of a storage location
    /// </summary>
    public enum LocationStatus
    {
        /// <summary>
        /// No explicit values, so inserting members earlier renumbers those after them.
        /// </summary>
        Active,
        Inactive,
        Maintenance,
        Temporary
    }
}
