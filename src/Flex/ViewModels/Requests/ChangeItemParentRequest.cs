namespace Flex.ViewModels.Requests
{
    /// <summary>
    /// Desktop API client to backend request to move an item under a new parent (drag and drop).
    /// </summary>
    public class ChangeItemParentRequest
    {
        /// <summary>
        /// Identifier of the item being moved.
        /// </summary>
        public int ItemId { get; set; }

        /// <summary>
        /// Identifier of the new parent, or null to promote the item to root level.
        /// </summary>
        public int? NewParentItemId { get; set; }
    }
}
