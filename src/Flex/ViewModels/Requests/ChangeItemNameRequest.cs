namespace Flex.ViewModels.Requests
{
    /// <summary>
    /// Desktop API client to backend request to rename an item.
    /// </summary>
    public class ChangeItemNameRequest
    {
        /// <summary>
        /// Identifier of the item being renamed.
        /// </summary>
        public int ItemId { get; set; }

        /// <summary>
        /// New display name; the service trims it and rejects blank values.
        /// </summary>
        public string NewName { get; set; } = string.Empty;
    }
}
