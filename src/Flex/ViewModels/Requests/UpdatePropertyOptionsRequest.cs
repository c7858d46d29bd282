namespace Flex.ViewModels.Requests
{
    /// <summary>
    /// Desktop API client to backend request to update the option list payload on a grid property.
    /// </summary>
    public class UpdatePropertyOptionsRequest
    {
        /// <summary>
        /// Identifier of the property whose options are being changed.
        /// </summary>
        public int PropertyId { get; set; }

        /// <summary>
        /// New options payload (one option per line); null or whitespace clears the option list.
        /// </summary>
        public string? NewOptions { get; set; }
    }
}
