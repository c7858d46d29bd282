namespace Flex.ViewModels.Requests
{
    /// <summary>
    /// Desktop API client to backend request to rename a grid property.
    /// </summary>
    public class UpdatePropertyNameRequest
    {
        /// <summary>
        /// Identifier of the property being renamed.
        /// </summary>
        public int PropertyId { get; set; }

        /// <summary>
        /// Identifier of the item the property belongs to, used to scope duplicate-name checks.
        /// </summary>
        public int ItemId { get; set; }

        /// <summary>
        /// New display name; the service trims it and rejects blank, duplicate, or forbidden values.
        /// </summary>
        public string NewName { get; set; } = string.Empty;
    }
}
