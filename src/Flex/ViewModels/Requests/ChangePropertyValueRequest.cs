namespace Flex.ViewModels.Requests
{
    /// <summary>
    /// Desktop API client to backend request to update the raw user-supplied value of a grid property.
    /// </summary>
    public class ChangePropertyValueRequest
    {
        /// <summary>
        /// Identifier of the property whose value is being changed.
        /// </summary>
        public int PropertyId { get; set; }

        /// <summary>
        /// New plain-text value for the property, or null/whitespace to clear it.
        /// </summary>
        public string? NewValue { get; set; }
    }
}
