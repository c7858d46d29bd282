namespace Flex.ViewModels.Requests
{
    /// <summary>
    /// Desktop API client to backend request to update an item's user-supplied description.
    /// </summary>
    public class ChangeItemDescriptionRequest
    {
        /// <summary>
        /// Identifier of the item being updated.
        /// </summary>
        public int ItemId { get; set; }

        /// <summary>
        /// New description; the service trims it and treats blank as null on the persisted item.
        /// </summary>
        public string NewDescription { get; set; } = string.Empty;
    }
}
